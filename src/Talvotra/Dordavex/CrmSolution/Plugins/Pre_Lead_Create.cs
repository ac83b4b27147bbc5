/*
 * Runs just before a lead is created and fills fields on the record being saved. It sets a number
 * from Util.GetNumber, adds the currency with ISO code rub when no currency was supplied, and sets
 * four new_distributingbookin flags to false.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Talvotra.Dordavex.CrmSolution.Plugins.Tools;
using System;

namespace Talvotra.Dordavex.CrmSolution.Plugins
{
    public class PreИнтересCreate : Plugin
    {
        public PreИнтересCreate()
            : base(typeof(PreИнтересCreate))
        {
            // Registers the handler for stage 20, the pre-operation stage, of the Create message
            // on lead, so values written to Target are saved with the new record.
            RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(20, "Create", "lead", new Action<LocalPluginContext>(this.ExecutePreИнтересCreate)));
        }
        protected void ExecutePreИнтересCreate(LocalPluginContext localContext)
        {
            if (localContext == null)
            {
                throw new ArgumentNullException("localContext");
            }

            var context = localContext.PluginExecutionContext;
            var service = localContext.OrganizationService;
            var entity = context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity
                ? (Entity)context.InputParameters["Target"]
                : null;


            entity["new_number"] = Util.GetNumber(service, "lead", null);

            if (!entity.Contains("transactioncurrencyid"))
            {
                var colSet = new ColumnSet();
                // An empty ColumnSet is enough because only the id is used, through
                // ToEntityReference. Zero matches or several matches stop the create with an
                // InvalidPluginExecutionException.
                var currencies = Util.QueryByAttribute(service, "transactioncurrency", colSet, new[] { "isocurrencycode" }, new object[] { "rub" }, null);
                if (currencies.Length == 0)
                    throw new InvalidPluginExecutionException("Не найдена валюта с ISO кодом RUB");
                if (currencies.Length > 1)
                    throw new InvalidPluginExecutionException("Найдено более одной валюты с ISO кодом RUB");
                var currency = currencies[0];
                entity["transactioncurrencyid"] = currency.ToEntityReference();
            }

            // These four flags are set to false even when the caller supplied values for them.
            entity["new_distributingbookin_bookshop"] = false;
            entity["new_distributingbookin_online_paper"] = false;
            entity["new_distributingbookin_digital"] = false;
            entity["new_distributingbookin_audio"] = false;
        }
    }
}
