/*
 * Tracks one run of the current periodic task and reports on it when the run ends. The constructor
 * takes its state from the task context. Callers raise totalChanges and fill allStat during the
 * sync, and the FinalizeStat overloads then send telemetry or close the task with a result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.DataSync;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Tracking;

namespace ActiveDirectory.Operations.Statistics
{
	public class ADInitialSyncStatCalculator
	{
		public static DataStore objectSyncStoreInfo = Zalmevan.ProductCore.Essentials.DataSync.DataStore.Initialize(1, "objectSyncInfo");
		public static String modelName = "dashboard";
		public int totalChanges = 0;
		public bool isInitialSync = false;
		public bool isManualSync = false;
		public bool hasChanges = false;
		public Dictionary<string, object> allStat;

		int tenantId;
		TaskInfo taskInfo;
		String errorMsg;

		public ADInitialSyncStatCalculator()
		{
			// A failure here is only logged, leaving the flags false and taskInfo unset.
			try
			{
				taskInfo = TaskContext.GetCurrent();
				taskInfo.Start();
				tenantId = taskInfo.taskId;
				isInitialSync = taskInfo.isFirstExecution;
				isManualSync = taskInfo.executedBy != 0;
				hasChanges = false;
			}
			catch (Exception e)
			{
				Log.Exception(e);
			}
		}

		public void FinalizeStat()
		{
			try
			{
				if (isInitialSync && totalChanges > 0)
				{
					// The request is not awaited, so its outcome never holds up the sync.
					Task.Run(() => HttpUtil.Get(WebSiteLink.installationLogUrl + "activedirectorySyncStat", new Dictionary<string, string>() { { "id", Tracker.installationId } }, null));
					UpdateActiveDirectoryDataToBrowser();
				}
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
		}

		public void UpdateActiveDirectoryDataToBrowser()
		{
			// Both gates must pass. For example, 3000 passes both, 200 passes only the outer one,
			// and 30 fails the inner one, so events fire at 1, 1000, 3000, 5000 and each multiple
			// of 10000.
			if (totalChanges.EqualsAnyOf(1, 10, 30, 50) || totalChanges % 100 == 0)
			{
				if (isInitialSync && (totalChanges.EqualsAnyOf(1, 1000, 3000, 5000) || totalChanges % 10000 == 0))
					Tracker.UpdateAppEvent("ActiveDirectorySync-Progress", totalChanges == 1 ? "Started" : allStat.ToJsonString(), totalChanges);
			}
		}

		public TaskResult FinalizeStat(bool isToEndTask, string message = null)
		{
			TaskResult taskResult;
			// A null or empty message means success; any other message is logged and returned as a
			// failure, and both results carry totalChanges.
			if (message.IsNullOrEmpty())
			{
				taskResult = new TaskResult(true, totalChanges);
			}
			else
			{
				Log.Error("Error in Sync : " + message);
				taskResult = new TaskResult(false, totalChanges, message);
			}
			if (isToEndTask)
				taskInfo.Finish(taskResult);
			return taskResult;
		}
	}
}
