/*
 * Runs alert policies on a schedule and delivers their results. Quartz calls Execute with a policy
 * id in the job data, and Execute hands that id to TaskManager.Run; CanStart holds the checks a
 * run must pass, and Start runs the alert as the policy's owner and writes the next fire time back
 * into TableCache. ExportNow takes one alert and builds report details for each filter group. It
 * wraps them in a ScheduledReportInfo, optionally exports them as xlsx files, records those files,
 * and passes everything to ExecuteNotify. ExecuteNotify sends email and Teams notices, with files
 * as SharePoint links or direct attachments, then deletes the local result folder.
 */
using System.Timers;
using System.Web;
using Zalmevan.Configurations.Enums;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.Notification.Execution;
using Zalmevan.ProductCore.Essentials.Notification.Schema;
using Zalmevan.ProductCore.Essentials.Office365Handler;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Exporter;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Scheduler;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Operation;
using Zalmevan.ProductCore.Essentials.TeamsBot.Notify;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.SharePoint;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using Quartz.Util;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.EmailHandler.Notify;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Messenger;
using AlertScheduler = Zalmevan.ProductCore.Essentials.Alerting.AlertScheduler;
using System.Reflection;


namespace Zalmevan.ProductCore.Essentials.Alerting
{
    /// <summary>
    /// A Quartz job and an IPeriodicTask for one alert policy; the task methods take the policy id
    /// as an int, while Quartz stores it as a long.
    /// </summary>
    public class ScheduledAlertJob : Quartz.IJob, IPeriodicTask
    {
        /// <summary>
        /// Errors are not thrown to Quartz: a missing id or any exception is logged and returned as
        /// a faulted task, and success returns a completed task.
        /// </summary>
        public Task Execute(Quartz.IJobExecutionContext context)
        {
            try
            {
                Quartz.JobDataMap dataMap = context.JobDetail.JobDataMap;
                // Without an "id" entry there is no policy to run, so the job fails at once.
                if (!dataMap.ContainsKey("id"))
                {
                    string msg = "Job data not found";
                    Log.Error(msg);
                    return Task.FromException(new Exception(msg));
                }

                // Unboxing succeeds only when the map holds a boxed long; a boxed int or any other
                // type throws InvalidCastException, which the catch below turns into a faulted
                // task.
                var id = (long)dataMap["id"];
                Log.Info($"AlertPolicy Schedule Triggered for: {id}");
                // If no policy is found and this returns null, reading alertPolicy.name on the
                // next line throws, and the catch handles it.
                AlertPolicy alertPolicy = AlertPolicyHandler.GetAlertPolicy(id);
                // The long id is narrowed to int here, because the IPeriodicTask methods of this
                // class take int ids.
                TaskManager.Run<ScheduledAlertJob>((int)id, 0, alertPolicy.name);
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
                return Task.FromException(ex);
            }


            return Task.CompletedTask;
        }

        /// <summary>
        /// Gives the task manager VerifyAccess as the check for a user's right to act on a policy
        /// id.
        /// </summary>
        public Func<int, long, bool> RegisterAccessChecker()
        {
            return VerifyAccess;
        }

        /// <summary>
        /// Gives the task manager GetNextRunTime so it can show when a policy fires next.
        /// </summary>
        public Func<int, DateTime> RegisterNextScheduleTimeGetter()
        {
            return GetNextRunTime;
        }

        #region IPeriodicTask Members

        /// <summary>
        /// Verifies if the user has access to perform the IPeriodicTask operation.
        /// </summary>
        /// <returns>True or False</returns>
        public static bool VerifyAccess(int alertPolicyId, long userId)
        {
            try
            {
                // User id 0 passes before any lookup, so no policy is read for it.
                if (userId == 0) return true; //SuperAdmin

                // Negative policy ids pass without a lookup, so no stored policy is needed for
                // them.
                if (alertPolicyId < 0) //Onboarding
                {
                    return true;
                }

                if (userId != 0)
                {
                    // Only the user who added the policy passes; a policy that cannot be found
                    // denies access.
                    AlertPolicy alertPolicy = AlertPolicyHandler.GetAlertPolicy(alertPolicyId);
                    if (alertPolicy is null) return false;
                    return alertPolicy.addedBy == userId;
                }

                return true;
            }
            catch (Exception e)
            {
                // Any failure, including a failed lookup, is logged with both ids and denies
                // access.
                Log.Exception(e,$"ScheduleId:{alertPolicyId} UserId:{userId}");
                return false;
            }
        }

