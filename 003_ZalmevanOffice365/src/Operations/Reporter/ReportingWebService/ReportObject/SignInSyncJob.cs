/*
 * Schedules periodic collection of Azure sign-in data. The static constructor calls Initialize,
 * which registers the class as a Quartz job on one static cron trigger and sets its concurrency
 * limit; Execute, run on each fire, hands off to TaskManager.Run. CanStart admits a tenant only
 * after an access check and, for nonzero ids, its AdvancedReporting flag; Start fetches the
 * tenant's sign-ins and then triggers trend processing.
 */
using System;
using System.Collections.Generic;
using Quartz;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Office365.Operations.Activity;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.Office365.Util;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
	public class SignInSyncJob : IJob, IPeriodicTask
	{
		private static ITrigger trigger;
		private static IScheduler scheduler;
		private static string jobName = "Zalmevan.Office365.Operations.Reporter.ReportingWebService.SignInSyncJob";
		private static string groupName = $"firstGroup";
		private static bool IsInitialized = false;
		static SignInSyncJob()
		{
			Initialize();
		}

		public static void Initialize()
		{
			try
			{
				// IsInitialized is set as the last step, so if anything throws, the exception is
				// logged and a later call runs setup again.
				if (!IsInitialized)
				{
					// Quartz cron "0 2/10 * * * ?" fires at second 0 of minutes 2, 12, 22, 32, 42
					// and 52 of every hour.
					trigger = SchedulerUtil.PrepareTrigger(null, null, PeriodType.Custom, -1, -1, -1, -1, -1, 0, "0 2/10 * * * ?");
					scheduler = SchedulerUtil.ScheduleJob<SignInSyncJob>(jobName, groupName, null, trigger);
					var maxConcurrentTasks = AppConfig.HasConfig("maxSignInsSyncJob") ? AppConfig.ReadConfig<int>("maxSignInsSyncJob") : 1;
					TaskSettings.For<SignInSyncJob>().maxConcurrentTasks = maxConcurrentTasks;
					Log.Info($"SignInSyncJob is Initialized");
					IsInitialized = true;
				}
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
		}

		/// <summary>
		/// tenantId is ignored: every tenant gets the next fire time of the one shared trigger.
		/// </summary>
		public static DateTime GetNextSyncTime(int tenantId)
		{
			return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
		}

		public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
		{
			try
			{
				Log.Info($"Sign In Sync Job Invoked at {DateTime.Now}");
				TaskManager.Run<SignInSyncJob>(0, 0, SyncSourceConfig.GetTaskName<SignInSyncJob>());
				return System.Threading.Tasks.Task.CompletedTask;
			}
			catch (Exception ex)
			{
				// An exception is logged and returned as a faulted task instead of being thrown to
				// Quartz.
				Log.Exception(ex);
				return System.Threading.Tasks.Task.FromException(ex);
			}
		}

		public TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null)
		{
			var result = new TaskResult();

			if (!Office365SyncControl.HasAccessToRun<SignInSyncJob>(tenantId, ref result, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId)))
				return result;

			// Tenant 0 skips the advanced-reporting check and returns whatever TenantInfo.Start
			// gives for the current delegation user.
			if (tenantId == 0)
				return TenantInfo.Start<SignInSyncJob>(DelegationContext.GetCurrentContext().userId, taskData);

			// If a tenantInfo is known, then
			var tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId);

            //Advanced mode check
            if (!tenantInfo.AdvancedReporting)
			{
				Log.Info($"Skipping Azure Sign In data collection as advancedReporting not enabled for tenant {tenantInfo.TenantId}");
				result.message = "Advanced Reporting not enabled";
				return result;
			}
			// Only reached when access passes and AdvancedReporting is on; the skip path above
			// returns without setting isSuccess.
			result.isSuccess = true;
			return result;
		}
        	
		public void Start(int tenantId, Dictionary<string, object> taskData = null)
		{
			Log.Info($"Starting Sign In Sync for tenant {tenantId} at {DateTime.Now}");
			
			var dataAnalyticsContext = new DataAnalyticsContext();
			dataAnalyticsContext.trendEntityKeyProperties.Add("o365.tenant:id", $"{tenantId}");
			dataAnalyticsContext.auditDataSource = AuditDataSource.AzureSignIns;
			dataAnalyticsContext.syncLevelTrend = true;

			// Fetch and trend trigger both run while this context is set, the trend step after the
			// fetch; disposing it at the end of the block ends that scope.
			using (DataAnalyticsContext.SetTaskContext(dataAnalyticsContext))
            {
				SignInsCollector.FetchAzureSignIns(tenantId);
				Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend.TrendPuRule.TriggerTrendForSync(AuditDataSource.AzureSignIns.ToString(), Zalmevan.ProductCore.Essentials.PropertyUpdateRules.AuditDataModule.AzureAD);
			}
		}

        public Func<int, long, bool> RegisterAccessChecker()
        {
			return AzureSyncJob.VerifyAccess;
        }

        public Func<int, DateTime> RegisterNextScheduleTimeGetter()
        {
            return GetNextSyncTime;
        }
    }
}
