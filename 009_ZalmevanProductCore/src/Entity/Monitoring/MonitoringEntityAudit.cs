/*
 * Writes one audit record per action on a monitoring entity. The static Add builds the record
 * through the private constructor, which fills the shared audit fields via Prepare and stores the
 * action as its integer value, then hands it to DBService.Insert. The mapping class adds Action to
 * the persisted properties of the base audit mapping.
 */
using System;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.Entity.Monitoring
{
    public class MonitoringEntityAudit: EntityAudit
    {
        public MonitoringEntityAudit() { }

        MonitoringEntityAudit(IMonitoringEntity monitoringEntity, ActionName action)
        {
            this.Prepare(monitoringEntity);
            this.Action = (int)action;
        }

        public static void Add<T>(T monitoringEntity, ActionName action) where T : IMonitoringEntity
        {
            DBService.Insert(new MonitoringEntityAudit(monitoringEntity, action));
        }
    }

    public class MonitoringEntityAuditMap : EntityAuditMapping<MonitoringEntityAudit>
    {
        public MonitoringEntityAuditMap():base(true)
        {
            Property(x => x.Action);
        }
    }
}