        /// <summary>
        /// Negative ids have no scheduler entry and return DateTime.MinValue; other ids ask
        /// AlertScheduler for the next Quartz fire time.
        /// </summary>
        public static DateTime GetNextRunTime(int alertPolicyId)
        {
            if (alertPolicyId < 0) return DateTime.MinValue;
            return AlertScheduler.GetNextFireTime(alertPolicyId);
        }

        /// <summary>
        /// Checks whether the IPeriodicTask operation can be started or not. Also checks whether the IPeriodicTask instance is valid to start operation at that point based on tightly coupled behaviour with the class.
        /// Example: Profile that was deleted at this point.
        /// </summary>
        /// <param name="alertPolicyId">Alert policy id.</param>
        /// <param name="taskData">Task related data.</param>
        /// <returns>TaskResult</returns>.
        public TaskResult CanStart(int alertPolicyId, Dictionary<string, object> taskData = null)
        {
            // The policy comes from TableCache keyed by the id as a string, so for id 42 the key
            // is "42".
            AlertPolicy policy = TableCache.Get<AlertPolicy>(alertPolicyId.ToString());
            // Any nonzero status counts as not runnable; both the status and the on-hold reason
            // are logged as their enum names.
            if (policy.status != 0)
            {
                Log.Info($"Alert Policy will not be invoked as it is paused currently: {policy.id}|{policy.name}");
                Log.Info($"Status:{(SchedulerStatus)policy.status} OnHoldReason:{(OnHoldReason)policy.onHoldReason}");
                return TaskResult.Error;
            }

            // Owner 0 skips the check; any other owner must still exist as a technician, or the
            // run fails.
            if (policy.addedBy != 0 && AccountManager.GetTechnicianById(policy.addedBy) is null)
            {
                Log.Error($"AlertPolicy added by {policy.addedBy} does not exists, so execution failed {policy.name}");
                return TaskResult.Error;
            }

            // A policy can run only when the license pack is allowed or when AlertPolicyLicensing
            // accepts it as free to use.
            if (!AlertPolicyLicensing.Pack.isAllowed && !AlertPolicyLicensing.CanUsedAsFree(policy))
            {
                Log.Error($"AlertPolicy contains premium reports so execution failed {policy.name}");
                return TaskResult.Error;
            }

            // Report access is checked inside the owner's delegation context, so the result
            // depends on the owner's rights and not on the caller's; the using block ends that
            // context before returning.
            using (DelegationContext.User(policy.addedBy))
            {
                // A failed access check ends the run with TaskResult.Error; if every check passes,
                // CanStart returns Success.
                if (!ReportAccessVerifier.Verify(policy.reportDetails.reportId))
                {
                    Log.Info(
                        $"Alert policy could not be triggered as the respective user does not have access to reports id:{policy.reportDetails.reportId}"
                    );
                    return TaskResult.Error;
                }
            }

            return TaskResult.Success;
        }

        /// <summary>
        /// Starts IPeriodicTask operation in IPeriodicTask instance.
        /// </summary>
        /// <param name="alertPolicyId">Alert policy id.</param>
        /// <param name="taskData">Task related data.</param>
        public void Start(int alertPolicyId, Dictionary<string, object> taskData = null)
        {
            Log.Info($"Invoking AlertPolicy Run Method for {alertPolicyId}");
            AlertPolicy policy = TableCache.Get<AlertPolicy>(alertPolicyId.ToString());
            // The alert runs as the policy owner and under the product it was added from; both
            // contexts end when the block exits.
            using (DelegationContext.User(policy.addedBy))
            using (MicroserviceContext.ForProduct(policy.addedFromPortal))
            {
                AlertEngine.RunAlert(alertPolicyId);
                // The next fire time is read after the run, so it reflects the scheduler's state
                // once this run has finished.
                var time = GetNextRunTime(alertPolicyId);
                // The policy is read from the cache again, so nextExecution is set on the current
                // cached entry and not on the copy read before RunAlert.
                policy = TableCache.Get<AlertPolicy>(alertPolicyId.ToString());
                policy.nextExecution = time;
                Log.Preview($"{policy.idForLog} Updating nextCheckTime {time:o}");
                TableCache.Put(policy);
            }
        }

