/*
 * Static helpers that decide whether entity-tracking sync jobs may run and that pause or resume
 * all of them. SyncControlHasAccessToRun checks disk space, then tracking configuration, then
 * enabled entities, and writes the first failure's reason into the caller's TaskResult. The
 * configuration and enabled-entity checks log exceptions and return false, so an error there also
 * stops the run.
 */
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Entity.Sync;
using Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Essentials.Maintenance;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Zalmevan.ProductCore.Entity.Tracking;

public static class ETService
{
	/// <summary>
	/// An entity counts as enabled when its CostingStatus equals 1.
	/// </summary>
	public static readonly ICriterion enabledEntitiesCriteria = Restrictions.Eq("CostingStatus", 1);
	/// <summary>
	/// Kept so HasEnabledEntitiesForType can call the generic method with a Type known only at run
	/// time.
	/// </summary>
	private static MethodInfo HasEnabledEntitiesMethodInfo = typeof(ETService).GetMethod("HasEnabledEntities", BindingFlags.Static|BindingFlags.Public);

	#region Common Utilities for Entity Tracking Sync Jobs

	public static bool ProductWarningStorageReached() => DiskWatcher.IsDiskBelowLimit(DiskWatcher.GetDiskWarningLimit());

	public static bool IsConfigured(Type type, int scopeType = 0, int scopeId = 0)
	{
		try
		{
			using ISession session = DBService.GetSession();
			ICriteria queryOnEntityTracking = session.CreateCriteria<EntityTrackingProfileInfo>();
			// Counts tracking profiles with the type's config id. The scope filter is added only
			// when scoping is enabled for the type; otherwise scopeType and scopeId have no
			// effect.
			queryOnEntityTracking.Add(Restrictions.Where<EntityTrackingProfileInfo>(etpi => etpi.monitoringEntityConfigId == MonitoringEntityConfig.Get(type).Id));
			if (MonitoringEntityConfig.IsScopeEnabled(type))
				queryOnEntityTracking.Add(Restrictions.Where<EntityTrackingProfileInfo>(etpi => etpi.ScopeType == scopeType && etpi.ScopeId == scopeId));
			return (long)queryOnEntityTracking.SetProjection(Projections.RowCountInt64()).UniqueResult() > 0;
		}
		catch (Exception ex)
		{
			Log.Exception(ex);
		}
		return false;
	}

	public static bool HasEnabledEntitiesForType(Type mEntityType, int scopeType = 0, int scopeId = 0)
		=> (bool)GenericUtil.InvokeGenericMethod(HasEnabledEntitiesMethodInfo, mEntityType, null, new object[] { scopeType, scopeId });

	public static bool HasEnabledEntities<M>(int scopeType = 0, int scopeId = 0)
			where M : class, IMonitoringEntity, ICostableEntity
	{
		try
		{
			Conjunction queryOnMEntity = new Conjunction();
			queryOnMEntity.Add(enabledEntitiesCriteria);
			if (MonitoringEntityConfig.IsScopeEnabled<M>())
				queryOnMEntity.Add(Restrictions.Where<M>(m => m.ScopeType == scopeType && m.ScopeId == scopeId));
			return EntityHelper.GetCount<M>(queryOnMEntity) > 0;
		}
		catch (Exception ex)
		{
			Log.Exception(ex);
		}
		return false;
	}

	public static bool SyncControlHasAccessToRun<T>(int scopeType, int taskId, ref TaskResult result)
			where T : class, IMonitoringEntity, ICostableEntity
	{
		if (ProductWarningStorageReached())
		{
			result.message = $"Your disk storage is below warning percent {DiskWatcherConfig.GetWarningNotificationConfig().NotifyPercent}%. So, the sync has been stopped.";
			result.isSuccess = false;
			return false;
		}
		// The taskId argument fills the scopeId parameter of this check and the next one.
		if (!IsConfigured(typeof(T), scopeType, taskId))
		{
			result.message = "Entity Tracking is not configured";
			result.isSuccess = false;
			return false;
		}
		if (!HasEnabledEntities<T>(scopeType, taskId))
		{
			result.message = "No entities enabled for sync";
			result.isSuccess = false;
			return false;
		}
		return true;
	}

	public static void UpdateAllEntitySyncJobs(bool isPaused, string? pausedReason = null)
	{
		// Each class that inherits AbstractEntitySyncJob<> is paused or resumed by its class name,
		// with the optional reason.
		foreach (Type syncClass in ClassUtil.GetInheritedClasses(typeof(AbstractEntitySyncJob<>)))
			TaskSettings.UpdateTaskStatus(syncClass.Name, isPaused, pausedReason);
	}

	#endregion
	
}
