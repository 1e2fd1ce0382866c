/*
 * Adds sync bookkeeping to costable monitoring entities and connects enabling and disabling to the
 * sync queue. Enabling either syncs at once or joins a running sync found for the entity's scope.
 * Disabling asks a sync that is processing this entity to cancel.
 */
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Entity.Sync;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.Common.Utils;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Linq;

namespace Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;
using SyncQueue = Zalmevan.ProductCore.Entity.Sync.SyncQueue;

public abstract class CostableAndSyncQueueableMonitoringEntity<T>:CostableMonitoringEntity<T> , ISyncQueueEntity where T : class, Zalmevan.Configurations.Entities.IEntity
{
	virtual public int SyncStatus { get; set; }
	virtual public Guid SyncId { get; set; }
	virtual public DateTime LastSyncTime { get; set; }
	virtual public DateTime LastSuccessfulSyncTime { get; set; }
	virtual public int SyncPriority { get; set; }

	/// <summary>
	/// By default nothing is synced, and the method returns false with an empty message.
	/// </summary>
	public virtual (bool, string) SyncNow() => (false, "");

	virtual public bool BeforeFullSync() => false;

	virtual public string GetEntitySyncingMessageFormat(string persistentModelInfoSingular) => $"Currently syncing {this.Name}'s {persistentModelInfoSingular}";

	public override void OnEnable()
	{
		// When scoping is disabled for the type, no criterion is passed; otherwise the neighbour
		// lookup is limited to the same ScopeType and ScopeId. Guid.Empty leads to an immediate
		// SyncNow, and any other id adds the entity to that sync unless it is already there.
		Guid neighbourSyncId = SyncQueue.GetNeighbourSyncId<CostableAndSyncQueueableMonitoringEntity<T>>(this, MonitoringEntityConfig.Get(this.GetType()).IsScopeDisabled? null: Restrictions.Where<ISyncQueueEntity>(s=>s.ScopeType== ScopeType && s.ScopeId== ScopeId));
		if (neighbourSyncId ==  Guid.Empty)
			SyncNow();
		else if(!SyncQueue.Contains(neighbourSyncId, this))
			SyncQueue.AddToQueue(neighbourSyncId, this);
	}

	public override void OnDisable() => SyncQueue.RequestCancellationIfIsCurrentlySyncing<CostableAndSyncQueueableMonitoringEntity<T>>(this, $"{this.Name} is disabled");

	/// <summary>
	/// Reads the entity again and continues only while it is still enabled; any exception,
	/// including one from a failed fetch, gives false.
	/// </summary>
	public virtual bool CanContinueSync()
	{
		try
		{
			return EntityHelper.Fetch(this).IsEnabled();
		}
		catch (Exception ex)
		{
			Log.Exception(ex);
		}
		return false;
	}
}
