/*
 * Maps AzureSyncOperation to its table with NHibernate's mapping-by-code. syncId is the key,
 * filled in by the database's identity column on insert, and each other listed property becomes a
 * column named after it.
 */
using Zalmevan.Office365.Operations.Sync;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.PersistentObjects
{
    public class AzureSyncOperationMap : ClassMapping<AzureSyncOperation>
    {
        public AzureSyncOperationMap()
        {
            Id(x => x.syncId, map => map.Generator(Generators.Identity));
            Property(x => x.tenantId);
            Property(x => x.syncSource);
            Property(x => x.startTime);
            Property(x => x.timeTaken);
            Property(x => x.totalChanges);
            // A length above 4000 lets NHibernate choose a large-text column where its usual
            // string limit is 4000. message below is mapped the same way.
            Property(x => x.objectChanges, mapping => mapping.Length(4001));
            Property(x => x.message, mapping => mapping.Length(4001));
            Property(x => x.operationStatus);
            Property(x => x.isManualSync);
            Property(x => x.isAuthRequired);
            Property(x => x.nextSchedule);
        }
    }
}
