/*
 * Runs a saved report schedule and delivers its files. Quartz fires Execute, which passes the run
 * to TaskManager; Start and the on-demand entry points (TriggerNow, DownloadReport, NotifyReport)
 * all lead into ExportNow. ExportNow checks hold status, the creator, the tenant and report
 * access, exports each report into a dated folder and drops empty results when asked. It records
 * file rows and then notifies by email or Teams (optionally through a SharePoint upload), uploads
 * only, or zips, before cleaning up and finishing the current task. The ScheduledReportInfo
 * instance is mutated along the way and carries shared state between the helpers: folder paths,
 * the zip container, the upload outcome and the per-step progress quota, which must be filled
 * before export, notify and upload read it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Exporter;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Scheduler;
using Zalmevan.Common.Constants;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Notification.Schema;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Notification.Execution;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.EmailHandler.Notify;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Operation;
using Zalmevan.ProductCore.Essentials.Office365Handler;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.SharePoint;
using Zalmevan.ProductCore.Essentials.TeamsBot.Notify;
using Zalmevan.Common;
using Microsoft.AspNetCore.Mvc;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.HeadlessChrome;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.Essentials.EmailHandler.DataContract;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Messenger;
using CsvHelper.Configuration;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;
using Cronos;
using System.Linq.Expressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using IO = System.IO;

namespace Zalmevan.ProductCore.Essentials.Reporting.Scheduler
{
    /// <summary>
    /// Serves both as a Quartz job, fired by a trigger, and as a periodic task, through which
    /// TaskManager reaches the access-check and next-run delegates and the CanStart/Start pair.
    /// </summary>
    public class ScheduledReportJob : IJob, IPeriodicTask
    {
        /// <summary>
        /// Does not export inline. It reads the schedule record that was stored in the job data map
        /// under "data", refuses schedules that are paused or marked incorrectConfig, and hands the
        /// run to TaskManager.Run under the schedule id and name. Failures come back as a faulted
        /// Task rather than a thrown exception.
        /// </summary>
        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                JobDataMap dataMap = context.JobDetail.JobDataMap;
                // A missing "data" entry is logged and reported as a faulted task, so the trigger
                // sees a failure without the job throwing.
                if (!dataMap.ContainsKey("data"))
                {
                    Log.Error("Job data not found");
                    return Task.FromException(new Exception("Job data not found"));
                }

                // A value of the wrong type fails this cast, and the catch below turns it into a
                // faulted task.
                var scheduledReportInfo = (ScheduledReportInfo)dataMap["data"];
                // Status is stored as an int, so the enum members are cast before the comparison;
                // any other status, including on-hold states, continues to the run.
                if (scheduledReportInfo.status.EqualsAnyOf((int)SchedulerStatus.paused, (int)SchedulerStatus.incorrectConfig))
                {
                    string exceptionMsg = " Scheduler named " + scheduledReportInfo.name + " is in paused state so it will not be executed.";
                    Log.Error(exceptionMsg);
                    return Task.FromException(new Exception(exceptionMsg));
                }
                TaskManager.Run<ScheduledReportJob>(scheduledReportInfo.id, 0, scheduledReportInfo.name, 1);
                // Records a usage event tagged with the schedule id, built from the period type
                // name, date, days, time and mail delivery mode joined by hyphens.
                Tracker.UpdateAppEvent("Schedule-Run", $"{(PeriodType)scheduledReportInfo.scheduleType}-{scheduledReportInfo.date}-{scheduledReportInfo.days}-{scheduledReportInfo.time}-{scheduledReportInfo.mailReportAs}", scheduledReportInfo.id);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                // Any exception is logged and returned as a faulted task, so Quartz records the
                // failure.
                Log.Exception(ex);
                return Task.FromException(ex);
            }
        }

        /// <summary>
        /// Decides whether userId may act on a schedule. The checks run in order and the first
        /// match grants access. An exception in any lookup denies access by returning false.
        /// </summary>
        public static bool VerifyAccess(int scheduleId, long userId)
        {
            try
            {
                if (userId == 0)
                    return true; // user_id = 0 means run by system/server
                var delegationContext = DelegationContext.GetCurrentContext();
                // The super-admin shortcut covers only saved schedules (positive ids). Negative
                // ids fall through to the task-based checks below.
                if (delegationContext.isUserScope && delegationContext.user.isSuperAdmin && scheduleId > 0)
                    return true;

                //executing a new schedule created, or scheduled update for task status
                TaskInfo task = TaskContext.GetCurrent();
                // Covers a run already in progress: the user who started the current task may
                // access it, whatever the schedule id.
                if (task != null && task.executedBy == userId) return true;

                // Negative ids are not schedule rows, so ownership is read from the stored task's
                // executedBy. A missing task gives null, which never equals userId, so access is
                // denied.
                if (scheduleId < 0)
                    return TaskInfo.Get<ScheduledReportJob>(scheduleId)?.executedBy == userId;

                //executing an existing schedule
                return ScheduledReportInfo.GetScheduledReportInfo(scheduleId)?.addedBy == userId;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"ScheduleId:{scheduleId} UserId:{userId}");
                return false;
            }
        }
        /// <summary>
        /// Negative ids have no Quartz trigger, so DateTime.MinValue is returned as the "no next
        /// run" value instead of asking the organizer.
        /// </summary>
        public static DateTime GetNextRunTime(int scheduleId)
        {
            if (scheduleId < 0)
                return DateTime.MinValue;
            return ScheduleReportOrganizer.GetNextFireTime(scheduleId);
        }

        /// <summary>
        /// Exposes VerifyAccess as a delegate so the periodic-task framework can call the static
        /// check without an instance.
        /// </summary>
        public Func<int, long, bool> RegisterAccessChecker()
        {
            return VerifyAccess;
        }

        /// <summary>
        /// Exposes GetNextRunTime in the same way, for showing the next scheduled time.
        /// </summary>
        public Func<int, DateTime> RegisterNextScheduleTimeGetter()
        {
            return GetNextRunTime;
        }

        /// <summary>
        /// Accepts every start request: the result is built with success true regardless of
        /// scheduleId or taskData.
        /// </summary>
        public TaskResult CanStart(int scheduleId, Dictionary<string, object> taskData = null)
        {
            var taskResult = new TaskResult(true, -99, null);
      
            return taskResult;
        }

        /// <summary>
        /// Loads the schedule fresh by id and exports it inside the microservice context of the
        /// portal that created it, delegated as the creator, so report permissions and scope are
        /// the creator's. The ExportResponse is not used here; the outcome is recorded on the
        /// current task by ExportNow.
        /// </summary>
        public void Start(int scheduleId, Dictionary<string, object> taskData = null)
        {
            ScheduledReportInfo scheduledReportInfo = ScheduledReportInfo.GetScheduledReportInfo(scheduleId);

            Log.Info("Running scheduled report job - " + scheduledReportInfo.name);
            // The nested using blocks dispose in reverse order: the delegation scope ends first,
            // then the microservice context.
            using (MicroserviceContext.ForProduct(scheduledReportInfo.addedFromPortal))
            using (DelegationContext.User(scheduledReportInfo.addedBy))
            {
                ExportResponse response = ExportNow(scheduledReportInfo, scheduledReportInfo.addedBy);
            }
            Log.Info("Finished running scheduled report job - " + scheduledReportInfo.name);
        }

        /**
         * Use this when you need the file instantly and do not need
         * to apply smtp settings.
         */
        public static ExportResponse TriggerNow(ScheduledReportInfo scheduledReportInfo, long profileId)
        {
            try
            {
                // Runs the on-hold validator first, so any status change it makes is already in
                // place when ExportNow calls IsInOnHoldStatus. Any exception is logged and turns
                // into a null result.
                ScheduleReportOrganizer.ExecuteOnHoldStatusValidator(scheduledReportInfo);
                return ExportNow(scheduledReportInfo, profileId);
            }
            catch (Exception e)
            {
                Log.Exception(e, " ");
                return null;
            }
        }

        /// <summary>
        /// Removes the Quartz trigger first and then deletes the stored task record. True means
        /// both steps finished; an exception in either is logged with the schedule's JSON and
        /// returns false.
        /// </summary>
        public static bool Cleanup(ScheduledReportInfo scheduledReportInfo)
        {
            try
            {
                Log.Info("Cleaning up schedule dependency for: " + scheduledReportInfo.name);
                ScheduleReportOrganizer.Unschedule(scheduledReportInfo);
                TaskInfo.Get<ScheduledReportJob>(scheduledReportInfo.id).Delete();
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, scheduledReportInfo.ToJsonString());
                return false;
            }
        }

        /// <summary>
        /// Mutates the caller's object before exporting. Output goes to the temp root, the name
        /// gets a date and time suffix so repeated downloads do not overwrite each other, and
        /// addedBy becomes the caller, so creator and access checks run against that profile. Only
        /// the first exported file is returned; null means nothing was exported or the export
        /// threw.
        /// </summary>
        public static ScheduledReportFileInfo DownloadReport(ScheduledReportInfo scheduledReportInfo, long profileId)
        {
            try
            {
                var now = DateTime.Now;
                scheduledReportInfo.exportLocation = ProductFolder.tempRoot;
                scheduledReportInfo.name += $"_{now.ToMMM_DD_YYYY()}_{now.ToHH_MM_SS_TT()}"; // to avoid overwriting
                scheduledReportInfo.addedBy = profileId;
                ExportResponse response = ExportNow(scheduledReportInfo, profileId);

                if (response != null && response.exportedFiles != null && response.exportedFiles.Count > 0)
                {
                    return response.exportedFiles[0];
                }
                return null;
            }
            catch (Exception e)
            {
                Log.Exception(e, " ");
                return null;
            }
        }

        /// <summary>
        /// Prepares the caller's object for a one-off notification and then exports. Turning
        /// overwriting off makes file names carry the date-time suffix. In DownloadableLink mode
        /// the files go under the installed root's mailed folder, otherwise under the temp root.
        /// The footer is hidden, SharePoint storage is tied to AdministratorReports whatever
        /// scheduledRunModule is, and sharing-link recipients start empty until ExecuteNotify fills
        /// them.
        /// </summary>
        public static ExportResponse NotifyReport(ScheduledReportInfo scheduledReportInfo, long profileId, SubModulesEnum scheduledRunModule = SubModulesEnum.AdministratorReports)
        {
            try
            {
                scheduledReportInfo.isOverWriting = false;
                // Downloadable links point at files on disk. ClearScheduledReportFiles skips
                // deleting AdministratorReports output in DownloadableLink mode, so those files
                // stay available for the links.
                scheduledReportInfo.exportLocation = scheduledReportInfo.mailReportAs == MailReportAs.DownloadableLink
                                                    ? ProductFolder.installedRoot + "\\ScheduledReports\\Office365\\mailed"
                                                    : ProductFolder.tempRoot;
                scheduledReportInfo.showEmailFooter = false;
                scheduledReportInfo.addedBy = profileId;
                scheduledReportInfo.ScheduledRunModule = scheduledRunModule;
                scheduledReportInfo.SpoStorageSubModule = SubModulesEnum.AdministratorReports;
                scheduledReportInfo.SharingLinkInfo = SharingLinkInfo.Default(new List<RecipientIdentity>());
                return ExportNow(scheduledReportInfo, profileId);
            }
            catch (Exception e)
            {
                Log.Exception(e, " ");
                return null;
            }
        }

        /// <summary>
        /// Runs one full export and delivery pass. Each outcome, success or failure, is recorded by
        /// finishing the current task. A null return means the creator is missing or the tenant is
        /// not allowed. On hold and missing report access return an empty file list instead, and an
        /// unexpected exception returns whatever the response held at that point.
        /// </summary>
        public static ExportResponse ExportNow(ScheduledReportInfo scheduledReportInfo, long profileId = 0)
        {
            var response = new ExportResponse();
            // Requires a current task context. The task is started before the try block, so a
            // failure here goes to the caller instead of the catch below.
            TaskInfo taskInfo = TaskContext.GetCurrent();
            taskInfo.Start();

            try
            {
                Log.Info("Started Exporting " + scheduledReportInfo.name + "...");

                // The keys of reportsDetailsObject are the report content ids; they drive the
                // access check and the per-report loops further down.
                List<int> contentIds = scheduledReportInfo.reportsDetailsObject.Keys.ToList();
                // On hold: the run ends here with an empty file list and a failed task result.
                // Recipients are mailed only for OnHoldActive or scheduledOnHoldTriggered, only
                // when notification is enabled, and only when a mail-sending user is configured.
                if (scheduledReportInfo.IsInOnHoldStatus())
                {
                    Log.Info($"Scheduler named {scheduledReportInfo.name} is in OnHoldSate and the reason is {scheduledReportInfo.scheduleOnHoldReason}");
                    if ((scheduledReportInfo.status == (int)SchedulerStatus.OnHoldActive || scheduledReportInfo.status == (int)SchedulerStatus.scheduledOnHoldTriggered) && Notify.IsNotifyEnabled(scheduledReportInfo))
                    {
                        var mailSendAllowedUser = MailOperations.GetMailSendingUser();

                        if (mailSendAllowedUser != null)
                        {
                            ScheduleCurrentStatusMessenger.MailReportsForOnHoldScheduler(ComputedLicenseDetails.IsFreeEdition(), scheduledReportInfo, mailSendAllowedUser);

                            Log.Info($"Scheduler is in OnHoldActive so we sent mail to the recipients. SchedulerName is {scheduledReportInfo.name} - {scheduledReportInfo.scheduleOnHoldReason}");
                        }
                        else
                        {
                            Log.Info($"MailSend permission is not given so no email sent for on hold scheduler. Scheduler Name is {scheduledReportInfo.name}");
                        }
                    }

                    response.exportedFiles = new List<ScheduledReportFileInfo>();
                    taskInfo.Finish(new TaskResult(false, taskInfo.progressInfo, "Schedule is on hold"));
                    return response;
                }

                // addedBy 0 marks a system run, so there is no creator to look up. Otherwise a
                // creator that no longer resolves fails the run with a null response and an
                // "error" entry in the task data.
                if (scheduledReportInfo.addedBy != 0 && AccountManager.GetTechnicianById(scheduledReportInfo.addedBy) == null)
                {
                    Log.Error($"Scheduler added by {scheduledReportInfo.addedBy} does not exists, so execution failed {scheduledReportInfo.name}");
                    taskInfo.SetTaskData("error", "Schedule creator does not exists, so execution failed");
                    taskInfo.Finish(new TaskResult(false, taskInfo.progressInfo, "Schedule creator doesn't exist!"));
                    return null;
                }

                // addedByScopeId 0 skips the tenant check. A tenant that is not allowed fails the
                // run, and when a mail-sending user exists the recipients are told with the
                // TENANT_DELETION_IN_PROGRESS status.
                if (scheduledReportInfo.addedByScopeId != 0 && !UserScopeCache.CheckAllowed(0, scheduledReportInfo.addedByScopeType, scheduledReportInfo.addedByScopeId))
                {
                    Log.Info($"{scheduledReportInfo.name} - Schedule Job will not be processed as tenant is not allowed.");
                    string err = "The tenant of the schedule creator is marked for deletion";
                    var mailSendAllowedUser = MailOperations.GetMailSendingUser();
                    if (mailSendAllowedUser != null)
                        ScheduleCurrentStatusMessenger.MailReportsForIncorrectPermissionAndMarkedTenantDeletionInScheduler(scheduledReportInfo, mailSendAllowedUser, ScheduleExecutionStatus.TENANT_DELETION_IN_PROGRESS);
                    taskInfo.SetTaskData("error", err);
                    taskInfo.Finish(new TaskResult(false, taskInfo.progressInfo, err));
                    return null;
                }

                // Access is all or nothing: if any content id fails verification, no report is
                // exported. The task is finished before the notice mail is attempted, and the
                // caller receives an empty file list.
                if (!ReportAccessVerifier.VerifyAll(contentIds))
                {
                    Log.Info("You don't have permission to download! " + scheduledReportInfo.reportsDetailsObject.Keys.ToList().ToJsonString());
                    taskInfo.SetTaskData("error", "You don't have permission to download!");
                    taskInfo.Finish(new TaskResult(false, taskInfo.progressInfo, "You don't have permission to export certain reports. Please verify the reports added in the scheduled report."));
                    var mailSendAllowedUser = MailOperations.GetMailSendingUser();
                    if (mailSendAllowedUser != null)
                        ScheduleCurrentStatusMessenger.MailReportsForIncorrectPermissionAndMarkedTenantDeletionInScheduler(scheduledReportInfo, mailSendAllowedUser, ScheduleExecutionStatus.INCORRECT_PERMISSION);
                    response.exportedFiles = new List<ScheduledReportFileInfo>();
                    return response;
                }

                // A single timestamp is used for the whole run: folder name, file suffix,
                // intelligent-filter window, file rows and lastScheduledRunTime all share it, so
                // the outputs of one run line up.
                var now = DateTime.Now;
                string date = now.ToMMM_DD_YYYY();
                string time = now.ToHH_MM_SS_TT();
                ExportSettings exportSettings = null;
                // Null or empty exportSettings leaves the settings null, and ExportConfiguration
                // is built from the format alone.
                if (!scheduledReportInfo.exportSettings.IsNullOrEmpty())
                {
                    exportSettings = JsonConvert.DeserializeObject<ExportSettings>(scheduledReportInfo.exportSettings);
                }

                var exportConfig = new ExportConfiguration((FileExtension)scheduledReportInfo.exportFormat, exportSettings);

                // pattern stays null when the schedule has no reports. Otherwise {FileName} and
                // {FileExtension} are left as literal placeholders (the doubled braces escape them
                // in the interpolated string) for the exporter to fill. With overwriting a
                // container C:\R yields C:\R\{FileName}.{FileExtension}; without it the -date-time
                // suffix is added before the extension.
                string pattern = null;
                if (!scheduledReportInfo.reportsDetailsObject.IsNullOrEmpty())
                {
                    scheduledReportInfo.localFilesContainer = SchedulerUtil.GetFolderToStoreResult(scheduledReportInfo, now);

                    Log.Info("Scheduled report export location: " + scheduledReportInfo.localFilesContainer);

                    Directory.CreateDirectory(scheduledReportInfo.localFilesContainer);
                    pattern = scheduledReportInfo.isOverWriting
                        ? Path.Combine(scheduledReportInfo.localFilesContainer, "{FileName}.{FileExtension}")
                        : Path.Combine(scheduledReportInfo.localFilesContainer, $"{{FileName}}-{date}-{time}.{{FileExtension}}");
                }

                // Intelligent filters are moved relative to this run's timestamp before any report
                // reads them.
                scheduledReportInfo.UpdateIntelligentFilters(now);

                // Records, per content id, whether a temporary persistent model existed before
                // this run. The cleanup after export uses it to release only models created by
                // this run. The table stays empty when the feature is not licensed, so that
                // cleanup finds no keys.
                Dictionary<int, bool> prestoredPersistenceModelTable = new Dictionary<int, bool>();
                if (LicenseManagement.CheckIsFeatureAllowed(FeatureNames.AggrReportCustomize))
                {
                    foreach (var agg in scheduledReportInfo.reportsDetailsObject)
                    {
                        prestoredPersistenceModelTable.Add(agg.Key, !agg.Value.tempPeristentModel.IsNullOrEmpty());

                        // Only grouped reports for which the generator says an intermediate
                        // persistent model is needed are computed here.
                        if (ReportConfigCache.Get(agg.Key).groupBy != null && IntermediateViewGenerator.CheckToGetIntermediatePersistentModel(agg.Value.tempPeristentModel, scheduledReportInfo.id))
                        {
                            bool isNeedToLockAndProceed = true;
                            // Decides locking from the existing temporary model. A dynamically
                            // created model whose parents include UserDetails is locked and
                            // recomputed; any other existing model, or no model at all, is
                            // computed without the lock. The starting true is overwritten in every
                            // branch.
                            if (!agg.Value.tempPeristentModel.IsNullOrEmpty())
                            {
                                if (PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(agg.Value.tempPeristentModel) && PersistentModelRelationCache.GetParentPersistentModels(agg.Value.tempPeristentModel).Contains(AutomatedDataCollection.Constants.UserDetails))
                                    isNeedToLockAndProceed = true;
                                else
                                    isNeedToLockAndProceed = false;

                                // Clears the existing model name so the computation below produces
                                // a fresh one for this run.
                                agg.Value.tempPeristentModel = null;
                            }
                            else
                                isNeedToLockAndProceed = false;

                            string url = null;
                            // Non-user (scheduled) runs pass "schedule" as the url; runs started
                            // by a user pass null.
                            if (taskInfo.isUserTask == false)
                                url = "schedule";

                            // The computation reports whether it took a lock and on which object.
                            // Monitor is re-entrant, so the loop exits as many times as the
                            // current thread holds it, leaving the lock fully released.
                            IntermediateViewGenerator.CommonComputationPartForIntermediatePersistentModel(agg.Key, agg.Value, out bool isNeedToUnLock, out object lockObject, isNeedToLockAndProceed, url, scheduledReportInfo.dynamicScope);
                            if (isNeedToUnLock && lockObject != null)
                            {
                                while (Monitor.IsEntered(lockObject))
                                    Monitor.Exit(lockObject);
                            }
                        }
                    }


                    // Scheduled security-alert runs generate all aggregate models in bulk and
                    // register their use under the key "scheduleId:<id>". The same key is removed
                    // after export, in the cleanup near the end of this method.
                    if (taskInfo.isUserTask == false && scheduledReportInfo.ScheduledRunModule == SubModulesEnum.SecurityAlerts)
                    {
                        IntermediateViewGenerator.BulkGenerationofAggregatepersistentModel(scheduledReportInfo.reportsDetailsObject, true, scheduledReportInfo.id, scheduledReportInfo.dynamicScope); // Setting Intermediate PersistentModel Lifecycle For Security alert report

                        // The usage update is called with an empty first list and the schedule's
                        // current report details as the second.
                        DynamicPersistentModelUsageTracker.updateUsageInfo($"scheduleId:{scheduledReportInfo.id}", new List<ReportDetails>(), new List<ReportDetails>(scheduledReportInfo.reportsDetailsObject.Values));

                        IntermediateViewTrackerCache.InsertUsageInfo(new List<ReportDetails>(scheduledReportInfo.reportsDetailsObject.Values), $"scheduleId:{scheduledReportInfo.id}");
                    }
                }

                // A scope string saved on the schedule takes priority. If it does not parse to a
                // scope, the current delegation's scope data is used.
                var dynamicScope = DynamicScopeManager.ParseScopeString(scheduledReportInfo.dynamicScope) ?? DelegationContext.GetCurrentContext().scopeData;

                var noAccessReports = new List<string>();
                var ifReports = new List<string>(); // working when having group by
                var customFilteringReports = new List<string>(); // reports scheduled with customized filter
                var updatedReportDetails = new Dictionary<string, ReportDetails>();
                // Builds unique, length-limited names that become export file names. A title
                // longer than 51 characters keeps its first 50 and gets "-<id>"; for example a
                // 60-character title with id 12 becomes 50 characters plus "-12". A name already
                // taken gets "-<id>" appended, so with two reports titled "Logons" and ids 3 and 7
                // in that order, the second becomes "Logons-7".
                foreach (var agg in scheduledReportInfo.reportsDetailsObject.ToList())
                {
                    int contentId = agg.Key;
                    // A custom report name takes priority over the configured report name.
                    string title = agg.Value.customReportInfo?.reportName ?? ReportConfigCache.Get(contentId).reportName;
                    string reportName = title.Length > 51 ? $"{title.Substring(0, 50)}-{contentId}" : title;
                    if (updatedReportDetails.ContainsKey(reportName))
                        reportName += $"-{contentId}";
                    updatedReportDetails.Add(reportName, agg.Value);
                }
                // The quota has to exist before ReportExporter.Do reads the ReportExport share
                // below and before ExecuteNotify and UploadFilesSPOSite read their shares.
                UpdateScheduledReportStepsTaskPercentageQuota(scheduledReportInfo);

                Dictionary<string, ReportExportLog> reportExportLogs;
                DelegationContext currentDelegationContext = DelegationContext.GetCurrentContext();
                using (MicroserviceContext.ForProduct(scheduledReportInfo.addedFromPortal))
                {
                    DelegationContext toDispose = null;
                    // The export runs as the schedule creator, with the parsed scope, unless the
                    // current context is an impersonating super admin or the creator id is 0. In
                    // those cases the current delegation is kept.
                    if (!(currentDelegationContext.impersonation.isSet && currentDelegationContext.user != null && currentDelegationContext.user.isSuperAdmin)
                        && scheduledReportInfo.addedBy != 0)
                        toDispose = DelegationContext.User(scheduledReportInfo.addedBy, dynamicScope);

                    // The three report lists are passed in empty and are read only after this
                    // call, to drive the exclusion notices. The returned logs are keyed by the
                    // exported file path; the key is later copied as a file and stored as a file
                    // row. Progress gets the ExportRequestProcessing share, split over the report
                    // count.
                    reportExportLogs = ReportExporter.Do(updatedReportDetails, exportConfig, pattern, profileId, scheduledReportInfo.globalFilters, noAccessReports, ifReports, customFilteringReports, new InternalTaskExecutionLogInfo(scheduledReportInfo.ScheduledReportStepsWithTaskPercentageQuota[ExecutionLogType.ReportExport][(int)ReportExportSteps.ExportRequestProcessing], updatedReportDetails.Count()));

                    toDispose?.Dispose();
                }

                // A folder holding only non-empty files is needed when empty reports are skipped
                // and delivery works from a folder instead of a file list: SharePoint upload or a
                // Teams notification.
                scheduledReportInfo.maintainNonEmptyFilesContainer = scheduledReportInfo.doNotMailEmptyReports && (scheduledReportInfo.storageType == StorageType.sharePoint
                                || Notify.Get(scheduledReportInfo.NotifyId, scheduledReportInfo.NotifyVersion)?.SendNotifyOn.Contains(NotifyType.Teams) == true);
                if (scheduledReportInfo.maintainNonEmptyFilesContainer)
                {
                    // The folder name combines the temp root, a directory-safe short schedule name
                    // and this run's date and time.
                    scheduledReportInfo.nonEmptyLocalFilesContainer = ProductFolder.tempRoot +
                        "\\" + DirectoryUtil.ToSafeDirectoryName(SchedulerUtil.GetShortScheduleName(scheduledReportInfo))
                        + "-" + date + "-" + time;
                    DirectoryUtil.CreateDirectoryIfNotExist(scheduledReportInfo.nonEmptyLocalFilesContainer);
                }

                var reportFiles = new List<string>();
                var emptyReports = new List<string>();
                foreach (var reportExportLog in reportExportLogs)
                {
                    // With doNotMailEmptyReports, exports with zero rows are dropped. They are
                    // listed as empty unless they were also excluded for lack of access, so a
                    // report is not named in both notices.
                    if (scheduledReportInfo.doNotMailEmptyReports)
                    {
                        if (reportExportLog.Value.ExportedDataCount != 0)
                        {
                            reportFiles.Add(reportExportLog.Key);
                            if (scheduledReportInfo.maintainNonEmptyFilesContainer)
                                File.Copy(reportExportLog.Key, scheduledReportInfo.nonEmptyLocalFilesContainer + "\\" + Path.GetFileName(reportExportLog.Key));
                        }
                        else
                        {
                            if (noAccessReports.Contains(reportExportLog.Value.ReportName))
                                continue;
                            emptyReports.Add(reportExportLog.Value.ReportName);
                        }
                    }
                    else
                    {
                        reportFiles.Add(reportExportLog.Key);
                    }
                }
                // For local overwriting schedules, the freshly written folder is copied to the
                // stable result folder and the temp copy is deleted. File paths are then rewritten
                // by replacing the temp root prefix with the export location.
                if (scheduledReportInfo.isOverWriting && scheduledReportInfo.storageType == StorageType.local)
                {
                    string newFilesContainer = SchedulerUtil.GetScheduledResultFolder(scheduledReportInfo);
                    DirectoryUtil.CopyDirectories(scheduledReportInfo.localFilesContainer, newFilesContainer);
                    DirectoryUtil.DeleteDirectoryWithRetry(scheduledReportInfo.localFilesContainer);

                    scheduledReportInfo.localFilesContainer = newFilesContainer;
                    reportFiles = reportFiles.Select((reportFile) => reportFile.Replace(ProductFolder.tempRoot, scheduledReportInfo.getExportLocation)).ToList();
                }
                // File rows are stored before notifying, because notify and upload work from the
                // returned ScheduledReportFileInfo objects.
                List<ScheduledReportFileInfo> scheduledReports = SaveFileInfo(scheduledReportInfo, now, reportFiles);

                // Stays true when notification is off or skipped, so only a notify failure marks
                // the task unsuccessful.
                bool isExecutionalCompleted = true;
                if (Notify.IsNotifyEnabled(scheduledReportInfo))
                {
                    // With doNotSendMailIfAllAreEmptyReports and no files left, notification is
                    // skipped entirely and only a log line records it.
                    if (scheduledReportInfo.doNotSendMailIfAllAreEmptyReports && !reportFiles.Any())
                        Log.Info($"'{scheduledReportInfo.name} scheduled report not emailed as there was no report to send!");
                    else
                    {
                        // ExecuteNotify returns null when anything inside it throws; the else
                        // branch below treats that as a failed run.
                        NotifyExecutor executor = ExecuteNotify(scheduledReportInfo, scheduledReports, emptyReports, noAccessReports, ifReports, customFilteringReports);

                        if (executor != null)
                        {
                            response.emailResponse = executor.GetOutputResponse<EmailMessageResponse>();
                            response.teamsResponse = executor.GetOutputResponse<BotMessengerResponse>();
                            List<string> statusMessages = new List<string>();
                            // Collects failure messages from both channels. With email failing
                            // with "A" and Teams with "B", the status becomes "A, B".
                            if (response.emailResponse != null && !response.emailResponse.IsSuccessfullExecution)
                            {
                                statusMessages.Add(response.emailResponse.StatusMessage);
                            }
                            if (response.teamsResponse != null && !response.teamsResponse.IsSuccessfullExecution)
                            {
                                statusMessages.Add(response.teamsResponse.StatusMessage);
                            }

                            if (statusMessages.Count > 0) response.statusMessage = statusMessages.Join(", ");

                            isExecutionalCompleted = executor.GetExecutionStatus();
                            Log.Info($"'{scheduledReportInfo.name}' scheduled report notify executed, taskStatus:{isExecutionalCompleted}, statusMessage:{response.statusMessage}");
                        }
                        else
                        {
                            isExecutionalCompleted = false;
                            response.statusMessage = "Notify execution failed.";
                            Log.Error($"Unexpected error occcur in execute notify, Id:{scheduledReportInfo.id}, Name: {scheduledReportInfo.name}");
                        }
                    }
                }
                else if (!Notify.IsNotifyEnabled(scheduledReportInfo) && scheduledReportInfo.storageType == StorageType.sharePoint)
                {
                    UploadFilesSPOSite(scheduledReportInfo, scheduledReports);
                }

                else if(scheduledReports.Count > 1 && scheduledReportInfo.additionalInfo != null && scheduledReportInfo.additionalInfo.ContainsKey("boardId")) // Task Management scheduledReport should have multi attachments
                {
                    Log.Info("Preparing zip file for download - " + scheduledReports.ToJsonString());
                    var zipFileName = CreateZipFile(scheduledReportInfo, scheduledReports);
                    reportFiles = new List<string>();
                    reportFiles.Add(zipFileName);
                    scheduledReports = SaveFileInfo(scheduledReportInfo, now, reportFiles);
                    DirectoryUtil.DeleteDirectoryWithRetry(scheduledReportInfo.localFilesContainer);
                }

                // Has to run after notify and upload, which still read the local folders.
                ClearScheduledReportFiles(scheduledReportInfo);

                // The next fire time is only logged here.
                var nextRunAt = ScheduleReportOrganizer.GetNextFireTime(scheduledReportInfo.id);
                Log.Info($"scheduledRunTimeNow : {now} and NextRunTime: {nextRunAt}");
                Log.Info("Finished Exporting " + scheduledReportInfo.name + ".");

                // Ends the model lifecycle started above for scheduled security-alert runs. For
                // grouped reports that had no temporary model before the run, the
                // "scheduleId:<id>" usage is removed from whichever tracker owns the model and the
                // model name is cleared. The record is then saved with this run's time.
                if (taskInfo.isUserTask == false && scheduledReportInfo.ScheduledRunModule == SubModulesEnum.SecurityAlerts)
                {
                    foreach (var reportInfo in scheduledReportInfo.reportsDetailsObject)
                    {
                        if (ReportConfigCache.Get(reportInfo.Key).groupBy != null && prestoredPersistenceModelTable.ContainsKey(reportInfo.Key))
                        {
                            if (!prestoredPersistenceModelTable[reportInfo.Key]) // when initially tempPersistentModel is not there, To clear the Intermediate persistent model lifecycle
                            {
                                if (IntermediateViewTrackerCache.IsIntermediatePersistentModel(reportInfo.Value.tempPeristentModel))
                                    IntermediateViewTrackerCache.RemoveUsageInfo(new List<string>() { $"scheduleId:{scheduledReportInfo.id}" });
                                else if (PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(reportInfo.Value.tempPeristentModel))
                                    DynamicPersistentModelUsageTracker.removeExistingValue($"scheduleId:{scheduledReportInfo.id}", new List<string>() { reportInfo.Value.tempPeristentModel });
                                reportInfo.Value.tempPeristentModel = null;
                            }
                        }
                    }
                    scheduledReportInfo.lastScheduledRunTime = now;
                    DBService.Update(scheduledReportInfo, true);
                }

                // The task result carries the notify outcome and the joined channel messages.
                TaskResult tmpResult = new TaskResult(isExecutionalCompleted, taskInfo.progressInfo, response.statusMessage);
                taskInfo.Finish(tmpResult);

                // An "L" anywhere in the cron or custom expression triggers this check. When
                // SchedulerUtil reports days, the trigger is removed, cronExpression is rewritten
                // for those days and the schedule is registered again.
                if ((scheduledReportInfo.cronExpression != null && scheduledReportInfo.cronExpression.Contains("L")) || (scheduledReportInfo.customExpression != null && scheduledReportInfo.customExpression.Contains("L")))
                {
                    var missedDays = SchedulerUtil.GetLastWorkingDay();
                    if (missedDays != Array.Empty<DayOfWeek>())
                    {
                        ScheduleReportOrganizer.Unschedule(scheduledReportInfo);
                        scheduledReportInfo.cronExpression = SchedulerUtil.AdjustCronForLastWorkingDay(scheduledReportInfo.cronExpression, missedDays);
                        ScheduleReportOrganizer.ScheduleUpdatedCronJob(scheduledReportInfo);
                    }
                }

                // exportedFiles is set only on this success path. The catch below returns the
                // response without it unless it was set earlier.
                response.exportedFiles = scheduledReports;

                return response;
            }
            catch (Exception ex)
            {
                // Any unexpected failure is logged under the schedule name and finishes the task
                // as failed, with no status message.
                Log.Exception(ex, scheduledReportInfo.name);
                taskInfo.Finish(new TaskResult(false, taskInfo.progressInfo, null));
            }

            return response;
        }

        /// <summary>
        /// Deletes local outputs once nothing reads them any more: after a successful SharePoint
        /// upload, or for AdministratorReports not delivered as downloadable links, whose files
        /// were already attached. The zip container goes too in ZipAttachment mode, and the parent
        /// folder is removed if it is left empty. The non-empty copy folder is deleted whenever it
        /// was created.
        /// </summary>
        private static void ClearScheduledReportFiles(ScheduledReportInfo scheduledReportInfo)
        {
            if ((scheduledReportInfo.storageType == StorageType.sharePoint && scheduledReportInfo.IsScheduleUploadOnCloudSuccessful) || (scheduledReportInfo.ScheduledRunModule == SubModulesEnum.AdministratorReports && scheduledReportInfo.mailReportAs != MailReportAs.DownloadableLink))
            { 
                if (scheduledReportInfo.mailReportAs == MailReportAs.ZipAttachment)
                {
                    DirectoryUtil.DeleteDirectoryWithRetry(scheduledReportInfo.zipFileContainer);
                }
                DirectoryUtil.DeleteDirectoryWithRetry(scheduledReportInfo.localFilesContainer);
                DirectoryUtil.DeleteIfEmpty(Path.GetDirectoryName(scheduledReportInfo.localFilesContainer));
            }
            if (scheduledReportInfo.maintainNonEmptyFilesContainer)
            {
                DirectoryUtil.DeleteDirectoryWithRetry(scheduledReportInfo.nonEmptyLocalFilesContainer);
            }
        }

        /// <summary>
        /// Splits the task's 100 percent across the run's steps. SharePoint upload gets 20, email
        /// 10 and Teams 10, and the export gets the rest. For example SharePoint with email and
        /// Teams leaves 60 for export; with none of them export gets 100.
        /// </summary>
        public static void UpdateScheduledReportStepsTaskPercentageQuota(ScheduledReportInfo scheduledReportInfo)
        {
            if (scheduledReportInfo.storageType == StorageType.sharePoint)
            {
                scheduledReportInfo.ScheduledReportStepsWithTaskPercentageQuota.Add(ExecutionLogType.FileUpload, new Dictionary<int, int>() { [(int)FileUploadSteps.Upload] = 20 });
            }

            // The Notify share is added only when the notification is enabled. ExecuteNotify,
            // which reads that share, is reached only when notification is enabled.
            Notify notificationInfo = Notify.Get(scheduledReportInfo);
            if (notificationInfo != null && notificationInfo.SendNotication)
            {
                var stepsWithPercentage = new Dictionary<int, int>();
                if (notificationInfo.SendNotifyOn.Contains(NotifyType.Email))
                {
                    stepsWithPercentage.Add((int)NotifySteps.EmailNotification, 10);
                }
                if (notificationInfo.SendNotifyOn.Contains(NotifyType.Teams))
                {
                    stepsWithPercentage.Add((int)NotifySteps.TeamsNotification, 10);
                }
                scheduledReportInfo.ScheduledReportStepsWithTaskPercentageQuota[ExecutionLogType.Notify] = stepsWithPercentage;
            }

            scheduledReportInfo.ScheduledReportStepsWithTaskPercentageQuota[ExecutionLogType.ReportExport] = new Dictionary<int, int>() { [(int)ReportExportSteps.ExportRequestProcessing] = 100 
                                                                    - scheduledReportInfo.ScheduledReportStepsWithTaskPercentageQuota.Values.SelectMany(x => x.Values).Sum() };
            // Copies the quota to the current task's progress, when there is one, so that progress
            // reporting uses the same shares.
            TaskInfo taskInfo = TaskContext.GetCurrent();
            if (taskInfo != null && taskInfo.progressInfo != null) taskInfo.progressInfo.executionLogsPercentageQuota = scheduledReportInfo.ScheduledReportStepsWithTaskPercentageQuota;
        }

        /// <summary>
        /// Inserts one row per file path, all with the run's generation time and the schedule's
        /// zipOutput flag. On failure the exception is logged and the rows stored so far are
        /// returned, so the list can be partial.
        /// </summary>
        private static List<ScheduledReportFileInfo> SaveFileInfo(ScheduledReportInfo scheduledReportInfo, DateTime generationTime, List<string> reportFiles)
        {
            var reportList = new List<ScheduledReportFileInfo>();
            try
            {
                foreach (string reportFile in reportFiles)
                {
                    var reportFileInfo = new ScheduledReportFileInfo(reportFile, generationTime, scheduledReportInfo.zipOutput);
                    DBService.Insert(reportFileInfo);
                    reportList.Add(reportFileInfo);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, scheduledReportInfo.name);
            }

            return reportList;
        }

        /// <summary>
        /// Configures and runs the notification. It adds subscribers, uploads to SharePoint when
        /// set, falls back to attachments when the storage is the default value or the upload
        /// failed, builds the message content and executes. Any exception is logged, recorded as a
        /// "Schedule-Mail" event and returned as null.
        /// </summary>
        private static NotifyExecutor ExecuteNotify(ScheduledReportInfo scheduledReportInfo, List<ScheduledReportFileInfo> reportFiles, List<string> emptyReports,
                                                                List<string> noAccessReports, List<string> ifReports, List<string> customFilteringReports)
        {
            try
            {
                // The executor's progress share is the sum of the email and Teams shares set by
                // UpdateScheduledReportStepsTaskPercentageQuota.
                var notifyExecutor = new NotifyExecutor(scheduledReportInfo, new InternalTaskExecutionLogInfo(scheduledReportInfo.ScheduledReportStepsWithTaskPercentageQuota[ExecutionLogType.Notify].Values.Sum()));

                // subscribersList is comma-separated. Each entry becomes a To recipient, and the
                // set drops exact duplicates.
                if (scheduledReportInfo.subscribeStatus == (int)SchedulerSubscribeStatus.Subscribed && !scheduledReportInfo.subscribersList.IsNullOrEmpty())
                {
                    var emailRecipients = new EmailRecipients
                    {
                        ToRecipients = scheduledReportInfo.subscribersList.Split(',').Select(s => new RecipientIdentity(s)).ToHashSet()
                    };
                    notifyExecutor.GetNotifyObject<EmailNotifyInfo>().AddRecipients(emailRecipients);
                }

                SpoUploaderResponse spoUploaderResponse = new SpoUploaderResponse(false);
                if (scheduledReportInfo.storageType == StorageType.sharePoint)
                {
                    // The sharing link is granted to every recipient of the enabled channels.
                    // Teams recipients are first resolved to identities through Office 365.
                    List<RecipientIdentity> sharingLinkRecipients = new List<RecipientIdentity>();
                    if (notifyExecutor.GetNotifyEnabledStatus(NotifyType.Email) == true)
                    {
                        sharingLinkRecipients.AddRange(notifyExecutor.GetNotifyObject<Zalmevan.ProductCore.Essentials.EmailHandler.Notify.EmailNotifyInfo>().GetRecipients().RecipientsWithIdentity);
                    }
                    if (notifyExecutor.GetNotifyEnabledStatus(NotifyType.Teams) == true)
                    {
                        sharingLinkRecipients.AddRange(
                            Office365Connector.GetAllRecipientsIdentityByTeamsRecipientsInfo(notifyExecutor.GetNotifyObject<TeamsNotifyInfo>().GetRecipients().RecipientsInfo.ToList()));
                    }
                    // A null SharingLinkInfo is replaced by the default. The site tenant id is
                    // filled from the product site's storage only if it is still 0.
                    if (scheduledReportInfo.SharingLinkInfo == null)
                    {
                        Log.Warn($"SharingLinkInfo received as null from client. Id:{scheduledReportInfo.id}, Name: {scheduledReportInfo.name}");
                        scheduledReportInfo.SharingLinkInfo = SharingLinkInfo.Default(new List<RecipientIdentity>());
                        scheduledReportInfo.SiteTenantId = scheduledReportInfo.SiteTenantId == 0 ? SpoUploadOperationHandler.GetProductSiteSpoCloudStorageId() : scheduledReportInfo.SiteTenantId;
                    }
                    // Duplicates are removed by the (TenantId, Email) pair, so the same address in
                    // two tenants stays twice.
                    scheduledReportInfo.SharingLinkInfo.RecipientsInfo = sharingLinkRecipients.DistinctBy(r => (r.TenantId, r.Email)).ToList();

                    spoUploaderResponse = UploadFilesSPOSite(scheduledReportInfo, reportFiles);
                    // After a successful upload, email gets reference attachments and Teams gets
                    // the uploaded files under the "ProductLevelSite" key. After a failed upload
                    // the condition below sends real file attachments instead.
                    if (spoUploaderResponse.IsSuccess)
                    {
                        notifyExecutor.GetNotifyObject<EmailNotifyInfo>().SetReferenceAttachments(spoUploaderResponse.FileInfos);
                        notifyExecutor.GetNotifyObject<TeamsNotifyInfo>().SetAttachments(new TeamsAttachments(
                            new Dictionary<string, List<SPOFileInfo>>() { { "ProductLevelSite", spoUploaderResponse.GetSPOFileInfoList() } }));
                    }
                    else
                    {
                        Log.Error($"Sharing link creation failed so sending files as direct file attachment in mail, UploadStatusMessage:{spoUploaderResponse.StatusMessage}");
                    }
                }
                if (scheduledReportInfo.storageType == default(StorageType) || (scheduledReportInfo.storageType == StorageType.sharePoint && !spoUploaderResponse.IsSuccess))
                {
                    var attachedFiles = new Dictionary<string, byte[]>();

                    if (scheduledReportInfo.mailReportAs == MailReportAs.FileAttachment)
                    {
                        // Each file is read fully into memory. A file that cannot be read, or a
                        // file name already in the dictionary, throws inside the try and that file
                        // is skipped.
                        foreach (var reportFile in reportFiles)
                        {
                            try
                            {
                                attachedFiles.Add(reportFile.fileName, File.ReadAllBytes(reportFile.filePath));
                            }
                            catch (Exception ex)
                            {
                                Log.Exception(ex, reportFile.ToJsonString(true));
                                continue;
                            }
                        }
                    }
                    else if (scheduledReportInfo.mailReportAs == MailReportAs.ZipAttachment)
                    {
                        // CreateZipFile returns null for an empty list, in which case no
                        // attachment is added.
                        string zipFileName = CreateZipFile(scheduledReportInfo, reportFiles);
                        if (zipFileName != null)
                        {
                            attachedFiles.Add(Path.GetFileName(zipFileName), File.ReadAllBytes(zipFileName));
                        }
                    }

                    notifyExecutor.GetNotifyObject<EmailNotifyInfo>().SetFileAttachements(attachedFiles);
                }
                // Teams gets the folder that matches what was kept: the non-empty copy when empty
                // reports are skipped, otherwise the full export folder.
                notifyExecutor.GetNotifyObject<TeamsNotifyInfo>().SetLocalFilesContainer(scheduledReportInfo.doNotMailEmptyReports ? scheduledReportInfo.nonEmptyLocalFilesContainer : scheduledReportInfo.localFilesContainer);
                PrepareScheduleContent(scheduledReportInfo, reportFiles, emptyReports, noAccessReports, ifReports, customFilteringReports, notifyExecutor, spoUploaderResponse);

                // Execute runs only after attachments and content are set, because
                // PrepareScheduleContent fills the body and template data that it sends.
                notifyExecutor.Execute();
                return notifyExecutor;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                Tracker.UpdateAppEvent("Schedule-Mail", ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Uploads a folder, not single files. In ZipAttachment mode it builds the zip and uploads
        /// the zip container as one file; otherwise it uploads the non-empty copy or the full
        /// export folder. IsScheduleUploadOnCloudSuccessful is set here and read by
        /// ClearScheduledReportFiles. If the folder path is null or empty, nothing is uploaded, the
        /// flag is left as it was and a failed response is returned.
        /// </summary>
        private static SpoUploaderResponse UploadFilesSPOSite(ScheduledReportInfo scheduledReportInfo, List<ScheduledReportFileInfo> reportFiles)
        {
            string folderPath = string.Empty;
            int filesCount = 0;

            if (scheduledReportInfo.mailReportAs == MailReportAs.ZipAttachment)
            {
                CreateZipFile(scheduledReportInfo, reportFiles);
                folderPath = !scheduledReportInfo.zipFileContainer.IsNullOrEmpty() ? scheduledReportInfo.zipFileContainer : null;
                filesCount = 1;
            }
            else
            {
                folderPath = scheduledReportInfo.doNotMailEmptyReports ? scheduledReportInfo.nonEmptyLocalFilesContainer : scheduledReportInfo.localFilesContainer;
                filesCount = reportFiles.Count;
            }
            if (!folderPath.IsNullOrEmpty())
            {
                // The upload progress uses the 20 percent FileUpload share, spread over the file
                // count (1 for a zip).
                var spoUploader = new SpoUploader(scheduledReportInfo, scheduledReportInfo.name, folderPath, false, new InternalTaskExecutionLogInfo(scheduledReportInfo.ScheduledReportStepsWithTaskPercentageQuota[ExecutionLogType.FileUpload][(int)FileUploadSteps.Upload], filesCount));
                SpoUploaderResponse spoUploaderResponse = spoUploader.Upload();
                scheduledReportInfo.IsScheduleUploadOnCloudSuccessful = spoUploaderResponse.IsSuccess;
                return spoUploaderResponse;
            }
            return new SpoUploaderResponse(false);
        }
        
        /// <summary>
        /// Builds the user-facing content. The email gets HTML notices and the Teams messages use
        /// ** bold. The notices cover empty, intelligent-filtered, custom-filtered and inaccessible
        /// reports. A macro dictionary is built for templates, and the email body depends on the
        /// delivery mode. Stored per-channel template data, when present, overrides the macro and
        /// Teams content.
        /// </summary>
        private static void PrepareScheduleContent(ScheduledReportInfo scheduledReportInfo, List<ScheduledReportFileInfo> reportFiles, List<string> emptyReports,
                                                    List<string> noAccessReports, List<string> ifReports, List<string> customFilteringReports,
                                                    NotifyExecutor notifyExecutor, SpoUploaderResponse spoUploaderResponse)
        {
            var macroValues = new Dictionary<string, object>();

            List<string> teamsMessages = notifyExecutor.GetNotifyObject<TeamsNotifyInfo>().GetContent().Messages;
            string emailBody = notifyExecutor.GetNotifyObject<EmailNotifyInfo>().GetContent().Body;
            macroValues["simpleEditorContent"] = emailBody;

            // Despite its name this holds a URL: the endpoint alone for unsaved schedules (id 0),
            // otherwise the schedule's edit page.
            var scheduleId = scheduledReportInfo.id == 0 ? ProductInfo.GetConfiguredEndpoint() : $"{ProductInfo.GetConfiguredEndpoint()}#/schedules/edit/{scheduledReportInfo.id}";
            const string linkColorCode = "#006d35";
            
            var note = string.Empty;
            int isAllReportsHasIf = 0;
            int isAllCustomFilteringReports = 0;
            int isSharepointStorageType = 0;

            bool isMailReportLinks = false;
            bool showEmailFooterAccessMsg = false;

            // One empty report is named directly. Several are shown as a count link whose title
            // lists the names, joined with ",&#013;" so each name appears on its own line in the
            // tooltip. With no files at all the email body is cleared and "all" is added; three
            // empty reports and no files give "We have excluded all 3 reports ... no data in
            // them."
            if (emptyReports.Any())
            {
                var reportLink = emptyReports.Count == 1 ? $"'{emptyReports[0]}' report" : $"<a href=\"{scheduleId}\" style=\"color: black;\" title=\"{string.Join(",&#013;", emptyReports)}\">{emptyReports.Count} reports</a>";
                var emptyReportText = emptyReports.Count == 1 ? "it" : "them";

                if (!reportFiles.Any())
                {
                    emailBody = "";
                    reportLink = emptyReports.Count == 1 ? reportLink : $"all {reportLink}";
                }

                note += $"<br><br><div>We have excluded {reportLink} in this execution as there was no data in {emptyReportText}.</div>";
                teamsMessages.Add($"We have excluded " + (emptyReports.Count == 1 ? $"**{emptyReports[0]}** report" : $"**{emptyReports.Count} reports**") + " in this execution as there was no data in " + emptyReportText);
            }

            
            if (ifReports.Any())
            {
                var message = string.Empty;
                // "All" wording and the isAllReportsHasIf flag are used only when no report was
                // empty and every exported file had an intelligent filter.
                if (ifReports.Count == 1) message = $"Intelligent filter has been included in the report '{ifReports[0]}' by default";
                else if (!emptyReports.Any() && ifReports.Count == reportFiles.Count)
                {
                    message = $"Intelligent filter has been included in all the <a href=\"{scheduleId}\" style=\"color: black;\" title=\"{string.Join(",&#013;", ifReports)}\">{ifReports.Count} reports</a> by default";
                    isAllReportsHasIf = 1;
                }
                else message = $"Intelligent filter has been included in the <a href=\"{scheduleId}\" style=\"color: black;\" title=\"{string.Join(",&#013;", ifReports)}\">{ifReports.Count} reports</a> by default";
                note = note + "<br><div>" + message + ".</div>";
                teamsMessages.Add("Intelligent filter has been included in the " + (ifReports.Count == 1 ? $"report **'{ifReports[0]}'**" : $"**{ifReports.Count} reports**") + " by default");
            }

            // This condition satisfies when at least one report is added in schedule, and it is customized
            if (scheduledReportInfo.scheduleType != (int)PeriodType.Empty && customFilteringReports.Any())
            {
                string message;
                if (customFilteringReports.Count == 1) message = $"Customized filter has been included in the report '{customFilteringReports[0]}' as per scheduler configuration";
                else if (!emptyReports.Any() && customFilteringReports.Count == reportFiles.Count)
                {
                    message = $"Customized filter has been included in all the <a href=\"{scheduleId}\" style=\"color: black;\" title=\"{string.Join(",&#013;", customFilteringReports)}\">{customFilteringReports.Count} reports</a> as per schedule configuration.";
                    isAllCustomFilteringReports = 1;
                }
                else message = $"Customized filter has been included in the <a href=\"{scheduleId}\" style=\"color: black;\" title=\"{string.Join(",&#013;", customFilteringReports)}\">{customFilteringReports.Count} reports</a> as per schedule configuration.";
                note = note + "<br><div>" + message + ".</div>";
                teamsMessages.Add($"Customized filter has been included in the " + (customFilteringReports.Count == 1 ? $"report **'{customFilteringReports[0]}'**" : $"**{customFilteringReports.Count} reports**") + " by default");
            }

            if (noAccessReports.Any())
            {
                var teamsReportString = noAccessReports.Count == 1 ? $"The report **'{noAccessReports[0]}'** is" : $"**{noAccessReports.Count} reports** are";
                var emailReportString = noAccessReports.Count == 1 ? $"The report '{noAccessReports[0]}' is" : $"<a href=\"{scheduleId}\" style=\"color: black;\" title=\"{string.Join(",&#013;", noAccessReports)}\">{noAccessReports.Count} reports</a> are";

                // With no files delivered the email body is cleared and "All" is prefixed for
                // several reports. The note names the creator from the account lookup.
                if (!reportFiles.Any())   // email body
                {
                    emailBody = "";
                    emailReportString = noAccessReports.Count == 1 ? emailReportString : "All " + emailReportString;
                    teamsReportString = noAccessReports.Count == 1 ? teamsReportString : "All " + teamsReportString;
                }

                note += $"<br><div> {emailReportString} excluded in this execution as the schedule creator '{AccountManager.GetTechnicianById(scheduledReportInfo.addedBy).displayName}' doesn't have permission to access.</div>";
                teamsMessages.Add(teamsReportString + $" excluded in this execution as the schedule creator '{AccountManager.GetTechnicianById(scheduledReportInfo.addedBy).displayName}' doesn't have permission to access.");
            }

            // The footer links to the schedule and is shown only when showEmailFooter is set.
            // NotifyReport turns it off.
            var emailFooterMessage = scheduledReportInfo.showEmailFooter ? $"<br><br><div style=\"color: gray;\">Note: Please <a href=\"{scheduleId}\" style=\"color: {linkColorCode}\"> <b>login</b></a> to the {ProductConfig.companyName} application if you want to change the schedule settings.</div>" : "";
            var reportObject = SendTemplateMail.GetReportObject(scheduledReportInfo);

            macroValues["emptyReportsCount"] = emptyReports.Count;
            macroValues["scheduleUrl"] = scheduleId;
            macroValues["emptyReports"] = string.Join(",&#013;", emptyReports);
            macroValues["reportFilesCount"] = reportFiles.Count;
            macroValues["ifReports"] = string.Join(",&#013;", ifReports);
            macroValues["ifReportsCount"] = ifReports.Count;
            macroValues["isAllReportsHasIf"] = isAllReportsHasIf;
            macroValues["isAllCustomFilteringReports"] = isAllCustomFilteringReports;
            macroValues["scheduleType"] = scheduledReportInfo.scheduleType;
            macroValues["customFilteringReports"] = string.Join(",&#013;", customFilteringReports);
            macroValues["customFilteringReportsCount"] = customFilteringReports.Count;
            macroValues["noAccessReports"] = string.Join(",&#013;", noAccessReports);
            macroValues["noAccessReportsCount"] = noAccessReports.Count;
            macroValues["scheduleAddedBy"] = AccountManager.GetTechnicianById(scheduledReportInfo.addedBy)?.displayName;
            macroValues["showEmailFooter"] = scheduledReportInfo.showEmailFooter ? 1 : 0;
            // Counts only entries of the report object that have at least one non-empty inner
            // list.
            macroValues["exportedReportCount"] = reportObject.Count(entry => entry.Value?.Any(innerList => innerList?.Count > 0) == true);
            macroValues[typeof(ScheduledReportInfo).FullName] = scheduledReportInfo.ResetExportSettingsPassword();

            // Local downloadable links: each file adds a list item and an anchor. For
            // AdministratorReports with email template data, a value named after the file name's
            // text before the first '-', with spaces removed, plus "Link" is set. For example
            // "Logon Report-x.csv" sets "LogonReportLink".
            if (scheduledReportInfo.storageType != StorageType.sharePoint && scheduledReportInfo.mailReportAs == MailReportAs.DownloadableLink)
            {
                var link = "";
                var fileLink = "";
                var details = "";
                var fileLinks = new List<string> {};
                isMailReportLinks = true;

                foreach (var reportFile in reportFiles)
                {
                    fileLink = reportFile.ComputeDownloadUrl();
                    link = "{0}<li><a href=\"{1}\" style=\"color: {2}\"><b>{3}</b></a></li>".FormatWith(link, fileLink, linkColorCode, reportFile.fileName);
                    fileLinks.Add("<a href=\"{0}\" style=\"color: {1}\"><b>{2}</b></a>".FormatWith( fileLink, linkColorCode, reportFile.fileName));
                    if (scheduledReportInfo.ScheduledRunModule == SubModulesEnum.AdministratorReports) // Dynamically setting placeholder name and its value in case of scheduled reports
                    {
                        var keyValueFromReportFile = reportFile.fileName.Split('-');
                        if (scheduledReportInfo.TemplateDataByNotifyType.ContainsKey(NotifyType.Email))
                        {
                            var objectValues = ((EmailTemplateRequest)scheduledReportInfo.TemplateDataByNotifyType[NotifyType.Email]).ObjectValues;
                            objectValues[$"{keyValueFromReportFile[0].Replace(" ", "")}Link"] = fileLink;
                        }
                    }
                }

                macroValues["reportLinks"] = fileLinks;

                // The https test looks only at the link of the last file in the loop. A non-https
                // link adds the browser hint above the list and sets the access-message flag.
                if (reportFiles.Any())
                {
                    details = "<ul>{0}</ul>".FormatWith(link);
                    if (!fileLink.ToLower().StartsWith("https")) // Should Display Access guide for downloadinal report link in emailbody
                    {
                        showEmailFooterAccessMsg = true;
                        details = $"<br><div style=\"color:gray\"><i>(If clicking on the link doesn\'t work, then try a different browser or copy the file link and open it in a new tab.)</i><div>{details}";
                    }
                }

                notifyExecutor.GetNotifyObject<EmailNotifyInfo>().SetBodyContent(emailBody + details + note + emailFooterMessage);
            }
            else if(scheduledReportInfo.storageType == StorageType.sharePoint)
            {
                isSharepointStorageType = 1;

                var filesContainerLinkMessage = string.Empty;
                // After a successful upload a password block appears only when the upload returned
                // a sharing-link password. A failed upload explains that the files are attached
                // instead, matching the fallback in ExecuteNotify.
                if (spoUploaderResponse.IsSuccess)
                {
                    if (!spoUploaderResponse.SharingLinkPassword.IsNullOrEmpty())
                    {
                        filesContainerLinkMessage = $"<br><br><div>File Link Password: {spoUploaderResponse.SharingLinkPassword}</div>" +
                            $"<br>" + 
                            $"<div>Password Hint: {spoUploaderResponse.SharingLinkPasswordHint}</div>";
                    }
                }
                else
                {
                    filesContainerLinkMessage = $"<br><br><div>We faced an issue while creating the file sharing link. Please contact your Super Admin for further details.</div><br>For your convenience, we have attached the files to this email.";
                }
                notifyExecutor.GetNotifyObject<EmailNotifyInfo>().SetBodyContent(emailBody + filesContainerLinkMessage + note + emailFooterMessage);
            }
            else
            {
                notifyExecutor.GetNotifyObject<EmailNotifyInfo>().SetBodyContent(emailBody + note + emailFooterMessage);
            }

            macroValues["isSharepointStorageType"] = isSharepointStorageType;
            macroValues["isSpoUploaderSuccess"] = spoUploaderResponse.IsSuccess ? 1 : 0;
            macroValues["spoUploadResponsePassword"] = spoUploaderResponse.SharingLinkPassword;
            macroValues["spoUploadResponsePasswordHint"] = spoUploaderResponse.SharingLinkPasswordHint;
            macroValues["isMailReportLinks"] = isMailReportLinks;
            macroValues["showDisplayAcessMessage"] = showEmailFooterAccessMsg;

            // Stored template data is passed to each channel's SetTemplateContent, looked up by
            // name and invoked through reflection. A channel without such a method is skipped
            // silently. In this branch macroValues and teamsMessages are not passed on.
            if (scheduledReportInfo.TemplateDataByNotifyType.Count() > 0)
            {
                foreach (var templateData in scheduledReportInfo.TemplateDataByNotifyType)
                {
                    object notifyObject = notifyExecutor.GetNotifyObject(templateData.Key);
                    MethodInfo setTemplateContent = notifyObject.GetType().GetMethod("SetTemplateContent");
                    setTemplateContent?.Invoke(notifyObject, new object[] { templateData.Value });
                }
            }
            else
            {
                notifyExecutor.GetNotifyObject<EmailNotifyInfo>().SetTemplateContent(new EmailTemplateRequest
                {
                    ListReportObjectValues = reportObject,
                    ObjectValues = macroValues
                });

                notifyExecutor.GetNotifyObject<TeamsNotifyInfo>().SetTemplateContent(teamsMessages);
            }
        }

        /// <summary>
        /// Copies the files into a "temp" folder under the first file's location, zips that folder
        /// and deletes it. The zip goes into a sibling "&lt;name&gt;_ZipFile\" folder, named after
        /// the schedule, and that path is saved as zipFileContainer for upload and cleanup. A copy
        /// that fails is logged and left out, so the zip can be missing files. An empty list
        /// returns null and creates nothing.
        /// </summary>
        private static string CreateZipFile(ScheduledReportInfo scheduledReportInfo, List<ScheduledReportFileInfo> reportFiles)
        {
            if (!reportFiles.Any()) return null;
            var location = reportFiles[0].location;
            scheduledReportInfo.zipFileContainer = DirectoryUtil.GetParentDirectory(location) + "\\" + DirectoryUtil.GetFileName(location) + "_ZipFile\\";

            string zipFileName = scheduledReportInfo.zipFileContainer + scheduledReportInfo.name + ".zip";
            string tmpReport = reportFiles[0].location + "\\temp\\";

            Directory.CreateDirectory(tmpReport);
            Directory.CreateDirectory(scheduledReportInfo.zipFileContainer);

            foreach (ScheduledReportFileInfo reportFile in reportFiles)
            {
                try
                {
                    File.Copy(reportFile.filePath, tmpReport + reportFile.fileName);
                }
                catch (Exception ex)
                {
                    Log.Error($"{ex.Message} : {reportFile.filePath}");
                }
            }

            DirectoryUtil.CreateZipFile(tmpReport, zipFileName, true);

            Directory.Delete(tmpReport, true);
            Log.Info("ZipFileCreated - " + zipFileName);
            return zipFileName;
        }

        /// <summary>
        /// Builds two template values: the installation folder, and the name identifier of the
        /// microservice that matches the portal the schedule was created from.
        /// </summary>
        private static Dictionary<string, object> GetMacroValues(ScheduledReportInfo scheduledReportInfo)
        {
            var macroValues = new Dictionary<string, object> { { "ZalmeVan_Installation_Folder", ProductFolder.installedRoot }, { "Product_Name", MicroserviceConfigCache.GetMicroserviceById(scheduledReportInfo.addedFromPortal).NameIdentifier } };
            return macroValues;
        }
    }
}
