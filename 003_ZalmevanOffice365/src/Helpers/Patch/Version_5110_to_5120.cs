/*
 * Applies one version's upgrade steps as named tasks that return a boolean, all run through one
 * static BatchExecutionTracker that the static constructor builds from the version-based patch id.
 * DoPreLoadPatch and DoPatch each start only when the tracker reports a pending task. The first
 * runs the report-cache clearing step. The second runs seven steps in a fixed order, one of them
 * borrowed from Version_5100_to_5110. Five of those steps catch their own exceptions and report
 * failure as false. DoPatch closes the tracker and sends its serialized state as an app event in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Newtonsoft.Json;

using Zalmevan.Configurations;
using Zalmevan.Common.Utils;

using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

using Zalmevan.Office365.Operations.Activity.Configurations;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Version_5110_to_5120
    {
        /// <summary>
        /// Shared by all methods of the class and assigned once in the static constructor; every
        /// task below runs through it.
        /// </summary>
        private static BatchExecutionTracker _batchExecutionTracker = null;
        /// <summary>
        /// Static field initializers run before the static constructor body, so patchId is already
        /// set when the tracker is built. Each patch class uses the same expression, so every class
        /// in one install gets the same id: "Patch-" followed by the installed product version.
        /// </summary>
        private static string patchId = "Patch-" + InstallationConfig.productVersion;
        static Version_5110_to_5120()
        {
            _batchExecutionTracker = new BatchExecutionTracker(patchId);
        }

        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }

        public static void DoPreLoadPatch()
        {
            // With nothing pending, the method returns at once without logging or running the
            // step.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    _batchExecutionTracker.Execute("UpdateReportColumns", UpdateReportColumns);
                }
                catch (Exception e)
                {
                    // Exceptions that get past the task are logged and swallowed, so callers of
                    // the preload stage never see them.
                    Log.Exception(e, " ");
                }
            }
        }

        public static void DoPatch()
        {
            // Same guard as the preload stage; when nothing is pending, the finally block below is
            // also skipped, so no status event is sent.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("Patching...");

                    // The steps run in the listed order inside a single try block, so an exception
                    // escaping any Execute call skips every later step in this run.
                    _batchExecutionTracker.Execute("SetSignInsEventTypeSetting", SetSignInsEventTypeSetting);
                    _batchExecutionTracker.Execute("UpdateAuditAggregatedUptoDate", UpdateAuditAggregatedUptoDate);
                    _batchExecutionTracker.Execute("HideAuditBannerForOldTenants", HideAuditBannerForOldTenants);
                    _batchExecutionTracker.Execute("UpdateServiceAppPermission", UpdateServiceAppPermission);
                    _batchExecutionTracker.Execute("DeleteDeprecatedExchomFiles", DeleteDeprecatedExchomFiles);
                    _batchExecutionTracker.Execute("UpdateColumnTypeToTextandRecreateView", UpdateColumnTypeToTextandRecreateView);
                    // Reuses the previous version's method but runs it under this class's tracker,
                    // with the task name "UpdateAzureAuthInfoPrimaryKey".
                    _batchExecutionTracker.Execute("UpdateAzureAuthInfoPrimaryKey", Version_5100_to_5110.UpdateAzureAuthInfoPrimaryKey);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
                finally
                {
                    // Runs whether the steps finished or one threw, so the tracker is closed and
                    // reported in both cases. The event name is the product version plus
                    // "-UpdateStatus-Batch", and the payload is the tracker serialized to JSON by
                    // Newtonsoft.
                    _batchExecutionTracker.Done();
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch",
                                            JsonConvert.SerializeObject(_batchExecutionTracker),
                                            null, null);
                }
            }
        }
        private static bool SetSignInsEventTypeSetting()
        {
            // There is no try block here: the helper's boolean becomes the task result directly,
            // and anything it throws propagates to Execute or to the catch in DoPatch.
            return AzureSignInsSettings.ModifySignInsEventTypeSettingStatus(0, true);
        }

        private static bool UpdateServiceAppPermission()
        {
            // Like the step above, this returns the helper's result unchanged and lets its
            // exceptions propagate to the caller.
            return ServiceAppManagement.UpdateServiceAppPermissionForAllTenants(Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config.ServiceApplicationType.ZalmevanServiceApplication);
        }

        private static bool UpdateAuditAggregatedUptoDate()
        {
            try {
                // Walks every id returned for the argument true. If any tenant throws, the loop
                // stops: tenants already written keep their new info, the rest are not touched,
                // and the task returns false.
                List<int> tenantIds = TenantInfo.GetAllTenantIds(true);

                foreach (int tenantId in tenantIds) {
                    DateTime creationTime = AuditRecord.GetLatestCreationTime(tenantId);
                    // ToLocalTime treats an Unspecified-kind value as UTC and leaves a Local one
                    // unchanged, so the stored time is in the server's local zone. The second
                    // constructor argument is left at its type's default value.
                    AuditLogAggregationInfo info = new AuditLogAggregationInfo(tenantId, default, creationTime.ToLocalTime());
                    AuditLogAggregationInfo.Put(info);
                }
                return true;
            } catch (Exception ex) {
                Log.Exception(ex);
                return false;
            }
        }

        private static bool HideAuditBannerForOldTenants()
        {
            try {
                List<int> tenantIds = TenantInfo.GetAllTenantIds(true);

                foreach (int tenantId in tenantIds) {
                    // Sets the banner flag to false for each tenant. As above, an exception stops
                    // the loop and leaves the tenants before it updated.
                    AuditBackgroundSyncInfo.UpdateShowAuditBackgroundSyncBannerStatus(tenantId, false);
                }
                return true;
            } catch (Exception ex) {
                Log.Exception(ex);
                return false;
            }
        }

        private static bool UpdateReportColumns()
        {
            try
            {
                // Each Clear call below takes a one-element list of report ids, the
                // GenerationSample config type and false. The calls are separate, so a throw in
                // the first skips the second.
                Log.Info("Cleaning up updated reports...");

                /////////////////////// Added Columns --- Start //////////////////////////////

                //Admin risk condition policy
                ProfiledReportAttributesCache.Clear(new List<int>() { 60098 }, 
                                                    ProfiledAttributesConfigTypes.GenerationSample, false);
                //Admin risk condition policy - executives
                ProfiledReportAttributesCache.Clear(new List<int>() { 29830 }, 
                                                    ProfiledAttributesConfigTypes.GenerationSample, false);

                /////////////////////// Added Columns --- End ////////////////////////////////
            }
            catch (Exception e)
            {
                // The failure is also sent as an app event named from patchId ("Patch-" plus the
                // version plus "-UpdateReportColumns-Err"), carrying only the exception message.
                Tracker.UpdateAppEvent(patchId + "-UpdateReportColumns-Err", e.Message);
                Log.Exception(e);
                return false;
            }

            return true;
        }

        private static bool DeleteDeprecatedExchomFiles()
        {
            try
            {
                var root = ProductFolder.configRoot + @"\office365";
                // With configRoot as the base, the scanned folder is configRoot followed by
                // \office365\lib\ExchOM\, including the trailing backslash.
                var path = root+ @"\lib\ExchOM\";
                Log.Info("Cleaning up old ExchOM files from the path: " + path);
                // GetDirectories lists only immediate subfolders, as full paths. It throws if the
                // folder is missing, and the catch turns that into a false result.
                var folders = Directory.GetDirectories(path);
                foreach (var folder in folders) 
                {
                    // EndsWith tests the end of the full path, so a subfolder whose name ends in
                    // one of the three suffixes matches, for example a name ending in 1203 as well
                    // as one ending in 203.
                    if(folder.EndsWith("203") || folder.EndsWith("205") || folder.EndsWith("300")) 
                    {
                        Log.Info(folder);
                        // If this deletion throws, the loop stops, later matching folders stay,
                        // and the task returns false.
                        DirectoryUtil.DeleteDirectoryWithRetry(folder);
                    }

                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        private static bool UpdateColumnTypeToTextandRecreateView()
        {
            try
            {
                // The list holds each persistent type touched in the callback, including the two
                // view types that are dropped and recreated there. It is passed to
                // RebuildViewsOnTable together with that callback.
                List<Type> types = new List<Type>();
                types.Add(typeof(AzureSignIns));
                types.Add(typeof(AzureActiveDirectory));
                types.Add(typeof(ComplianceDLPExchange));
                types.Add(typeof(ComplianceDLPSharePoint));
                types.Add(typeof(ExchangeItem));
                types.Add(typeof(Zalmevan.Office365.Exchange.PersistentObjects.DynamicDistributionGroup));
                types.Add(typeof(Zalmevan.Office365.Operations.Activity.Schema.SharePoint));
                types.Add(typeof(SharePointSharingOperation));
                types.Add(typeof(Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.GroupsDetails));
                types.Add(typeof(TeamsPrivateChannelMemberView));
                types.Add(typeof(ChannelSiteView));

                DBService.RebuildViewsOnTable(types, () => {
                    // Update Column Type in Customized Columns - start
                    DbPatchHelper.UpdateColumnType(typeof(AzureSignIns), "userAgent", "text", false);
                    // Each UpdateColumnType call names a type and a column, sets the column type
                    // to text and passes false. The columns are changed one at a time, in this
                    // order.
                    DbPatchHelper.UpdateColumnType(typeof(AzureSignIns), "T_failedEnforcedGrantControls", "text", false);
                    DbPatchHelper.UpdateColumnType(typeof(AzureSignIns), "T_failedEnforcedSessionControls", "text", false);
                    DbPatchHelper.UpdateColumnType(typeof(AzureSignIns), "T_signInEventTypes", "text", false);
                    DbPatchHelper.UpdateColumnType(typeof(AzureSignIns), "T_networkNames", "text", false);

                    DbPatchHelper.UpdateColumnType(typeof(AzureActiveDirectory), "T_assignedLicenses", "text", false);

                    DbPatchHelper.UpdateColumnType(typeof(ComplianceDLPExchange), "Subject", "text", false);

                    DbPatchHelper.UpdateColumnType(typeof(ComplianceDLPSharePoint), "T_From", "text", false);
                    DbPatchHelper.UpdateColumnType(typeof(ComplianceDLPSharePoint), "T_SensitiveInformationTypeName", "text", false);
                    DbPatchHelper.UpdateColumnType(typeof(ComplianceDLPSharePoint), "T_SensitiveType", "text", false);
                    DbPatchHelper.UpdateColumnType(typeof(ComplianceDLPSharePoint), "T_RuleId", "text", false);
                    DbPatchHelper.UpdateColumnType(typeof(ComplianceDLPSharePoint), "T_RuleName", "text", false);
                    DbPatchHelper.UpdateColumnType(typeof(ComplianceDLPSharePoint), "T_severity", "text", false);

                    DbPatchHelper.UpdateColumnType(typeof(ExchangeItem), "ItemSubject", "text", false);

                    DbPatchHelper.UpdateColumnType(typeof(Zalmevan.Office365.Exchange.PersistentObjects.DynamicDistributionGroup), "Notes", "text", false);

                    DbPatchHelper.UpdateColumnType(typeof(Zalmevan.Office365.Operations.Activity.Schema.SharePoint), "T_appAccessContext", "text", false);

                    DbPatchHelper.UpdateColumnType(typeof(SharePointSharingOperation), "T_appAccessContext", "text", false);

                    DbPatchHelper.UpdateColumnType(typeof(Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.GroupsDetails), "description", "text", false);

                    // Each view is dropped by its mapped name before CreateView runs, so the new
                    // definition starts with no existing view of that name. Both CreateView calls
                    // pass -1.
                    DBService.DropView(TeamsPrivateChannelMemberViewMap.viewName);
                    TeamsPrivateChannelMemberViewMap.CreateView(-1);

                    DBService.DropView(ChannelSiteViewMap.viewName);
                    ChannelSiteViewMap.CreateView(-1);

                });

                // Reached only when RebuildViewsOnTable returns without throwing. Any exception
                // that reaches this method ends in the catch below, which returns false.
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
    }
}
