using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Mgmt.Functions.SharePoint
{
    public partial class SiteLevelGroupManagement
    {
        /// <summary>
        /// The members of the site group, each as the last segment of its claims login name
        /// (the user principal name), lower-cased; null when the group can't be read.
        /// </summary>
        public List<string> GetSiteGroupMembers()
        {
            try
            {
                UserCollection users = getterClientContext.Web.SiteGroups.GetByName(groupName).Users;
                getterClientContext.Load(users);
                getterClientContext.ExecuteQuery();
                return users.ToList().Select(user => user.LoginName?.Split('|').Last().ToLower()).Where(name => name != null).ToList();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "SiteUrl: " + siteUrl + ", GroupName: " + groupName);
                return null;
            }
        }
    }
}
