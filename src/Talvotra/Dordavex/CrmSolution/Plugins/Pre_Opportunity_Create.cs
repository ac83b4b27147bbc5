/*
 * Runs before an opportunity is saved and fills fields on the incoming Target. It sets a sequence
 * number from Util.GetNumber, a name built from the customer contact, that number and the current
 * date, and the contact's mobile phone. When the opportunity came from a lead, it also copies that
 * lead's answers. The handler is registered at stage 20, the pre-operation stage, so values
 * written to Target are stored with the new record without a separate update.
 */
using System;
using Talvotra.Dordavex.CrmSolution.Plugins.Tools;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Talvotra.Dordavex.CrmSolution.Plugins
{
    public class PreВозможнаясделкаCreate : Plugin
    {
        public PreВозможнаясделкаCreate()
            : base(typeof(PreВозможнаясделкаCreate))
        {
            RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(20, "Create", "opportunity", new Action<LocalPluginContext>(this.ExecutePreВозможнаясделкаCreate)));
        }
        #region преВозможнаясделкаCreate
        protected void ExecutePreВозможнаясделкаCreate(LocalPluginContext localContext)
        {
            if (localContext == null)
            {
                throw new ArgumentNullException(nameof(localContext));
            }

            var context = localContext.PluginExecutionContext;
            var service = localContext.OrganizationService;
            var target = context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity ? (Entity)context.InputParameters["Target"] : null;

            var customerEref = target.GetEntityReferenceAttributeValue("customerid");
            var originatingLeadid = target.GetEntityReferenceAttributeValue("originatingleadid");
            // The number is fetched before the name is built because it goes into both new_number
            // and name.
            var number = Util.GetNumber(service, "opportunity");
            target["new_number"] = number;

            string fullname = "";

            // Only a contact customer supplies a name and a phone; for an account customer or no
            // customer, fullname stays empty and the name starts with the number sign.
            if (customerEref != null && customerEref.LogicalName == "contact")
            {
                Entity contact = Util.Retrieve_Custom(service, customerEref, new ColumnSet("fullname", "mobilephone"));
                fullname = contact.GetStringAttributeValue("fullname") + " ";
                target["new_phone_number"] = contact.GetStringAttributeValue("mobilephone");
            }

            // Example: contact fullname "A B" and number 57 give "A B №57 (dd.MM.yyyy)", with
            // today's date in that pattern; without a contact the name becomes "№57 (dd.MM.yyyy)".
            target["name"] = string.Format("{0}№{1} ({2})", fullname, number, DateTime.Now.ToLocalTime().ToString("dd.MM.yyyy"));

            // заполнение данных возможной сделки из интереса
            if (originatingLeadid != null)
            {
                //1. заполнение данных из Интереса
                Entity lead = Util.Retrieve_Custom(service, originatingLeadid, new ColumnSet(
                    "new_publishabook", "new_publishbookfor_other", "new_publishbookfor", "new_publishbookfor_other", "new_youarewriting", "new_youarewriting_other", "new_distributingbookin_bookshop", "new_distributingbookin_online_paper", "new_distributingbookin_digital", "new_distributingbookin_audio"));

                // A field is copied only when the retrieved lead contains it, so an answer missing
                // on the lead leaves the opportunity's own value in place.
                if (lead.Contains("new_publishabook")) target["new_publishabook"] = lead["new_publishabook"];
                if (lead.Contains("new_publishbookfor_other")) target["new_publishbookfor_other"] = lead["new_publishbookfor_other"];
                if (lead.Contains("new_publishbookfor")) target["new_publishbookfor"] = lead["new_publishbookfor"];
                if (lead.Contains("new_publishbookfor_other")) target["new_publishbookfor_other"] = lead["new_publishbookfor_other"];
                if (lead.Contains("new_youarewriting")) target["new_youarewriting"] = lead["new_youarewriting"];
                if (lead.Contains("new_youarewriting_other")) target["new_youarewriting_other"] = lead["new_youarewriting_other"];

                // Each of the four distribution flags always gets a value: the lead's value, or
                // false when that value is null, or false when the lead lacks the attribute;
                // new_distribution_other is always set to false.
                if (lead.Contains("new_distributingbookin_bookshop")) target["new_distributingbookin_bookshop"] = lead["new_distributingbookin_bookshop"] ?? false; else target["new_distributingbookin_bookshop"] = false;
                if (lead.Contains("new_distributingbookin_online_paper")) target["new_distributingbookin_online_paper"] = lead["new_distributingbookin_online_paper"] ?? false; else target["new_distributingbookin_online_paper"] = false;
                if (lead.Contains("new_distributingbookin_digital")) target["new_distributingbookin_digital"] = lead["new_distributingbookin_digital"] ?? false; else target["new_distributingbookin_digital"] = false;
                if (lead.Contains("new_distributingbookin_audio")) target["new_distributingbookin_audio"] = lead["new_distributingbookin_audio"] ?? false; else target["new_distributingbookin_audio"] = false;
                target["new_distribution_other"] = false;
            }
        }
        #endregion
    }
}
