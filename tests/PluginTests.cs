/*
 * Runs the plug-ins through the steps registered in Host and checks several things: Plugin's
 * dispatch, lead numbering and currency, handling of a lead's call result, sales-team assignment
 * after qualification, how a new opportunity is filled, and CrmSettings. Tests that need the
 * currency or settings call Host.Seed first. The rest either expect a failure or seed only their
 * own records.
 */
using System;
using System.Linq;
using FakeXrmEasy.Plugins;
using Microsoft.Xrm.Sdk;
using Talvotra.Dordavex.CrmSolution.Example;
using Talvotra.Dordavex.CrmSolution.Plugins.Tools;
using Xunit;

namespace Talvotra.Dordavex.CrmSolution.Plugins.Tests
{
    /// <summary>
    /// The four plug-in steps run as the host registers them (example/Host.cs), and the settings.
    /// </summary>
    public class PluginTests : CrmTest
    {
        /// <summary>
        /// ThrowsAny also accepts types derived from InvalidPluginExecutionException.
        /// </summary>
        private static Exception Fails(Action action) => Assert.ThrowsAny<InvalidPluginExecutionException>(action);

        // Job 1: dispatch
        private class TwoStepPlugin : Plugin
        {
            /// <summary>
            /// Each handler that runs appends its tag, so the final text shows which registrations
            /// fired.
            /// </summary>
            public string Fired = "";

            public TwoStepPlugin()
                : base(typeof(TwoStepPlugin))
            {
                // The tuple holds stage, message, entity and handler. Registered first, with
                // entity " ", this entry matches a lead Create. Fired ends as "any" rather than
                // "anylead", which shows that only the first match runs.
                RegisteredEvents.Add(Tuple.Create<int, string, string, Action<LocalPluginContext>>(20, "Create", " ", c => Fired += "any"));
                RegisteredEvents.Add(Tuple.Create<int, string, string, Action<LocalPluginContext>>(20, "Create", "lead", c => Fired += "lead"));
            }
        }

        [Fact]
        public void DispatchRunsTheFirstMatchingRegistrationAndTraces()
        {
            var plugin = new TwoStepPlugin();
            var create = context.GetDefaultPluginContext();
            create.MessageName = "Create";
            create.Stage = 20;
            create.PrimaryEntityName = "lead";
            context.ExecutePluginWith(create, plugin);
            Assert.Equal("any", plugin.Fired);
            Assert.Contains("TwoStepPlugin is firing for Entity: lead, Message: Create", context.GetTracingService().DumpTrace());

            // Stage 40 matches neither registration, so no handler runs and Fired keeps its value.
            create.Stage = 40;
            context.ExecutePluginWith(create, plugin);
            Assert.Equal("any", plugin.Fired);
            Assert.Throws<ArgumentNullException>(() => plugin.Execute(null));
        }

        // Job 2: new lead
        [Fact]
        public void NewLeadGetsNumberRubCurrencyAndClearedFlags()
        {
            Host.Seed(context);
            // The audio flag is sent as true and the bookshop flag is not sent at all. The test
            // expects both to be false after the pre-operation Create step.
            var id = service.Create(new Entity("lead") { ["lastname"] = "Петров", ["new_distributingbookin_audio"] = true });

            var lead = Get("lead", id);
            // With no new_numeration row, numbering starts at 1.
            Assert.Equal(1, lead["new_number"]);
            Assert.Equal("rub", Get("transactioncurrency", lead.GetAttributeValue<EntityReference>("transactioncurrencyid").Id)["isocurrencycode"]);
            Assert.False((bool)lead["new_distributingbookin_audio"]);
            Assert.False((bool)lead["new_distributingbookin_bookshop"]);
        }

        [Fact]
        public void LeadNumberContinuesFromTheNumerationRow()
        {
            Host.Seed(context);
            // The counter is kept as text. From 41 the lead gets 42, and the same single row is
            // updated to 42 rather than a new row being added.
            context.AddEntity(new Entity("new_numeration", Guid.NewGuid()) { ["new_name"] = "lead", ["new_numberabsolute"] = "41" });

            var id = service.Create(new Entity("lead"));

            Assert.Equal(42, Get("lead", id)["new_number"]);
            Assert.Equal("42", All("new_numeration").Single()["new_numberabsolute"]);
        }

