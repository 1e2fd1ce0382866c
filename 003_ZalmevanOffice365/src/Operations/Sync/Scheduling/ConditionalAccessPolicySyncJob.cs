/*
 * Runs a scheduled sync of conditional access policies for each tenant. The static constructor
 * registers one Quartz job on a daily trigger, and each firing hands a task with id 0 to
 * TaskManager. CanStart checks run access, sends tenant 0 to TenantInfo.Start, and refuses tenants
 * without Advanced Reporting. Start only calls the policy retriever, and access checks reuse
 * AzureSyncJob.VerifyAccess.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Reporter.Azure;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Quartz;
using Zalmevan.Office365.Util;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management;

namespace Zalmevan.Office365.Operations.Sync.Scheduling
{
	public class ConditionalAccessPolicySyncJob: IJob, IPeriodicTask
	{
		#region Job Initializers
		private static ITrigger trigger;
		private static IScheduler scheduler;
		private static string jobName = "Zalmevan.Office365.Operations.Sync.Scheduling.ConditionalAccessPolicySyncJob";
		private static string groupName = "firstGroup";
		/// <summary>
		/// Guards Initialize so the job is scheduled once, and stays false if scheduling throws.
		/// </summary>
		private static bool IsInitialized = false;

		static ConditionalAccessPolicySyncJob()
		{
			Initialize();
			Log.Info($"Conditional Access POlicy Sync Job is Initialized..");
		}

		public static void Initialize()
		{
			try
			{
				if (!IsInitialized)
				{
					trigger = SchedulerUtil.PrepareTrigger(null, null, Common.Constants.PeriodType.Daily, 5, 0, 0, 0, 24, 0);
					scheduler = SchedulerUtil.ScheduleJob<ConditionalAccessPolicySyncJob>(jobName, groupName, null, trigger);
					TaskSettings.For<ConditionalAccessPolicySyncJob>().maxConcurrentTasks = 3;
					Log.Info("ConditionalAccessPolicySyncJob is Initialized");
					IsInitialized = true;
				}
			}
			catch (Exception e)
			{
				Log.Exception(e);
			}
		}

		public static DateTime GetNextSyncTime(int tenantId)
		{
			return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
		}
		#endregion Job Initializers

		public Task Execute(IJobExecutionContext context)
		{
			try
			{
				Log.Info($"Conditional Access Policies Sync Job Invoked at {DateTime.Now}");
				// Unlike AzureSyncJob, no auth info is checked before the task is run.
				TaskManager.Run<ConditionalAccessPolicySyncJob>(0, 0, SyncSourceConfig.GetTaskName<ConditionalAccessPolicySyncJob>());
				return Task.CompletedTask;
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
				return Task.FromException(ex);
			}
		}

		public TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null)
		{
			var result = new TaskResult();
			if (!Office365SyncControl.HasAccessToRun<ConditionalAccessPolicySyncJob>(tenantId, ref result, resource: MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId))) return result;

			// Tenant 0 starts with the current delegation user's id rather than the task's
			// executing user.
			if (tenantId == 0) return TenantInfo.Start<ConditionalAccessPolicySyncJob>(DelegationContext.GetCurrentContext().userId, taskData);

			var tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId);

			// Tenants without Advanced Reporting get a message, and isSuccess stays false.
			if (!tenantInfo.AdvancedReporting)
			{
				Log.Info($"Skipping Conditional Access Policies data collection as advancedReporting not enabled for tenant {tenantInfo.TenantId}");
				result.message = $"Advanced Reporting not enabled";
				return result;
			}

			result.isSuccess = true;
			return result;
		}

		public void Start(int tenantId, Dictionary<string, object> taskData = null)
		{
			Log.Info($"Starting Conditional Access Policies Sync for tenant {tenantId} at {DateTime.Now}");
			ConditionalAccessPolicyDataRetriever.GetConditionalAccessPolicies(tenantId);
		}

		public Func<int, long, bool> RegisterAccessChecker()
		{
			// Shares the Azure sync access rule: tenant 0 only for system scope or super admins,
			// else the user's allowed tenants.
			return AzureSyncJob.VerifyAccess;
		}
		
		public Func<int, DateTime> RegisterNextScheduleTimeGetter()
		{
			return GetNextSyncTime;
		}

	}


}
