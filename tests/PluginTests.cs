using System;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace Talvotra.Dordavex.CrmSolution.Plugins.Tests
{
    public class PluginTests
    {
        [Fact]
        public void NewLeadGetsNumberAndRubCurrency()
        {
            var context = Crm.New();
            var rub = new Entity("transactioncurrency", Guid.NewGuid()) { ["isocurrencycode"] = "rub" };
            context.Initialize(rub);
            var service = context.GetOrganizationService();

            var id = service.Create(new Entity("lead") { ["lastname"] = "Петров" });

            var lead = service.Retrieve("lead", id, new Microsoft.Xrm.Sdk.Query.ColumnSet(true));
            Assert.Equal(1, lead["new_number"]);
            Assert.Equal(rub.Id, ((EntityReference)lead["transactioncurrencyid"]).Id);
        }
    }
}
