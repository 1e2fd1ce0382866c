/*
 * Reads the tenant's devices from the Azure AD Graph client one page at a time, blocking on each
 * async call, and stores each device as a Device row through MultiTenantTableManager. Test6 pages
 * through OAuth2 permission grants the same way but only logs them. Device table data is deleted
 * once, before the first insert, by feeding ClearTable's returned flag back in. Exceptions are
 * logged and not rethrown.
 */
using System;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.Office365.Util;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using Microsoft.Azure.ActiveDirectory.GraphClient.Extensions;

namespace Zalmevan.Office365.Operations.Reporter.Azure
{
    public class AzureDataRetriever
    {
        public static void Devices(int tenantId)
        {
            try
            {
                Log.Info($"T:{tenantId} Fetching Devices");
                // Starts false so that only the first device triggers a delete; if the fetch
                // returns no devices, nothing is deleted.
                bool isTableCleared = false;
                var devicesList = AzureGraphUtil.GetADClientForGraph(tenantId).Devices.ExecuteAsync().Result;
                //create the table in advance even the list is empty
                MultiTenantTableManager.CreateNewPartition<Device>(tenantId);
                int page = 0, total = 0;
                do
                {
                    var res = devicesList.CurrentPage.ToList();
                    foreach (var adObj in res)
                    {
                        // ClearTable always returns true, so later calls do nothing; for example,
                        // 3 devices give one delete and then three inserts.
                        isTableCleared = ClearTable(isTableCleared, typeof(Device));
                        var task = new Device(tenantId, adObj);
                        MultiTenantTableManager.Insert(task);
                        total++;
                    }

                    page++;
                    // The loop normally ends through this break when no more pages are reported;
                    // the while condition only stops on a null next page.
                    if (devicesList.MorePagesAvailable)
                        devicesList = devicesList.GetNextPageAsync().Result;
                    else
                        break;
                } while (devicesList != null);

                Log.Enabled($"T:{tenantId} Page: {page} TotalScanned: {total}");

                // The old partition is dropped only when at least one device was written, so an
                // empty fetch keeps the previous data.
                if (total > 0) MultiTenantTableManager.DeleteOldPartition<Device>(tenantId);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, memberLog: true);
            }
        }

        public static void Test6(int tenantId)
        {
            try
            {
                Log.Info($"T:{tenantId} Fetching Oauth2PermissionGrants");

                IPagedCollection<IOAuth2PermissionGrant> oAuth2PermissionGrantsCollection =
                    AzureGraphUtil.GetADClientForGraph(tenantId).Oauth2PermissionGrants.ExecuteAsync().Result;
                do
                {
                    var resOAuth2PermissionGrants = oAuth2PermissionGrantsCollection.CurrentPage.ToList();
                    foreach (var adObj in resOAuth2PermissionGrants)
                    {
                        // Each grant is written to the log as JSON and nothing is stored.
                        Log.Info(adObj.ToJsonString());
                    }

                    if (oAuth2PermissionGrantsCollection.MorePagesAvailable)
                        oAuth2PermissionGrantsCollection = oAuth2PermissionGrantsCollection.GetNextPageAsync().Result;
                    else
                        break;
                } while (oAuth2PermissionGrantsCollection != null);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, memberLog: true);
            }
        }

        /// <summary>
        /// Deletes data for type, and for type1 when it is given, only while the flag is false; it
        /// returns true either way so the caller can keep it as the new flag.
        /// </summary>
        private static bool ClearTable(bool isTableCleared, Type type, Type type1 = null)
        {
            if (!isTableCleared)
            {
                DBService.DeleteTableData(type, "");
                if (type1 != null)
                    DBService.DeleteTableData(type1, "");
            }

            return true;
        }
    }
}
