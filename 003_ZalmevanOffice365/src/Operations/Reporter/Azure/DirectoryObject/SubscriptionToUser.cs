/*
 * Defines the SubscriptionToUser link entity, one row per tenant, user and SKU, and its NHibernate
 * mapping, whose composite key is exactly those three values. Equals and GetHashCode compare the
 * same triple, so NHibernate can match composite-key instances.
 */
using NHibernate.Mapping.ByCode;
using System;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class SubscriptionToUser
    {
        public virtual int tenantId { get; set; }
        public virtual Guid userId { get; set; }
        public virtual Guid skuId { get; set; }

        /// <summary>
        /// This parameterless constructor lets NHibernate create instances when it loads rows.
        /// </summary>
        public SubscriptionToUser()
        {

        }

        public SubscriptionToUser(int tenantId, Guid userId, Guid skuId)
        {
            this.tenantId = tenantId;
            this.userId = userId;
            this.skuId = skuId;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            SubscriptionToUser p = (SubscriptionToUser)obj;
            if (p.skuId == this.skuId && p.userId == this.userId && p.tenantId == this.tenantId)
                return true;
            return false;
        }

        /// <summary>
        /// Hashes the joined text, for example tenant 5 gives "5|&lt;userId&gt;|&lt;skuId&gt;", so
        /// two instances that are equal under Equals always hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return (this.tenantId.ToString() + "|" + this.userId.ToString() + "|" + this.skuId.ToString()).GetHashCode();
        }
    }

    public class SubscriptionToUserMap : ClassMapping<SubscriptionToUser>
    {
        public SubscriptionToUserMap()
        {
            Table(Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject.GetTableName(typeof(SubscriptionToUser)));

            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.userId);
                map.Property(x => x.skuId);
            });
        }
    }
}
