/*
 * Maps SharePointSiteTemplate values to SharePoint web template IDs and back. Each lookup builds a
 * fresh copy of the fixed table, so a caller can change a returned dictionary without affecting
 * later lookups. An unknown value or ID is logged and answered with null or
 * SharePointSiteTemplate.None.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Mgmt.ManagementEnums;
using Zalmevan.Office365.Mgmt.Utils;
using System.Collections.Generic;

namespace Zalmevan.Office365.Mgmt.Functions.SharePoint.Helper
{
    public class SpoTemplateHelper
    {
        //SharePoint Site templates
        //https://docs.microsoft.com/en-us/previous-versions/office/developer/sharepoint-2010/ms467231(v=office.14)
        public static Dictionary<SharePointSiteTemplate, string> GetAllSPOTemplates() => new Dictionary<SharePointSiteTemplate, string>()
        {
            { SharePointSiteTemplate.BlankSite, "STS#1"},
            { SharePointSiteTemplate.ClassicTeamSite, "STS#0"},
            { SharePointSiteTemplate.TeamSiteNoO365Group, "STS#3"},
            { SharePointSiteTemplate.TeamSiteWithO365Group, "GROUP#0"},
            { SharePointSiteTemplate.CommunicationSite, "SITEPAGEPUBLISHING#0"},
            { SharePointSiteTemplate.DocumentWorkSpace, "STS#2"},
            { SharePointSiteTemplate.DocumentCenter, "BDR#0"},
            { SharePointSiteTemplate.ProjectSite, "PROJECTSITE#0"},
            { SharePointSiteTemplate.eDiscoveryCenter, "EDISC#0"},
            { SharePointSiteTemplate.RecordsCenter, "OFFILE#1"},
            { SharePointSiteTemplate.EnterpriseSearchCenter, "SRCHCEN#0"},
            { SharePointSiteTemplate.BasicSearchCenter, "SRCHCENTERLITE#0"},
            { SharePointSiteTemplate.VisioProcessRepository, "visprus#0"},
            { SharePointSiteTemplate.PublishingPortal, "BLANKINTERNETCONTAINER#0"},
            { SharePointSiteTemplate.EnterpriseWiki, "ENTERWIKI#0"}
        };

        /// <summary>
        /// Returns null for any enum value without an entry, including SharePointSiteTemplate.None,
        /// which the table does not list.
        /// </summary>
        public static string GetSiteTemplateIDByTemplateName(SharePointSiteTemplate SharePointSiteTemplate)
        {
            Dictionary<SharePointSiteTemplate, string> siteTemplates = GetAllSPOTemplates();

            if (siteTemplates.ContainsKey(SharePointSiteTemplate))
            {
                return siteTemplates[SharePointSiteTemplate];
            }
            else
            {
                Log.Error($"TemplateId not found for SharePointSiteTemplate:{SharePointSiteTemplate}");
                return null;
            }
        }

        /// <summary>
        /// Scans the entries in table order and returns the first template whose ID matches without
        /// regard to case, so "sts#0" and "STS#0" both give ClassicTeamSite, and "VISPRUS#0"
        /// matches the lower-case entry.
        /// </summary>
        public static SharePointSiteTemplate GetSiteTemplateByTemplateID(string templateID)
        {
            Dictionary<SharePointSiteTemplate, string> siteTemplates = GetAllSPOTemplates();

            foreach(var entry in siteTemplates)
            {
                if (entry.Value.Equals(templateID, System.StringComparison.OrdinalIgnoreCase))
                {
                    return entry.Key;
                }
            }

            Log.Error($"SharePointSiteTemplate not found for TemplateID:" + templateID);
            // None signals that no entry matched, and each miss is logged.
            return SharePointSiteTemplate.None;
        }
        

    }
}
