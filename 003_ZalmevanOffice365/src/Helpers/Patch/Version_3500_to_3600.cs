/*
 * Runs one product upgrade against the database, caches, licensing and Azure app settings. The
 * static constructor builds a single shared BatchExecutionTracker, keyed by an id made from the
 * installed product version. DoPreLoadPatch hands the tracker only the report-column cache
 * clearing. DoPatch hands it the other named steps, in a fixed order, inside one try block, and
 * its finally block marks the batch done and records the serialized tracker as an app event. Each
 * step returns a bool, and several start background work and return before it ends. The two index
 * steps share one name pattern, so the indexes that get reported are the same ones that get
 * dropped.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Azure.Msol.PersistentObjects;
using Zalmevan.Office365.Azure.Msol.Operations.Reporting;
using Zalmevan.Office365.Exchange.Operations.Reporting;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zalmevan.Office365.DataContracts;
using Zalmevan.Common.Extensions;
using Newtonsoft.Json;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;
using Zalmevan.Office365.Operations.Reporter.MicrosoftGraph;
using System.Dynamic;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Version_3500_to_3600
    {
        static PerformanceTracker perfTracker;
        /// <summary>
        /// The one tracker shared by NoPatch, DoPreLoadPatch and DoPatch. Every step runs through
        /// it under a string name.
        /// </summary>
        static BatchExecutionTracker _batchExecutionTracker;
        /// <summary>
        /// Built as "Patch-" plus the product version. It is both the tracker's id and the prefix
        /// of the failure event in UpdateReportColumns.
        /// </summary>
        static string patchId;


        /// <summary>
        /// The negative lookahead matches any non-empty index name that does not begin with
        /// "indx_". For example, "ix_user_upn" matches and "indx_user_upn" does not. Both
        /// VerifyExistingIndexes and DropIndexes filter with it.
        /// </summary>
        static string patternNotMatchingOurIndexSignature = "^(?!indx_).+";

        /// <summary>
        /// Runs before the first use of any static member, so each public entry point finds patchId
        /// and the tracker already set.
        /// </summary>
        static Version_3500_to_3600()
        {
            patchId = "Patch-" + InstallationConfig.productVersion ;
            _batchExecutionTracker = new BatchExecutionTracker(patchId, false);
        }

        /// <summary>
        /// Passes straight to the tracker and runs none of the patch steps.
        /// </summary>
        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }

        public static void DoPreLoadPatch()
        {
            // Work runs only while the tracker still reports a pending task. The same guard
            // protects DoPatch.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("Preload Patching...");
                    // An exception is logged and not rethrown. Unlike DoPatch, this path neither
                    // calls Done nor records the tracker state.
                    _batchExecutionTracker.Execute("UpdateReportColumns", UpdateReportColumns, 0);

                }
                catch (Exception ex)
                {
                    Log.Exception(ex," ",true);
                }
            }
        }
        public static void DoPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    // The order matters. UpdateTableDefinitions drops and rebuilds the audit view,
                    // and DBIndexRelatedChanges rebuilds it again later. VerifyExistingDbIndexes
                    // runs just before DropIndexes, so the report captures the indexes before they
                    // are removed. Two steps reuse methods from earlier patch classes. If an
                    // exception escapes the tracker, the remaining steps in this call are skipped.
                    _batchExecutionTracker.Execute("UseStrongCrypto", DotNetUtil.UseStrongCrypto, 0);
                    _batchExecutionTracker.Execute("LogFolderSize", Version_3320_to_3400.LogFolderSize, 1);
                    _batchExecutionTracker.Execute("ReCreateUserBySubscriptionsView", ReCreateUserBySubscriptionsView, 0);
                    _batchExecutionTracker.Execute("CreateUserManagerRelationshipView", CreateUserManagerRelationshipView, 0);
                    _batchExecutionTracker.Execute("UpdateTableDefinitions", UpdateTableDefinitions, 0);
                    _batchExecutionTracker.Execute("MsolRelatedChangesForUpdate", MsolRelatedChangesForUpdate, 0);
                    _batchExecutionTracker.Execute("DBIndexRelatedChanges", DBIndexRelatedChanges, 0);
                    _batchExecutionTracker.Execute("UpdateServiceAppPermission", UpdateServiceAppPermission, 0);
                    _batchExecutionTracker.Execute("UpdateLicensedUsersInLicenseComponent", UpdateLicensedUsersInLicenseComponent, 0);
                    _batchExecutionTracker.Execute("ReCreateGroupMembersView", Version_3400_to_3500.ReCreateGroupMembersView, 0);
                    _batchExecutionTracker.Execute("SecureScoreSync", SecureScoreSync, 0);
                    _batchExecutionTracker.Execute("UpdateLicenseMaskForUsers", UpdateLicenseMaskForUsers, 0);
                    _batchExecutionTracker.Execute("UpdateDashboardMetrics", UpdateDashboardMetrics, 0);
                    _batchExecutionTracker.Execute("UpdateTenantGuidForServiceApp", UpdateTenantGuidForServiceApp, 0);
                    _batchExecutionTracker.Execute("RecomputeGroupSize", RecomputeGroupSize, 0);
                    _batchExecutionTracker.Execute("VerifyExistingDbIndexes", VerifyExistingDbIndexes, 0);
                    _batchExecutionTracker.Execute("DropIndexes", DropIndexes, 0);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex," ",true);
                }
                finally
                {
                    // Runs even after an exception, so the batch is still closed and its
                    // serialized state is recorded under a fixed event key.
                    _batchExecutionTracker.Done();
                    Tracker.UpdateAppEvent("3500-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }

        private static bool UpdateLicensedUsersInLicenseComponent()
        {
            // Reads the cached licensed-user count and copies it into both the report pack and the
            // audit pack. It then recomputes license details and deletes the cache entry. The
            // before and after snapshots are logged so the two can be compared.
            int licenseCount = CacheManager.Get<int>("o365-licensedUser-001");
            Log.Info("Before Updating LicensedUsers " + ProductCore.Essentials.License.ComputedLicenseDetails.Get().ToJsonString(false));
            Office365.Configurations.O365LicenseComponents.ReportPack.usedQuantity = licenseCount;
            Office365.Configurations.O365LicenseComponents.AuditPack.usedQuantity = licenseCount;
            ProductCore.Essentials.License.ComputedLicenseDetails.Set(true);
            CacheManager.Delete("o365-licensedUser-001");
            Log.Info("After Updating LicensedUsers " + ProductCore.Essentials.License.ComputedLicenseDetails.Get().ToJsonString(false));
            return true;
        }

        private static bool UpdateServiceAppPermission()
        {

            ServiceAppManagement serviceApp = ServiceAppManagement.GetZalmevanServiceApplicationManagement(1);

            // The result of the permission update becomes the step's result.
            return serviceApp.UpdatePermissons();
        }

        private static bool DeleteOldLogs()
        {
            // Deletes the "archive" folder under the log root. The path is logged first.
            Log.Info("LogArchive Loc:" + ProductFolder.logRoot + "/archive");
            DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.logRoot + "/archive");
            return true;
        }

        private static bool UpdateIISRecycleSetting()
        {
            //tagging job to a thread in oder to avoid sutdown of app pool while excecuting cmd
            Task.Run(() =>
            {
                Log.Info("Starting Depending Job for Patch -" + InstallationConfig.productVersion);
                // Builds the appcmd arguments that set the app pool's periodic restart time to
                // 00:00:00, the IIS setting that turns off time-based recycling.
                string cmdArguments = "set AppPool " + InstallationConfig.appPoolName + " /recycling.periodicRestart.time:00:00:00";

                int resp = ProcessUtil.ExecuteProcess(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, cmdArguments);
                // The process exit code appears only in this event and the log line below. The
                // caller never sees it.
                Tracker.UpdateAppEvent("Patch-3501-IISRecycle", resp.ToJsonString(false), resp);

                Log.Info($" Response: {resp}");
            }) ;
            // Returns true at once, before the command has run, so a failing command cannot fail
            // this step.
            return true;
        }


        private static bool ReCreateUserBySubscriptionsView()
        {
            // The view is dropped before it is created so the current definition replaces the
            // stored one.
            DBService.DropView(UserBySubscriptionsViewMap.viewName);
            UserBySubscriptionsViewMap.CreateView();
            return true;
        }

        private static bool CreateUserManagerRelationshipView()
        {
            UserManagerRelationshipViewMap.CreateView();
            return true;
        }
        private static bool SecureScoreSync()
        {
            // Queues the usage sync job through the task manager. The step reports true without
            // checking the job's outcome.
            TaskManager.Run<O365UsageSyncJob>(0, 0);
            return true;
        }

        
        public static bool UpdateLicenseMaskForUsers()
        {
            try
            {

                // Empties the subscription-to-user table first. Every row is then rebuilt from the
                // users' current license JSON.
                DBService.DeleteTableData(typeof(SubscriptionToUser));
                //First get license count > 1 users
                ProjectionList pList = Projections.ProjectionList()
                        .Add(Projections.Property("objectId"))
                        .Add(Projections.Property("assignedLicenses"))
                        .Add(Projections.Property("assignedPlans"));
                // Each row is an object[] holding objectId, the assignedLicenses JSON and the
                // assignedPlans JSON. Only tenant 1 users whose licenseCount is above zero are
                // selected.
                IList userList;
                using (ISession session = DBService.GetSession(false))
                {

                    userList = session.CreateCriteria<User>()
                        .SetProjection(pList)
                        .Add(Restrictions.Eq("tenantId", 1))
                        .Add(Restrictions.Gt("licenseCount", 0)).List();
                }
                if (userList != null)
                {
                    var listResult = userList.Cast<object[]>().ToList();
                    foreach (object[] o in listResult)
                    {
                        Guid userId = (Guid)o[0];
                        // assignedLicenses is a JSON array of objects, each with a "skuId". For
                        // example, [{"skuId":"A"},{"skuId":"B"}] inserts two SubscriptionToUser
                        // rows for this user.
                        var assignedLList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(o[1] as string);
                        var uniqueSkus = assignedLList.Select(item => new Guid(item["skuId"].ToString())).ToList();
                        foreach (Guid skuId in uniqueSkus)
                        {
                            SubscriptionToUser obj = new SubscriptionToUser(1, userId, skuId);
                            DBService.Insert(obj, false);

                        }

                        // Built from the assignedPlans array. Its licenseValueMask and
                        // suspendedLicenses values are written to the user row below.
                        AssignedPlanCollectionInfo plInfo = new AssignedPlanCollectionInfo(1,
                           JsonConvert.DeserializeObject<object[]>(o[2] as string));
                            int r;
                        using (ISession session = DBService.GetSession(false))
                        {
                            // A raw SQL update on one user row, matched by tenant 1 and objectId.
                            // Column names come from converting the property names with
                            // StringUtil. Each user gets its own session.
                            string updateQ = $"update {UserMap.tableName} set {StringUtil.CamelCaseToUnderscroreCase("licenseMask")} = {plInfo.licenseValueMask}, {StringUtil.CamelCaseToUnderscroreCase("suspendedLicenseMask")} = {plInfo.suspendedLicenses} where {StringUtil.CamelCaseToUnderscroreCase("tenantId")} =1 and {StringUtil.CamelCaseToUnderscroreCase("objectId")} ='{userId}';";

                            var q = session.CreateSQLQuery(updateQ);
                            r = q.ExecuteUpdate();
                        }
                    }
                }
                Log.Info("Updated License Masks");
            }
            catch (Exception e)
            {
                // Any exception from the query, deserialization or inserts ends the whole step
                // with false.
                Log.Exception(e);
                return false;
            }
            return true;
        }

        public static bool UpdateDashboardMetrics()
        {
            // The work runs on a separately started task. The method returns true at once, and
            // failures inside the task are only logged.
            Task task = new Task(() =>
            {
                using (ISession s = DBService.GetSession(false))
                {
                    try
                    {
                        // Counts mailboxes whose InPlaceHolds value is neither null nor empty.
                        int inPlaceHoldCount = s.Query<Mailbox>().Count(x => x.InPlaceHolds != "" && x.InPlaceHolds != null);

                        Dictionary<string, object> cmData = CacheManager.Get<Dictionary<string, object>>("o365_mailbox_stats:1");
                        // Serializes the cached "mailbox" entry and deserializes it again, turning
                        // whatever object the cache holds into a typed MailboxMetaInfo.
                        var mbxMeta = cmData["mailbox"].ToJsonString(false).DeserializeFromJson<MailboxMetaInfo>();

                        // Records the old cached value next to the fresh count, for example "3:5".
                        Tracker.UpdateAppEvent($"DashboardPatch-{InstallationConfig.productVersion}-InPlaceHold", $"{mbxMeta.InPlaceHold}:{inPlaceHoldCount}");

                        Log.Enabled($"DashboardPatch-{InstallationConfig.productVersion}-InPlaceHold :: {mbxMeta.InPlaceHold}:{inPlaceHoldCount}");

                        mbxMeta.InPlaceHold = inPlaceHoldCount;
                        cmData["mailbox"] = mbxMeta;

                        // Writes back the whole stats dictionary. Only its "mailbox" entry has
                        // changed.
                        CacheManager.Put("o365_mailbox_stats:1", cmData);

                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                    }

                }
            });
            task.Start();
            return true;
        }
        private static bool UpdateTableDefinitions()
        {
            // Maps property names to the new column type, here "text" for both entries.
            Dictionary<string, string> mapper = new Dictionary<string, string>
            {
                {"Alias","text"},
                {"EmailAddresses","text" }
            };
            string newMapXml = DbPatchHelper.UpdateColumnType(typeof(MailboxPermission), mapper);
            Tracker.UpdateAppEvent("SQLPatch-" + InstallationConfig.productVersion + "-" + "MailboxPermission", newMapXml);

            // This single-entry mapper is reused for DynamicDistributionGroup, Mailbox and
            // MailboxTrend.
            mapper = new Dictionary<string, string>
            {
                {"Alias","text"}
            };
            newMapXml = DbPatchHelper.UpdateColumnType(typeof(DynamicDistributionGroup), mapper);
            Tracker.UpdateAppEvent("SQLPatch-" + InstallationConfig.productVersion + "-" + "DynamicDistributionGroup", newMapXml);

            newMapXml = DbPatchHelper.UpdateColumnType(typeof(Mailbox), mapper);
            Tracker.UpdateAppEvent("SQLPatch-" + InstallationConfig.productVersion + "-" + "Mailbox", newMapXml);

            newMapXml = DbPatchHelper.UpdateColumnType(typeof(MailboxMessageConfiguration), new Dictionary<string, string>
            {
                {"Alias","text"},
                {"EmailAddresses","text" }
            });
            Tracker.UpdateAppEvent("SQLPatch-" + InstallationConfig.productVersion + "-" + "MailboxMessageConfiguration", newMapXml);

            newMapXml = DbPatchHelper.UpdateColumnType(typeof(MailboxTrend), mapper);
            Tracker.UpdateAppEvent("SQLPatch-" + InstallationConfig.productVersion + "-" + "MailboxTrend", newMapXml);


            newMapXml = DbPatchHelper.UpdateColumnType(typeof(MobileDevice), new Dictionary<string, string>
            {
                {"MailboxAlias","text"},
                {"EmailAddresses","text" }
            });
            Tracker.UpdateAppEvent("SQLPatch-" + InstallationConfig.productVersion + "-" + "MobileDevice", newMapXml);

            //removal is necessary,as the view contains the audir record map
            DBService.DropView(AuditRecordWithUserDetailMap.viewName);
            // The column change happens between dropping and recreating the view. The view's
            // creation result is not checked.
            newMapXml = DbPatchHelper.UpdateColumnType(typeof(AuditRecord), new Dictionary<string, string>
            {
                {"ObjectId","text"},
            });

            AuditRecordWithUserDetailMap.CreateView();
            Tracker.UpdateAppEvent("SQLPatch-" + InstallationConfig.productVersion + "-" + "AuditRecord", newMapXml);
            return true;
        }

        private static bool UpdateReportColumns()
        {
            try
            {
                Log.Info("Cleaning up updated reports...");
                // Clears the cached profiled report attributes for each listed report id, scoped
                // by tenant id.
                ProfiledReportAttributesCache.Clear(new List<int>() { 10005 }, ProfiledAttributesConfigTypes.TenantId);//'Exchange Server Properties'
                ProfiledReportAttributesCache.Clear(new List<int>() { 10681, 10682, 10683, 10684, 10685, 10686, 10687 }, ProfiledAttributesConfigTypes.TenantId);//'Microsoft 365 group sensitivity label details'
                ProfiledReportAttributesCache.Clear(new List<int>() { 10661, 10662 }, ProfiledAttributesConfigTypes.TenantId);//'M365 Group Creation Requests','M365 Group Creation Requests (Upcoming)'
                ProfiledReportAttributesCache.Clear(new List<int>() { 22001, 22002, 22003, 22004, 22011, 22012, 22013, 22014, 22015, 22021, 22022, 22023, 22024, 22031, 22032, 22033, 22034, 22045, 22046, 22047, 22048, 22056, 22057, 22058, 22059, 22060 }, ProfiledAttributesConfigTypes.TenantId);//MSOL_User reports

                return true;
            }
            catch (Exception e) 
            {
                // A failure is recorded under patchId plus "-scheduleUpdate", logged, and reported
                // as false.
                Tracker.UpdateAppEvent(patchId + "-scheduleUpdate", e.Message);
                Log.Exception(e);
                return false;
            }
        }
        private static bool MsolRelatedChangesForUpdate()
        {
            // The view result and the filter result are combined with a non-short-circuit &. The
            // collector thread starts whatever either returns.
            bool vRes = MsolUserViewMap.CreateView(-1L);
            //collector is run again because the Get-MsolUser is changed from Update-MsolUser that doesnt contain UPN Details
            bool result = UpdateReportFilters(new Dictionary<string, string> { { "User", "MsolUserView" } , { "SubscribedSku", "MsolSubscription" } });
            // The MSOL collector runs on its own thread. The step returns without waiting for it.
            new Thread(delegate () {
                MsolDataCollector.Start(1, false, null);
            }).Start();
            return vRes & result;
        }

        /// <summary>
        /// For each pair, an HQL update renames ObjectClassToFilter.objectClass from the key to the
        /// value. For example, "User" becomes "MsolUserView". Rows matching no key are left as they
        /// are.
        /// </summary>
        private static bool UpdateReportFilters(Dictionary<string, string> reportTypeMap)
        {
            try
            {
                using (ISession s = DBService.GetSession(false))
                {
                    foreach (var reportEntry in reportTypeMap)
                    {
                        //changing for the direcl entity class
                        s.CreateQuery("update ObjectClassToFilter set objectClass = :newObjectType where objectClass = :oldObjectType")
                             .SetParameter<string>("newObjectType", reportEntry.Value)
                             .SetParameter<string>("oldObjectType", reportEntry.Key)
                             .ExecuteUpdate();
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                // An exception in any rename returns false, and the pairs after it are not
                // processed.
                return false;
            }
        }


        private static bool DBIndexRelatedChanges()
        {
            // Both audit views are dropped before either is recreated.
            DBService.DropView(AuditRecordWithUserDetailMap.viewName);
            DBService.DropView(AggregatedAuditOperationWithUserDetailMap.viewName);



            // The && means the aggregated view is not created if the first view fails.
            return AuditRecordWithUserDetailMap.CreateView() && AggregatedAuditOperationWithUserDetailMap.CreateView();
        }
        #region O365_1.0.3430

        private static bool UpdateTenantGuidForServiceApp()
        {
            // If either the service app info or the first Azure app's auth info is missing, an
            // info event is recorded and the step still returns true.
            ServiceAppInfo serviceAppInfo = ServiceApplicationInfoCache.Get(1, ServiceApplicationName.ZalmeVanServiceApplication);

            if (serviceAppInfo != null)
            {
                AzureAppAuthInfo azureAppAuth = AzureAppAuthInfoCache.GetByAppName(AzureAppInfo.FirstApp.name);

                if (azureAppAuth != null)
                {
                    // Copies the tenant id and tenant name from the first Azure app's auth info.
                    // The event records the old and new tenant names, for example "old:new",
                    // before the new name is persisted.
                    serviceAppInfo.tenantGuid = azureAppAuth.tenantId;
                    Tracker.UpdateAppEvent("ServiceAppTenantGuid-" + InstallationConfig.productVersion, serviceAppInfo.tenantName + ":" + azureAppAuth.tenantName);
                    serviceAppInfo.tenantName = azureAppAuth != null ? azureAppAuth.tenantName : null;
                    ServiceApplicationInfoCache.Persist(serviceAppInfo);
                }
                else
                    Tracker.UpdateAppEvent("ServiceAppTenantGuid-" + InstallationConfig.productVersion + "-" + "Info", "FirstAppInfo Not Found");

            }
            else
                Tracker.UpdateAppEvent("ServiceAppTenantGuid-" + InstallationConfig.productVersion + "-" + "Info", "ServiceAppInfo Not Found");

            return true;
        }

        private static bool RecomputeGroupSize()
        {
            //MSOL sync was introduced, which returns 0 in missing fields. So we can use -1 hereafter to replace with actual count (post data sync version)

            int updateCount = LinkManager.RecomputeLinksAndCount(1);

            // The number of updated groups is recorded both as the event text and as its value.
            Tracker.UpdateAppEvent("Patch-RecomputeGroupSize-" + InstallationConfig.productVersion + "-" + "Info", updateCount.ToString(), updateCount);
            return true;
        }
        #endregion

        #region "DB Indexes"

        /// <summary>
        /// Only reports indexes. Nothing is changed, and the step returns true regardless of what
        /// it finds.
        /// </summary>
        public static bool VerifyExistingDbIndexes()
        {
            VerifyExistingIndexes(AuditRecordMap.tableName);
            VerifyExistingIndexes(MessageTraceMap.tableName);
            VerifyExistingIndexes(SharePointSharingMap.tableName);
            VerifyExistingIndexes(SharePointFileOperationsMap.tableName);
            VerifyExistingIndexes(SharePointMap.tableName);
            VerifyExistingIndexes(ExchangeMailboxMap.tableName);
            VerifyExistingIndexes(UserMap.tableName);
            VerifyExistingIndexes(DirectoryLinkMap.tableName);
            VerifyExistingIndexes(MsolUserMap.tableName);

            VerifyExistingIndexes(AggregatedAuditOperationMap.tableName);
            VerifyExistingIndexes(AggregatedAuditOperationOfUserMap.tableName);
            return true;
        }

            /// <summary>
            /// Drops, table by table, every index whose name matches the shared pattern. Because
            /// &amp;= does not short-circuit, every table is tried even after a failure. The result
            /// is false if any single drop returns false. Start and finish UTC times are logged and
            /// recorded as events.
            /// </summary>
            public static bool DropIndexes()
        {
            Tracker.UpdateAppEvent("DBIndexDrop-Started", DateTime.UtcNow.ToString());
            Log.Info($"DBIndexDrop-Started - {DateTime.UtcNow.ToString()}");

            bool result = DBService.DropIndexes(AuditRecordMap.tableName, patternNotMatchingOurIndexSignature, false);
            result &= DBService.DropIndexes(MessageTraceMap.tableName, patternNotMatchingOurIndexSignature, false);
            result &= DBService.DropIndexes(SharePointSharingMap.tableName, patternNotMatchingOurIndexSignature, false);
            result &= DBService.DropIndexes(SharePointFileOperationsMap.tableName, patternNotMatchingOurIndexSignature, false);
            result &= DBService.DropIndexes(SharePointMap.tableName, patternNotMatchingOurIndexSignature, false);
            result &= DBService.DropIndexes(ExchangeMailboxMap.tableName, patternNotMatchingOurIndexSignature, false);
            result &= DBService.DropIndexes(UserMap.tableName, patternNotMatchingOurIndexSignature, false);
            result &= DBService.DropIndexes(DirectoryLinkMap.tableName, patternNotMatchingOurIndexSignature, false);
            result &= DBService.DropIndexes(MsolUserMap.tableName, patternNotMatchingOurIndexSignature, false);

            result &= DBService.DropIndexes(AggregatedAuditOperationMap.tableName, patternNotMatchingOurIndexSignature, false);
            result &= DBService.DropIndexes(AggregatedAuditOperationOfUserMap.tableName, patternNotMatchingOurIndexSignature, false);

            Tracker.UpdateAppEvent("DBIndexDrop-Finished", DateTime.UtcNow.ToString());
            Log.Info($"DBIndexDrop-Finished - {DateTime.UtcNow.ToString()}");

            return result;
        }

        /// <summary>
        /// Lists a table's indexes that match the shared pattern. A null or empty list makes the
        /// ?.Count &gt; 0 test false, so nothing is recorded.
        /// </summary>
        static void VerifyExistingIndexes(string tableName)
        {
            var existingIndexes = DBService.GetIndexList(tableName, patternNotMatchingOurIndexSignature);
            if (existingIndexes?.Count > 0)
            {
                // The event text takes the form table-count-names, for example
                // "users-2-ix_a,ix_b". A notification carries only the table and the count.
                Tracker.UpdateAppEvent("3600-DBIndex-Existing", $"{tableName}-{existingIndexes.Count}-{String.Join(",", existingIndexes)}");
                Tracker.Notify("3600-Existing-DB-Index-Found", $"{tableName}-{existingIndexes.Count}");
                Log.Info("3600 - Index already exists in table: " + tableName + ", Indexes are: " + String.Join(",", existingIndexes));
            }
        }

        #endregion
    }
}
