/*
 * Builds an in-memory organization service on FakeXrmEasy middleware with plug-in pipeline
 * simulation, then registers four plug-in steps on it. It also seeds the currency, teams, users
 * and settings record that the plug-ins read. Build must come first, because Seed writes into the
 * context that Build returned and sets the caller on it. The example program and the test base
 * class both start from Build. Tests that need settings or a currency call Seed as well.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.Enums;
using FakeXrmEasy.Abstractions.Plugins.Enums;
using FakeXrmEasy.FakeMessageExecutors;
using FakeXrmEasy.Middleware;
using FakeXrmEasy.Middleware.Crud;
using FakeXrmEasy.Middleware.Messages;
using FakeXrmEasy.Middleware.Pipeline;
using FakeXrmEasy.Pipeline;
using FakeXrmEasy.Plugins.Definitions;
using FakeXrmEasy.Plugins.PluginImages;
using FakeXrmEasy.Plugins.PluginSteps;
using Microsoft.Xrm.Sdk;

namespace Talvotra.Dordavex.CrmSolution.Example
{
    /// <summary>
    /// The host's part: the in-memory CRM with the four plug-in steps registered as the plug-ins'
    /// constructors declare them, and the records the settings read.
    /// </summary>
    public static class Host
    {
        public static IXrmFakedContext Build()
        {
            // The Add calls make the CRUD, message and pipeline features available, and the Use
            // calls chain them into the request pipeline in the order written. Registered steps
            // are simulated around the CRUD and message handling. The license must be set before
            // Build.
            var context = MiddlewareBuilder.New()
                .AddCrud()
                .AddFakeMessageExecutors(Assembly.GetAssembly(typeof(AssignRequestExecutor)))
                .AddPipelineSimulation()
                .UsePipelineSimulation()
                .UseCrud()
                .UseMessages()
                .SetLicense(FakeXrmEasyLicense.RPL_1_5)
                .Build();

            // Pre-operation on Create means the changes the step makes to the target are saved
            // with the new lead. NewLeadGetsNumberRubCurrencyAndClearedFlags relies on this.
            context.RegisterPluginStep<Plugins.PreИнтересCreate>(Step("Create", "lead", ProcessingStepStage.Preoperation));
            var update = Step("Update", "lead", ProcessingStepStage.Postoperation);
            // The image names are the keys under which the images reach the step's context. Having
            // both images lets the step compare a value before and after the Update, and
            // UnchangedCallResultDoesNothing depends on that.
            update.ImagesDefinitions = new List<IPluginImageDefinition>
            {
                new PluginImageDefinition("PreImage", ProcessingStepImageType.PreImage),
                new PluginImageDefinition("PostImage", ProcessingStepImageType.PostImage),
            };
            context.RegisterPluginStep<Plugins.PostИнтересUpdate>(update);
            // The simulation does not fire this step for lead QualifyLead, so PluginTests runs it
            // directly with a context it builds itself.
            context.RegisterPluginStep<Plugins.PostИнтересQualifyLead>(Step("QualifyLead", "lead", ProcessingStepStage.Postoperation));
            context.RegisterPluginStep<Plugins.PreВозможнаясделкаCreate>(Step("Create", "opportunity", ProcessingStepStage.Preoperation));
            return context;
        }

        /// <summary>
        /// Seeds a RUB currency, a call-centre team, a sales team, an admin user, the settings record
        /// pointing at them and the user who calls; returns the settings record.
        /// </summary>
        public static Entity Seed(IXrmFakedContext context)
        {
            // Lead creation looks up the currency by ISO code, and exactly one record must match.
            // LeadCurrencyRules shows that none, or two, make the create fail.
            var currency = new Entity("transactioncurrency", Guid.NewGuid()) { ["isocurrencycode"] = "rub", ["currencyname"] = "Российский рубль" };
            var callcenter = new Entity("team", Guid.NewGuid()) { ["name"] = "Call-center" };
            var sales = new Entity("team", Guid.NewGuid()) { ["name"] = "Отдел продаж" };
            var admin = new Entity("systemuser", Guid.NewGuid()) { ["fullname"] = "Администратор CRM" };
            // The settings record holds only references. CrmSettings reads them, and the call-back
            // path fails once the call-centre team reference is cleared.
            var settings = new Entity("new_settings", Guid.NewGuid())
            {
                ["new_callcenter_team"] = callcenter.ToEntityReference(),
                ["new_sales_team"] = sales.ToEntityReference(),
                ["new_adminuser"] = admin.ToEntityReference(),
            };
            var user = new Entity("systemuser", Guid.NewGuid()) { ["fullname"] = "Оператор" };
            // Initialize writes the records straight into the store, so no registered step fires
            // for them.
            context.Initialize(new[] { currency, callcenter, sales, admin, settings, user });
            // Requests made afterwards through the service run as this user, so records the steps
            // create are created under it.
            context.CallerProperties.CallerId = user.ToEntityReference();
            return settings;
        }

        /// <summary>
        /// Only message, entity and stage are set, and every other property keeps the default of
        /// PluginStepDefinition. The Update step has its images added afterwards by the caller.
        /// </summary>
        private static PluginStepDefinition Step(string message, string entity, ProcessingStepStage stage)
        {
            return new PluginStepDefinition { MessageName = message, EntityLogicalName = entity, Stage = stage };
        }
    }
}
