#pragma warning disable S1172 // Unused method parameters should be removed

using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;

namespace Talvotra.Dordavex.CrmSolution.Plugins
{
    /// <summary>
    /// All plug-ins should inherit from this class, because it contains
    /// methods that handle the event pipeline, provided by Microsoft Dynamics.
    /// </summary>
    public class Plugin : IPlugin
    {
        /// <summary>
        /// Each tuple holds the pipeline stage number, the message name, the primary entity logical
        /// name, and the handler to invoke.
        /// </summary>
        private Collection<Tuple<int, string, string, Action<LocalPluginContext>>> registeredEvents;

        #region "Secure constructor to carry the type of the child class"

        /// <summary>
        ///     Initializes a new instance of the <see cref="Plugin"/> class.
        /// </summary>
        /// <param name="childClassName">The type of the child class.</param>
        internal Plugin(Type childClassName)
        {
            ChildClassName = childClassName.ToString();
        }

        #endregion

        #region "Handle to store the events which are registered in the child classes"

        /// <summary>
        ///     Gets the List of events that have been registered.
        /// </summary>
        protected Collection<Tuple<int, string, string, Action<LocalPluginContext>>> RegisteredEvents
        {
            get
            {
                // Created lazily so that derived constructors can add registrations before any
                // other use of the list.
                if (registeredEvents == null)
                {
                    registeredEvents = new Collection<Tuple<int, string, string, Action<LocalPluginContext>>>();
                }

                return registeredEvents;
            }
        }
        #endregion
        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <remarks>
        /// For improved performance, Microsoft Dynamics CRM caches plug-in instances.
        /// The plug-in's Execute method should be written to be stateless as the constructor
        /// is not called for every invocation of the plug-in. Also, multiple system threads
        /// could execute the plug-in at the same time. All per invocation state information
        /// is stored in the context. This means that you should not use global variables in plug-ins.
        /// </remarks>
        public void Execute(IServiceProvider serviceProvider)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException(nameof(serviceProvider));
            }

            // Construct the local plug-in context.
            var localcontext = new LocalPluginContext(serviceProvider);
            localcontext.Trace($"Entered {ChildClassName}.Execute()");
            // Only organization service faults are traced here before rethrowing; any other
            // exception propagates untraced, and the exit trace still runs.
            try
            {
                // Only the first registration whose stage, message and entity all match runs, so a
                // second registration for the same triple is never reached. An empty or whitespace
                // entity name matches every entity.
                var action = RegisteredEvents
                    .Where(
                        a =>
                            a.Item1 == localcontext.PluginExecutionContext.Stage &&
                            a.Item2 == localcontext.PluginExecutionContext.MessageName
                            && (string.IsNullOrWhiteSpace(a.Item3) || a.Item3 == localcontext.PluginExecutionContext.PrimaryEntityName))
                    .Select(a => a.Item4)
                    .FirstOrDefault();

                // No match means the step fired for an event this class did not register, and it
                // returns without doing anything.
                if (action != null)
                {
                    localcontext.Trace($"{ChildClassName} is firing for Entity: {localcontext.PluginExecutionContext.PrimaryEntityName}, Message: {localcontext.PluginExecutionContext.MessageName}");

                    action.Invoke(localcontext);
                }
            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                localcontext.Trace(string.Format(CultureInfo.InvariantCulture, "Exception: {0}", e.ToString()));

                // Handle the exception.
                throw;
            }
            finally
            {
                localcontext.Trace($"Exiting {ChildClassName}.Execute()");
            }
        }

        /// <summary>
        ///     Plug-in context object.
        /// </summary>
        protected class LocalPluginContext
        {
            /// <summary>
            ///     Internal plug-in context.
            /// </summary>
            internal LocalPluginContext(IServiceProvider serviceProvider)
            {
                if (serviceProvider == null)
                {
                    throw new ArgumentNullException(nameof(serviceProvider));
                }

                // Obtain the execution context service from the service provider.
                PluginExecutionContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

                // Obtain the tracing service from the service provider.
                TracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

                // Obtain the Organization Service factory service from the service provider
                Factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));

                // Use the factory to generate the Organization Service.
                OrganizationService = Factory.CreateOrganizationService(PluginExecutionContext.UserId);
            }

            /// <summary>
            ///     Gets the IOrganizationService.
            /// </summary>
            internal IOrganizationService OrganizationService { get; private set; }

            /// <summary>
            ///     Gets the current plug-in execution context.
            /// </summary>
            internal IPluginExecutionContext PluginExecutionContext { get; private set; }

            /// <summary>
            ///     Gets the tracing service for the current plug-in execution.
            /// </summary>
            internal ITracingService TracingService { get; private set; }

            /// <summary>
            ///     Gets the service provider.
            /// </summary>
            internal IServiceProvider ServiceProvider { get; private set; }

            private LocalPluginContext()
            {
            }

            /// <summary>
            ///     Gets the IOrganizationServiceFactory
            /// </summary>
            internal IOrganizationServiceFactory Factory { get; private set; }

            /// <summary>
            ///     Writes a trace message to the trace log.
            /// </summary>
            /// <param name="message">Message name to trace.</param>
            internal void Trace(string message)
            {
                // Tracing is skipped for blank messages or a missing tracing service, so a Trace
                // call never throws for those cases.
                if (string.IsNullOrWhiteSpace(message) || TracingService == null)
                {
                    return;
                }

                if (PluginExecutionContext == null)
                {
                    TracingService.Trace(message);
                }
                else
                {
                    // The correlation id and the initiating user are appended so that trace lines
                    // from concurrent executions can be told apart.
                    TracingService.Trace("{0}, Correlation Id: {1}, Initiating User: {2}", message, PluginExecutionContext.CorrelationId, PluginExecutionContext.InitiatingUserId);
                }
            }
        }

        #region Fields

        /// <summary>
        ///     Gets the name of the child class.
        /// </summary>
        protected string ChildClassName { get; private set; }

        #endregion
    }
}
