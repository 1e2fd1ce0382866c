/*
 * Defines the row type for a record of one maintenance run (start and finish times, overall
 * timing, corrupted object count) and its NHibernate mapping by code. The properties are virtual
 * so NHibernate can proxy the entity. The id is generated by the database identity column, and
 * only the properties listed in the mapping are read or written.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Maintenance
{
    public class PgsqlMaintenanceHistory
    {
        public virtual int id { get; set; }
        public virtual DateTime startedTime { get; set; }
        public virtual DateTime finishedTime { get; set; }
        public virtual long overallTiming { get; set; }
        public virtual int corruptedObjectsCount { get; set; }
        public virtual string executedBy { get; set; }
    }

    public class PgsqlMaintenanceHistoryMap : ClassMapping<PgsqlMaintenanceHistory>
    {
        public PgsqlMaintenanceHistoryMap()
        {
            // Generators.Identity leaves id to the database, so a new record gets its value only
            // after it is inserted.
            Id(x => x.id, map => { map.Generator(Generators.Identity); });
            Property(x => x.startedTime);
            Property(x => x.finishedTime);
            Property(x => x.overallTiming);
            Property(x => x.corruptedObjectsCount);
        }
    }
}