        /// <summary>
        /// alertData must hold a "reportDetails" entry of type Dictionary&lt;int,
        /// List&lt;List&lt;object&gt;&gt;&gt;. The same dictionary is passed to ExecuteNotify as
        /// macro values, which adds keys to it, so the caller's dictionary changes.
        /// </summary>
        public static void ExportNow(AlertPolicy policy,Alerts alert, Dictionary<string, object> alertData,long profileId,Dictionary<string, List<ReportRule>> filtersInfo = null)
        {
            Log.Preview($"{policy.idForLog} and AlertId: {alert.alertId} export now started");

            // One timestamp names the result folder, so every file of this export lands in the
            // same folder.
            var generateTime = DateTime.Now;
            var generateDate = generateTime.ToMMM_DD_YYYY();
            var generateTimeInHHMMSSTT = generateTime.ToHH_MM_SS_TT();

            // The folder path is stored on the policy object, and PrepareScheuleReportInfoObject
            // copies it into the ScheduledReportInfo that the upload and cleanup use later.
            policy.localFilesContainer = GetFolderToStoreResult(policy,alert, generateTime);

             Dictionary<string, ReportDetails> reportDetailsInfo = new Dictionary<string, ReportDetails>();

            Directory.CreateDirectory(policy.localFilesContainer);


            // Exports are always xlsx here.
            var exportConfig = new ExportConfiguration(FileExtension.xlsx, null);

            // A dynamic scope on the policy, when it parses, takes precedence over the scope of
            // the current delegation context.
            ScopeData userScopeData = DynamicScopeManager.ParseScopeString(policy.dynamicScope) ??
                                      DelegationContext.GetCurrentContext().scopeData;

            var spreadSheetIds = new List<string>();
            var speadSheetNames = new List<string>();

            // The doubled braces keep {FileName} and {FileExtension} as literal placeholders; for
            // a container C:\t the template is C:\t\{FileName}.{FileExtension}, and the exporter
            // fills it in for each report.
            var fileNameTemplate = $@"{policy.localFilesContainer}\{{FileName}}.{{FileExtension}}";

            if (filtersInfo != null)
            {
                // Each filter group deserializes its own ReportDetails from the alert's JSON, so
                // adding a group's rules never changes another group's list.
                for (int i = 0; i < filtersInfo.Count; i++)
                {
                    KeyValuePair<string, List<ReportRule>> filterRule = filtersInfo.ElementAt(i);
                    ReportDetails reportDetails =
                        JsonConvert.DeserializeObject<ReportDetails>(alert.reportDetails);
                    if (reportDetails.unSavedFilterRules is null)
                    {
                        reportDetails.unSavedFilterRules = filterRule.Value;
                    }
                    else
                    {
                        // The group's rules are appended after any unsaved rules that are already
                        // stored in the alert's report details.
                        reportDetails.unSavedFilterRules.AddRange(filterRule.Value);
                    }

                    // Intelligent filters are cleared, so only the saved and group rules filter
                    // this export.
                    reportDetails.intelligentFilters = null;

                    // Keys longer than 50 characters keep their first 49 and get the report id and
                    // a 1-based group number; a 60-character key for report 12 in the second group
                    // becomes its 49-character prefix plus "-12-2".
                    string reportKey = filterRule.Key.Length > 50
                        ? $"{filterRule.Key.Substring(0, 49)}-{alert.reportId}-{i + 1}"
                        : filterRule.Key;
                    reportDetailsInfo.Add(reportKey, reportDetails);
                }
            }
            else
            {
                // With no filter groups, the alert's report gets one entry with its intelligent
                // filters updated.
                ReportDetails reportDetails = AlertHandler.GetReportDetailsWithUpdatedIF(alert);
                ReportConfig info = ReportConfigCache.Get(reportDetails.reportId);
                // The limit is one higher here than for filter keys: a 51-character name stays
                // whole, and a 52-character name becomes its first 50 characters plus "-" and the
                // report id.
                string reportKey = info.reportName.Length > 51
                    ? $"{info.reportName.Substring(0, 50)}-{alert.reportId}"
                    : info.reportName;
                reportDetailsInfo.Add(reportKey, reportDetails);
            }

            ScheduledReportInfo scheduledReportInfo =
                PrepareScheuleReportInfoObject(policy, reportDetailsInfo, "" );
            // This fills the step quotas, and the export, upload and notify steps below index them
            // by ExecutionLogType.
            ScheduledReportJob.UpdateScheduledReportStepsTaskPercentageQuota(scheduledReportInfo);

            Dictionary<string, ReportExportLog> exportedReports = new Dictionary<string, ReportExportLog>();
            // Without includeAttachments nothing is exported, exportedReports stays empty, and no
            // file records are saved.
            if (policy.includeAttachments)
            {
                using (MicroserviceContext.ForProduct(policy.addedFromPortal))
                {
                    DelegationContext cc = DelegationContext.GetCurrentContext();
                    DelegationContext dc = null;

                    // The policy owner's context, with the resolved scope, is applied unless the
                    // current context is an impersonating super admin; dc stays null in that case
                    // and the ?. call below skips it.
                    if (!cc.impersonation.isSet || !cc.user.isSuperAdmin)
                        dc = DelegationContext.User(policy.addedBy, userScopeData);

                    // Progress is reported against the first ReportExport quota, with one unit per
                    // entry in reportDetailsInfo.
                    exportedReports = ReportExporter.Do(
                        reportDetailsInfo,
                        exportConfig,
                        fileNameTemplate,
                        profileId,"",
                        spreadSheetIds,
                        speadSheetNames,
                        internalTaskExecutionLogInfo: new (scheduledReportInfo.ScheduledReportStepsWithTaskPercentageQuota[ExecutionLogType.ReportExport][0],reportDetailsInfo.Count)
                    );
                   
                    dc?.Dispose();
                }
               
            }
            
            // The file names are the keys of the exporter's result, and each one becomes a
            // ScheduledReportFileInfo record.
            var filesName = exportedReports.Keys.ToList();
            var spreadSheetFileInfo = SaveFileInfo(
                scheduledReportInfo,
                DateTime.Now,
                filesName
            );

            // A missing key throws KeyNotFoundException, and a value of any other type makes this
            // cast throw.
            var listReportDetailsObject = (Dictionary<int, List< List<Object>>> )alertData["reportDetails"];
            ExecuteNotify(scheduledReportInfo, spreadSheetFileInfo, alertData, listReportDetailsObject);
            Log.Preview($"{policy.idForLog} and AlertId: {alert.alertId} export now completed");
        }

