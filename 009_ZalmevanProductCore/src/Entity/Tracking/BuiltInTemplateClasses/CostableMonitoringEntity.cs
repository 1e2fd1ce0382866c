/*
 * Extends monitoring entities with costing, licensing and token state, and adds enable, disable
 * and on-hold hooks whose defaults do nothing.
 */
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.Common.Utils;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Text.Json;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.Configurations.Entities;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;

public abstract class CostableMonitoringEntity<T> : MonitoringEntity<T>, ICostableEntity where T : class, IEntity
{
	public virtual int CostingStatus { get; set; }
	public virtual int CostingOnHoldReason { get; set; }
	public virtual bool IsFreeUnit { get; set; }
	public virtual float RequiredTokens { get; set; }
	public virtual float ConsumedTokens { get; set; }
	public virtual DateTime LicenseModifiedDateTime { get; set; }
	public virtual DateTime RecentlyEnabledDateTime { get; set; }
	public virtual int EnabledCount { get; set; }
	
	/// <summary>
	/// Left out of Newtonsoft JSON output, as TransactionIds is; both collections start empty, not
	/// null.
	/// </summary>
	[JsonIgnore]
	public virtual Dictionary<String, int> SettingsChangedCount { get; set; } = new();

	[JsonIgnore]
    public virtual List<Guid> TransactionIds { get;set; } = new();

    /// <summary>
    /// Each returns a permission flag and a message; by default the change is allowed and the
    /// message is empty.
    /// </summary>
    public virtual (bool, string) CanDisable() => (true, "");
    public virtual (bool, string) CanEnable() => (true, "");

	public virtual void OnDisable() { }
	public virtual void OnEnable() { }
	public virtual void OnOnHold() { }
}
