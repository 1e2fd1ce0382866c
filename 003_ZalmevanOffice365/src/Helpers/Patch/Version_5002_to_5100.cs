/*
 * Runs a one-off database and configuration upgrade in two phases, each made of named steps that
 * return true or false. A static BatchExecutionTracker, keyed by "Patch-" plus the product
 * version, runs every step: DoPreLoadPatch handles schema and view work, and DoPatch handles the
 * rest before marking the tracker done and recording its JSON state as an app event. NoPatch hands
 * the tracker its no-patch path instead. Most steps catch and log their own exceptions and return
 * false. A few let exceptions reach the tracker or the phase's outer catch.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config;
using Zalmevan.Office365.Azure.Msol.PersistentObjects;
using Zalmevan.Office365.Controllers;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;
using Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Zalmevan.Office365.SharePoint.PersistentObjects;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AutomatedDataCollection.JoinedSubClassMapping;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.DataBase.Pgsql;
using Zalmevan.ProductCore.DataBase.Retention;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using NHibernate;
using NHibernate.Criterion;
using Zalmevan.Office365.Deprecated;
using Newtonsoft.Json;

namespace Zalmevan.Office365.Helpers.Patch;


/// <summary>
/// Holds only static state and static steps, so every caller in the process shares one tracker and
/// one patch id.
/// </summary>
public class Version_5002_to_5100
{
    /// <summary>
    /// Built once in the static constructor. Each Execute, ExecuteAsTask, NoPatch,
    /// HasAnyPendingTask and Done call in this class goes through this one instance.
    /// </summary>
    private static BatchExecutionTracker _batchExecutionTracker;
    /// <summary>
    /// Holds only the prefix here. The static constructor appends the version, and
    /// UpdateReportColumns reuses the finished value in its error event name.
    /// </summary>
    private static string patchId = "Patch-";

    static Version_5002_to_5100()
    {
        // The field initializer has already run by this point, so the result is "Patch-" followed
        // by InstallationConfig.productVersion. The tracker on the next line is therefore built
        // with the full id, not the bare prefix.
        patchId += InstallationConfig.productVersion;
        _batchExecutionTracker = new BatchExecutionTracker(patchId, false);
    }

    /// <summary>
    /// When operations other than patching is performed, the system will move ahead without patching
    /// </summary>
    public static void NoPatch()
    {
        _batchExecutionTracker.NoPatch();
    }

    /// <summary>
    /// It must call to do preload patch as it is required to get iancluded in DbInitiation script
    /// </summary>
    public static void DoPreLoadPatch()
    {
        // Returns before logging or running anything when the tracker reports no pending task.
        if (!_batchExecutionTracker.HasAnyPendingTask()) return;
        // One try covers the whole sequence. If an Execute call throws, the steps after it in this
        // phase do not run, and the exception is only logged.
        try
        {
            Log.Info("PreLoad Patching...");
            // The first five steps reuse methods from Version_5001_to_5002 under their own step
            // names, so they run again as part of this patch id.
            _batchExecutionTracker.Execute("UpdateMailboxMessageAttributes", Version_5001_to_5002.UpdateMailboxMessageAttributes);
            _batchExecutionTracker.Execute("UpdateExternalForwardingMailboxAddresses", Version_5001_to_5002.UpdateExternalForwardingMailboxAddresses);

            _batchExecutionTracker.Execute("UpdateSpoWebAttributes", Version_5001_to_5002.UpdateSpoWebAttributes);
            _batchExecutionTracker.Execute("UpdateTeamsAttributes", Version_5001_to_5002.UpdateTeamsAttributes);
            _batchExecutionTracker.Execute("UpdateConditionalAccessPolicyColumnType", Version_5001_to_5002.UpdateConditionalAccessPolicyColumnType);
            _batchExecutionTracker.Execute("UpdateReportColumns", UpdateReportColumns);
            _batchExecutionTracker.Execute("UpdateViews", UpdateViews);
            _batchExecutionTracker.Execute("UpdateSharePointSharingOperationColType", UpdateSharePointSharingOperationColType);
            _batchExecutionTracker.Execute("PatchProfiledViewToCommonView", PatchProfiledViewToCommonView);
            _batchExecutionTracker.Execute("UpdatePURtables", UpdatePURtables);
            _batchExecutionTracker.Execute("PatchConfigurationProfileInfoTable", PatchConfigurationProfileInfoTable);
            _batchExecutionTracker.Execute("RemovePgsqlLogging", RemovePgsqlLogging);
        }
        catch (Exception ex) { Log.Exception(ex, " "); }
    }

    /// <summary>
    /// Any post patching activity
    /// </summary>
    public static void DoPatch()
    {
        // Uses the same early return as DoPreLoadPatch. In that case Done and the app-event record
        // in the finally block are also skipped.
        if (!_batchExecutionTracker.HasAnyPendingTask())
            return;

        try
        {
            Log.Info("Patching...");
            // The key passed here is "UpdateExchangeUserView10", not the method name. Other steps
            // below with a "+ n" suffix get a similarly suffixed key.
            _batchExecutionTracker.Execute("UpdateExchangeUserView" + 10, UpdateExchangeUserView);
            _batchExecutionTracker.Execute("PatchTaskDetail", PatchTaskDetail);
            _batchExecutionTracker.Execute("UpdateExchangePersistentModels", UpdateExchangePersistentModels);
            // This step, and the two others in this phase, are handed to ExecuteAsTask rather than
            // Execute.
            _batchExecutionTracker.ExecuteAsTask("PatchDeprecatedReportData", PatchDeprecatedReportData);
            _batchExecutionTracker.Execute("DeleteOldExchOmFiles", DeleteOldExchOmFiles);
            _batchExecutionTracker.ExecuteAsTask("PatchDeprecatedAlertsAndScheduler", PatchDeprecatedAlertsAndScheduler);
            _batchExecutionTracker.Execute("UpdateDataRetentionConfig", UpdateDataRetentionConfig);
            _batchExecutionTracker.Execute("UpdateServiceAppPermission", UpdateServiceAppPermission);
            _batchExecutionTracker.Execute("UpdateTeamsWithSpoSiteInfoView" + 3, UpdateTeamsWithSpoSiteInfoView);
            _batchExecutionTracker.ExecuteAsTask("UpdateTeamsSettingsStat" + 9, UpdateTeamsSettingsStat);
            _batchExecutionTracker.Execute("RecomputeAzureADLinks", RecomputeAzureADLinks);
            _batchExecutionTracker.Execute("CreateViewsForAllJoinedSubClasses" + 19, CreateViewsForAllJoinedSubClasses);
            _batchExecutionTracker.Execute("UpdateAuditRecordWithUserDetail", UpdateAuditRecordWithUserDetail);
            _batchExecutionTracker.Execute("MarkUncompletedTasks", MarkUncompletedTasks);
            _batchExecutionTracker.Execute("UpdateAlertPolicies" + 9, UpdateAlertPolicies);
			_batchExecutionTracker.Execute("UpdateTenantSecureScores" + 9, UpdateTenantSecureScores);
            _batchExecutionTracker.Execute("GetDeletedTenants", GetDeletedTenants);
        }
        catch (Exception ex) { Log.Exception(ex); }
        finally
        {
            // Runs whether the steps finished or one of them threw. The tracker is then serialised
            // with Newtonsoft.Json and stored under the event name
            // "<productVersion>-UpdateStatus-Batch".
            _batchExecutionTracker.Done();
            Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
        }
    }

    /// <summary>
    /// Acts only when the reported PostgreSQL version string equals "9.6" exactly. Any other value
    /// returns true without doing anything, and false comes back only when GetTenantsToClear
    /// throws.
    /// </summary>
    public static bool GetDeletedTenants()
    {
        if (PgsqlManager.GetPostgreSqlVersion() == "9.6")
        {
            try
            {
                TenantInfo.GetTenantsToClear();
                return true;
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Mark status of all non completed tasks from last 10 days to uncompleted
    /// </summary>
    /// <returns></returns>
    private static bool MarkUncompletedTasks()
    {
        // Writes the cutoff into the cache before calling TaskDetail.MarkUncompletedTasks, so the
        // entry is already in place during that call. Example: a run at 08:00 UTC stores 08:00 UTC
        // ten days earlier. There is no try here, so failures reach the tracker.
        CacheManager.Put(TaskDetail.persistentKey, DateTime.UtcNow.AddDays(-10));
        TaskDetail.MarkUncompletedTasks();
        return true;
    }

    private static bool RecomputeAzureADLinks()
    {
        // Creates a TestController only to call RecomputeGroupSize. It returns true whenever that
        // call does not throw.
        new TestController().RecomputeGroupSize();
        return true;
    }

    private static bool UpdateServiceAppPermission()
    {
        // Passes the service-app update's own result straight back as this step's result.
        return ServiceAppManagement.UpdateServiceAppPermissionForAllTenants(ServiceApplicationType.ZalmevanServiceApplication);
    }    

    /// <summary>
    /// Setting both PostgreSQL options to "fatal" leaves only FATAL and PANIC messages, and the
    /// statements that cause them, in the server log. A thrown exception is logged and the step
    /// reports false.
    /// </summary>
    private static bool RemovePgsqlLogging()
    {
        try{
            Dictionary<string, object> settings = new Dictionary<string, object>
            {
                {"log_min_messages", "fatal" },
                {"log_min_error_statement", "fatal" }
            };

            return PgsqlManager.UpdatePostgreSqlConfFile(settings, null);
        }catch(Exception exception)
        {
            Log.Exception(exception);
            return false;
        }
    }

    private static bool UpdateSharePointSharingOperationColType()
    {
        try
        {                                               
            // The view is dropped before it is recreated, so CreateView builds it from the current
            // column definitions. If CreateView then fails, the view stays absent and the step
            // returns false.
            DBService.DropView(SharePointSharingOperationWithUserDetailViewMap.viewName);
            SharePointSharingOperationWithUserDetailViewMap.CreateView();

            Log.Info("SharePointSharing Operation View Recreated");
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex); return false;
        }
    }
    private static bool UpdateViews()
    {
        try
        {
            // The mailbox view is created without a drop, while the three views after it are each
            // dropped first. An exception part-way through leaves the later views unbuilt.
            ExchangeMailboxViewMap.CreateView();
            DBService.DropView(SharePointWithUserDetailViewMap.viewName);
            SharePointWithUserDetailViewMap.CreateView();
            DBService.DropView(SignInAccessPolicyViewMap.viewName);
            SignInAccessPolicyViewMap.CreateView();
            DBService.DropView(RiskSignInViewMap.viewName);
            RiskSignInViewMap.CreateView();
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex); return false;
        }
    }


    private static bool UpdateExchangeUserView()
    {
        try
        {
            // The permission view is dropped first and recreated last, after the user views. This
            // mirrors the drop order, which is the order a view built on them needs.
            if (DBService.CheckViewExists(MailboxPermissionViewMap.viewName))
                DBService.DropView(MailboxPermissionViewMap.viewName);
            // Tries the materialized-view drop first and falls back to a plain view drop when that
            // returns false, so either kind of existing object is removed.
            if (!DBService.DropMaterilaizedView(ExchangeUserViewMap.viewName))
                DBService.DropView(ExchangeUserViewMap.viewName);
            // Also clears a leftover materialized view named with a "_temp" suffix. For example, a
            // view name V means V_temp is removed.
            if (DBService.CheckMaterializedViewExists(ExchangeUserViewMap.viewName + "_temp"))
                DBService.DropMaterilaizedView(ExchangeUserViewMap.viewName + "_temp");
            Log.Info("Exchange User View is Dropped..");

            // Column types change only after the dependent views are gone, because PostgreSQL
            // refuses ALTER COLUMN TYPE on a column a view uses. int8 makes the three audit
            // columns 64-bit.
            DbPatchHelper.UpdateColumnType(typeof(Mailbox), "RetentionComment", "text", false);
            DbPatchHelper.UpdateColumnType(typeof(Mailbox), "RetentionUrl", "text", false);
            DbPatchHelper.UpdateColumnType(typeof(Mailbox), new Dictionary<string, string>() { { "AuditAdmin", "int8" }, { "AuditDelegate", "int8" }, { "AuditOwner", "int8" } });
            DbPatchHelper.UpdateDefaultValueForColumn(typeof(Mailbox), "isMailboxHaveDelegatedPermission", true, false);
            Log.Info("Retention Attributes data type Updated");

            CacheManager.Put("exchange-materialized-view-created", false); // to enforce recreate mv
            DBService.DropView(MsolUserViewMap.viewName);

            MsolUserViewMap.CreateView();
            // Builds both variants of the user view, first with false and then with true.
            ExchangeUserViewMap.CreateView(false);
            ExchangeUserViewMap.CreateView(true);
            MailboxPermissionViewMap.CreateView();
            Log.Info("Exchange User View is Updated..");
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex); return false;
        }
    }

    public static bool UpdateTeamsWithSpoSiteInfoView()
	{
		try
		{
            // Creates the view without dropping it first.
            TeamsWithSpoSiteInfoViewMap.CreateView();
            Log.Info("TeamsWithSpoSiteInfoView is Created...");
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex); return false;
        }
    }


    public static bool UpdateAuditRecordWithUserDetail()
    {
        try
        {
            // Dropped first, then rebuilt, under the same view name.
            DBService.DropView(AuditRecordWithUserDetailMap.viewName);
            AuditRecordWithUserDetailMap.CreateView();
            Log.Info("AuditRecordWithUserDetail View is Created...");
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex); return false;
        }
    }

    public static bool UpdateTeamsSettingsStat()
    {
        try
        {
            // Only these two view creations go through ExceptionUtil.Try. A failure in
            // ChannelSiteViewMap.CreateView or in TaskManager.Run goes to the catch below and
            // makes the step return false.
            ExceptionUtil.Try(() => {
                TeamsMembersViewMap.CreateView();
                TeamsOwnerViewMap.CreateView();
            });
            

            ChannelSiteViewMap.CreateView();

            // Queues the SharePoint sync job with a parameter keyed by the class name,
            // "Version_5002_to_5100", with value "InvokeTeamSync". The step counts as done once
            // the job is queued.
            TaskManager.Run<SharePointSyncJob>(0,0,SyncSourceConfig.GetTaskName<SharePointSyncJob>(true),0,new Dictionary<string, object>()
            {
                [nameof(Version_5002_to_5100)]="InvokeTeamSync"
            });

            Log.Info("SharePoint sync is Invoked...");
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex); return false;
        }
    }


    /// <summary>
    /// Clears cached profiled report attributes for several groups of report ids. Every group uses
    /// the AlertsProfile config type and false.
    /// </summary>
    static bool UpdateReportColumns()
    {
        try
        {
            Log.Info("Cleaning up updated reports...");
            // If any Clear call throws, the groups after it are not cleared.
            ProfiledReportAttributesCache.Clear(new List<int>
            {
                //Changed alert column
                82072, 82073, 82074
            }, ProfiledAttributesConfigTypes.AlertsProfile, false);

            ProfiledReportAttributesCache.Clear(new List<int>
            {
                //Changed summary column
                22001, 22014, 22015, 22016, 22017, 22021, 22022, 22023, 22024, 22045, 22046, 22047, 22048, 22056, 22057,
                22058, 22059, 22060, 22061, 22062, 22122
            }, ProfiledAttributesConfigTypes.AlertsProfile, false);

            ProfiledReportAttributesCache.Clear(new List<int>
            {
                //Changed permission column
                10786, 10782
            }, ProfiledAttributesConfigTypes.AlertsProfile, false);

            ProfiledReportAttributesCache.Clear(new List<int>
            {
                //clear Guest User in admin content alert
                82071
            }, ProfiledAttributesConfigTypes.AlertsProfile, false);


            ProfiledReportAttributesCache.Clear(new List<int>
            {
                //clear Exchange mailbox
                20003, 20032
            }, ProfiledAttributesConfigTypes.AlertsProfile, false);


            ProfiledReportAttributesCache.Clear(new List<int>
            {
                //clear Mailbox permission
                30404, 30201, 30202, 30203, 30204, 30205, 30206, 30208, 30209, 30301, 30302, 30303, 30304, 30305, 30306, 30309
            }, ProfiledAttributesConfigTypes.AlertsProfile, false);

            ProfiledReportAttributesCache.Clear(new List<int>
            {
                //clear license warning
                60057
            }, ProfiledAttributesConfigTypes.AlertsProfile, false);


            ProfiledReportAttributesCache.Clear(new List<int>
            {
                //clear license warning
                1, 1006, 1003
            }, ProfiledAttributesConfigTypes.AlertsProfile, false);

            ProfiledReportAttributesCache.Clear(new List<int>
            {
                //clear group password
                60026, 60059, 60075,
            }, ProfiledAttributesConfigTypes.AlertsProfile, false);

            ProfiledReportAttributesCache.Clear(new List<int>
            {
                //clear stale files
                21001
            }, ProfiledAttributesConfigTypes.AlertsProfile, false);


        }
        catch (Exception ex)
        {
            // Records the message under "<patchId>-UpdateReportColumns-Err" before logging, so the
            // failure is visible as an app event as well as in the log.
            Tracker.UpdateAppEvent(patchId + "-UpdateReportColumns-Err", ex.Message);
            Log.Exception(ex);
            return false;
        }
        return true;
    }

    public static bool PatchTaskDetail()
    {
        // Sets default values for two columns, the second with an extra false argument. There is
        // no try, so exceptions reach the tracker.
        DbPatchHelper.UpdateDefaultValueForColumn(typeof(TaskDetail), "subTaskType", 0);
        DbPatchHelper.UpdateDefaultValueForColumn(typeof(TaskDetail), "status", 8, false);
        return true;
    }

    static bool UpdatePURtables()
    {
        try
        {
            // Writes a log line only when AppConfig.IsDevMode is set. In every other case it
            // returns true with no other effect.
            if (AppConfig.IsDevMode)
            {
                Log.Info("Start");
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
    /// This method patches pre-existing data in productcore_configuration_profile_info table to productcore_delegation_management_profile_info table
    /// </summary>
    public static bool PatchConfigurationProfileInfoTable()
    {
        try
        {
            // The old info table's presence decides the whole step. After a successful rename that
            // name no longer exists, so a later run only logs and returns true.
            if (DBService.CheckTableExists("productcore_configuration_profile_info"))
            {
                Log.Info("Patching...");

                // The target name is dropped before each rename because PostgreSQL will not rename
                // a table onto a name that is already taken. Both renames happen only when the
                // info table exists.
                DBService.DropTable("productcore_delegation_management_profile_info");
                DbPatchHelper.RenameTable("productcore_configuration_profile_info", "productcore_delegation_management_profile_info");

                DBService.DropTable("productcore_delegation_management_profile_detail");
                DbPatchHelper.RenameTable("productcore_delegation_management_profile", "productcore_delegation_management_profile_detail");

                // Moves the id-sequence key from the old entity type to the new one, so ids keep
                // counting on after the renamed rows.
                SequenceIdGenerator.PatchKey<ConfigurationProfileInfo, ManagementProfileInfo>();
            }
            else
            {
                Log.Info("Patching is skipped as relevant table not exist already!");
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex, "");
            return false;
        }
    }

    /// <summary>
    /// To add prefix to all exchange related tables
    /// By default all tables will be same as that of entity name
    /// </summary>
    public static bool UpdateExchangePersistentModels()
    {
        try
        {
            Log.Info("Updating Exchange Persistent Models");

            // For update primary key, query for Category is updated
            if (!DbPatchHelper.CheckColumnExists("office365_rws_mail_traffic_summary", "Category".CamelCaseToUnderscroreCase()))
                DbPatchHelper.RenameColumnName(typeof(MailTrafficSummary), "CategoryId".CamelCaseToUnderscroreCase(), "Category".CamelCaseToUnderscroreCase());
            else
                DbPatchHelper.DropColumn(typeof(MailTrafficSummary), "CategoryId".CamelCaseToUnderscroreCase());

            DbPatchHelper.UpdateColumnType(typeof(MailTrafficSummary), "Category".CamelCaseToUnderscroreCase(), "varchar(255)");
            // The composite key is put in place before the id column is removed, so the table
            // keeps a primary key throughout.
            DbPatchHelper.UpdatePrimaryKey("office365_rws_mail_traffic_summary",
                new List<string> { "TenantId".CamelCaseToUnderscroreCase(), "SummaryDate".CamelCaseToUnderscroreCase(), "Category".CamelCaseToUnderscroreCase(), "C1".CamelCaseToUnderscroreCase() });
            DbPatchHelper.DropColumn(typeof(MailTrafficSummary), "id");

            // For update primary key, query for Direction is updated
            DbPatchHelper.DropColumn(typeof(MailTrafficPolicy), "Direction".CamelCaseToUnderscroreCase());
            DbPatchHelper.UpdatePrimaryKey("office365_rws_mail_traffic_policy",
                new List<string> { "TenantId".CamelCaseToUnderscroreCase(), "Date".CamelCaseToUnderscroreCase(), "TransportRule".CamelCaseToUnderscroreCase(), "DlpPolicy".CamelCaseToUnderscroreCase(), "EventType".CamelCaseToUnderscroreCase(), "DirectionId".CamelCaseToUnderscroreCase() });
            DbPatchHelper.DropColumn(typeof(MailTrafficPolicy), "id");

            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex, "");
            return false;
        }
    }

    /// <summary>
    /// To fetch and populate the reformed data from the deprecated data where the data is stored in the Reformed columns
    /// </summary>
    public static bool PatchDeprecatedReportData()
    {
        try
        {
            Log.Info("Fetching table data for MailDetailATP");
            // Both types are patched from the same fixed cutoff date. The second call runs only if
            // the first does not throw.
            MailDetailATP.PatchOldData(new DateTime(2022, 1, 1));

            Log.Info("Fetching table data for MailTrafficSummary");
            MailTrafficSummary.PatchOldData(new DateTime(2022, 1, 1));
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex, "");
            return false;
        }
    }

    /// <summary>
    /// To delete old files and dirs of custom ExchOM files
    /// </summary>
    public static bool DeleteOldExchOmFiles()
    {
        try
        {
            // Builds a Windows-style path under the config root. If that folder does not exist,
            // Directory.GetDirectories throws and the step returns false.
            string oldExchOmLibPath = ProductFolder.configRoot + "\\office365\\lib\\ExchOM\\";
            Log.Info("Cleaning up old ExchOM files from the path: " + oldExchOmLibPath);

            String[] dirs = Directory.GetDirectories(oldExchOmLibPath);
            foreach (String dir in dirs)
            {
                // Any subfolder whose path ends with one of these three strings is kept. Every
                // other subfolder is deleted with retries.
                if (dir.EndsWith("203") || dir.EndsWith("205") || dir.EndsWith("300")) continue;
                Log.Info(dir);
                DirectoryUtil.DeleteDirectoryWithRetry(dir);
            }

            // Directory.GetFiles is not recursive, so only files directly inside the folder are
            // deleted.
            String[] files = Directory.GetFiles(oldExchOmLibPath);
            foreach (var file in files)
            {
                Log.Info(file);
                File.Delete(file);
            }

            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex); return false;
        }
    }

    /// <summary>
    /// Replace all deprecated report Ids in alerting and scheduling modules to new report Ids.
    /// </summary>
    public static bool PatchDeprecatedAlertsAndScheduler()
    {
        try
        {
            // Each key maps to one value. Several keys map to 0, and 10306 and 10307 share the
            // value 10328. The same map is passed to both handler calls.
            var newIdWithDeprecatedIds = new Dictionary<int, int>
            {
                // Guest user folder alert
                {10201 , 10309},

                // Inbox rule alert
                {10202 , 10308},

                // Public folder audit alert
                {10203 , 0},

                // Guest audit alert
                {10204 , 10316},

                // Guest Sharepoint activity alert
                {10205 , 0},

                //"Guest Sway activity alert"
                {10206 , 10326},

                //"Guest login alert"
                {10207 , 10332},

                //" Guest Teams activity alert"
                {10208 , 10312},

                //"Guest Exchange activity alert
                {10209 , 0},

                // "Guest permission update alert"
                {10210 , 0},

                // "Guest Forms Activity alert"
                {10211 , 0},

                // "Guest device access alert"
                {10212 , 10335},

                // "Guest PowerBI activity alert"
                {10213 , 10333},

                // "Teams policy setting alert"
                {10214 , 10239},

                // "Active Directory audit alert"
                {10215 , 10226},

                // "Exchange settings audit alert"
                {10216 , 10334},

                // "Active Directory policy alert"
                {10217 , 0},

                // "Mailbox policy alert"
                {10218 , 0},

                // "SharePoint policy alert"
                {10219 , 0},

                // "Exchange policy alert"
                {10220 , 0},

                {10221 , 0},

                {10222 , 10310},

                {10223 , 10317},

                {10224 , 10327},

                {10225 , 0},
                {10302 , 10314},

                {10303 , 10313},

                {10304 , 10324},

                {10305 , 10323},

                {10306 , 10328},

                {10307 , 10328},
            };

            Log.Info("Onholding the deprecated alerts policies...");
            // Each handler call is wrapped in its own ExceptionUtil.Try, separately from the
            // other.
            ExceptionUtil.Try(() => DeprecatedReportsHandler.ReplaceDeprecatedReportsInAlertPolicies(newIdWithDeprecatedIds));

            Log.Info("Replacing deprecated reports in schedulers...");
            ExceptionUtil.Try(() => DeprecatedReportsHandler.ReplaceDeprecatedReportsInSchedulers(newIdWithDeprecatedIds));
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex); return false;
        }
    }

    private static bool UpdateDataRetentionConfig()
    {
        try
        {
            // Only the first RetentionConfig whose ConfigName is "Email" is changed.
            RetentionConfig retentionConfig = DBService.FetchDatabaseFirstItem<RetentionConfig>(Restrictions.Eq(Projections.Property("ConfigName"), "Email"));

            // The whole table-to-date-column map is replaced rather than merged, and stored as a
            // JSON string of table names mapped to their date column.
            retentionConfig.TableNameVsColumns = new Dictionary<string, string>
                   {
                       {"office365_rws_message_trace", "received"},
                       {"office365_rws_mail_detail_atp", "date"},
                       {"office365_rws_spoof_mail_report", "date"},
                       {"office365_rws_mail_detail_spam", "date"},
                       {"office365_rws_mail_detail_malware", "date"}

                   }.ToJsonString(false);

            DBService.Update(retentionConfig);
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex); return false;
        }
    }

    public static bool PatchProfiledViewToCommonView()
    {
        try
        {
            // Maps each filter id to the profile that added it. ToDictionary throws on a duplicate
            // filterId, which the catch turns into false.
            var reportFilters = DBService.FetchDatabaseItems<ReportsFilter>(null,null,1000).Select(rf => new { key = rf.filterId, value = rf.addedBy }).ToDictionary(x => x.key, x => x.value);

            // DefaultIfEmpty makes Max return 0 when there are no filters, so the loop does not
            // run. Example: filters {1→5, 3→7} loop over i = 1, 2 and 3.
            for (int i = 1; i <= reportFilters.Keys.DefaultIfEmpty().Max(); i++)
            {
                // Matches the attribute rows of view i only.
                AbstractCriterion criterion = Restrictions.And(Restrictions.Eq("configType", (int)ProfiledAttributesConfigTypes.ReportView),Restrictions.Eq("configTypeId",i));

                //Once Due to bug delete view was not deleting view records. I delete view records of deleted views in First instance
                if (!reportFilters.ContainsKey(i))
                {
                    Log.Info($"Deleting unwanted record created in productcore_profiled_report_attributes by deleted view:{i}");
                    var deletedRecords=DBService.DeleteDatabaseItems<ProfiledReportAttributes>(criterion);
                    Log.Info($"Unwanted record deleted of the deleted view {i} in productcore_profiled_report_attributes : {deletedRecords}");
                    continue;
                }

                // Once delete action directly deletes the view instead of unbinding person from view, unwanted records were left.
                // so, those unwanted records of each deleted views should be deleted
                Log.Info($"Deleting unwanted record created in productcore_profiled_report_attributes except for view owner:{reportFilters[i]} view:{i}");
                // For view 1 in the example, rows whose profileId is not 5 are deleted and
                // profileId 5's rows are kept for the update below.
                var deletedUnwantedRecordsForContributors=DBService.DeleteDatabaseItems<ProfiledReportAttributes>(Restrictions.And(criterion,Restrictions.Not(Restrictions.Eq("profileId", reportFilters[i]))));
                Log.Info($"Unwanted record deleted of the view {i} except for the owner {reportFilters[i]} in productcore_profiled_report_attributes : {deletedUnwantedRecordsForContributors}");


                // So, after deleting unwanted data...lets update common profile id for each view

                Log.Info($"Updating the profileId of the view:{i} of the owner:{reportFilters[i]} with {0}");
                long updatedRecordCount = 0;

                using (var session = DBService.GetSession())
                {
                    ICriteria criteria = session.CreateCriteria<ProfiledReportAttributes>();
                    criteria.Add(criterion);
                    criteria.Add(Restrictions.Eq("profileId", reportFilters[i]));
                    // The interpolation produces the SET clause "profile_id = 0" (in the name's
                    // underscore form), so the owner's remaining rows move to profile 0.
                    string updateQuery = $"{nameof(ProfiledReportAttributes.profileId).CamelCaseToUnderscroreCase()} = {0}";

                    // The session is disposed right after the update, so a new session is opened
                    // for each view id.
                    updatedRecordCount = criteria.Update(updateQuery);
                }
                Log.Info($"Updated record count of the view {i} : {updatedRecordCount}");
            }


            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex); return false;
        }
    }

    public static bool SamplePatchFunction()
    {
        return true;
    }

    public static bool CreateViewsForAllJoinedSubClasses()
    {
        var generator = new JoinedSubClassMappingSqlGenerator();
        // Passes the generator's result straight back. There is no try here.
        return generator.CreateViewsForAllJoinedSubClasses();
    }

    private static bool UpdateAlertPolicies()
    {
        try
        {
            int[] regenerateAlertPolicyTemplateIds = { 12,13,15,31,38,44};
            // Only policies built from these six template ids are loaded. Each matching policy is
            // saved with its own Update call.
            var policies = DBService.FetchDatabaseItems<AlertPolicy>(Restrictions.In("templateId", regenerateAlertPolicyTemplateIds),null, 1000).ToList();

            foreach (var policy in policies)
            {
                // The report id is set on both the policy and its reportDetails, so the two stay
                // equal. Rerunning writes the same value again.
                if (policy.templateId == 12) // Email
                {
                    policy.reportId = 10323; //Updated Email Activity Report Id
                    policy.reportDetails.reportId = 10323; 
                    DBService.Update(policy);
                }
                else if (policy.templateId == 13) // External recipient email address
                {
                    // Policies that already have a server filter are left alone, so a rerun does
                    // not overwrite a filter that is already set.
                    if(policy.reportDetails.easyFilterForServer!=null)
                        continue;

                    policy.reportDetails.easyFilterForServer = new List<ReportRule>()
                                                                                           {
                                                                                               new ReportRule()
                                                                                                   {
                                                                                                       id =308016,condition = 11, value = "[0]", displayValue = ""
                                                                                                   }};

                    DBService.Update(policy);
                }
                else if (policy.templateId == 15) // File access Activity
                {
                    if(policy.reportDetails.easyFilterForServer!=null)
                        continue;

                    policy.reportDetails.easyFilterForServer=new List<ReportRule>()
                                                                           { new ReportRule() { id=305005, condition=11, value="FileAccessed", displayValue="{\"0\":\"File Accessed\"}" }};
                    DBService.Update(policy);
                }
                else if (policy.templateId == 44) // Risky Sign-ins
                {
                    // The comparison is exact and case-sensitive, so only the label "Risky
                    // sign-ins" is renamed. A rerun finds the new label and skips the policy.
                    if (!policy.label.Equals("Risky sign-ins"))
                        continue;
                    
                    policy.label = "Threat Management";
                    DBService.Update(policy);
                }
                else if (policy.templateId == 31) // Exchange mailbox permission
                {
                    var alertSettings = policy.alertSettings;
                    alertSettings = new AlertSettings()
                    {
                        type = AlertSettingsType.FetchedData,
                        comparison = AlertSettingsComparisonOperator.EqualTo,
                        count = 30,
                        duration = 30,
                        groupByAttributes = new List<string>() { "ObjectId" },
                        alertCompareToUnit = AlertCompareToUnits.specificValue,
                        comparedToOperator = AlertCompareToComparisonOperator.comparedTo,
                        alertCompareTo = AlertCompareTo.pastTimeSLoT,
                        alertRaiseMethod = AlertRaiseMethod.OncePerObject
                    };
                    // The settings are saved through alertSettingsString as JSON. Each run
                    // rewrites the same fixed values.
                    policy.alertSettingsString = alertSettings.ToJsonString(false);
                    DBService.Update(policy);
                }
                else if (policy.templateId == 38) // Group licensing
                {
                    var alertSettings = policy.alertSettings;
                    alertSettings = new AlertSettings()
                    {
                        type = AlertSettingsType.Licensing,
                        comparison = AlertSettingsComparisonOperator.GreaterThan,
                        count = 5,
                        duration = 0,
                        groupByAttributes = new List<string>() { "Site" },
                        alertCompareToUnit = AlertCompareToUnits.percent,
                        comparedToOperator = AlertCompareToComparisonOperator.increased,
                        alertCompareTo = AlertCompareTo.pastWeek,
                        alertRaiseMethod = AlertRaiseMethod.OncePerObject
                    };
                    // Same as template 31, but with licensing settings grouped by "Site" and
                    // compared as a percentage increase against the past week.
                    policy.alertSettingsString = alertSettings.ToJsonString(false);
                    DBService.Update(policy);
                }


                
            }    

            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex); return false;
        }
    }

    public static bool UpdateTenantSecureScores()
    {
        try
        {
            // float8 is PostgreSQL double precision, so both scores can hold fractional values.
            DbPatchHelper.UpdateColumnType(typeof(TenantSecureScores), "maxScore", "float8", true);
            DbPatchHelper.UpdateColumnType(typeof(TenantSecureScores), "currentScore", "float8", true);
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex); return false;
        }
    }

    public static bool UpdateSignInEventTypesCodeValues()
    {
        try
        {
            // The update runs on a started Task, and true is returned straight away. This try only
            // covers creating and starting the task, not the update's own exceptions.
            new Task(() =>
            {
                using (var session = DBService.GetSession())
                {
                    ICriteria criteria = session.CreateCriteria<AzureSignIns>();
                    criteria.Add(Restrictions.IsNull(nameof(AzureSignIns.signInEventTypesCode)));
                    // Fills every null event-type code with 0 in a single criteria update.
                    string updateQuery = $"{nameof(AzureSignIns.signInEventTypesCode).CamelCaseToUnderscroreCase()} = 0";
                    int affectedRows = criteria.Update(updateQuery);
                }
            }).Start();
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex); return false;
		}
    }

    public static bool AzureSignInsCreateIndexes()
    {
        try
        {
            // Index creation runs the same way: on a started Task, with true returned before it
            // finishes.
            new Task(() => AzureSignInsMap.CreateIndexes()).Start();
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex); return false;
        }
    }

    public static bool UpdateColumnTypesToText()
	{
        try
        {
            DbPatchHelper.UpdateColumnType(typeof(SpoList), nameof(SpoList.validationFormula), "text");
            DbPatchHelper.UpdateColumnType(typeof(SpoList), nameof(SpoList.validationMessage), "text");
            DbPatchHelper.UpdateColumnType(typeof(SpoList), nameof(SpoList.imageUrl), "text");
            // The owner view is dropped before the detailed view and rebuilt after it. The
            // description column changes type while neither view exists, since PostgreSQL blocks
            // type changes on columns a view uses.
            DBService.DropView(GroupOwnersViewMap.viewName);
            DBService.DropView(GroupsDetailedViewMap.viewName);
            DbPatchHelper.UpdateColumnType(typeof(GroupsDetails), nameof(GroupsDetails.description), "text");
            GroupsDetailedViewMap.CreateView();
            GroupOwnersViewMap.CreateView();
            // The remaining columns are widened to text with no view drop around them.
            DbPatchHelper.UpdateColumnType(typeof(MailDetailATP), nameof(MailDetailATP.Subject), "text");
            DbPatchHelper.UpdateColumnType(typeof(MailDetailMalware), nameof(MailDetailMalware.Subject), "text");
            DbPatchHelper.UpdateColumnType(typeof(MailDetailSpam), nameof(MailDetailSpam.Subject), "text");
            DbPatchHelper.UpdateColumnType(typeof(MessageTrace), nameof(MessageTrace.Subject), "text");
            DbPatchHelper.UpdateColumnType(typeof(Teams), nameof(Teams.T_onPremisesProvisioningErrors), "text");
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex); return false;
        }
	}
}