        /// <summary>
        /// The template becomes the mail body, and storage is SharePoint only when the
        /// product-level site is set up and the SpoStorage feature is allowed.
        /// </summary>
        public static ScheduledReportInfo PrepareScheuleReportInfoObject(AlertPolicy policy,Dictionary<string, ReportDetails> reportDetails, string reportTemplate = "")
        {
            ScheduledReportInfo scheduledReportInfo = new ScheduledReportInfo
            {
                id = (int)policy.id,
                name = policy.name,
                appendReportInMail = true,
                addedBy = policy.addedBy,
                showEmailFooter = true,
                storageType = (SpoUploadOperationHandler.IsProductLevelSiteSetupInSpoStorage() && LicenseManagement
                    .GetFeaturePack(FeatureNames.SpoStorage).isAllowed)
                    ? StorageType.sharePoint
                    : StorageType.none,
                mailReportAs = MailReportAs.FileAttachment,
                mailBody = reportTemplate,
                isOverWriting = false,
                exportLocation = $@"{ProductFolder.tempRoot}\alerts\",
                localFilesContainer = policy.localFilesContainer,
                SpoStorageSubModule = SubModulesEnum.alerts,
                addedFromPortal = policy.addedFromPortal,
                dynamicScope = policy.dynamicScope,
                IsNotifyEnabled = policy.IsNotifyEnabled,
                NotifyId = policy.NotifyId,
                NotifyVersion = policy.NotifyVersion
            };

            // The result is keyed by reportId, so the several filter groups of one alert, which
            // share its report, leave one entry: the last group's details.
            var reportDetailsInstance = new Dictionary<int, ReportDetails>();

            // A later entry for the same reportId overwrites the earlier one.
            foreach (KeyValuePair<string, ReportDetails> reportDetail in reportDetails)
            {
                var reportId = reportDetail.Value.reportId;
                reportDetailsInstance[reportId] = reportDetail.Value;
            }

            scheduledReportInfo.reportsDetailsObject = reportDetailsInstance;
            return scheduledReportInfo;
        }

