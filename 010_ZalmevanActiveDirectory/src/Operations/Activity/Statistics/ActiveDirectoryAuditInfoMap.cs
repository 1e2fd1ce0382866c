/*
 * Maps ActiveDirectoryAuditInfo with NHibernate's by-code mapping to a table named with the
 * ad_audit_ prefix followed by the class name converted by the string extension. DomainId and
 * MachineName form the composite id, matching the entity's Equals and GetHashCode, which
 * NHibernate relies on for composite keys. The remaining values are plain columns.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Statistics
{
    public class ActiveDirectoryAuditInfoMap : ClassMapping<ActiveDirectoryAuditInfo>
    {
        static public string tableName = "ad_audit_" + typeof(ActiveDirectoryAuditInfo).Name.CamelCaseToUnderscroreCase();

        public ActiveDirectoryAuditInfoMap()
        {
            Table(tableName);
            ComposedId(
                map =>
                {
                    map.Property(x => x.DomainId);

                    map.Property(x => x.MachineName);

                }
            );

            Property(x => x.TotalEventsCollected);

            Property(x => x.EventsCollectedInPreviousSync);

            Property(x => x.TimeTakenForPreviousSync);

            Property(x => x.FailureMessage, mapping => mapping.Length(4001));
            
            Property(x => x.FailureReason, mapping => mapping.Length(4001));

            Property(x => x.BookMark);
        }
    }
}
