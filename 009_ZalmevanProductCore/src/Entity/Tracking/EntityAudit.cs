/*
 * Defines the persisted audit record for monitoring entity actions and its NHibernate
 * mapping-by-code. Each row stores when an action happened, the entity's id and name, the model
 * names of the entity and its parent monitored type, the action code and an optional detail text.
 * The properties are virtual, as NHibernate proxies require.
 */
using System;
using System.Linq.Expressions;
using Zalmevan.ProductCore.Entity.Monitoring;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Entity.Tracking
{
    // ReSharper disable once ClassNeverInstantiated.Global
    public class EntityAudit
    {
        public virtual long Id { get; set; }
        public virtual DateTime WhatTime { get; set; }
        public virtual string MonitoringEntityId { get; set; }
        public virtual string MonitoringEntityName { get; set; }
        public virtual string ParentEntityModelName { get; set; }
        public virtual string MonitoringEntityModelName { get; set; }
        /// <summary>
        /// Holds an ActionName value stored as its integer code.
        /// </summary>
        public virtual int Action { get; set; }
        public virtual string Detail { get; set; }
    }

    // ReSharper disable once UnusedType.Global
    public class EntityAuditMap : ClassMapping<EntityAudit>
    {
        public EntityAuditMap()
        {
            // The identity generator leaves the Id to the database, which assigns it on insert.
            Id(x => x.Id, map => map.Generator(Generators.Identity));
            Property(x => x.WhatTime);
            Property(x => x.MonitoringEntityId);
            Property(x => x.MonitoringEntityName);
            Property(x => x.ParentEntityModelName);
            Property(x => x.MonitoringEntityModelName);
            Property(x => x.Action);
            Property(x => x.Detail);
        }
    }
}