        /// <summary>
        /// Each file gets a database record. If an insert throws, the loop stops and is logged, and
        /// only the records inserted before it are returned.
        /// </summary>
        private static List<ScheduledReportFileInfo> SaveFileInfo(ScheduledReportInfo scheduledReportInfo, DateTime generationTime, List<string> reportFiles)
        {
            var scheduledReportFilesInfo = new List<ScheduledReportFileInfo>();
            try
            {
                foreach (var reportFileName in reportFiles)
                {
                    var sreportFileInfo =
                        new ScheduledReportFileInfo(reportFileName, generationTime, scheduledReportInfo.zipOutput);
                    DBService.Insert(sreportFileInfo);
                    scheduledReportFilesInfo.Add(sreportFileInfo);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e,scheduledReportInfo.name);
            }

            return scheduledReportFilesInfo;
        }

        /// <summary>
        /// Builds tempRoot\alerts\&lt;policy id&gt;\&lt;alert id&gt;\&lt;date&gt;-&lt;time&gt;; for
        /// policy 7 and alert 15 that is tempRoot\alerts\7\15\ followed by the formatted date and
        /// time. It uses the current time when none is given.
        /// </summary>
        public static string GetFolderToStoreResult(AlertPolicy policy,Alerts alert, DateTime? dateTime = null)
        {
            var generateTime = dateTime ?? DateTime.Now;
            var generateDate = generateTime.ToMMM_DD_YYYY();
            var generateTimeInHHMMSSTT = generateTime.ToHH_MM_SS_TT();
            var policyName = policy.name.Length > 51 ? policy.name.Substring(0, 50) : policy.name;
            var folderToStoreResult =
                $@"{ProductFolder.tempRoot}\alerts\{policy.id}\{alert.alertId}\{generateDate}-{generateTimeInHHMMSSTT}";
            return folderToStoreResult;
        }

        /// <summary>
        /// Builds the alert macros: severity as its emoji followed by the enum name, the alert id,
        /// the policy name and the alert message.
        /// </summary>
        private static Dictionary<string, object> GetMacroValues(AlertPolicy alertPolicy,Alerts alert)
        {
             var macroValues = new Dictionary<string, object>
            {
                { "severity", $"{AlertPolicyHandler.GetSeverityEmoji(alert.severity)} {(AlertSeverity)alert.severity}"},
                { "alertId", alert.alertId},
                { "name", alertPolicy.name},
                { "alertmessage", alert.alertMessage},
            };
            return macroValues;
        }

