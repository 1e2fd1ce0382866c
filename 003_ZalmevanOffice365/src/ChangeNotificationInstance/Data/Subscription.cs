/*
 * Graph subscription resource as returned by create and renew calls, extended with local fields
 * that Populate sets before the record is cached. Identity rests on the local fields, not on the
 * Graph id.
 */
using Zalmevan.ProductCore.Persistence;

using System;

namespace Zalmevan.Office365.ChangeNotificationInstance.Data
{
    public class Subscription
    {
        public virtual string applicationId { get; set; }

        public virtual string changeType { get; set; }

        public virtual string clientState { get; set; }

        public virtual string creatorId { get; set; }

        public virtual string encryptionCertificate { get; set; }

        public virtual string encryptionCertificateId { get; set; }

        public virtual DateTime? expirationDateTime { get; set; }

        public virtual bool? includeResourceData { get; set; }

        public virtual string latestSupportedTlsVersion { get; set; }

        public virtual string lifecycleNotificationUrl { get; set; }

        public virtual string notificationQueryOptions { get; set; }

        public virtual string notificationUrl { get; set; }

        public virtual string notificationUrlAppId { get; set; }

        public virtual string resource { get; set; }

        public virtual string id { get; set; }

        /// <summary>
        /// tenantIdInt through typeFullName are not Graph properties; Populate fills them from the
        /// manager that owns the subscription.
        /// </summary>
        public virtual int tenantIdInt
        {
            get; set;
        }

        public virtual int subscriptionType { get; set; }

        public virtual string opaqueString { get; set; }
        public virtual string notificationEndPointKey { get; set; }

        public virtual string typeFullName { get; set; }

        public Subscription()
        {
        }

        /// <summary>
        /// The enum is stored as its int value; typeFullName is later passed to Type.GetType to
        /// rebuild the manager, so it has to name a loadable ISubscriptionManagement type.
        /// </summary>
        public virtual void Populate(int tenantId, ChangeNotificationInstance.Data.SubscriptionType subsType,
                                        string opaque, string notificationEndPointKey, string typeFullName)
        {
            tenantIdInt = tenantId;
            subscriptionType = (int)subsType;
            opaqueString = opaque;
            this.notificationEndPointKey = notificationEndPointKey;
            this.typeFullName = typeFullName;
        }

        public virtual string GetTableName()
        {
            return "";
        }

        /// <summary>
        /// Two records are equal when tenant, subscription type and opaque string match, even if
        /// their Graph ids differ, so a re-created subscription equals the one it replaces. The
        /// cast throws for objects of other types.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            var other = (Subscription)obj;
            if (this.tenantIdInt == other.tenantIdInt && this.subscriptionType == other.subscriptionType && this.opaqueString == other.opaqueString)
                return true;

            return false;
        }

        /// <summary>
        /// The "|" separator keeps parts from running together; tenant 12, type 1 and opaque
        /// "CallRecordSubscription" hash the text "12|1|CallRecordSubscription".
        /// </summary>
        public override int GetHashCode()
        {
            return (this.tenantIdInt.ToString() + "|" + this.subscriptionType.ToString() + "|" + this.opaqueString).GetHashCode();
        }

    }
}
