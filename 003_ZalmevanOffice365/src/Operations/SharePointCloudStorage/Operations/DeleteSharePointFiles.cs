/*
 * Deletes entries from a tracking list on the product-level SharePoint storage site, and deletes
 * the folders those entries point to. Each public method only builds a CAML filter and passes it
 * to DeleteFilesByQuery. That method loads the matching list items and, for each one, finds the
 * tenant from the item's TenantGuid. It then removes the folder at FolderUrl on that item's site
 * if the folder exists, and finally removes the list item itself. Results and failures come back
 * as a message string, not as an exception.
 */
using Microsoft.SharePoint.Client;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Operations.SharePointCloudStorage.Configurations;
using System;
using Zalmevan.Office365.Mgmt.Functions.SharePoint;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System.Globalization;
using System.Linq;
using System.Security;

namespace Zalmevan.Office365.Operations.SharePointCloudStorage.Operations
{
    public class DeleteSharePointFiles
    {
        public static string DeleteFilesBeforeNDays(DateTime dateTime)
        {
            // The invariant culture keeps the CAML date the same whatever the server's culture.
            // IncludeTimeValue makes the comparison use the time as well as the date, so Lt
            // matches only items created strictly before the given instant.
            String dateInIso = dateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            string query = "<View><Query><Where><Lt><FieldRef Name='CreatedDateTime'/>"
                           + "<Value IncludeTimeValue='TRUE' Type='DateTime'>" + dateInIso + "</Value>" + "</Lt>"
                           + "</Where></Query></View>";
            return DeleteFilesByQuery(query);
        }

        public static string DeleteFilesByName(string name, SubModulesEnum module)
        {
            // SecurityElement.Escape stops characters such as < or & in the name from breaking the
            // CAML. The module is compared by its integer value, and an item must match both
            // conditions.
            string query = $"<View><Query><Where><And><Eq><FieldRef Name='ScheduledOrAlertsName'/>"
                           + $"<Value Type='Text'>{SecurityElement.Escape(name)}</Value></Eq>"
                           + $"<Eq><FieldRef Name='Module'/><Value Type='Number'>{(int)module}</Value></Eq></And>"
                           + "</Where></Query></View>";
            return DeleteFilesByQuery(query);
        }

        public static string DeleteAllFilesByCategory(SubModulesEnum module)
        {
            string query = $"<View><Query><Where><Eq><FieldRef Name='Module'/>" 
                           + $"<Value Type='Number'>{(int) module}</Value></Eq>" 
                           + "</Where></Query></View>";
            return DeleteFilesByQuery(query);
        }

        private static string DeleteFilesByQuery(string query)
        {
            try
            {
                var tenantId = SpoStorageHelper.GetProductLevelSiteCloudStorageId();
                var spoInfo = SpoStorageHelper.GetSpoStorageInfo(tenantId);
                var listMgmt = new SiteLevelListManagement(spoInfo.SiteTenantId, spoInfo.SiteUrl);
                ListItemCollection listItemColl = listMgmt.GetListItemUsingQuery(SpoFolderInfo.GetListName(), query);
                foreach (ListItem item in listItemColl)
                {
                    // First() throws when no tenant row has this GUID. That throw ends the loop in
                    // the catch block, but items handled before it stay deleted.
                    var tenantInfo = DBService.FetchDatabaseItems<TenantInfo>(Restrictions.Eq("TenantGuid", Guid.Parse(item["TenantGuid"].ToString())), null, 1000).First();
                    var csomMgmt = new SiteItemManagementCsom(tenantInfo.TenantId, item["SiteUrl"].ToString());
                    // The existence check lets a list item whose folder is already gone still be
                    // removed below.
                    if (csomMgmt.IsFolderExists(item["FolderUrl"].ToString()))
                    {
                        csomMgmt.DeleteFolder(item["FolderUrl"].ToString());
                        csomMgmt.Execute();
                    }
                    listMgmt.DeleteListItem(SpoFolderInfo.GetListName(), int.Parse(item["ID"].ToString()));
                    listMgmt.Execute();
                }
                // The count is the number of items the query returned, so it is only reached when
                // every one of them was processed without error.
                return $"Deletion process completed, {listItemColl.Count} items deleted.";
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error occur while deleting the old files in sharepoint site.");
                return "Error occur, Error message: " + ex.Message;
            }
        }
    }
}
