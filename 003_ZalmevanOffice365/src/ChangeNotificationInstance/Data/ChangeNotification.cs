/*
 * Model for one Graph change notification as received in JSON, also mapped by NHibernate to a
 * table keyed on tenant, subscription id and resource. Only change type, client state and
 * lifecycle event are stored as extra columns.
 */
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;

namespace Zalmevan.Office365.ChangeNotificationInstance.Data
{
    public class ChangeNotification : IEncryptedContentBearer<ChangeNotificationEncryptedContent>
    {
        public virtual string changeType { get; set; }

        public virtual string clientState { get; set; }

        public virtual ChangeNotificationEncryptedContent encryptedContent { get; set; }

        public virtual string id { get; set; }

        public virtual string lifecycleEvent { get; set; }

        public virtual string resource { get; set; }

        public virtual object resourceData { get; set; }

        public virtual DateTimeOffset? subscriptionExpirationDateTime { get; set; }

        public virtual Guid? subscriptionId { get; set; }

        /// <summary>
        /// The JSON "tenantId" property lands in this GUID; the integer tenantId below is not read
        /// from JSON and is filled by whatever code receives the notification.
        /// </summary>
        [JsonProperty("tenantId")]
        public virtual Guid? tenantGuid { get; set; }

        [JsonIgnore]
        public virtual int tenantId { get; set; }

        /// <summary>
        /// Equality uses the three composed-id fields; the cast throws InvalidCastException for an
        /// object of another type.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            var other = (ChangeNotification)obj;
            if (tenantId == other.tenantId && resource == other.resource && subscriptionId == other.subscriptionId)
                return true;

            return false;
        }

        /// <summary>
        /// A null subscriptionId contributes an empty string, so tenant 3 with resource "r" hashes
        /// the text "3r".
        /// </summary>
        public override int GetHashCode()
        {
            // The hash uses the same three fields as Equals, so two objects that compare equal
            // have the same hash.
            return (tenantId.ToString() + subscriptionId.ToString() + resource).GetHashCode();
        }
    }

    public class ChangeNotificationMap : ClassMapping<ChangeNotification>
    {
        public static string tableName = "office355_change_notification_ChangeNotification";

        public ChangeNotificationMap()
        {
            this.Table(tableName);

            // NHibernate relies on Equals and GetHashCode for composed ids, so these three fields
            // must stay the same as the ones compared above.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.subscriptionId);
                map.Property(x => x.resource);
            });

            Property(x => x.changeType);
            Property(x => x.clientState);
            Property(x => x.lifecycleEvent);
        }
    }
}
