/*
 * Base state for monitoring entities: scope, display name, audit fields, tracking flags, and
 * lifecycle hooks that do nothing by default. Identity is exposed as Ids, a JSON string built from
 * the type's id properties. Write access is decided from the current delegation context.
 * MapFromEntity is an attribute that pairs a property with an entity property name and an id flag.
 */
using Zalmevan.ProductCore.Persistence.Extensions.DynamicUpdate;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Entity.Sync;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.Common.Extensions;
using Zalmevan.Configurations.Entities;
using Newtonsoft.Json;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;

[Serializable]
[System.Diagnostics.DebuggerDisplay("{Name} ({Ids})")]
public abstract class MonitoringEntity : IMonitoringEntity
{
	/// <summary>
	/// The setter discards its value, so the runtime type name is always returned.
	/// </summary>
	virtual public string TypeString { get => GetType().Name; set { } }

	virtual public int ScopeType { get; set; }
	virtual public int ScopeId { get; set; }
	virtual public string Name { get; set; }
	virtual public string Ids
	{
		get
		{
			// Maps each id property reported by MonitoringEntityManager to its current value and
			// serializes the map. Because the setter ignores assignments, Ids always follows the
			// live property values. SyncQueue uses this string as its dictionary key.
			return MonitoringEntityManager.GetIdProperties(GetType()).ToDictionary(prop => prop.Name, idProp => idProp.GetValue(this)).ToJsonString();
		}
		set { }
	}
	virtual public long AddedBy { get; set; }
	virtual public long UpdatedBy { get; set; }
	virtual public DateTime AddedDate { get; set; }
	virtual public DateTime UpdatedDate { get; set; }
	virtual public String FilteredVia { get; set; }
	virtual public bool IsUnderTracking { get; set; }
	virtual public bool CanRemove { get; set; }
	virtual public DateTime RecentlyTrackedDateTime { get; set; }

	[Newtonsoft.Json.JsonIgnore]
	public virtual ISession ProxyDBSession { get; set; }

	public virtual void Prepare() { }
	/// <summary>
	/// When a user is present, only super admins or the user who added the entity may write; when
	/// there is no user, the answer is whether the context is system scope.
	/// </summary>
	public virtual bool VerifyWriteAccess()
	{
		var currentContext = DelegationContext.GetCurrentContext();
		if (currentContext.user != null)
			return currentContext.user.isSuperAdmin || this.AddedBy == currentContext.user.id;
		else
			return currentContext.isSystemScope;
	}

	public virtual void OnAdd() { }
	public virtual void PostAdd() { }
	public virtual void OnTrack() { }
	public virtual void OnRemove() { }

	public static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();
}

public abstract class MonitoringEntity<E> : MonitoringEntity where E : IEntity { }

public class MapFromEntity : System.Attribute
{
	public string EntityPropertyName { get; set; }
	public bool IsIdProperty { get; set; }

	public MapFromEntity(string entityPropertyName, bool isIdProperty = false) => (EntityPropertyName, IsIdProperty) = (entityPropertyName, isIdProperty);
}
