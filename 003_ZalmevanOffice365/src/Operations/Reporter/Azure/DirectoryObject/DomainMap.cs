/*
 * Maps Domain to the table named by DirectoryObject.GetTableName. PartitionId, tenantId and
 * DomainName form the composite key, and each policy field and user count is a plain column.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class DomainMap : ClassMapping<Domain>
    {
        /// <summary>
        /// Static so that Domain.GetTableName can return it without creating a mapping instance.
        /// </summary>
        public static string tableName = DirectoryObject.GetTableName(typeof(Domain));

        public DomainMap()
        {
            Table(tableName);
            // DomainName is stored as given, while the cache in Domain keys domains by the
            // lower-cased name.
            ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.tenantId);
                map.Property(x => x.DomainName);
            });

            Property(x => x.authenticationType);
            Property(x => x.availabilityStatus);
            Property(x => x.isAdminManaged);
            Property(x => x.isDefault);
            Property(x => x.isInitial);
            Property(x => x.isRoot);
            Property(x => x.isVerified);
            Property(x => x.supportedServices);
            Property(x => x.state);
            Property(x => x.NotificationDays);
            Property(x => x.ValidityPeriod);
            Property(x => x.PolicyAppliedUsers);
            Property(x => x.PolicyBypassedUsers);
            Property(x => x.PasswordNeverExpires);
            Property(x => x.hasOrgWidePolicy);
        }
    }
}
