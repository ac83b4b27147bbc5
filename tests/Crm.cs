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
using FakeXrmEasy.Plugins.PluginSteps;
using Talvotra.Dordavex.CrmSolution.Plugins;

namespace Talvotra.Dordavex.CrmSolution.Plugins.Tests
{
    /// <summary>
    /// The in-memory CRM the tests share, with pipeline simulation on.
    /// </summary>
    internal static class Crm
    {
        public static IXrmFakedContext New()
        {
            var context = MiddlewareBuilder.New()
                .AddCrud()
                .AddFakeMessageExecutors(Assembly.GetAssembly(typeof(AssignRequestExecutor)))
                .AddPipelineSimulation()
                .UsePipelineSimulation()
                .UseCrud()
                .UseMessages()
                .SetLicense(FakeXrmEasyLicense.RPL_1_5)
                .Build();
            context.RegisterPluginStep<PreИнтересCreate>(new PluginStepDefinition
            {
                MessageName = "Create",
                EntityLogicalName = "lead",
                Stage = ProcessingStepStage.Preoperation,
            });
            return context;
        }
    }
}
