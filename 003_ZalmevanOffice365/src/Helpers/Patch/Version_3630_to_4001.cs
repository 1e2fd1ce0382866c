/*
 * Runs the one-off migration steps for the Office 365 reporting product's 4.0 database, caches and
 * settings, all through one static BatchExecutionTracker named after a patch id. Both
 * InitDatabasePatch and PerformDatabasePatch act only while the "4000DbPatch" config flag is true.
 * InitDatabasePatch drops the tenant table, updates the NHibernate schema, swaps in a tracker with
 * a timestamped id and runs the pre-load steps. PerformDatabasePatch then runs the main DoPatch
 * sequence and clears the flag, so Init must come first in the same run. Each step is a
 * parameterless bool method handed to the tracker in a fixed order, and most steps work against
 * the first tenant.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management;
using Zalmevan.Office365.Azure.Msol.Operations.Reporting;
using Zalmevan.Office365.Azure.Msol.PersistentObjects;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.Graph.TeamsSync;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Statistics.AzureAD;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Zalmevan.Office365.SharePoint.PersistentObjects;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.DataSync;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Settings;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Persister.Entity;
using NHibernate.Type;
using Filter = Zalmevan.ProductCore.Essentials.Reporting.Filter.ReportsFilter;
using ScheduledReportInfo = Zalmevan.ProductCore.Essentials.Reporting.Scheduler.ScheduledReportInfo;
using PartitionRecordInfo = Zalmevan.ProductCore.Essentials.Reporting.Util.PartitionRecordManager.PartitionRecordInfo;
using DelegationContext = Zalmevan.ProductCore.Essentials.Delegation.DelegationContext;

namespace Zalmevan.Office365.Helpers.Patch
{
    /// <summary>
    /// Holds only static members. The tracker and patchId fields are shared by every step, and most
    /// steps build their Tracker event names from patchId.
    /// </summary>
    public class Version_3630_to_4001
    {
        /// <summary>
        /// Created by the static constructor and replaced by InitDatabasePatch. DoPreLoadPatch and
        /// DoPatch route every step through whichever instance is current, and DoPatch serializes
        /// it to JSON once it finishes.
        /// </summary>
        private static BatchExecutionTracker _batchExecutionTracker;

        private static string patchId;

        /// <summary>
        /// Runs once, before any static member is first used, so NoPatch, DoPatch and the other
        /// entry points always find a tracker. The fixed id set here stays in force unless
        /// InitDatabasePatch replaces it.
        /// </summary>
        static Version_3630_to_4001()
        {
            Log.Info("Inititalizing...");
            patchId = "Patch-4.0.0.0";
            _batchExecutionTracker = new BatchExecutionTracker(patchId);
        }

        /// <summary>
        /// Only forwards to the tracker. No migration step runs.
        /// </summary>
        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }

        /// <summary>
        /// Runs the two steps that reshape profiled report attributes. They share one try, so an
        /// exception escaping the tracker skips the second step. That exception is only logged and
        /// is never rethrown to the caller.
        /// </summary>
        public static void DoPreLoadPatch()
        {
            // When the tracker reports nothing pending, neither step is handed to it.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    // The column rename in ProfiledAttributesPatch is handed to the tracker before
                    // the profiled-attribute cache entries are cleared.
                    _batchExecutionTracker.Execute("ProfiledAttributesPatch", ProfiledAttributesPatch);
                    _batchExecutionTracker.Execute("UpdateReportColumns23", UpdateReportColumns); //Version 4.0.1
                }
                catch (Exception ex)
                {
                    // Swallowed after logging, so a failed pre-load still lets InitDatabasePatch
                    // return normally.
                    Log.Exception(ex);
                }
            }
        }

        /// <summary>
        /// Hands every main migration step to the tracker in the listed order. One try wraps the
        /// whole list, so an exception thrown out of Execute skips all the steps after it. The
        /// finally block still marks the tracker done and records its state.
        /// </summary>
        public static void DoPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("Patching...");
                    // The optional integer third argument is passed straight to the tracker. Steps
                    // without it use the tracker's shorter overload.
                    _batchExecutionTracker.Execute("ReSetWinHttpConfig", Proxy.ReSetWinHttpConfig, 2);
                    // Registers tenant 1 before MultiTenantPatchDev and the partition steps, which
                    // write tenant id 1 and FirstTenantId into keys and rows.
                    _batchExecutionTracker.Execute("MultiTenantPatch", MultiTenantPatch, 10);
                    _batchExecutionTracker.Execute("MultiTenantPatchDev", MultiTenantPatchDev, 10);
                    // PartitionRecordUpgrade stores fresh PartitionRecordInfo entries whose ids
                    // are zero. PartitionRecordPatch, which follows, skips any record whose
                    // updatedId is 0.
                    _batchExecutionTracker.Execute("PartitionRecordUpgrade", PartitionRecordUpgrade, 10);
                    _batchExecutionTracker.Execute("PartitionRecordPatch2", PartitionRecordPatch, 10);
                    _batchExecutionTracker.Execute("ViewsUpdate", ViewsUpdate, 10);

                    // Rebuilds the Msol and Exchange user views and changes a column type they
                    // read.
                    _batchExecutionTracker.Execute("UpdateExchangeUserView9", UpdateExchangeUserView); //Version 4.0.1

                    _batchExecutionTracker.Execute("UpdateUserBasedViews", UpdateUserBasedViews); //Version 4.0.1

                    // Seeds TaskInfo entries from cached sync statistics before the statistics
                    // steps run.
                    _batchExecutionTracker.Execute("SyncStatPatch1", SyncStatPatch, 10);

                    // Starts the AAD data collection in the background and does not wait for it.
                    _batchExecutionTracker.Execute("PrepareAADStats", PrepareAADStats, 10);
                    _batchExecutionTracker.Execute("MsolStatsPatch", MsolStatsPatch, 10);
                    _batchExecutionTracker.Execute("ExchangeStatsPatch", ExchangeStatsPatch, 10);
                    _batchExecutionTracker.Execute("EmailStatsPatch", EmailStatsPatch, 10);
                    _batchExecutionTracker.Execute("SharePointStatsPatch", SharePointStatsPatch, 10);



                    // Runs before EmailSettingsPatch further down the same list.
                    _batchExecutionTracker.Execute("AccountDelegationPatch1", AccountDelegationPatch); //Version 4.0.1

                    _batchExecutionTracker.Execute("PatchAccountAuditTable2", PatchAccountAuditTable); //Version 4.0.1



                    _batchExecutionTracker.Execute("Update_ToPurchaseQuantity", Update_ToPurchaseQuantity); //Version 4.0.1

                    _batchExecutionTracker.Execute("ExternalUserPatch5", ExternalUserPatch); //Version 4.0.1

                    _batchExecutionTracker.Execute("UpdateGroupExternalUserCount", UpdateGroupExternalUserCount); //Version 4.0.1

                    _batchExecutionTracker.Execute("ScheduledReportInfoPatch1", ScheduledReportInfoPatch); //Version 4.0.1

                    _batchExecutionTracker.Execute("TeamsIndexCreation", TeamsIndexCreation);//Version 4.0.1

                    _batchExecutionTracker.Execute("HandleScheduledReportFileInfoTableNameChange", HandleScheduledReportFileInfoTableNameChange); //Version 4.0.1

                    // Runs after MultiTenantPatch has rewritten the mail app's
                    // authorizerProfileId, so the settings receive the updated id.
                    _batchExecutionTracker.Execute("EmailSettingsPatch", EmailSettingsPatch);

                    _batchExecutionTracker.Execute("UpdateAggregateAuditOperationWithUserDetailView", UpdateAggregateAuditOperationWithUserDetailView); //Version 4.0.1

                    _batchExecutionTracker.Execute("UpdateTeamsAddOnGuid20", UpdateTeamsAddOnGuid); //Version 4.0.1

                    // Goes through the tracker's ExecuteAsTask entry point rather than Execute, as
                    // does the SharePoint sync at the end.
                    _batchExecutionTracker.ExecuteAsTask("UpdateTeamsCommunictionTypeCode48", UpdateTeamsCommunictionTypeCode); //Version 4.0.1

                    _batchExecutionTracker.Execute("UpdateGroupsAndTeamsView3", UpdateGroupsAndTeamsView);//Version 4.0.1

                    _batchExecutionTracker.Execute("UpdateSharePointAuditColumnType", UpdateSharePointAuditColumnType);//Version 4.0.1

                    _batchExecutionTracker.Execute("UpdateDateTimeForDirObjs", UpdateDateTimeForDirObjs); //Version 4.0.1

                    _batchExecutionTracker.Execute("DeleteRemovedTables", DeleteRemovedTables); //Version 4.0.1

                    _batchExecutionTracker.Execute("DeleteDummyFolders", DeleteDummyFolders); //Version 4.0.1

                    _batchExecutionTracker.Execute("UpdateIISLogSettings", UpdateIISLogSettings); //Version 4.0.1

					// The result comes straight from the service application's permission update,
					// so a false from that call reaches the tracker.
					_batchExecutionTracker.Execute("UpdateServiceAppPermission", UpdateServiceAppPermission, 10);

                    // This step and the next check for the report_ids column, which
                    // ConvertReportIdsToReportDetails drops. Both must come before it, or they
                    // only log "ran successfully already" and change nothing.
                    _batchExecutionTracker.Execute("UpdateDefaultValueForReportsFilter", UpdateDefaultValueForReportsFilter, 1); //Version 4.0.1

                    _batchExecutionTracker.Execute("UpdateDefaultValueForSchedulerInfo", UpdateDefaultValueForSchedulerInfo, 1); //Version 4.0.1

                    // Drops the report_ids column once its data has moved, which turns the two
                    // steps above into no-ops on later runs.
                    _batchExecutionTracker.Execute("ConvertReportIdsToReportDetails", ConvertReportIdsToReportDetails, 1); //Version 4.0.1

                    _batchExecutionTracker.Execute("UpdateSignInAccessPolicyView", UpdateSignInAccessPolicyView); //Version 4.0.1



                    // Runs last and starts a SharePoint sync only when the tenant updated by
                    // MultiTenantPatch has advanced reporting turned on.
                    _batchExecutionTracker.ExecuteAsTask("SyncSharePoint", SyncSharePoint, 1);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                finally
                {
                    // Runs even after an exception, so the tracker is always closed.
                    _batchExecutionTracker.Done();

                    // The event name is the product version followed by "-UpdateStatus-Batch". Its
                    // value is the tracker serialized by Json.NET.
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }

        /// <summary>
        /// Acts only when the "4000DbPatch" flag exists and reads true, and it leaves the flag set
        /// so PerformDatabasePatch can act on it later.
        /// </summary>
        public static void InitDatabasePatch()
        {
            if (AppConfig.HasConfig("4000DbPatch") && AppConfig.ReadConfig<bool>("4000DbPatch"))
            {
                Log.Info("Performing 4000DbPatch...");
                // The tenant table is dropped before UpdateSchema runs, so the schema update finds
                // it absent.
                DBService.DropTable("office365_tenant_info");
                PersistentManager.NHibernatePersistentManager.UpdateSchema();
                // The "O" round-trip format gives each run its own id. The new tracker and all
                // later event names use that id instead of the fixed one from the static
                // constructor.
                patchId = "Patch-4.0.0.0-" + DateTime.Now.ToString("O");
                _batchExecutionTracker = new BatchExecutionTracker(patchId);
                Log.Info("PatchID: " + patchId);
                // Runs the pre-load steps on the newly created tracker.
                DoPreLoadPatch();
            }
        }

        /// <summary>
        /// Runs DoPatch and then sets the flag to false. Because DoPatch catches its own
        /// exceptions, the flag is cleared even after a failed step, and later calls do nothing.
        /// </summary>
        public static void PerformDatabasePatch()
        {
            if (AppConfig.HasConfig("4000DbPatch") && AppConfig.ReadConfig<bool>("4000DbPatch"))
            {
				Log.Info("Performing 4000DbPatch...");
                DoPatch();
                AppConfig.UpdateConfig("4000DbPatch", false);
            }
        }


        /// <summary>
        /// Records a Start event and then creates the view. Unlike several other view steps, no
        /// drop comes first.
        /// </summary>
        private static bool UpdateSignInAccessPolicyView()
        {
            Log.Info("Updating Sign In AccessPolicy View ...");
            Tracker.UpdateAppEvent(patchId + "-" + nameof(UpdateSignInAccessPolicyView), "Start");

            SignInAccessPolicyViewMap.CreateView();

            return true;
        }

        /// <summary>
        /// Creates the group and Teams membership and ownership views one after another, after
        /// recording a Start event.
        /// </summary>
        private static bool UpdateGroupsAndTeamsView()
        {
            Log.Info("Updating Teams and Groups View ...");
            Tracker.UpdateAppEvent(patchId + "-" + nameof(UpdateGroupsAndTeamsView), "Start");

            GroupsDetailedViewMap.CreateView();
            GroupOwnersViewMap.CreateView();
            TeamsMembersViewMap.CreateView();
            TeamsOwnerViewMap.CreateView();
            TeamsChannelMembersViewMap.CreateView();
            TeamsChannelOwnerViewMap.CreateView();
            TeamsPrivateChannelMemberViewMap.CreateView();

            return true;
        }
        /// <summary>
        /// UpdateColumnType returns a status string. Anything other than "OK" is recorded under
        /// "SQLPatch-&lt;version&gt;-MicrosoftTeams". The step reports success whatever the status.
        /// </summary>
        private static bool UpdateTeamsAddOnGuid()
        {
            Log.Info("Updating Teams AddOnGuid DataType from Guid to String");
            Tracker.UpdateAppEvent(patchId + "-" + nameof(UpdateTeamsAddOnGuid), "Start");

            string patchStatus = DbPatchHelper.UpdateColumnType(typeof(MicrosoftTeams),
                 new Dictionary<string, string>()
                 {
                     { nameof(MicrosoftTeams.AddOnGuid), "varchar" },
                 }
            );
            if (patchStatus != "OK")
                Tracker.UpdateAppEvent("SQLPatch-" + InstallationConfig.productVersion + "-" + nameof(MicrosoftTeams), patchStatus);
            Log.Info(" Finished alter column ScheduledReportInfo ");

            return true;
        }

        /// <summary>
        /// Sets the CommunicationTypeCode column default to 0 through DbPatchHelper. Existing rows
        /// are then updated by MicrosoftTeams.UpdateTeamsCommunictionTypeCode, whose returned row
        /// count is logged and recorded under "SQLPatch-MicrosoftTeams".
        /// </summary>
        private static bool UpdateTeamsCommunictionTypeCode()
        {
            Log.Info("Updating CommunicationTypeCode for Old Records");
            Tracker.UpdateAppEvent(patchId + "-" + nameof(UpdateTeamsCommunictionTypeCode), "Start");

            DbPatchHelper.UpdateDefaultValueForColumn(typeof(MicrosoftTeams), nameof(MicrosoftTeams.CommunicationTypeCode), (int)0);

            int updatedRowCount = MicrosoftTeams.UpdateTeamsCommunictionTypeCode();

            Log.Info($"Updated {nameof(MicrosoftTeams)} {nameof(MicrosoftTeams.CommunicationTypeCode)} : {updatedRowCount}");
            Tracker.UpdateAppEvent($"{"SQLPatch"}-{nameof(MicrosoftTeams)}", nameof(MicrosoftTeams.CommunicationTypeCode), updatedRowCount);
            return true;
        }

        /// <summary>
        /// Dropping the view first lets CreateView build it without meeting an existing view of the
        /// same name. ViewsUpdate rebuilds the same view earlier in DoPatch.
        /// </summary>
        public static bool UpdateAggregateAuditOperationWithUserDetailView()
        {
            Log.Info("Updating AggregatedAuditOPerationWithUserDetails View...");
            Tracker.UpdateAppEvent(patchId + "-" + nameof(UpdateAggregateAuditOperationWithUserDetailView), "Start");
            DBService.DropView(AggregatedAuditOperationWithUserDetailMap.viewName);
            AggregatedAuditOperationWithUserDetailMap.CreateView();

            return true;
        }

        public static bool SamplePatchFunction()
        {
            return true;
        }

        /// <summary>
        /// Reads the cached TenantInfo of the first tenant and starts SharePointSyncJob only when
        /// AdvancedReporting is set. MultiTenantPatch sets that flag when a ServiceAccountInfo row
        /// exists. The step returns true either way.
        /// </summary>
        public static bool SyncSharePoint()
        {
            if (ScopeInfoCache<TenantInfo>.Get(TenantInfo.FirstTenantId).AdvancedReporting)
            {
                Log.Info("Starting SPO Sync...");
                TaskManager.Run<SharePointSyncJob>(TenantInfo.FirstTenantId, 0);
            }
            return true;
        }

		/// <summary>
		/// Passes the service application's UpdatePermissons result through unchanged, so the
		/// tracker sees a false from it.
		/// </summary>
		private static bool UpdateServiceAppPermission()
        {
            return ServiceAppManagement.GetZalmevanServiceApplicationManagement(TenantInfo.FirstTenantId).UpdatePermissons();
        }

        /// <summary>
        /// The appcmd call runs inside Task.Run, which is not awaited, so the method returns true
        /// before the process finishes. The exit code is only logged and recorded.
        /// </summary>
        public static bool UpdateIISLogSettings()
        {
            Task.Run(() =>
            {
                Log.Info("Updating IIS Log Settings...");

                // For site S and log root L the arguments read: set site "S"
                // /logFile.directory:"L". The doubled quotes in the verbatim string produce the
                // literal quotes.
                string arguments = $@"set site ""{InstallationConfig.siteName}"" /logFile.directory:""{ProductFolder.logRoot}""";

                int response = ProcessUtil.ExecuteProcess(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, arguments, true);
                Tracker.UpdateAppEvent("Patch-" + InstallationConfig.productVersion + "-" + nameof(UpdateIISLogSettings), response.ToJsonString(), response);
                Log.Info($" Response: {response}");
            });

            return true;
        }

        /// <summary>
        /// Copies the MailSend Azure app's authorizer profile id and user email into
        /// MailAppSettings. It records "Success", "NotFound" or "Error" under the patch id.
        /// </summary>
        public static bool EmailSettingsPatch()
        {
            try
            {
                // The cache lookup runs inside ExceptionUtil.Try, and only a non-null app entry
                // counts as configured.
                bool hasMailSendConfig = ExceptionUtil.Try(() => AzureAppAuthInfoCache.GetByAppName(AzureAppInfo.MailSend.name) != null);
                if (hasMailSendConfig)
                {
                    MailAppSettings mailSettings = MailAppSettings.Get();
                    var mailAZureAppInfo = AzureAppAuthInfoCache.GetByAppName(AzureAppInfo.MailSend.name);

                    mailSettings.productAccountId = mailAZureAppInfo.authorizerProfileId;
                    mailSettings.productAccountEmail = mailAZureAppInfo.userEmail;

                    // Writes the updated settings back through MailAppSettings.Set.
                    MailAppSettings.Set(mailSettings);

                    Log.Info("MailAppSettings-Patch: " + mailSettings.ToJsonString());
                    Tracker.UpdateAppEvent(patchId + "-" + nameof(EmailSettingsPatch), "Success");
                }
                else
                {
                    Log.Info("MailAppSettings-Patch: Not Configured");//No need to patch
                    Tracker.UpdateAppEvent(patchId + "-" + nameof(EmailSettingsPatch), "NotFound");
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                Tracker.UpdateAppEvent(patchId + "-" + nameof(EmailSettingsPatch), "Error");
            }
            // Reached only through the catch block. Both the configured and the not-configured
            // paths return true.
            return false;
        }

        /// <summary>
        /// Prepare runs synchronously. ForceStart then runs on a new Task that is started but never
        /// awaited, so the step returns before collection ends.
        /// </summary>
        public static bool PrepareAADStats()
        {
            AadDataCruncher.Prepare(TenantInfo.FirstTenantId);
            new Task(() => MsolDataCollector.ForceStart(TenantInfo.FirstTenantId)).Start();
            return true;
        }

        /// <summary>
        /// Clears ProfiledReportAttributesCache entries of config type Report for a fixed list of
        /// report ids. An exception records its message under
        /// "&lt;patchId&gt;-UpdateReportColumns-Err" and makes the step return false.
        /// </summary>
        private static bool UpdateReportColumns()
        {
            try
            {
                Log.Info("Cleaning up updated reports...");

                ProfiledReportAttributesCache.Clear(
                    new List<int>
                    {
                21061,
                21062,21063,21064,21065,21066,21067,21068,21081,21082,21083,21084,21085,21086,21101,21102,21103,21104,21111,21121,21127,21122,21123,21124,21125,21126,21141,21143,21142,21151,
                21045,21044,21046,21026,21087,21027,21016,21025,21024,21028,21029,21030,21031,21032,21033,
                27403,27406,27409,27410,27408,27411,27400,27407,27401,27402,27404,27405,27238,27239,27509,27505,27501,27503,27500,27506,27502,27507,27504,27511,27510,27508,27600,27601,27602,27603,27604,27605,27234,27235,27236,27237,27228,
                21012,
                29823,29824,29825,29807,29801,29916,29902,
                20009,20000,20145,20146,20147,20148,20105,20085,20049,20050,20106,20169,20006,20007,20008,20011,20027,20104,19,20167,
                29821,29822,29903,29904,29905,29906,29907,29908,29909,29910,29915,
                30202,
                18,
                1005,
                15,
                27206,27207,27208,27209,27210,27221,27222,27223,27224,27225,27226,27227,
                22,
                20161,20162,20163,20164,20165,20166,20001,20002,20003,20004,20010,20022,20023,20024,20025,20026,20028,20029,20021,20068,20069,20065,20066,20067,20062,20063,20064,20061,20042,20043,20044,20045,20046,20047,20048,20041,20082,20083,20084,20081,20102,20103,20101,20122,20123,20124,20125,20121,20142,20143,20144,20141,
                21000,21001,21002,21011,21013,21014,21015,21021,21022,21023,21041,21042,21043,21152,
                10606,10612,
                142,10008,4, 133,143,138, 139,  147, 148
                    },
                    ProfiledAttributesConfigTypes.Report
                );
            }
            catch (Exception ex)
            {
                Tracker.UpdateAppEvent(patchId + "-" + nameof(UpdateReportColumns) + "-Err", ex.Message);
                Log.Exception(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The group-members view is dropped as a materialized view and the directory-role-member
        /// view as a plain view. Each is recreated right after its drop.
        /// </summary>
        private static bool UpdateUserBasedViews()
        {
            Log.Info("Updating GroupMemberView and DirectoryRoleMemberView...");
            Tracker.UpdateAppEvent(patchId + "-" + nameof(UpdateUserBasedViews), "Start");

            DBService.DropMaterilaizedView("office365_do_group_members_view");
            GroupMembersViewMap.CreateView();

            DBService.DropView("office365_do_directory_role_member_view");
            DirectoryRoleMemberViewMap.CreateView();

            return true;
        }
        /// <summary>
        /// Creates the Teams indexes before starting TeamsSyncJob for the first tenant.
        /// </summary>
        private static bool TeamsIndexCreation()
        {
            Log.Info("Updating External User status and Domain ...");
            Tracker.UpdateAppEvent(patchId + "-" + nameof(TeamsIndexCreation), "Start");
            TeamsMap.CreateIndexes();
            TaskManager.Run<TeamsSyncJob>(TenantInfo.FirstTenantId, 0);

            return true;
        }
        /// <summary>
        /// Sets false as the column default for isExternalUser and isGuestUser, then updates each
        /// user whose userType is "Guest". The event written at the end records the
        /// processedGuestUsers count.
        /// </summary>
        private static bool ExternalUserPatch()
        {
            Log.Info("Updating External User status and Domain ...");
            Tracker.UpdateAppEvent(patchId + "-" + nameof(ExternalUserPatch), "Start");
            DbPatchHelper.UpdateDefaultValueForColumn(typeof(User), nameof(User.isExternalUser), false);
            DbPatchHelper.UpdateDefaultValueForColumn(typeof(User), nameof(User.isGuestUser), false);

            SimpleExpression expression = Restrictions.Eq(nameof(User.userType), "Guest");
            // The third argument, 1000, is passed to FetchDatabaseItems together with the userType
            // filter.
            IEnumerable<User> guestUsers = DBService.FetchDatabaseItems<User>(expression, null, 1000);
            List<User> processedGuestUsers = new List<User>();

            foreach (User guestUser in guestUsers)
            {
                guestUser.isGuestUser = true;
                // string.Contains is ordinal and case-sensitive here, so only the exact "#EXT#@"
                // marker flags a guest as external and sets its externalDomain.
                if (guestUser.userPrincipalName.Contains("#EXT#@"))
                {
                    guestUser.isExternalUser = true;
                    guestUser.externalDomain = User.GetDomainName(guestUser.userPrincipalName);
                }
                // Each guest user is saved on its own, one update per row.
                DBService.Update(guestUser, true);
            }
            Tracker.UpdateAppEvent(patchId + "-" + nameof(ExternalUserPatch), "End", processedGuestUsers.Count());

            return true;
        }
        /// <summary>
        /// Acts only while the old office365_ table exists, which makes reruns harmless. The
        /// productcore_ table is dropped first so the rename can take its name, and any rows it
        /// held are lost.
        /// </summary>
        private static bool HandleScheduledReportFileInfoTableNameChange()
        {
            if (DBService.CheckTableExists("office365_scheduled_report_file_info"))
            {
                Log.Info($"Updating table - ScheduledReportFileInfo");
                DBService.DropTable("productcore_scheduled_report_file_info");
                DbPatchHelper.RenameTable("office365_scheduled_report_file_info", "productcore_scheduled_report_file_info");
            }
            return true;
        }
        /// <summary>
        /// Every scheduled report whose addedByScopeType is not 1 is moved to tenant scope and
        /// saved one at a time. The number of changed reports is recorded under the product
        /// version.
        /// </summary>
        public static bool ScheduledReportInfoPatch()
        {
            int tenantId = TenantInfo.FirstTenantId;
            int count = 0;
            foreach (var scheduledReportInfo in DBService.FetchDatabaseItems<ScheduledReportInfo>())
            {
                if (scheduledReportInfo.addedByScopeType != 1)
                {
                    scheduledReportInfo.addedByScopeType = Office365DelegationControl.Tenant.id;
                    scheduledReportInfo.addedByScopeId = tenantId;
                    // If Tenant.id were t and the first tenant id were 1, the stored scope would
                    // be {"sid":t,"data":1}.
                    scheduledReportInfo.dynamicScope = new Dictionary<string, object> { ["sid"] = Office365DelegationControl.Tenant.id, ["data"] = tenantId }.ToJsonString();
                    DBService.Update(scheduledReportInfo);
                    count++;
                }
            }
            Tracker.UpdateAppEvent("ScheduledReportInfoPatch-" + InstallationConfig.productVersion, count.ToString());
            return true;
        }
        public static bool UpdateGroupExternalUserCount()
        {
            Log.Info("Updating External User Count ...");
            Tracker.UpdateAppEvent(patchId + "-" + nameof(UpdateGroupExternalUserCount), "Start");

            // Passes the tenant delegation id, not a tenant row id.
            Group.UpdateExternalUserCount(Office365DelegationControl.Tenant.id);
            return true;
        }

        public static bool Update_ToPurchaseQuantity()
        {
            O365LicenseComponents.ComputeLicensedUsersQuantity();
            return true;
        }

        /// <summary>
        /// Fills module, sub-module, action and target columns of every AccountAudit row from its
        /// dash-separated actionName and its JSON description. Rows are saved in batches of 100.
        /// For example, 250 valid rows are saved as 100, 100 and then 50, and the recorded total is
        /// 250.
        /// </summary>
        public static bool PatchAccountAuditTable()
        {
            List<AccountAudit> auditEvents = new List<AccountAudit>();
            int count = 0;
            foreach (var auditEvent in DBService.FetchDatabaseItems<AccountAudit>())
            {
                try
                {
                    // An actionName such as "A-B-C" yields ModulesEnum A, SubModulesEnum B and
                    // ActionName C. With fewer than three parts, or a name that is not a member
                    // (Enum.Parse is case-sensitive), an exception is thrown. The row then reaches
                    // the catch below, its id is logged, and it is left out of the batch.
                    var moduleInfo = auditEvent.actionName.Split('-');
                    auditEvent.moduleId = (int)Enum.Parse(typeof(ModulesEnum), moduleInfo[0]);
                    auditEvent.subModuleId = (int)Enum.Parse(typeof(SubModulesEnum), moduleInfo[1]);
                    auditEvent.actionId = (int)Enum.Parse(typeof(ActionName), moduleInfo[2]);
                    // The description is expected to be a JSON object with "type" and "object"
                    // keys, and the target lookup inside it runs through ExceptionUtil.Try.
                    ExceptionUtil.Try(() =>
                    {
                        if (auditEvent.description != null)
                        {
                            var descDictionary = auditEvent.description.DeserializeFromJson<Dictionary<string, string>>();
                            // Several branches accept two type names, so descriptions written
                            // under either namespace are recognised.
                            if (descDictionary["type"].EqualsAnyOf("Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportAccessConfig", "Zalmevan.ProductCore.Essentials.Reporting.Configration.ReportAccessConfig"))
                            {
                                var reportAccessConfig = descDictionary["object"].DeserializeFromJson<ReportAccessConfig>();
                                auditEvent.targetId = reportAccessConfig.reportId.ToString();
                                auditEvent.targetName = reportAccessConfig.reportName;
                                auditEvent.targetIdType = reportAccessConfig.reportId.GetType().Name;
                            }
                            else if (descDictionary["type"] == "Zalmevan.ProductCore.Authentication.Account")
                            {
                                var account = descDictionary["object"].DeserializeFromJson<Account>();
                                auditEvent.targetId = account.id.ToString();
                                auditEvent.targetName = account.displayName;
                                auditEvent.targetIdType = account.id.GetType().Name;
                            }
                            else if (descDictionary["type"].EqualsAnyOf("Zalmevan.ProductCore.Essentials.Reporting.Scheduler.ScheduledReportInfo", "Zalmevan.Office365.PersistentObjects.ScheduledReportInfo"))
                            {
                                var scheduledReportInfo = descDictionary["object"].DeserializeFromJson<ScheduledReportInfo>();
                                auditEvent.targetId = scheduledReportInfo.id.ToString();
                                auditEvent.targetName = scheduledReportInfo.name;
                                auditEvent.targetIdType = scheduledReportInfo.id.GetType().Name;
                            }
                            else if (descDictionary["type"].EqualsAnyOf("Zalmevan.ProductCore.Essentials.Reporting.Filter.ReportsFilter", "Zalmevan.Office365.PersistentObjects.ReportsFilter"))
                            {
                                var reportsFilter = descDictionary["object"].DeserializeFromJson<Filter>();
                                auditEvent.targetId = reportsFilter.filterId.ToString();
                                auditEvent.targetName = reportsFilter.filterName;
                                auditEvent.targetIdType = reportsFilter.filterId.GetType().Name;
                            }
                            else if (descDictionary["type"].EqualsAnyOf("Zalmevan.ProductCore.Essentials.Maintenance.DiskWatcherConfig"))
                            {
                                // A disk-watcher change has no object id, so the action enum
                                // itself becomes the target: its integer value is the id and its
                                // name is the target name.
                                auditEvent.targetId = ((int)Enum.Parse(typeof(ActionName), moduleInfo[2])).ToString();
                                auditEvent.targetName = Enum.Parse(typeof(ActionName), moduleInfo[2]).ToString();
                                auditEvent.targetIdType = typeof(int).Name;
                            }
                            else
                            {
                                // Unknown types are only logged, and the row is still saved with
                                // its parsed module fields.
                                Log.Error("Unhandled Type: " + descDictionary["type"]);
                            }
                        }
                    });

                    auditEvents.Add(auditEvent);
                    // The list is replaced after each flush rather than cleared, so the batch just
                    // sent is never modified.
                    if (auditEvents.Count >= 100)
                    {
                        DBService.BulkInsertOrUpdate(auditEvents);
                        count += auditEvents.Count;
                        auditEvents = new List<AccountAudit>();
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, auditEvent.id.ToString());
                }
            }
            // Saves the final partial batch, which holds fewer than 100 rows.
            if (auditEvents.Count > 0)
            {
                DBService.BulkInsertOrUpdate(auditEvents);
                count += auditEvents.Count;
            }
            Tracker.UpdateAppEvent("PatchAccountAudit-" + InstallationConfig.productVersion, count.ToString());
            Log.Info($"Total Updated: {count}");
            return true;
        }

        /// <summary>
        /// Drops the Exchange user view and its "_temp" sibling, then drops the Msol user view
        /// before changing the type of SoonToExpireSubscription. The views are then recreated.
        /// </summary>
        public static bool UpdateExchangeUserView()
        {

            // DropMaterilaizedView returns false when it drops nothing, and only then is a plain
            // view of that name dropped. This covers whichever form the Exchange user view
            // currently has.
            if (!DBService.DropMaterilaizedView(ExchangeUserViewMap.viewName))
            {
                DBService.DropView(ExchangeUserViewMap.viewName);
            }
            DBService.DropMaterilaizedView(ExchangeUserViewMap.viewName + "_temp");
            // The Msol view is dropped before its column type changes, because PostgreSQL refuses
            // to alter the type of a column that a view uses.
            DBService.DropView(MsolUserViewMap.viewName);
            DbPatchHelper.UpdateColumnType(typeof(MsolUser), nameof(MsolUser.SoonToExpireSubscription), "text");
            Log.Info("Changed the column type of SoonToExpireSubscription to text.");
            MsolUserViewMap.CreateView();

            // The cache flag is reset to false before the Exchange view is rebuilt, once with
            // false and once with true.
            CacheManager.Put("exchange-materialized-view-created", false);
            ExchangeUserViewMap.CreateView(false);
            ExchangeUserViewMap.CreateView(true);

            Log.Info("Created ExchangeUserView after patch execution");


            return true;
        }
        public static bool AccountDelegationPatch()
        {
            try
            {
                List<int> allReportIds = new List<int>()
                {
                    1,
                };

                string reportIdsListString = new Dictionary<int, List<int>>
                {
                    { Office365DelegationControl.Tenant.id, allReportIds },
                }.ToJsonString();

                using (DelegationContext.App)
                {
                    foreach (Account allUser in AccountManager.Get().ToList())
                    {
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return false;
        }
        /// <summary>
        /// Uses the literal tenant id 1. Some jobs share a sync type, so one cached statistic seeds
        /// several TaskInfo entries. For example, "exch" feeds ExchangeSyncJob, EmailSyncJob and
        /// ExchangeUsageSyncJob.
        /// </summary>
        public static bool SyncStatPatch()
        {
            int tenantId = 1;

            SyncStatPatch(tenantId, SyncType.audit, "AuditSyncJob");
            SyncStatPatch(tenantId, SyncType.azure, "AzureSyncJob");
            SyncStatPatch(tenantId, SyncType.exch, "ExchangeSyncJob");
            SyncStatPatch(tenantId, SyncType.exch, "EmailSyncJob");
            SyncStatPatch(tenantId, SyncType.exch, "ExchangeUsageSyncJob");
            SyncStatPatch(tenantId, SyncType.o365, "O365UsageSyncJob");
            SyncStatPatch(tenantId, SyncType.o365, "UsageReportingSyncJob");
            SyncStatPatch(tenantId, SyncType.odb, "OneDriveSyncJob");
            SyncStatPatch(tenantId, SyncType.messagecenter, "MessageCenterSyncJob");
            SyncStatPatch(tenantId, SyncType.spo, "SharePointSyncJob");
            SyncStatPatch(tenantId, SyncType.spo, "SharePointUsageSyncJob");
            SyncStatPatch(tenantId, SyncType.teams, "TeamsSyncJob");
            SyncStatPatch(tenantId, SyncType.teams, "TeamsUsageSyncJob");
            SyncStatPatch(tenantId, SyncType.yammer, "YammerSyncJob");
            return true;
        }

        /// <summary>
        /// Turns one cached SyncStat into stored TaskInfo entries. A missing cache key is logged
        /// and returns false, and any exception is logged with its arguments and also returns
        /// false.
        /// </summary>
        private static bool SyncStatPatch(int tenantId, SyncType syncType, string jobName)
        {
            try
            {
                // For tenant 1 and SyncType.exch the key is "syncStat:1:exch".
                string key = $"syncStat:{tenantId}:{syncType.ToString()}";
                if (!CacheManager.HasKey(key))
                {
                    Log.Info($"No patch for {key}");
                    return false;
                }

                SyncStat syncStat = CacheManager.Get(key).ToString()?.DeserializeFromJson<SyncStat>();

                // lastRunTime is the later of the last success and the last failure. For example,
                // success at 10:00 and failure at 09:00 give 10:00. When the two times are equal
                // the failure time is taken, and it still equals the success time.
                TaskInfo taskInfo = new TaskInfo(jobName, syncStat.tenantId)
                {
                    executedBy = 0,
                    timeTaken = 0.0d,
                    lastRunTime = syncStat.lastSuccessfullSync > syncStat.lastFailedSync ? syncStat.lastSuccessfullSync : syncStat.lastFailedSync,
                    lastFailureTime = syncStat.lastFailedSync,
                    lastSucccessTime = syncStat.lastSuccessfullSync,
                    triggerCount = (int)TaskTriggers.Schedule
                };
                // The run counts as successful when the last run time equals the last success
                // time, and the result code follows from that.
                taskInfo.isLastRunSuccess = taskInfo.lastRunTime == taskInfo.lastSucccessTime;
                taskInfo.result = taskInfo.isLastRunSuccess ? (int)DataPollStatus.Success : (int)DataPollStatus.Failed;

                TableCache.Put<TaskInfo>(taskInfo, true);


                TaskInfo.TaskStore.Push(taskInfo);

                // The deep copy keeps the entry already pushed from being changed. The copy gets
                // taskId 0 and the id "<taskType>/0", and it is stored and pushed as a second
                // entry.
                taskInfo = taskInfo.DeepCopy();
                taskInfo.taskId = 0;
                taskInfo.id = $"{taskInfo.taskType}/{taskInfo.taskId}";
                TableCache.Put(taskInfo, true);
                TaskInfo.TaskStore.Push(taskInfo);

                return true;

            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"{tenantId} {syncType} {jobName}");
                return false;
            }
        }

        public static bool MsolStatsPatch()
        {
            return true;
        }

        public static bool ExchangeStatsPatch()
        {
            return true;
        }

        public static bool EmailStatsPatch()
        {
            return true;
        }

        public static bool SharePointStatsPatch()
        {
            return true;
        }

        /// <summary>
        /// Drops each audit view before recreating it, first the audit-record view and then the
        /// aggregated one.
        /// </summary>
        public static bool ViewsUpdate()
        {
            DBService.DropView(AuditRecordWithUserDetailMap.viewName);
            AuditRecordWithUserDetailMap.CreateView();

            DBService.DropView(AggregatedAuditOperationWithUserDetailMap.viewName);
            AggregatedAuditOperationWithUserDetailMap.CreateView();
            return true;
        }

        /// <summary>
        /// Moves older PartitionRecordInfo cache entries to per-tenant sub-partition maps keyed by
        /// the first tenant. An exception is logged with its cache key and the loop goes on to the
        /// next key.
        /// </summary>
        public static bool PartitionRecordPatch()
        {
            List<string> partitionRecordCacheKeys = CacheManager.GetMatchingKeys(nameof(PartitionRecordInfo));
            foreach (string key in partitionRecordCacheKeys)
            {
                try
                {
                    PartitionRecordInfo partitionRecord = CacheManager.Get<PartitionRecordInfo>(key);
                    // Records that already carry sub-partition ids are skipped, and so are records
                    // with updatedId 0, so reruns change nothing.
                    if (partitionRecord.subPartitionUpdatingId == null || partitionRecord.subPartitionUpdatingId.Count == 0)
                    {
                        if (partitionRecord.updatedId == 0)
                            continue;
                        Log.Info("Updating PartitionRecordInfo > Before: " + partitionRecord.ToJsonString());
                        partitionRecord.subPartitionUpdatingId = new();
                        // When an update is in progress, for example updatingId 700, both maps get
                        // first tenant to 700. Otherwise, for example updatedId 500, only
                        // subPartitionUpdatingId gets first tenant to 500.
                        if (partitionRecord.updatingId != 0)
                        {
                            partitionRecord.subPartitionUpdatingId[TenantInfo.FirstTenantId] = partitionRecord.updatingId;
                            partitionRecord.subPartitionProgress = new();
                            partitionRecord.subPartitionProgress[TenantInfo.FirstTenantId] = partitionRecord.updatingId;
                        }
                        else
                            partitionRecord.subPartitionUpdatingId[TenantInfo.FirstTenantId] = partitionRecord.updatedId;
                        CacheManager.Put(key, partitionRecord);
                        Log.Info("Updating PartitionRecordInfo > After: " + partitionRecord.ToJsonString());
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, key);
                }
            }
            return true;
        }

        /// <summary>
        /// Applies the partition upgrade to the tenant-detail, contact and device tables. Each gets
        /// partitionId, tenantId and objectId as its key columns.
        /// </summary>
        public static bool PartitionRecordUpgrade()
        {
            PartitionRecordUpgrade(typeof(Office365.Operations.Reporter.Azure.DirectoryObject.TenantDetail), TenantDetailsMap.tableName, new List<string> { nameof(Office365.Operations.Reporter.Azure.DirectoryObject.TenantDetail.partitionId), nameof(Office365.Operations.Reporter.Azure.DirectoryObject.TenantDetail.tenantId), nameof(Office365.Operations.Reporter.Azure.DirectoryObject.TenantDetail.objectId) });
            PartitionRecordUpgrade(typeof(Office365.Operations.Reporter.Azure.DirectoryObject.Contact), ContactMap.tableName, new List<string> { nameof(Office365.Operations.Reporter.Azure.DirectoryObject.Contact.partitionId), nameof(Office365.Operations.Reporter.Azure.DirectoryObject.Contact.tenantId), nameof(Office365.Operations.Reporter.Azure.DirectoryObject.Contact.objectId) });
            PartitionRecordUpgrade(typeof(Office365.Operations.Reporter.Azure.DirectoryObject.Device), DeviceMap.tableName, new List<string> { nameof(Office365.Operations.Reporter.Azure.DirectoryObject.Device.partitionId), nameof(Office365.Operations.Reporter.Azure.DirectoryObject.Device.tenantId), nameof(Office365.Operations.Reporter.Azure.DirectoryObject.Device.objectId) });
            return true;
        }


        /// <summary>
        /// Stores a zeroed PartitionRecordInfo under the table name, gives partitionId a default of
        /// 0 and rebuilds the primary key from the given property names.
        /// </summary>
        private static bool PartitionRecordUpgrade(Type type, string tableName, List<string> primaryKeys)
        {
            var partitionRecord = new PartitionRecordInfo();
            partitionRecord.updatingId = 0;
            partitionRecord.updatedId = 0;
            partitionRecord.Put(tableName);

            // nameof yields the plain string "partitionId", so TenantDetail's name also works for
            // the contact and device types.
            DbPatchHelper.UpdateDefaultValueForColumn(type, nameof(Operations.Reporter.Azure.DirectoryObject.TenantDetail.partitionId), 0);
            // The names are converted with CamelCaseToUnderscroreCase to match the column names
            // that UpdatePrimaryKey expects.
            primaryKeys = primaryKeys.Select(s => s.CamelCaseToUnderscroreCase()).ToList();
            DbPatchHelper.UpdatePrimaryKey(tableName, primaryKeys);
            return true;
        }

        /// <summary>
        /// Turns the single existing setup into tenant 1. The first app's auth info becomes the
        /// tenant's source, the cached tenant is filled in and saved, and the dependent caches are
        /// initialised again. The MailSend app is then tied to its technician account.
        /// </summary>
        public static bool MultiTenantPatch()
        {
            AzureAppAuthInfo azureApp = AzureAppAuthInfoCache.GetByAppName(AzureAppInfo.FirstApp.name);
            azureApp.authorizerProfileId = 1;
            azureApp.tenantSequenceId = 1;
            azureApp.updateTime = DateTime.UtcNow;

            TenantInfo.AddNewTenant(azureApp);

            // With no ServiceAccountInfo row, the advanced-reporting fields of the tenant are left
            // as they are.
            ServiceAccountInfo serviceAccountInfo = DBService.FetchDatabaseFirstItem<ServiceAccountInfo>(null);
            TenantInfo addedTenant = ScopeInfoCache<TenantInfo>.Get(1);
            if (serviceAccountInfo != null)
            {
                addedTenant.AdvancedReporting = true;
                addedTenant.CanEnableAdvancedReporting = true;
                addedTenant.ServiceAccStatus = true;
                // JustTry falls back to DateTime.MinValue when the service application lookup
                // throws.
                addedTenant.ServiceAccConfigureTime = ExceptionUtil.JustTry(() => ServiceApplicationInfoCache.Get(1, ServiceApplicationName.ZalmeVanServiceApplication).updatedOn, DateTime.MinValue);
                serviceAccountInfo.tenantName = azureApp.tenantName;
            }

            addedTenant.IsEnabled = true;
            addedTenant.SyncStatus = 1;
            // The licensed-user count comes from the report pack's used quantity as it stands
            // before Update_ToPurchaseQuantity runs later in DoPatch.
            addedTenant.LicensedUsers = O365LicenseComponents.ReportPack.usedQuantity;
            ScopeInfoCache<TenantInfo>.Update(addedTenant);

            // The tenant cache is initialised again after the update, and then the user-id and
            // advanced-reporting caches are initialised, so all three reflect the new tenant.
            ScopeInfoCache<TenantInfo>.Initialize();


            UserIdCache.Initialize(true);
            AdvancedReportingInfo.Initialize();

            AzureAppAuthInfo mailAuthInfo = AzureAppAuthInfoCache.GetByAppName(AzureAppInfo.MailSend.name);
            if (mailAuthInfo != null)
            {
                // The authorizer profile becomes the technician account found by appAuthorizerId,
                // or 1 when none is found.
                Account account = AccountManager.GetTechnicianById((long)mailAuthInfo.appAuthorizerId);
                mailAuthInfo.authorizerProfileId = account != null ? account.id : 1;
                mailAuthInfo.tenantSequenceId = 1;
                mailAuthInfo.updateTime = DateTime.UtcNow;
                AzureAppAuthInfoCache.Put(mailAuthInfo);
                AzureAppAuthInfoCache.Initialize();
            }

            return true;
        }

        /// <summary>
        /// Gives both directory-link tables a tenantId default of 1, then rebuilds their primary
        /// keys with tenant_id as the leading column. The second table reuses DirectoryLink's
        /// property names, which give the same column names through nameof.
        /// </summary>
        public static bool MultiTenantPatchDev()
        {
            DbPatchHelper.UpdateDefaultValueForColumn(typeof(DirectoryLink), nameof(DirectoryLink.tenantId), 1);

            DbPatchHelper.UpdateDefaultValueForColumn(typeof(DirectoryLinkModification), nameof(DirectoryLinkModification.tenantId), 1);

            DbPatchHelper.UpdatePrimaryKey(DirectoryObject.GetTableName(typeof(DirectoryLink)),
                new() { nameof(DirectoryLink.tenantId).CamelCaseToUnderscroreCase(), nameof(DirectoryLink.associationType).CamelCaseToUnderscroreCase(), nameof(DirectoryLink.sourceObjectId).CamelCaseToUnderscroreCase(), nameof(DirectoryLink.targetObjectId).CamelCaseToUnderscroreCase() });
            DbPatchHelper.UpdatePrimaryKey(DirectoryObject.GetTableName(typeof(DirectoryLinkModification)),
                new() { nameof(DirectoryLink.tenantId).CamelCaseToUnderscroreCase(), nameof(DirectoryLink.associationType).CamelCaseToUnderscroreCase(), nameof(DirectoryLink.sourceObjectId).CamelCaseToUnderscroreCase(), nameof(DirectoryLink.targetObjectId).CamelCaseToUnderscroreCase() });

            return true;
        }

        /// <summary>
        /// Works only while the old report_id column exists, which lets it run more than once. An
        /// existing config_type_id column is dropped so report_id can be renamed to it, and every
        /// row's config_type is then set to 10.
        /// </summary>
        private static bool ProfiledAttributesPatch()
        {
            if (DbPatchHelper.CheckColumnExists("productcore_profiled_report_attributes", "report_id"))
            {

                DbPatchHelper.DropColumn(typeof(ProfiledReportAttributes), "config_type_id");
                Log.Info("Dropping created columns for config_type_id done");
                DbPatchHelper.RenameColumnName(typeof(ProfiledReportAttributes), "report_id", "config_type_id");
                Log.Info("Renaming done for config_type_id done");
                UpdateConfigTypeForReports(typeof(ProfiledReportAttributes), "config_type", 10);
            }
            else
            {
                Log.Info("This code ran successfully already");
            }

            return true;
        }

        /// <summary>
        /// Takes the table name from NHibernate class metadata and runs an update without a WHERE
        /// clause, so every row gets the value. For example, "config_type" with 10 gives "update
        /// &lt;table&gt; set config_type=10". Failures are logged and return false.
        /// </summary>
        public static bool UpdateConfigTypeForReports(Type entityType, string columnName, int columnValue)
        {
            try
            {
                using (ISession session = DBService.GetSession())
                {
                    AbstractEntityPersister aep = (AbstractEntityPersister)PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(entityType);
                    var strQuery = $"update {aep.TableName} set {columnName}={columnValue}";

                    ISQLQuery sqlQuery = (ISQLQuery)session.CreateSQLQuery(strQuery);
                    int result = sqlQuery.ExecuteUpdate();
                    Log.Info("Updated configType to 10 ie., for Reports");
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Moves each scheduled report's report_ids list and filter rules into a
        /// reportsDetailsObject map, saves all the entities and drops report_ids. The column check
        /// at the start makes a rerun return true at once.
        /// </summary>
        public static bool ConvertReportIdsToReportDetails()
        {
            try
            {
                if (!DbPatchHelper.CheckColumnExists("productcore_scheduled_report_info", "report_ids"))
                {
                    Log.Info("This patch code ran successfully already");
                    return true;
                }

                using (ISession session = DBService.GetSession())
                {
                    AbstractEntityPersister aep = (AbstractEntityPersister)PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(typeof(ScheduledReportInfo));
                    // Raw SQL reads report_ids and filter directly from the table alongside each
                    // id.
                    var strQuery = $"select id,report_ids,filter from {aep.TableName}";

                    var result = session.CreateSQLQuery(strQuery).List<object>();

                    Log.Info(" Result " + result.ToJsonString());
                    List<object[]> oldSchedulersInfoList = result.Cast<object[]>().ToList();

                    Log.Info("oldSchedulersInfoList " + oldSchedulersInfoList.ToJsonString());
                    List<ScheduledReportInfo> schedulerInfoListToUpdate = session.CreateCriteria<ScheduledReportInfo>().List<ScheduledReportInfo>().ToList();
                    foreach (object[] oldSchedulerInfo in oldSchedulersInfoList)
                    {
                        // The cast assumes the id column comes back as an int.
                        int id = (int)oldSchedulerInfo[0];
                        var oldReportIds = JsonConvert.DeserializeObject<List<int>>((string)oldSchedulerInfo[1]);
                        // Null, empty or unparsable filter JSON gives null, and the report details
                        // are then built without rules.
                        var oldReportRules = ExceptionUtil.JustTry(() =>
                        {
                            string rulesString = oldSchedulerInfo[2]?.ToString();
                            if (!string.IsNullOrEmpty(rulesString))
                            {
                                return JsonConvert.DeserializeObject<List<ReportRule>>(rulesString);
                            }
                            return null;
                        }, null);

                        Dictionary<int, ReportDetails> reportsDetailsObject = new Dictionary<int, ReportDetails>();
                        // For example, report_ids "[3,7]" give two ReportDetails keyed 3 and 7,
                        // both with intelligentFilterStatus -1 and the same rule list. A repeated
                        // id makes Dictionary.Add throw, and the catch returns false before the
                        // column is dropped.
                        foreach (int reportId in oldReportIds)
                        {
                            ReportDetails reportDetails = new ReportDetails()
                            {
                                reportId = reportId,
                                intelligentFilterStatus = -1
                            };
                            if (oldReportRules != null)
                            {
                                reportDetails.unSavedFilterRules = oldReportRules;
                            }
                            reportsDetailsObject.Add(reportId, reportDetails);
                        }
                        // Entities with no matching raw row are saved unchanged by the bulk write
                        // below.
                        foreach (ScheduledReportInfo schedulerInfo in schedulerInfoListToUpdate)
                        {
                            if (schedulerInfo.id == id)
                            {
                                schedulerInfo.reportsDetailsObject = reportsDetailsObject;
                                schedulerInfo.filter = null;
                            }
                        }
                    }
                    DBService.BulkInsertOrUpdate(schedulerInfoListToUpdate);

                    Log.Info($"ReportsFilter saveToOtherReports default value updated to {schedulerInfoListToUpdate.Count} values {schedulerInfoListToUpdate.ToJsonString()}");
                    // The column is dropped only after the bulk save succeeds.
                    DbPatchHelper.DropColumn(typeof(ScheduledReportInfo), "report_ids");
                    Log.Info($"report_ids column removed");
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Runs only while report_ids still exists. It sets the visibility default to 1 and marks
        /// every filter linked through ObjectClassToFilter with saveToOtherReports = true.
        /// </summary>
        public static bool UpdateDefaultValueForReportsFilter()
        {
            try
            {
                if (!DbPatchHelper.CheckColumnExists("productcore_scheduled_report_info", "report_ids"))
                {
                    Log.Info("This patch code ran successfully already");
                    return true;
                }

                DbPatchHelper.UpdateDefaultValueForColumn(typeof(Filter), nameof(Filter.visibility), 1);
                Log.Info($"ReportsFilter {nameof(Filter.visibility)} default updated to {1}");

                using (ISession session = DBService.GetSession())
                {
                    // The HQL query collects the filter ids of every ObjectClassToFilter row, and
                    // the criteria below loads those filters.
                    string hql = "select filterId from ObjectClassToFilter";
                    List<int> filterIdsOfScheduledReportsFilter = session.CreateQuery(hql).List<int>().ToList();
                    List<Filter> listToUpdate = session.CreateCriteria<Filter>()
                                                       .Add(Restrictions.In(nameof(Filter.filterId), filterIdsOfScheduledReportsFilter))
                                                       .List<Filter>().ToList();

                    foreach (var filter in listToUpdate)
                    {
                        filter.saveToOtherReports = true;
                    }

                    DBService.BulkInsertOrUpdate(listToUpdate);

                    Log.Info($"ReportsFilter saveToOtherReports default value updated to {listToUpdate.Count} values {listToUpdate.ToJsonString()}");
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Guarded by the same report_ids check. It sets column defaults for subscribeStatus
        /// (Enabled), appendMasterSummary (true) and intelligentFilterStatus (-1).
        /// </summary>
        public static bool UpdateDefaultValueForSchedulerInfo()
        {
            try
            {
                if (!DbPatchHelper.CheckColumnExists("productcore_scheduled_report_info", "report_ids"))
                {
                    Log.Info("This patch code ran successfully already");
                    return true;
                }

                DbPatchHelper.UpdateDefaultValueForColumn(typeof(ScheduledReportInfo), nameof(ScheduledReportInfo.subscribeStatus), ConfigStatus.Enabled);
                DbPatchHelper.UpdateDefaultValueForColumn(typeof(ScheduledReportInfo), nameof(ScheduledReportInfo.appendMasterSummary), true);
                DbPatchHelper.UpdateDefaultValueForColumn(typeof(ScheduledReportInfo), nameof(ScheduledReportInfo.intelligentFilterStatus), -1);

                Log.Info($"Update default value for {nameof(ScheduledReportInfo.subscribeStatus)} and {nameof(ScheduledReportInfo.appendMasterSummary)}, and {nameof(ScheduledReportInfo.intelligentFilterStatus)} done.");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Changes the SharePoint activity EventData column to text. An exception is logged and
        /// returns false.
        /// </summary>
        public static bool UpdateSharePointAuditColumnType()
        {
            try
            {
                DbPatchHelper.UpdateColumnType(typeof(Operations.Activity.Schema.SharePoint), nameof(Operations.Activity.Schema.SharePoint.EventData), "text");
                Log.Info($"Updated the column {nameof(Operations.Activity.Schema.SharePoint)}.{nameof(Operations.Activity.Schema.SharePoint.EventData)} to Text");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Changes SpoWeb.associatedOwnerGroup to text and returns false when an exception is
        /// logged.
        /// </summary>
        public static bool UpdateSharePointSiteColumnType()
        {
            try
            {
                DbPatchHelper.UpdateColumnType(typeof(SpoWeb), nameof(SpoWeb.associatedOwnerGroup), "text");
                Log.Info($"Updated the column {nameof(SpoWeb)}.{nameof(SpoWeb.associatedOwnerGroup)} to Text");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        public static bool DeleteRemovedTables()
        {
            DBService.DropTable("webportal_tenant_info2");
            return true;
        }

        /// <summary>
        /// Removes a fixed set of folders at the root of C: only when they are empty, so folders
        /// with content stay.
        /// </summary>
        public static bool DeleteDummyFolders()
        {
            DirectoryUtil.DeleteIfEmpty(@"C:/security");
            DirectoryUtil.DeleteIfEmpty(@"C:/authentication");
            DirectoryUtil.DeleteIfEmpty(@"C:/database");
            DirectoryUtil.DeleteIfEmpty(@"C:/persistence");
            // The file is deleted first so the essentials folder can be empty when DeleteIfEmpty
            // checks it.
            FileUtil.DeleteFile(@"C:/essentials/registration.info");
            DirectoryUtil.DeleteIfEmpty(@"C:/essentials");
            DirectoryUtil.DeleteIfEmpty(@"C:/office365");
            DirectoryUtil.DeleteIfEmpty(@"C:/webportal");
            DirectoryUtil.DeleteIfEmpty(@"C:/website");
            return true;
        }

        /// <summary>
        /// Converts the deletion and last-directory-sync timestamps of users, contacts and groups
        /// from the PostgreSQL server time zone to UTC. The six updates run in one session, and
        /// each row count is logged and recorded under "SQLPatch-&lt;Type&gt;".
        /// </summary>
        public static bool UpdateDateTimeForDirObjs()
        {
            try
            {
                // In dev mode the step returns false without touching any row.
                if (AppConfig.IsDevMode)
                    return false;

                // For a timestamp without time zone, the first AT TIME ZONE reads the value as
                // server-zone local time and the second gives its UTC wall time. With a server
                // zone of +05:30, 10:00 becomes 04:30. Rows holding '0001-01-01 00:00:00' are
                // excluded, so that value stays unshifted.
                String updateDeletionTimestamp =
@$"UPDATE {DirectoryObject.GetTableName(typeof(User))} SET 
                                    {nameof(User.deletionTimestamp).CamelCaseToUnderscroreCase()} = ({nameof(User.deletionTimestamp).CamelCaseToUnderscroreCase()} AT TIME ZONE (SELECT current_setting('TIMEZONE')) AT TIME ZONE 'UTC') 
                                where {nameof(User.deletionTimestamp).CamelCaseToUnderscroreCase()} !='0001-01-01 00:00:00'";
                String updateLastDirSyncTime =
@$"UPDATE {DirectoryObject.GetTableName(typeof(User))} SET 
                                    {nameof(User.lastDirSyncTime).CamelCaseToUnderscroreCase()} = ({nameof(User.lastDirSyncTime).CamelCaseToUnderscroreCase()} AT TIME ZONE (SELECT current_setting('TIMEZONE')) AT TIME ZONE 'UTC')
                                where {nameof(User.lastDirSyncTime).CamelCaseToUnderscroreCase()} !='0001-01-01 00:00:00'";

                // Uses User's property names for the contact table, which nameof turns into the
                // same column names.
                String updateContactDeletionTimestamp =
@$"UPDATE {DirectoryObject.GetTableName(typeof(Contact))} SET 
                                    {nameof(User.deletionTimestamp).CamelCaseToUnderscroreCase()} = ({nameof(User.deletionTimestamp).CamelCaseToUnderscroreCase()} AT TIME ZONE (SELECT current_setting('TIMEZONE')) AT TIME ZONE 'UTC')
                            where {nameof(User.deletionTimestamp).CamelCaseToUnderscroreCase()} !='0001-01-01 00:00:00'";
                String updateContacLastDirSyncTime =
@$"UPDATE {DirectoryObject.GetTableName(typeof(Contact))} SET 
                                    {nameof(User.lastDirSyncTime).CamelCaseToUnderscroreCase()} = ({nameof(User.lastDirSyncTime).CamelCaseToUnderscroreCase()} AT TIME ZONE (SELECT current_setting('TIMEZONE')) AT TIME ZONE 'UTC')
                            where {nameof(User.lastDirSyncTime).CamelCaseToUnderscroreCase()} !='0001-01-01 00:00:00'";


                // Same conversion for the group table, again through User's property names.
                String updateGroupDeletionTimestamp =
                    $@"UPDATE {DirectoryObject.GetTableName(typeof(Group))} SET 
                                    {nameof(User.deletionTimestamp).CamelCaseToUnderscroreCase()} = ({nameof(User.deletionTimestamp).CamelCaseToUnderscroreCase()} AT TIME ZONE (SELECT current_setting('TIMEZONE')) AT TIME ZONE 'UTC')
                            where {nameof(User.deletionTimestamp).CamelCaseToUnderscroreCase()} !='0001-01-01 00:00:00'";
                String updateGroupLastDirSyncTime =
                    $@"UPDATE {DirectoryObject.GetTableName(typeof(Group))} SET 
                                    {nameof(User.lastDirSyncTime).CamelCaseToUnderscroreCase()} = ({nameof(User.lastDirSyncTime).CamelCaseToUnderscroreCase()} AT TIME ZONE (SELECT current_setting('TIMEZONE')) AT TIME ZONE 'UTC')
                            where {nameof(User.lastDirSyncTime).CamelCaseToUnderscroreCase()} !='0001-01-01 00:00:00'";

                using (ISession session = DBService.GetSession())
                {

                    // The updates run in this order: user deletion time, user sync time, then
                    // contacts, then groups. An exception stops the rest, and the catch returns
                    // false.
                    var sqlQuery = session.CreateSQLQuery(updateDeletionTimestamp);
                    int updatedRowCount = sqlQuery.ExecuteUpdate();
                    Log.Info($"Updated {nameof(User)} {nameof(User.deletionTimestamp)} : {updatedRowCount}");
                    Tracker.UpdateAppEvent($"{"SQLPatch"}-{nameof(User)}", nameof(User.deletionTimestamp), updatedRowCount);

                    sqlQuery = session.CreateSQLQuery(updateLastDirSyncTime);
                    updatedRowCount = sqlQuery.ExecuteUpdate();
                    Log.Info($"Updated {nameof(User)} {nameof(User.lastDirSyncTime)}: {updatedRowCount}");
                    Tracker.UpdateAppEvent($"{"SQLPatch"}-{nameof(User)}", nameof(User.lastDirSyncTime), updatedRowCount);


                    sqlQuery = session.CreateSQLQuery(updateContactDeletionTimestamp);
                    updatedRowCount = sqlQuery.ExecuteUpdate();
                    Log.Info($"Updated {nameof(Contact)} {nameof(Contact.deletionTimestamp)} : {updatedRowCount}");
                    Tracker.UpdateAppEvent($"{"SQLPatch"}-{nameof(Contact)}", nameof(Contact.deletionTimestamp), updatedRowCount);

                    sqlQuery = session.CreateSQLQuery(updateContacLastDirSyncTime);
                    updatedRowCount = sqlQuery.ExecuteUpdate();
                    Log.Info($"Updated {nameof(Contact)} {nameof(Contact.lastDirSyncTime)} : {updatedRowCount}");
                    Tracker.UpdateAppEvent($"{"SQLPatch"}-{nameof(Contact)}", nameof(Contact.lastDirSyncTime), updatedRowCount);


                    sqlQuery = session.CreateSQLQuery(updateGroupDeletionTimestamp);
                    updatedRowCount = sqlQuery.ExecuteUpdate();
                    Log.Info($"Updated {nameof(Group)} {nameof(Group.deletionTimestamp)}: {updatedRowCount}");
                    Tracker.UpdateAppEvent($"{"SQLPatch"}-{nameof(Group)}", nameof(Group.deletionTimestamp), updatedRowCount);

                    sqlQuery = session.CreateSQLQuery(updateGroupLastDirSyncTime);
                    updatedRowCount = sqlQuery.ExecuteUpdate();
                    Log.Info($"Updated {nameof(Group)} {nameof(Group.lastDirSyncTime)}: {updatedRowCount}");
                    Tracker.UpdateAppEvent($"{"SQLPatch"}-{nameof(Group)}", nameof(Group.lastDirSyncTime), updatedRowCount);
                }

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