        /// <summary>
        /// Returns only the files it wrote, so reports skipped for lack of access are missing from
        /// the result, and its indices then no longer match reportDetailsList.
        /// </summary>
        public static List<string> Do(List<ReportDetails> reportDetailsList, FileExtension exportFormat, string fileNameTemplate,long profileId = 0, string globalFilter = "",List<string> fileNameInfo = null)
        {
            DelegationContext currentContext = DelegationContext.GetCurrentContext();
            // In system scope, a context for profileId is created before the per-report access
            // checks.
            currentContext = currentContext.isSystemScope ? DelegationContext.User(profileId) : currentContext;

            var exportResultFiles = new List<string>();
            for (int i = 0; i < reportDetailsList.Count; i++)
            {
                ReportDetails reportDetails = reportDetailsList[i];
                var reportId = reportDetails.reportId;
                ReportConfig info = ReportConfigCache.Get(reportId);
                Log.Preview($"{info.reportId} {info.reportName} started exporting");

                // A report the user cannot access is logged and skipped, and the remaining reports
                // are still exported.
                if (!ReportAccessVerifier.Verify(reportId))
                {
                    Log.Info($"User don't have access to the report - {reportId}:{info.reportName}");
                    continue;
                }

                // FileExtension.excel maps to "xlsx"; any other value uses its lowercased enum
                // name.
                var exportExtension = exportFormat == FileExtension.excel ? "xlsx" : exportFormat.ToString().ToLower();
                var exportReportName = info.reportName.Length > 51
                    ? $"{info.reportName.Substring(0, 50)}-{reportId}"
                    : info.reportName;

                var exportFileName = "";
                // With fileNameInfo, {FileName} is emptied and {filterInfo} takes fileNameInfo[i],
                // so the list needs an entry for each report index.
                if (fileNameInfo != null)
                {
                    exportFileName = fileNameTemplate.Replace("{FileName}", "")
                        .Replace("{FileExtension}", exportExtension);
                    exportFileName = exportFileName.Replace("{filterInfo}", fileNameInfo[i]);
                }
                else
                {
                    // Without it, the shortened report name, made safe for file names, fills
                    // {FileName}, and {filterInfo} is removed.
                    exportFileName = fileNameTemplate
                        .Replace("{FileName}", Zalmevan.Common.Utils.FileUtil.ToSafeFileNames(exportReportName))
                        .Replace("{FileExtension}", exportExtension);
                    exportFileName = exportFileName.Replace("{filterInfo}", "");
                }

                // ExportXls is found by reflection and called as a generic method whose type
                // argument is the report's classType.
                MethodInfo method = typeof(ReportExporter).GetMethod("ExportXls",
                    BindingFlags.Public | BindingFlags.Static);

                GenericUtil.InvokeGenericMethod(method, info.classType, null, profileId, info, exportFileName, reportDetails);
                exportResultFiles.Add(exportFileName);
            }

            return exportResultFiles;
        }

        /// <summary>
        /// The redirect URL carries the report, the time formatted with "F", the profile and the
        /// detail id. The whole URL is URL-encoded into the redirectTo parameter of the
        /// signature-verification endpoint, which receives the signature for profileId.
        /// </summary>
        private static string UrlGenerator(long profileId, ReportConfig info,string reportDetailsId)
        {
            var signature = SignatureVerifier.GetSignature(profileId);
            var url = ProductInfo.GetApplicationEndpoint(true);
            var redirectUrl =
                    $"{url}/reportExport.html?reportId={info.reportId}&name={info.reportName}&time={DateTime.UtcNow.ToString("F")}&profileId={profileId}&reportDetailsId={reportDetailsId}";
            var exportURL =
                $"{url}/office365/authorize/verifySignaure?signature={signature}&redirectTo={HttpUtility.UrlEncode(redirectUrl)}";

            return exportURL;
        }