        [Fact]
        public void LeadCurrencyRules()
        {
            // No Host.Seed here, so no currency exists and the create must fail.
            Assert.Contains("Не найдена валюта с ISO кодом RUB", Fails(() => service.Create(new Entity("lead"))).Message);

            var own = new Entity("transactioncurrency", Guid.NewGuid()) { ["isocurrencycode"] = "eur" };
            context.Initialize(new[] { own, new Entity("transactioncurrency", Guid.NewGuid()) { ["isocurrencycode"] = "rub" }, new Entity("transactioncurrency", Guid.NewGuid()) { ["isocurrencycode"] = "rub" } });
            // Two currencies with ISO code rub make the lookup ambiguous, and the create fails
            // again.
            Assert.Contains("Найдено более одной валюты с ISO кодом RUB", Fails(() => service.Create(new Entity("lead"))).Message);

            // An explicit currency on the create is kept even while the duplicate rub records
            // exist.
            var id = service.Create(new Entity("lead") { ["transactioncurrencyid"] = own.ToEntityReference() });
            Assert.Equal(own.Id, Get("lead", id).GetAttributeValue<EntityReference>("transactioncurrencyid").Id);
        }

        // Job 3: call result on a lead
        private Guid CallResult(int value)
        {
            // The Create fires only the pre-operation step. The following Update is what fires the
            // post-operation step with pre and post images.
            var id = service.Create(new Entity("lead") { ["firstname"] = "Иван", ["lastname"] = "Петров" });
            service.Update(new Entity("lead", id) { ["new_callresult"] = new OptionSetValue(value) });
            return id;
        }

        [Fact]
        public void ReachedLeadIsQualifiedWithContactAndOpportunity()
        {
            Host.Seed(context);
            // Call result 100000001 is expected to set status 3 and to create one contact and one
            // opportunity that points back to the lead. The opportunity gets number 1, so the
            // opportunity Create step fires on it too.
            var id = CallResult(100000001);

            Assert.Equal(3, Get("lead", id).GetAttributeValue<OptionSetValue>("statuscode").Value);
            Assert.Single(All("contact"));
            var opportunity = All("opportunity").Single();
            Assert.Equal(id, opportunity.GetAttributeValue<EntityReference>("originatingleadid").Id);
            Assert.Equal(1, opportunity["new_number"]);
        }

        [Fact]
        public void CallBackAssignsTheLeadToTheCallCentreTeam()
        {
            var settings = Host.Seed(context);
            var id = CallResult(100000002);

            // Call result 100000002 is expected to make the call-centre team from settings the
            // lead's owner.
            Assert.Equal(settings.GetAttributeValue<EntityReference>("new_callcenter_team").Id, Get("lead", id).GetAttributeValue<EntityReference>("ownerid").Id);

            settings["new_callcenter_team"] = null;
            service.Update(settings);
            // Once the team reference is cleared, call result 100000003 fails. The message names
            // the check that failed and the call result.
            var error = Fails(() => CallResult(100000003));
            Assert.Contains("[step = 'settings.CallcenterTeam != null'] [new_callresult = '100000003']", error.Message);
            Assert.Contains("В настройках не указана ссылка на Рабочую группу 'Call-center'", error.Message);
        }

        /// <summary>
        /// Both call results are expected to set state 2, each with its own status.
        /// </summary>
        [Theory]
        [InlineData(100000004, 6)]
        [InlineData(100000005, 5)]
        public void RefusalDisqualifiesTheLead(int callResult, int status)
        {
            Host.Seed(context);
            var lead = Get("lead", CallResult(callResult));

            Assert.Equal(2, lead.GetAttributeValue<OptionSetValue>("statecode").Value);
            Assert.Equal(status, lead.GetAttributeValue<OptionSetValue>("statuscode").Value);
        }

        [Fact]
        public void UnchangedCallResultDoesNothing()
        {
            Host.Seed(context);
            // The lead is created with the call result already set. The Create step is
            // pre-operation only, so the owner stays the caller.
            var id = service.Create(new Entity("lead") { ["new_callresult"] = new OptionSetValue(100000002) });
            var owner = Get("lead", id).GetAttributeValue<EntityReference>("ownerid").Id;

            // The call result is sent again with the same value. The pre and post images agree on
            // it, so the owner is expected to stay unchanged.
            service.Update(new Entity("lead", id) { ["new_callresult"] = new OptionSetValue(100000002), ["subject"] = "x" });

            Assert.Equal(owner, Get("lead", id).GetAttributeValue<EntityReference>("ownerid").Id);
        }

