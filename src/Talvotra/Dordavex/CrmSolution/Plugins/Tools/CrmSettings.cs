/*
 * Loads settings from the first new_settings record: the CRM URL, the sales and call-center teams,
 * and the admin user. Each construction runs its own query, so every plugin run that builds one
 * makes a request, and any failure is rethrown as InvalidPluginExecutionException tagged with the
 * step reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Talvotra.Dordavex.CrmSolution.Plugins.Tools
{
    public class CrmSettings
    {
        public string CrmUrlWithPortAndOrgname { get; set; }
        public EntityReference CallcenterTeam { get; set; }
        public EntityReference SalesTeam { get; set; }
        public EntityReference AdminUser { get; set; }

        public CrmSettings(IOrganizationService crmService)
        {
            var step = "";
            try
            {
                step = "1";
                //generate table columns
                var allcolumns = new List<string> { "new_crmurlwithportandorgname", "new_sales_team", "new_callcenter_team", "new_adminuser" };
                
                step = "2";
                // Paging with Count 1 and PageNumber 1 asks for a single record, and NoLock reads
                // without taking shared locks.
                var query = new QueryExpression("new_settings")
                {
                    ColumnSet = new ColumnSet(allcolumns.Select(x => x.ToLower()).ToArray()),
                    PageInfo = new PagingInfo { Count = 1, PageNumber = 1 },
                    NoLock = true,
                };

                step = "3";
                var result = Util.RetrieveMultiple_Custom(crmService, query)[0];

                step = "4";
                CrmUrlWithPortAndOrgname = result.GetStringAttributeValue("new_crmurlwithportandorgname");
                // Callers rely on these references: PostИнтересQualifyLead uses SalesTeam and
                // AdminUser, and PostИнтересUpdate uses CallcenterTeam.
                SalesTeam = result.GetEntityReferenceAttributeValue("new_sales_team");
                CallcenterTeam = result.GetEntityReferenceAttributeValue("new_callcenter_team");
                AdminUser = result.GetEntityReferenceAttributeValue("new_adminuser");
            }
            catch (Exception ex) { throw new InvalidPluginExecutionException(OperationStatus.Failed, string.Format("Error on [CrmSettings] [step = '{0}']: {1}", step, ex.ToString())); }
        }
    }
}