        /// <summary>
        /// Notify the result of the scheduled report job to recipients through various medium.
        /// </summary>
        /// <param name="scheduledReportInfo">All needful info are available in scheduledReportInfo object.</param>
        /// <param name="reportFiles">List of files that are included in the exported report, used if file should be attached.</param>
        private static void ExecuteNotify(
            ScheduledReportInfo scheduledReportInfo,
            List<ScheduledReportFileInfo> reportFiles,
            Dictionary<string, object> macroValues,
            Dictionary<int, List< List<Object>>> listReportDetailsObject = null)
        {
            try
            {
                const string newLine = "<br>";
                // Id 0 links the footer to the endpoint root; any other id links to that alert's
                // edit page.
                var scheduledReportPage = scheduledReportInfo.id == 0 ? ProductInfo.GetConfiguredEndpoint() : $"{ProductInfo.GetConfiguredEndpoint()}#/product/alerts/edit/{scheduledReportInfo.id}";
                var isSharePoint = 0;
                var footer = scheduledReportInfo.showEmailFooter
                    ? $"{newLine}{newLine}<div style=\"color: gray;\">Note: Please <a href=\"{scheduledReportPage}\" style=\"color: #006d35\"> <b>login</b></a> to the {ProductConfig.companyName} application if you want to change the alert policy settings.</div>"
                    : "";

                // The notifier's progress quota is the sum of all Notify step quotas.
                NotifyExecutor notifyExecutor = new NotifyExecutor(scheduledReportInfo, taskExecutionLogInfo: new(scheduledReportInfo.ScheduledReportStepsWithTaskPercentageQuota[ExecutionLogType.Notify].Values.Sum(),0));
                EmailNotifyInfo emailNotifyObj = notifyExecutor.GetNotifyObject<EmailNotifyInfo>();

                // The template body is captured before any changes, and the macro engine can
                // insert it as simpleEditorContent.
                var defaultMacroBodyContent =
                    notifyExecutor.GetNotifyObject<EmailNotifyInfo>().GetContent().Body;

                macroValues["simpleEditorContent"] = defaultMacroBodyContent;

                //Instant Sharing
                if (scheduledReportInfo.subscribeStatus == (int)SchedulerSubscribeStatus.Subscribed && !scheduledReportInfo.subscribersList.IsNullOrEmpty())
                {
                    EmailRecipients subscribersList = new()
                    {
                        ToRecipients = scheduledReportInfo.subscribersList.Split(',').Select(
                                s => new RecipientIdentity(s, true, null, true, null))
                            .ToHashSet()
                    };
                    emailNotifyObj.AddRecipients(subscribersList);
                }

                var spoMessage = string.Empty;
                var spoUploaderResponse = new SpoUploaderResponse(false);
                const string primarySiteKey = "ProductLevelSite";

                // Sharing goes to email recipients and Teams recipients only for the channels that
                // are enabled, and the combined list is deduplicated by tenant id and email.
                if (scheduledReportInfo.storageType == StorageType.sharePoint)
                {
                    isSharePoint = 1;
                    List<RecipientIdentity> recipientIdentities = new List<RecipientIdentity>();

                    if (notifyExecutor.GetNotifyEnabledStatus(NotifyType.Email) == true)
                    {
                        recipientIdentities.AddRange(
                            notifyExecutor.GetNotifyObject<EmailNotifyInfo>().GetRecipients()
                                .RecipientsWithIdentity);
                    }

                    if (notifyExecutor.GetNotifyEnabledStatus(NotifyType.Teams) == true)
                    {
                        recipientIdentities.AddRange(
                            Office365Connector.GetAllRecipientsIdentityByTeamsRecipientsInfo(
                                notifyExecutor.GetNotifyObject<TeamsNotifyInfo>().Recipients.RecipientsInfo.ToList()));
                    }
                    
                    SpoStorageConfig storageConfig = SpoStorageConfig.Default(ModulesEnum.DNASL,
                        scheduledReportInfo.SpoStorageSubModule,
                        recipientIdentities.DistinctBy(r => new
                        {
                            tenantId = r.TenantId,
                            email = r.Email
                        }).ToList());

                    // The whole local result folder is uploaded, and progress runs against the
                    // first FileUpload quota with one unit for each recorded file.
                    SpoUploader uploader = new SpoUploader(
                        storageConfig,
                        scheduledReportInfo.name, scheduledReportInfo.localFilesContainer,
                        true, taskExecutionLogInfo: new InternalTaskExecutionLogInfo(scheduledReportInfo.ScheduledReportStepsWithTaskPercentageQuota[ExecutionLogType.FileUpload][0],reportFiles.Count));

                    spoUploaderResponse = uploader.Upload();
                    // On success, email gets reference attachments, and Teams gets the file list
                    // under the ProductLevelSite key; the link password and its hint are added to
                    // the body only when a password exists.
                    if (spoUploaderResponse.IsSuccess)
                    {
                        emailNotifyObj.SetReferenceAttachments(spoUploaderResponse.FileInfos);
                        notifyExecutor.GetNotifyObject<TeamsNotifyInfo>().SetAttachments(
                            new TeamsAttachments(
                                new Dictionary<string, List<SPOFileInfo>>
                                {
                                    { primarySiteKey, spoUploaderResponse.GetSPOFileInfoList() }
                                })
                        );
                        if (!spoUploaderResponse.SharingLinkPassword.IsNullOrEmpty())
                        {
                            spoMessage = $"<br><br><div>File Link Password: {spoUploaderResponse.SharingLinkPassword}</div>" +
                                         $"<br>" +
                                         $"<div>Password Hint: {spoUploaderResponse.SharingLinkPasswordHint}</div>"
                                ;
                        }
                    }
                    else
                    {
                        // On failure, the body gets a notice, and the files are attached directly
                        // by the condition below.
                        Log.Error("Sharing link creation failed so sending files as direct file attachment in mail, UploadStatusMessage:" + spoUploaderResponse.StatusMessage);
                        spoMessage =
                            "<br><br><div>We faced an issue while creating the file sharing link. Please contact your Super Admin for further details.</div><br>For your convenience, we have attached the files to this email.";
                    }
                }

                // && binds tighter than ||, so files are attached when there is no storage, or
                // when SharePoint was used and the upload failed.
                if (scheduledReportInfo.storageType == StorageType.none || scheduledReportInfo.storageType == StorageType.sharePoint && !spoUploaderResponse.IsSuccess)
                {
                    if (scheduledReportInfo.mailReportAs == MailReportAs.FileAttachment)
                    {
                        var attachmentsWithFilePath = new Dictionary<string, byte[]>();
                        foreach (var reportFile in reportFiles)
                        {
                            // A file that cannot be read, or whose name is already in the
                            // dictionary, is logged and skipped; the remaining files are still
                            // attached.
                            try
                            {
                                attachmentsWithFilePath.Add(reportFile.fileName,
                                    File.ReadAllBytes(reportFile.filePath));
                            }
                            catch (Exception e)
                            {
                                Log.Exception(e, reportFile.ToJsonString(true));
                            }
                        }

                        emailNotifyObj.SetFileAttachements(attachmentsWithFilePath);
                    }
                }

                // These flags and the password values go to the macro engine, so templates can
                // branch on storage type and upload result.
                macroValues["isSharepointStorageType"] = isSharePoint;
                macroValues["isSpoUploaderSuccess"] = spoUploaderResponse.IsSuccess? 1 : 0;
                macroValues["spoUploadResponsePassword"] = spoUploaderResponse.SharingLinkPassword;
                macroValues["spoUploadResponsePasswordHint"] = spoUploaderResponse.SharingLinkPasswordHint;

                // The password or failure notice and the footer are appended before the macros are
                // replaced, so macros inside them are replaced too.
                emailNotifyObj.SetBodyContent(
                    EmailTemplateHandler.DynamicContentChange(emailNotifyObj.GetContent().Body + spoMessage +
                                                              footer, macroValues, false,false,false));
                emailNotifyObj.SetSubject(
                    EmailTemplateHandler.DynamicContentChange(emailNotifyObj.GetContent().Subject, macroValues,
                        false, true,false)
                );
                emailNotifyObj.SetTemplateContent(new EmailTemplateRequest()
                {
                    ObjectValues = macroValues,
                    ListReportObjectValues = listReportDetailsObject
                });

                // The Teams subject is built from the email subject that was just set, and then
                // the macros are replaced once more.
                notifyExecutor.GetNotifyObject<TeamsNotifyInfo>().Content.SetSubject(
                    EmailTemplateHandler.DynamicContentChange(emailNotifyObj.GetContent().Subject, macroValues,
                    false, true, false)
                );
                notifyExecutor.GetNotifyObject<TeamsNotifyInfo>().SetLocalFilesContainer(scheduledReportInfo.localFilesContainer);

                // The local folder is deleted only after sending; a failure in either step lands
                // in the catch below.
                notifyExecutor.Execute();
                DirectoryUtil.DeleteDirectoryWithRetry(scheduledReportInfo.localFilesContainer, catchException: false);
            }
            catch (Exception ex)
            {
                // Errors are logged and recorded as an Alert-Execution app event and are not
                // rethrown, so ExportNow still logs its completion.
                Log.Exception(ex);
                Tracker.UpdateAppEvent("Alert-Execution", ex.ToString());
            }
        }
    }
    #endregion
}
