/*
 * Runs one SharePoint/OneDrive sync pass for a tenant and reports success as a boolean. For the
 * given site it can first clear the collected tables for a full sync. A DataCollector then fetches
 * either the tenant's sites and drives or that site's drive items and permissions. Start and end
 * markers go to the SPOD custom log.
 */
using Zalmevan.Configurations;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.DataCollectionManager;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;
using Zalmevan.ProductCore.Persistence;
using System;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main.SyncJob;
using static Zalmevan.Common.Utils.Log;
using static Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main.SpodLogger;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Office365.SharePoint.SharePointPermissionReporting.Main
{
    class MainSync
    {
        /// <summary>
        /// Initialised to 0 here, but the constructor always overwrites it, with 1 when no tenant
        /// is passed.
        /// </summary>
        public int tenanId = 0;
        public bool oneDriveSync = false;

        public bool getOnlySitesAndDrives = false;

        public MainSync(int tenantId = 1, Boolean getOnlySitesAndDrives = false, bool oneDriveSync = false)
        {
            tenanId = tenantId;
            this.getOnlySitesAndDrives = getOnlySitesAndDrives;
            this.oneDriveSync = oneDriveSync;
        }

        /// <summary>
        /// Any exception is logged and turned into false, so callers only see the boolean.
        /// </summary>
        public Boolean Start<T>(T specificSite) where T : class, ISharepointAndOneDriveEntity
        {
            using (Log.LogContext.PrintLogsUsing(SpodLog.CustomLog))
            {
                try
                {
                    // This is simply the negation of getOnlySitesAndDrives and is only used as the
                    // second argument to CleanTables.
                    bool isNotOneDrive = !getOnlySitesAndDrives;

                    Log.Info("----------------------------------------------SPOD Sync Start " + specificSite.siteName + " Time " + DateTime.Now + " " + getOnlySitesAndDrives + " OneDrive " + oneDriveSync + " -------------------------------------------------------------");
                    // Captured before the flag is cleared below, so the DataCollector still
                    // receives true for this pass.
                    bool needFullSync = specificSite.doFullSync;

                    if (needFullSync)
                    {
                        Log.Info("Full Sync triggered for spod, Site:" + specificSite.siteUrl);
                        // This only resets the flag on the passed object. Whether the reset lasts
                        // depends on the caller saving it.
                        specificSite.doFullSync = false;
                        SpodSiteDriveCollector.CleanTables(tenanId, isNotOneDrive);
                        
                    }
                    DataCollector dataCollector = new DataCollector(tenanId, needFullSync, oneDriveSync);

                    // The mode is fixed at construction: either list sites and drives for the
                    // whole tenant, or collect items and permissions for specificSite.
                    if (getOnlySitesAndDrives)
                        dataCollector.GetSitesAndDrivesForTenant();
                    else
                        dataCollector.GetDriveItemsAndPermissions(specificSite);

                    Log.Info("-----------------------------------------------SPOD Sync End Time " + specificSite.siteName + " " + DateTime.Now + " " + getOnlySitesAndDrives + " OneDrive " + oneDriveSync +"------------------------------------------------------------");
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    return false;
                }
            }
        }
    }
}
