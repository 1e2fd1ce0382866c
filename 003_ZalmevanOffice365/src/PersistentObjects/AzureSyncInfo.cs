/*
 * Stores one skip token per tenant, keyed by tenantId, through a lazily loaded NHibernate mapping;
 * the token column is sized for long values.
 */
using NHibernate.Mapping.ByCode.Conformist;
using System;

namespace Zalmevan.Office365.PersistentObjects
{
    public class AzureSyncInfo
    {
        public virtual Guid tenantId { get; set; }
        public virtual string skipToken { get; set; }

        public AzureSyncInfo()
        {
        }

        public AzureSyncInfo(Guid tenantId, string skipToken)
        {
            this.tenantId = tenantId;
            this.skipToken = skipToken;
        }
    }

    public class AzureSyncInfoMap : ClassMapping<AzureSyncInfo>
    {
        public AzureSyncInfoMap()
        {
            Id(x => x.tenantId);
            Property(x => x.skipToken, mapping => { mapping.Length(4001); });
            Lazy(true);
        }
    }
}
