/*
 * After a lead is qualified, finds the opportunity that the QualifyLead message created and
 * reassigns it to the sales team named in the settings record, running the assignment as the
 * settings' admin user. The constructor registers the handler for stage 40 (post-operation),
 * message QualifyLead and entity lead, and the base Execute checks these three values before it
 * invokes the handler.
 */
using System;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Talvotra.Dordavex.CrmSolution.Plugins;
using Talvotra.Dordavex.CrmSolution.Plugins.Tools;

namespace Talvotra.Dordavex.CrmSolution.Plugins
{
    public class PostИнтересQualifyLead : Plugin
    {
        public PostИнтересQualifyLead()
            : base(typeof(PostИнтересQualifyLead))
        {
            RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(40, "QualifyLead", "lead", new Action<LocalPluginContext>(this.ExecutePostИнтересQualifyLead)));
        }
        #region postИнтересQualifyLead
        protected void ExecutePostИнтересQualifyLead(LocalPluginContext localContext)
        {
            if (localContext == null)
            {
                throw new ArgumentNullException(nameof(localContext));
            }

            var context = localContext.PluginExecutionContext;
            var service = localContext.OrganizationService;

            EntityReference opportunity_eref = null;
            // CreatedEntities holds references to the records the qualification produced, and only
            // the opportunity matters here; if there were several, the last one wins, and if no
            // opportunity was created nothing happens.
            foreach (var item in (EntityReferenceCollection)context.OutputParameters["CreatedEntities"])
                if (item.LogicalName == "opportunity") opportunity_eref = item;

            if (opportunity_eref != null)
            {
                var settings = new CrmSettings(service);

                // This is a separate service bound to the admin user's id, so the assignment runs
                // with that user's rights rather than those of the context user.
                var currentService = localContext.Factory.CreateOrganizationService(settings.AdminUser.Id);
                var req = new AssignRequest()
                {
                    Assignee = settings.SalesTeam,
                    Target = opportunity_eref
                };
                try
                {
                    currentService.Execute(req);
                }
                catch (Exception ex)
                {
                    var exStr = string.Format("Произошла ошибка при переназначении возможной сделки [ExecutePostИнтересQualifyLead]: {0}", ex.ToString());

                    var inner_ex = ex.InnerException;
                    while (inner_ex != null)
                    {
                        exStr += Environment.NewLine + Environment.NewLine + string.Format("Внутрення ошибка: {0}", inner_ex.ToString());
                        inner_ex = inner_ex.InnerException;
                    }

                    throw new InvalidPluginExecutionException(OperationStatus.Failed, exStr);
                }

            }


        }
        #endregion

    }
}
