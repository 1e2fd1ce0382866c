/*
 * Maps Subscription to its database table with NHibernate mapping-by-code. The key is composed of
 * tenant, subscription type and opaqueString, and every other field is a plain column.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.ChangeNotificationInstance.Data
{
    public class SubscriptionMap : ClassMapping<Subscription>
    {
        /// <summary>
        /// Public and mutable, but it is read only when the mapping is constructed, so later
        /// changes do not affect an existing mapping.
        /// </summary>
        public static string tableName = "office355_change_notification_subscription";

        public SubscriptionMap()
        {
            Table(tableName);
            // One row per tenantIdInt, subscriptionType and opaqueString combination. Inserting
            // the same triple again targets the same row.
            ComposedId(map =>
            {
                map.Property(x => x.tenantIdInt);
                map.Property(x => x.subscriptionType);
                map.Property(x => x.opaqueString);
            });
            // id is an ordinary column, not part of the key, so nothing here keeps it unique.
            Property(x => x.id);
            Property(x => x.applicationId);
            Property(x => x.changeType);
            Property(x => x.clientState);
            Property(x => x.creatorId);
            Property(x => x.encryptionCertificate);
            Property(x => x.encryptionCertificateId);
            Property(x => x.expirationDateTime);
            Property(x => x.includeResourceData);
            Property(x => x.latestSupportedTlsVersion);
            Property(x => x.lifecycleNotificationUrl);
            Property(x => x.notificationUrl);
            Property(x => x.notificationQueryOptions);
            Property(x => x.notificationUrlAppId);
            Property(x => x.resource);
            // DeleteByNotificationEndpointKey filters on this property name, so renaming it breaks
            // that criterion.
            Property(x => x.notificationEndPointKey);
            Property(x => x.typeFullName);
        }
    }
}
