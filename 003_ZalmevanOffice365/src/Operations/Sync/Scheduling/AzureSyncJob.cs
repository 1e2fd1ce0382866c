/*
 * Schedules and runs a per-tenant sync of Entra directory data from Microsoft Graph into local
 * tables. The static constructor builds one Quartz trigger and registers the job once, and each
 * firing of Execute hands a task with id 0 to TaskManager. CanStart checks run access and auth
 * info; a tenant id of 0 goes to TenantInfo.Start instead. Start chooses between a full sync, a
 * run that resumes interrupted initial syncs, a single-type sync or collection of every type, then
 * runs post-collect actions and entity tracking. VerifyAccess and Normalizer decide which users
 * may run a tenant's task or see its progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using TaskStatus = Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.TaskStatus;

using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management;
using Zalmevan.Office365.Controllers;
using Zalmevan.Office365.MicrosoftTeam.TeamsEntities;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.Graph.Organization;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.DynamicTable;
using Zalmevan.ProductCore.Essentials.Notification;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Persistence;

using NHibernate;
using NHibernate.Criterion;

using Quartz;

namespace Zalmevan.Office365.Operations.Sync.Scheduling
{
	/// <summary>
	/// Serves both as the Quartz job that fires on schedule and as the periodic task that
	/// TaskManager checks and starts per tenant.
	/// </summary>
	public class AzureSyncJob : IJob, IPeriodicTask
	{
		private static ITrigger trigger;
		private static IScheduler scheduler;
		private static string jobName = "azureADSyncJob";
		private static string groupName = "firstGroup";
		/// <summary>
		/// Set only after scheduling succeeds, so later calls do not schedule the job twice, and a
		/// failed attempt can run again on the next call.
		/// </summary>
		private static bool IsInitialized = false;

		public static CustomLogger logger = null;

		static AzureSyncJob()
		{
			// Created before Initialize, so it exists when Start routes its logs to this file.
			logger = new CustomLogger("AzureSync", ProductFolder.logRoot + @"\webapp\azureUtil.txt", 5, "10MB");
			Initialize();
		}

		public static void Initialize()
		{
			try
			{
				if (!IsInitialized)
				{
					trigger = SchedulerUtil.PrepareTrigger(null, null, Common.Constants.PeriodType.Weekly, -1, -1, -1, -1, 10, seconds: 15);
					scheduler = SchedulerUtil.ScheduleJob<AzureSyncJob>(jobName, groupName, null, trigger);
					// Up to three AzureSyncJob tasks may run at the same time under TaskSettings.
					TaskSettings.For<AzureSyncJob>().maxConcurrentTasks = 3;
					Log.Info("AzureAdSyncSchedule is Initialized");
					IsInitialized = true;
				}
			}
			catch (Exception e)
			{
				Log.Exception(e);
			}
		}

		/// <summary>
		/// tenantId is not used: one shared job serves every tenant, so all tenants get the same
		/// next fire time.
		/// </summary>
		public static DateTime GetNextSyncTime(int tenantId)
		{
			return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
		}

		public Task Execute(IJobExecutionContext context)
		{
			try
			{
				Log.Info("AzureSyncJob Invoked");
				// The scheduled run goes ahead only when auth info for the first app is cached;
				// otherwise it is logged and skipped, and the returned task still completes.
				var azureADAuthInfo = AzureAppAuthInfoCache.GetByAppName(AzureAppInfo.FirstApp.name);

				if (azureADAuthInfo != null)
				{
					// Passes 0 ids; in this class a tenant id of 0 takes the non-tenant branch of
					// CanStart, VerifyAccess and Normalizer.
					TaskManager.Run<AzureSyncJob>(0, 0, SyncSourceConfig.GetTaskName<AzureSyncJob>());
				}
				else
				{
					Log.Warn("Skipping the sync as the authInfo is null");
				}

				return Task.CompletedTask;
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
				// The error is returned as a faulted task instead of being thrown to Quartz.
				return Task.FromException(ex);
			}
		}

		public static bool VerifyAccess(int tenantId, long userId)
		{
			try
			{
				// Tenant 0 is open only to system scope or a super admin. Any other tenant is
				// checked against the user's allowed tenants, and any exception yields false.
				if (tenantId == 0)
				{
					var context = DelegationContext.GetCurrentContext();
					if (context.isSystemScope) return true;
					if (context.user.isSuperAdmin) return true;
					return false;
				}
				return Zalmevan.ProductCore.Essentials.Delegation.DynamicScope.UserScopeCache.CheckAllowed(userId, Office365DelegationControl.Tenant.id, tenantId);
			}
			catch (Exception ex)
			{
				Log.Exception(ex, $"TenantId:{tenantId} UserId:{userId}");
			}
			
			return false;
		}

		public static TaskInfo Normalizer(int delegationControlId, TaskInfo taskInfo, long userId, out bool isNormalized, Func<TaskInfo, TaskInfo> normalize)
		{
			// taskId holds the tenant id here.
			var tenantId = taskInfo.taskId;
			isNormalized = false;

			try
			{
				if (tenantId == 0)
				{
					return taskInfo;
				}

				// Super admins and tenant 0 always get taskInfo unchanged, with isNormalized
				// false.
				Account account = AccountManager.GetTechnicianById(userId);
				if (account.isSuperAdmin) return taskInfo;

				if (taskInfo.progressInfo != null)
				{
					var allowedTenants = ProductCore.Essentials.Delegation.DynamicScope.UserScopeCache.GetAllowedItems(Office365DelegationControl.Tenant.id, userId);
					// The condition reduces to: tenant not allowed, or the user has a delegation
					// rule for this control, or may skip the group restriction. Example: tenant 7
					// allowed, no delegation, no skip gives false, so taskInfo is returned as is;
					// if tenant 7 is not allowed, normalize runs.
					if (!(allowedTenants.Contains(tenantId) && !DelegationRuleManager.UserHasDelegation(userId, delegationControlId)) || DelegationRuleManager.CanSkipGroupRestriction(userId, delegationControlId))
					{
						isNormalized = true;
						return normalize(taskInfo.DeepCopy());
					}
				}
			}
			catch (Exception e)
			{
				Log.Exception(e, $"TenantId:{tenantId} UserId:{userId}");
				// On any error the normalized form is returned, with isNormalized set to true.
				isNormalized = true;
				return normalize(taskInfo.DeepCopy());
			}
			return taskInfo;
		}

		public TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null)
		{
			var result = new TaskResult();

			if (!Office365SyncControl.HasAccessToRun<AzureSyncJob>(tenantId, ref result, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId))) return result;

			if (tenantId == 0) return TenantInfo.Start<AzureSyncJob>(TaskContext.GetCurrent().executedBy, taskData);

			IDelegatedApplicationAuthInfoBasic authInfo;
			// Tenants added by an MSP use the full-access service application's tenant auth;
			// others use the first app's auth info for the tenant.
			if (!ScopeInfoCache<TenantInfo>.Get(tenantId).isAddedByMsp) authInfo = AzureAppAuthInfoCache.GetByTenant(tenantId, AzureAppInfo.FirstApp.name);
			else authInfo = ServiceApplicationInfoCache.GetAuthInfo(tenantId, DelegatedServiceApp.Module.FullAccess, DelegatedServiceApp.AuthScope.Tenant);

			if (authInfo == null)
			{
				result.message = "Setup the tenant first!";
				return result;
			}

			// A tenant whose auth needs reauthentication may still run if full-access service
			// application auth exists for it.
			if (authInfo.authenticationRequired && ServiceApplicationInfoCache.GetAuthInfo(tenantId, DelegatedServiceApp.Module.FullAccess, DelegatedServiceApp.AuthScope.Tenant) is null)
			{
				result.message = "Reauthorize the tenant";
				return result;
			}

			result.isSuccess = true;
			return result;
		}

		public void Start(int tenantId, Dictionary<string, object> taskData = null)
		{
			ServiceAppCredentialManager.VerifyExpiry(tenantId);

			// The tenant-keyed analytics context covers the whole sync, including the entity
			// tracking after the log scope ends.
			var context = new DataAnalyticsContext();
			context.trendEntityKeyProperties.Add("o365.tenant:id",
				$"{tenantId}");
			context.auditDataSource = AuditDataSource.AzureLog;
			context.syncLevelTrend = true;

			using (DataAnalyticsContext.SetTaskContext(context))
			{
				Log.Info("-------------------------------------------------------------------------");
				Log.Info("ALEX - taskData: " + (taskData != null ? taskData.ToJsonString() : null));
				using (Log.LogContext.PrintLogsUsing(logger.CustomLog))
				{
					var task = TaskContext.GetCurrent();
					// Only the key isFullSync is checked, not its value. Tables are cleared before
					// task.Start, and only for this flag, so the upgrades further down do not
					// clear tables.
					if (task.isFullSync || (taskData != null && taskData.ContainsKey("isFullSync")))
						DeleteDirectoryObjectsTableForFullSync(tenantId);
					task.Start();
					var azureSync = new AzureSync(tenantId);
					azureSync.CheckPreRequisites();

					var executeSpecificType = false;
					var fullSyncTaskName = "Entra Data Full Sync";
					try
					{
						// Finds the newest execution of this task between the last recorded
						// execution and the current one. If it completed unsuccessfully and was a
						// full sync, this run is renamed and marked as a full sync.
						var previousExecutionId = task.lastTaskExecutionId;

						var conjunction1 = (Conjunction)new Conjunction()
							.Add(Restrictions.Eq("taskId", task.taskId))
							.Add(Restrictions.Eq("taskType", task.taskType))
							.Add(Restrictions.Gt("executionId", previousExecutionId))
							.Add(Restrictions.Lt("executionId", task.taskDetail.executionId));

						var order = new List<Order>() { Order.Desc("executionId") };
						var item = DBService.FetchDatabaseFirstItem<TaskDetail>(conjunction1, order);

						if (item != null)
						{
							if (item.status.Equals(TaskStatus.Completed) && !item.isSuccess)
							{
								if (item.taskName == fullSyncTaskName)
								{
									task.isFullSync = true;
									task.taskName = fullSyncTaskName;
									task.taskDetail.taskName = fullSyncTaskName;
									DBService.InsertIfUpdateFails(task.taskDetail);
									Log.Info("Upgrade to the Full Sync due to the previous full sync failed for " + task.id);
								}
							}
						}
					}
					catch (Exception e)
					{
						// Errors are only logged; the run then goes on with the flags it already
						// has.
						Log.Exception(e);
					}

					try
					{
						if (!task.isFullSync)
						{
							// Loads up to 1000 of the tenant's sync-info rows with an interrupted
							// initial sync. Their object names go under the change-track key, and
							// the run is marked as a full sync.
							var conjunction2 = (Conjunction)new Conjunction()
								.Add(Restrictions.Eq("tenantId", tenantId))
								.Add(Restrictions.Eq("isInitialSyncInterrupted", true));

							var syncInfos = DBService.FetchDatabaseItems<MsGraphSyncInfo>(conjunction2, null, 1000);
							if (syncInfos.Any())
							{
								var otype = new List<string>();

								foreach (var info in syncInfos) otype.Add(info.objectName);
								task.taskData[ChangeTrackPersistent.ChangeTrackKey] = otype;
								task.isFullSync = true;
								task.taskDetail.taskName = fullSyncTaskName;
								DBService.InsertIfUpdateFails(task.taskDetail);
								Log.Info("Run as the Full Sync due to the previous sync interrupted for " +
									 task.id);
							}
						}
					}
					catch (Exception e)
					{
						Log.Exception(e);
					}

					if (taskData != null)
					{
						if (taskData.ContainsKey("type"))
						{
							// taskData["type"] must be a Type and "isFull", if present, a bool;
							// otherwise these casts throw and the error leaves Start.
							var type = (Type)taskData["type"];
							Log.Info("Executing sync only for " + type.Name);

							var isFull = taskData.ContainsKey("isFull") ? (bool)taskData["isFull"] : false;

							if (isFull)
							{
								Log.Info("Deleting Old values for Full Sync " + type.Name);
								// Only this tenant's rows are deleted. The count is only logged.
								var count = DBService.DeleteDatabaseItemsUsingType(type, Restrictions.Eq("tenantId", tenantId));
								Log.Info($"Deleted -- {count} {type.Name}s.");

								// The type's sync info is also removed, so it is tracked again
								// from scratch alongside the deleted rows.
								MsGraphSyncInfo.DeleteSyncInfo(tenantId, type.FullName, false);
							}

							// Reflection is used because the type is known only at run time. It
							// calls Collect<T> with the same arguments that User and Group use
							// below.
							typeof(AzureSync).GetMethod("Collect")
								  .MakeGenericMethod(type)
								  .Invoke(azureSync, new object[] { true, true, "v1.0" });
							executeSpecificType = true;
						}
					}

					if (!executeSpecificType)
					{
						// Collects each type in turn; the third argument picks the Graph API
						// version, with SubscribedSku and ServicePrincipal on beta.
						OrganizationDataCollector.Collect(tenantId);
						azureSync.Collect<TenantDetail>(false, false, "v1.0");
						azureSync.Collect<SubscribedSku>(false, false, "beta");
						azureSync.Collect<Domain>(false, false, "v1.0");
						azureSync.Collect<User>(true, true, "v1.0");
						azureSync.Collect<DirectoryRole>(false, true, "v1.0");
						azureSync.Collect<Group>(true, true, "v1.0");
						azureSync.Collect<Contact>(false, false, "v1.0");
						azureSync.Collect<AADDevices>(true, true, "v1.0");
						azureSync.Collect<AzureApplication>(true, true, "v1.0");
						azureSync.Collect<ServicePrincipal>(true, true, "beta");
						azureSync.Collect<AdministrativeUnit>(true, true, "v1.0");
						Log.Info($"Finished all object collection for tenant {tenantId}");
					}
					else
					{
						Log.Info("Finished Selective Object Sync.");
					}


					// Runs after both the selective and the full collection.
					azureSync.HandlePostCollectActionsCall();
				}

				EntityTracker.ExecuteRule<TeamsUserEntity>(Office365DelegationControl.Tenant.id, tenantId);
				// The Account sync is started without being awaited, so Start returns before it
				// ends and its errors are not seen here.
				Task.Run(() => EntityTracker.SyncFor<Account>(true));
			}
		}

		/// <summary>
		/// Clears the tenant's sync info and every directory table that Start collects, plus the
		/// related member, link, license and assignment tables.
		/// </summary>
		public static void DeleteDirectoryObjectsTableForFullSync(int tenantId)
		{
			Log.Info($"Full sync started for Tenant: {tenantId}");

			var condition1 = $"tenantId = {tenantId}";

			DBService.DeleteTableData(
				typeof(MsGraphSyncInfo),
				$"tenantId = '{tenantId}'");

			DBService.DeleteTableData(typeof(AdministrativeUnit), condition1);
			DBService.DeleteTableData(typeof(AdministrativeUnitMember), condition1);
			DBService.DeleteTableData(typeof(AdministrativeUnitRoleAssignment), condition1);

			DBService.DeleteTableData(typeof(AzureApplication), condition1);
			DBService.DeleteTableData(typeof(Contact), condition1);
			DBService.DeleteTableData(typeof(AADDevices), condition1);
			DBService.DeleteTableData(typeof(DirectoryLink), condition1);
			DBService.DeleteTableData(typeof(DirectoryLinkModification), condition1);
			DBService.DeleteTableData(typeof(DirectoryRole), condition1);
			DBService.DeleteTableData(typeof(DirectoryRoleMember), condition1);
			DBService.DeleteTableData(typeof(Group), condition1);
			DBService.DeleteTableData(typeof(LicenseAssigned), condition1);
			DBService.DeleteTableData(typeof(ServicePrincipal), condition1);
			DBService.DeleteTableData(typeof(SubscribedSku), condition1);
			DBService.DeleteTableData(typeof(SubscriptionToUser), condition1);
			DBService.DeleteTableData(typeof(TenantDetail), condition1);
			DBService.DeleteTableData(typeof(User), condition1);
		}

		public static void ForceTriggerAzureADFullSync(int tenantId)
		{
			Log.Info($"T:{tenantId} Force starting Azure AD full sync for {tenantId}...");
			// Hands the tenant to TestController.AadFullSync.
			new TestController().AadFullSync(tenantId);
		}

		/// <summary>
		/// These getters let the task framework reach the static access check and next-run-time
		/// lookup.
		/// </summary>
		public Func<int, long, bool> RegisterAccessChecker()
		{
			return VerifyAccess;
		}
		public Func<int, DateTime> RegisterNextScheduleTimeGetter()
		{
			return GetNextSyncTime;
		}
	}
}
