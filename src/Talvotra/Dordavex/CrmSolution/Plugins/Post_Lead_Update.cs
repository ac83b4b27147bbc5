/*
 * Reacts to lead updates by reading new_callresult from the post-image and acting only when the
 * value changed against the pre-image. A reached call qualifies the lead into a contact and an
 * opportunity. A missed call or a call-back request reassigns the lead to the call-center team
 * from the settings record. A refusal or a second reached call deactivates the lead with different
 * status codes. Both images must be registered under the aliases held in the two fields, and every
 * failure ends as an InvalidPluginExecutionException naming the last step recorded and the call
 * result.
 */
using System;
using Talvotra.Dordavex.CrmSolution.Plugins.Tools;
using Microsoft.Xrm.Sdk;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Messages;

namespace Talvotra.Dordavex.CrmSolution.Plugins
{
    public class PostИнтересUpdate : Plugin
    {
        /// <summary>
        /// The image registrations for this step must use these aliases; an image under any other
        /// name is not found, and the matching variable stays null.
        /// </summary>
        private readonly string preImageAlias = "PreImage";
        private readonly string postImageAlias = "PostImage";

        public PostИнтересUpdate()
            : base(typeof(PostИнтересUpdate))
        {
            // Stage 40 is the post-operation stage, so the update has already been written when
            // this handler runs.
            RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(40, "Update", "lead", new Action<LocalPluginContext>(this.ExecutePostИнтересUpdate)));
        }
        #region postИнтересUpdate
        protected void ExecutePostИнтересUpdate(LocalPluginContext localContext)
        {
            if (localContext == null)
            {
                throw new ArgumentNullException(nameof(localContext));
            }

            var context = localContext.PluginExecutionContext;
            var PreImage = context.PreEntityImages != null && context.PreEntityImages.Contains(preImageAlias) ? context.PreEntityImages[preImageAlias] : null;
            var PostImage = context.PostEntityImages != null && context.PostEntityImages.Contains(postImageAlias) ? context.PostEntityImages[postImageAlias] : null;
            var service = localContext.OrganizationService;

            var new_callresult = PostImage.GetOptionSetAttributeValue("new_callresult");
            // The handler acts only when the post-image holds a value and
            // ChangedOptionSetAttributeValue, given both images, returns true; clearing the call
            // result triggers nothing.
            if (new_callresult != null && PreImage.ChangedOptionSetAttributeValue(PostImage, "new_callresult"))
            {
                // Each branch overwrites this progress marker before its risky work, so the outer
                // catch can report where processing stopped.
                var whatToDo = "";
                // The outer handler wraps every exception from the branches again, including ones
                // already turned into InvalidPluginExecutionException, and adds the step and the
                // new_callresult value.
                try
                {
                    switch (new_callresult)
                    {
                        //дозвонились
                        case 100000001:
                            // Qualification creates a contact and an opportunity but no account,
                            // uses the lead's currency for the opportunity and sets Status 3 on
                            // the lead; a QualifyLead sent from here is also the message that
                            // PostИнтересQualifyLead is registered for.
                            whatToDo = "дозвонились";

                            //квалифицируем интерес
                            var qualReq = new QualifyLeadRequest()
                            {
                                LeadId = PostImage.ToEntityReference(),
                                CreateContact = true,
                                CreateOpportunity = true,
                                CreateAccount = false,
                                OpportunityCurrencyId = PostImage.GetEntityReferenceAttributeValue("transactioncurrencyid"),
                                OpportunityCustomerId = null,
                                SourceCampaignId = null,
                                Status = new OptionSetValue(3),
                            };

                            try
                            {
                                // This request runs under the context user's service, unlike
                                // PostИнтересQualifyLead, which assigns as the admin user.
                                service.Execute(qualReq);
                            }
                            catch (Exception ex)
                            {
                                // The inner catch builds a message with each nested exception
                                // appended, and the outer catch then wraps it again, so the final
                                // text carries both the step prefix and this detail.
                                var exStr = string.Format("Произошла ошибка при квалификации Интереса: {0}", ex.ToString());

                                var inner_ex = ex.InnerException;
                                while (inner_ex != null)
                                {
                                    exStr += Environment.NewLine + Environment.NewLine + string.Format("Внутрення ошибка: {0}", inner_ex.ToString());
                                    inner_ex = inner_ex.InnerException;
                                }

                                throw new InvalidPluginExecutionException(OperationStatus.Failed, exStr);
                            }


                            break;
                        //не дозвонились или попросили перезвонить
                        case 100000002:
                        case 100000003:
                            // On this path the marker is set three times, so an error reports
                            // whichever came last of settings loading, the team check or the
                            // assign request.
                            whatToDo = "не дозвонились или попросили перезвонить";
                            var settings = new CrmSettings(service);

                            whatToDo = "settings.CallcenterTeam != null";
                            // A settings record without a call-center team counts as an error; the
                            // throw below is caught by the outer handler and reported with the
                            // step 'settings.CallcenterTeam != null'.
                            if (settings.CallcenterTeam != null)
                            {
                                var req = new AssignRequest()
                                {
                                    Assignee = settings.CallcenterTeam,
                                    Target = PostImage.ToEntityReference()
                                };

                                try
                                {
                                    whatToDo = "service.Execute(req);";
                                    service.Execute(req);
                                    
                                }
                                catch (Exception ex)
                                {
                                    var exStr = string.Format("Произошла ошибка при переназначении интереса: {0}", ex.ToString());

                                    var inner_ex = ex.InnerException;
                                    while (inner_ex != null)
                                    {
                                        exStr += Environment.NewLine + Environment.NewLine + string.Format("Внутрення ошибка: {0}", inner_ex.ToString());
                                        inner_ex = inner_ex.InnerException;
                                    }

                                    throw new InvalidPluginExecutionException(OperationStatus.Failed, exStr);
                                }
                            }
                            else throw new InvalidPluginExecutionException(OperationStatus.Failed, string.Format("В настройках не указана ссылка на Рабочую группу 'Call-center'"));

                            break;
                        //отказались
                        case 100000004:
                            // Both deactivation branches send State 2 and differ only in the
                            // status code: 6 here and 5 in the second-call case.
                            whatToDo = "отказались общаться";

                            //дисквалификация интереса
                            var quitReq = new SetStateRequest()
                            {
                                EntityMoniker = PostImage.ToEntityReference(),
                                Status = new OptionSetValue(6),
                                State = new OptionSetValue(2),//отключено
                            };

                            try
                            {
                                service.Execute(quitReq);
                            }
                            catch (Exception ex)
                            {
                                var exStr = string.Format("Произошла ошибка при дисквалификации Интереса: {0}", ex.ToString());

                                var inner_ex = ex.InnerException;
                                while (inner_ex != null)
                                {
                                    exStr += Environment.NewLine + Environment.NewLine + string.Format("Внутрення ошибка: {0}", inner_ex.ToString());
                                    inner_ex = inner_ex.InnerException;
                                }

                                throw new InvalidPluginExecutionException(OperationStatus.Failed, exStr);
                            }


                            break;
                        //дозвонились №2
                        case 100000005:
                            whatToDo = "дозвонились второй раз";

                            //дисквалификация интереса
                            var quitReq2 = new SetStateRequest()
                            {
                                EntityMoniker = PostImage.ToEntityReference(),
                                Status = new OptionSetValue(5),
                                State = new OptionSetValue(2),//отключено
                            };

                            try
                            {
                                service.Execute(quitReq2);
                            }
                            catch (Exception ex)
                            {
                                var exStr = string.Format("Произошла ошибка при дисквалификации Интереса: {0}", ex.ToString());

                                var inner_ex = ex.InnerException;
                                while (inner_ex != null)
                                {
                                    exStr += Environment.NewLine + Environment.NewLine + string.Format("Внутрення ошибка: {0}", inner_ex.ToString());
                                    inner_ex = inner_ex.InnerException;
                                }

                                throw new InvalidPluginExecutionException(OperationStatus.Failed, exStr);
                            }
                            break;
                        // Any other value falls through here and sends no request.
                        default:
                            break;
                    }
                }
                catch (Exception ex) { throw new InvalidPluginExecutionException(OperationStatus.Failed, string.Format("Error on [step = '{0}'] [new_callresult = '{1}'] : {2}", whatToDo, new_callresult, ex.ToString())); }
            }

        }
        #endregion

    }
}
