/*
 * Builds one EntityAudit row per call from a monitoring entity, its generic type and the action,
 * stamps it with the current UTC time and inserts it through DBService.
 */
using System;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.Entity.Tracking
{
    public class EntityAuditTracker
    {
        public static void AddEntityAuditTrack<M>(M monitoringEntity, ActionName action, string detail = null)
            where M : IMonitoringEntity
        {
            var entityAudit = new EntityAudit();
            entityAudit.WhatTime = DateTime.UtcNow;
            entityAudit.MonitoringEntityId = monitoringEntity.Ids;
            entityAudit.MonitoringEntityName = monitoringEntity.Name;
            // The parent model name comes from the monitored entity type that
            // MonitoringEntityManager maps M to, not from the instance.
            entityAudit.ParentEntityModelName =
                (MonitoringEntityManager.GetMonitoredEntityTypeOf<M>()).Name;
            // Uses the static type M, so the recorded model name is the generic argument's name.
            entityAudit.MonitoringEntityModelName = typeof(M).Name;
            entityAudit.Action = (int)action;
            entityAudit.Detail = detail;
            DBService.Insert(entityAudit, false);

        }
    }
}
