/*
 * Tracks one sync task run and reports its results. The constructor takes the current task
 * context, starts it, and reads the tenant id and whether this is a first or manual execution from
 * it. During the sync, callers count objects through Analyse and AnalyseMsolObjects. Afterwards
 * FinalizeStat(string) stores the error message and, on a first run with changes, sends user and
 * group stat totals. FinalizeStat(bool) then turns the stored error message and change count into
 * a TaskResult, so it must be called second.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using NHibernate.Criterion;
using NHibernate.Util;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Office365.Operations.Delegation;
using static Zalmevan.Office365.Operations.Delegation.Office365DelegationControl;
using Zalmevan.Office365.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.DataSync;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Azure.Msol.PersistentObjects;
using Zalmevan.Configurations;

namespace Zalmevan.Office365.Operations.Statistics
{
    public class InitialSyncStatCalculator
    {
        /// <summary>
        /// Taken from taskInfo.taskId; used both as the scopeId filter for the stats query and
        /// inside the tracker event names.
        /// </summary>
        private int tenantId;
        private TaskInfo taskInfo;
        private string errorMsg;
        public static DataStore objectSyncStoreInfo = DataStore.Initialize(1, "objectSyncInfo");
        public static string modelName = "dashboard";
        public static readonly int[] msolMFAMethodTypeList = new int[] { 1, 2, 4, 8, 16, 32 };

        /// <summary>
        /// Incremented once per object passed to Analyse(DirectoryObject); it decides whether stats
        /// are reported and becomes the count in the TaskResult.
        /// </summary>
        public int totalChanges;
        public bool isInitialSync;
        public bool isManualSync;
        public bool hasChanges;

        public Dictionary<string, object> allStat;
        /// <summary>
        /// Counted separately by AnalyseMsolObjects and not included in the TaskResult.
        /// </summary>
        public int msolTotalChanges = 0;

        //To calculate total statistics of azure objects
        public InitialSyncStatCalculator()
        {
            taskInfo = TaskContext.GetCurrent();
            // The task is started here, but it is finished only by FinalizeStat(true).
            taskInfo.Start();
            Log.Info("TaskInfo: " + taskInfo.ToJsonString(), Array.Empty<object>());
            tenantId = taskInfo.taskId;
            this.isInitialSync = taskInfo.isFirstExecution;
            // Any nonzero executedBy counts as a manual sync; zero does not.
            this.isManualSync = taskInfo.executedBy != 0;
        }

        public void InitMsolData(bool isMsolFullSync = false)
        {
        }

        public void Analyse(DirectoryObject directoryObject)
        {
            totalChanges++;
        }

        public void Analyse(DirectoryObjectType objectType, string linkedPropertyName)
        {

        }

        public void FinalizeStat(string errorMsg = "")
        {
            try
            {
                this.errorMsg = errorMsg;
                // Stats are sent only on a first execution with at least one change, so a first
                // run with zero changes sends nothing.
                if (isInitialSync && totalChanges > 0)
                {
                    // The conjunction matches only rows where all three values are equal, here the
                    // tenant scope, this tenant and profile 0.
                    long profileId = 0;
                    Conjunction conjunction = new();
                    conjunction.Add(Restrictions.Eq("scopeType", Office365DelegationControl.Tenant.id));
                    conjunction.Add(Restrictions.Eq("scopeId", tenantId));
                    conjunction.Add(Restrictions.Eq("profileId", profileId));

                    string className = Zalmevan.ProductCore.AutomatedDataCollection.Constants.DynamicClassesNamespace;
                    // The stat types are resolved by full name at runtime, and the dynamic
                    // variables let total and licensed be read without a compile-time type.
                    Type aadUserStatType = ReportConfigCache.GetPersistentModelTypeForFullName($"{className}.AADUserStats");
                    Type aadGroupStatType = ReportConfigCache.GetPersistentModelTypeForFullName($"{className}.AADGroupStats");

                    // The null-conditional operator covers a null result, and only the first
                    // matching row is used.
                    dynamic aadUserData = DBService.FetchDatabaseItemsForType(aadUserStatType, conjunction)?.FirstOrDefault();
                    dynamic aadGroupData = DBService.FetchDatabaseItemsForType(aadGroupStatType, conjunction)?.FirstOrDefault();

                    // The id entry is always sent; the user and group entries are added only when
                    // their rows exist.
                    Dictionary<string, string> data = new()
                    {

                        {"id", Tracker.installationId },

                    };

                    if (aadUserData != null)
                    {
                        // The D3 format pads the tenant id to three digits, so tenant 7 gives
                        // "O365-SyncStat-007-User".
                        Tracker.UpdateAppEvent($"O365-SyncStat-{tenantId:D3}-User", aadUserData.ToString());
                        data.Add("user", aadUserData.total.ToString());
                        data.Add("licensedUser", aadUserData.licensed.ToString());
                    }

                    if (aadGroupData != null)
                    {
                        Tracker.UpdateAppEvent($"O365-SyncStat-{tenantId:D3}-Group", aadGroupData.ToString());
                        data.Add("group", aadGroupData.total.ToString());

                    }

                    // The request is not awaited, so FinalizeStat returns at once, and the catch
                    // below does not see errors thrown inside the task.
                    Task.Run(() =>
                    {
                        HttpUtil.Get($"{WebSiteLink.installationLogUrl}azureSyncStat", data);
                    });
                }

            }
            catch (Exception ex)
            {
                // Any failure while gathering stats is logged and swallowed, so it does not stop
                // the caller.
                Log.Exception(ex);
            }
        }

        public void UpdateAzureDataToBrowser()
        {
        }
        public void AnalyseMsolObjects(MsolDirectoryObject msolObject)
        {
            msolTotalChanges++;

            //Analyse User object
            if (msolObject.GetType() == typeof(MsolUser))
            {
                PrepareMsolUser((MsolUser)msolObject);
            }
            // Runs for every MSOL object, users or not.
            UpdateMsolDataToBrowser(tenantId);
        }

        private void PrepareMsolUser(MsolUser msolUser)
        {
        }

        public void UpdateMsolPwdPolicyDataForDashboard(int tenantId)
        {
        }

        public void UpdateMsolDataToBrowser(int tenantId, bool forceUpdate = false, bool updateToAzureStat = false)
        {
        }

        public TaskResult FinalizeStat(bool isToEndTask)
        {
            // The auth status is updated before the result is built, on both the success and the
            // error path.
            Office365SyncTask.UpdateAuthStatus(taskInfo, false);

            TaskResult taskResult;
            // For example, FinalizeStat("") followed by FinalizeStat(true) gives TaskResult(true,
            // totalChanges).
            if (errorMsg.IsNullOrEmpty())
            {
                taskResult = new TaskResult(true, totalChanges);
            }
            else
            {
                Log.Error("Error in Sync : " + errorMsg);
                taskResult = new TaskResult(false, totalChanges, errorMsg);
            }
            if (isToEndTask)
            {
                // When isToEndTask is false, the result is returned and the task is left
                // unfinished.
                taskInfo?.Finish(taskResult);
            }

            return taskResult;
        }
    }
}
