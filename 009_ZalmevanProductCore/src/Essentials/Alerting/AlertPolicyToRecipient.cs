/*
 * Keeps one row per alert policy and recipient email, the table that AlertPolicyRecipientViewMap
 * joins to policies. Update rebuilds a policy's rows from its email notification settings. When
 * doUpdate is set, it first deletes the policy's existing rows. Then, if notification is enabled,
 * it bulk-inserts one row for each To recipient. The pair of policy id and email is the composite
 * key, and Equals and GetHashCode compare that pair.
 */
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.EmailHandler.Notify;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.Alerting
{
    public class AlertPolicyToRecipient
    {
        public virtual long alertPolicyId { get; set; }
        public virtual string email { get; set; }
        public AlertPolicyToRecipient() { }
        public AlertPolicyToRecipient(long alertPolicyId)
        {
            this.alertPolicyId = alertPolicyId;
        }
        public AlertPolicyToRecipient(long alertPolicyId, string email)
        {
            this.alertPolicyId = alertPolicyId;
            this.email = email;
        }
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            var o = (AlertPolicyToRecipient)obj;
            if (o.alertPolicyId == this.alertPolicyId && o.email == this.email) return true;
            return false;
        }
        public override int GetHashCode()
        {
            return (this.alertPolicyId.ToString() + "|" + this.email).GetHashCode();
        }
        /// <summary>
        /// Deletion happens before the enabled check, so with doUpdate set, disabling notification
        /// clears the policy's rows and returns false. When no email notify info is found, an empty
        /// list is inserted and true is returned.
        /// </summary>
        public static bool Update(AlertPolicy alertPolicy, bool doUpdate = false)
        {
            return ExceptionUtil.Try(() =>
            {
                if (doUpdate)
                {
                    DBService.DeleteDatabaseItems<AlertPolicyToRecipient>(Restrictions.Eq("alertPolicyId", alertPolicy.id));
                }
                if (!Notification.Config.Notify.IsNotifyEnabled(alertPolicy))
                {
                    return false;
                }
                List<AlertPolicyToRecipient> recipients = new List<AlertPolicyToRecipient>();
                EmailNotifyInfo notifyInfo = Notification.Config.Notify.GetNotifyInfo<EmailNotifyInfo>(alertPolicy);
                if (notifyInfo != null)
                {
                    // Only the To recipients are stored.
                    foreach (var item in notifyInfo.Recipients.ToRecipients)
                    {
                        recipients.Add(new AlertPolicyToRecipient(alertPolicy.id, item.Email));
                    }
                }
                DBService.BulkInsert(recipients);
                return true;
            });
        }
    }

    public class AlertPolicyToRecipientMap : ClassMapping<AlertPolicyToRecipient>
    {
        /// <summary>
        /// The view SQL in AlertPolicyRecipientViewMap reads this same field, so the table name
        /// stays consistent in both places.
        /// </summary>
        public static string tableName = "productcore_" + nameof(AlertPolicyToRecipient).CamelCaseToUnderscroreCase();
        public AlertPolicyToRecipientMap()
        {
            Table(tableName);
            ComposedId(map =>
            {
                map.Property(x => x.alertPolicyId);
                map.Property(x => x.email);
            });
        }
    }
}