        // Job 4: the qualified lead's opportunity goes to sales. The simulation fires no
        // QualifyLead step bound to an entity, so the step gets the context CRM would give.
        [Fact]
        public void QualifiedOpportunityIsAssignedToTheSalesTeam()
        {
            var settings = Host.Seed(context);
            var opportunity = new Entity("opportunity", Guid.NewGuid());
            // The opportunity is added directly, so no Create step runs on it before the
            // qualification step.
            context.AddEntity(opportunity);
            var qualify = context.GetDefaultPluginContext();
            qualify.MessageName = "QualifyLead";
            qualify.Stage = 40;
            qualify.PrimaryEntityName = "lead";
            // CreatedEntities mixes a contact and the opportunity. Only the opportunity's owner is
            // checked afterwards.
            qualify.OutputParameters["CreatedEntities"] = new EntityReferenceCollection { new EntityReference("contact", Guid.NewGuid()), opportunity.ToEntityReference() };

            context.ExecutePluginWith<PostИнтересQualifyLead>(qualify);

            Assert.Equal(settings.GetAttributeValue<EntityReference>("new_sales_team").Id, Get("opportunity", opportunity.Id).GetAttributeValue<EntityReference>("ownerid").Id);
        }

        // Job 5: new opportunity
        [Fact]
        public void NewOpportunityIsNumberedNamedAndFilledFromItsLead()
        {
            // No Host.Seed here, so filling a new opportunity needs neither settings nor a
            // currency.
            var contact = new Entity("contact", Guid.NewGuid()) { ["fullname"] = "Иван Петров", ["mobilephone"] = "+7 900 000-00-00" };
            var lead = new Entity("lead", Guid.NewGuid())
            {
                ["new_publishabook"] = new OptionSetValue(100000000),
                ["new_youarewriting_other"] = "роман",
                ["new_distributingbookin_bookshop"] = true,
                ["new_distributingbookin_digital"] = null,
            };
            context.Initialize(new[] { contact, lead });

            // The customer supplies the name and phone, and the originating lead supplies the book
            // fields and distribution flags.
            var id = service.Create(new Entity("opportunity") { ["customerid"] = contact.ToEntityReference(), ["originatingleadid"] = lead.ToEntityReference() });

            var opportunity = Get("opportunity", id);
            Assert.Equal(1, opportunity["new_number"]);
            Assert.Equal($"Иван Петров №1 ({DateTime.Now:dd.MM.yyyy})", opportunity["name"]);
            Assert.Equal("+7 900 000-00-00", opportunity["new_phone_number"]);
            Assert.Equal(100000000, opportunity.GetAttributeValue<OptionSetValue>("new_publishabook").Value);
            Assert.Equal("роман", opportunity["new_youarewriting_other"]);
            Assert.True((bool)opportunity["new_distributingbookin_bookshop"]);
            // A flag that is null on the lead, or absent from it (audio and distribution_other),
            // is expected as false on the opportunity.
            Assert.False((bool)opportunity["new_distributingbookin_digital"]);
            Assert.False((bool)opportunity["new_distributingbookin_audio"]);
            Assert.False((bool)opportunity["new_distribution_other"]);
        }

        [Fact]
        public void OpportunityOfAnAccountWithoutLeadHasOnlyNumberAndName()
        {
            // With an account as customer and no lead, the name has no customer part and no lead
            // fields or phone are set.
            var id = service.Create(new Entity("opportunity") { ["customerid"] = new EntityReference("account", Guid.NewGuid()) });

            var opportunity = Get("opportunity", id);
            Assert.Equal($"№1 ({DateTime.Now:dd.MM.yyyy})", opportunity["name"]);
            Assert.False(opportunity.Contains("new_phone_number") || opportunity.Contains("new_distribution_other"));
        }

        // Job 6: settings
        [Fact]
        public void SettingsComeFromTheSettingsRecord()
        {
            var seeded = Host.Seed(context);

            // The constructor reads the settings record through the given service.
            var settings = new CrmSettings(service);

            Assert.Equal(seeded.GetAttributeValue<EntityReference>("new_sales_team").Id, settings.SalesTeam.Id);
            Assert.Equal(seeded.GetAttributeValue<EntityReference>("new_adminuser").Id, settings.AdminUser.Id);
        }

        [Fact]
        public void MissingSettingsNameTheStep()
        {
            // No record is seeded, so the constructor fails and its message names step 3.
            Assert.Contains("Error on [CrmSettings] [step = '3']", Fails(() => new CrmSettings(service)).Message);
        }
    }
}
