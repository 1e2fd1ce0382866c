/*
 * Adds tenant and mailbox identity to a message, and defines equality so that the same message id
 * in the same tenant and mailbox counts as one object in sets or dictionaries.
 */
using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;

namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects {
    public class MailTeamsMessage : Message {
        public virtual int tenantId { get; set; }
        public virtual string mailboxId { get; set; }
        public virtual string mailboxUpn { get; set; }
        public virtual string clientConversationId { get; set; }
        public virtual string clientThreadId { get; set; }

        public override bool Equals(object obj) {
            MailTeamsMessage msg = obj as MailTeamsMessage;
            if (msg == null)
                return false;
            if (msg.tenantId == this.tenantId && msg.mailboxId == this.mailboxId && msg.id == this.id)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Hashes the same three keys joined with '|', e.g. tenant 7, mailbox "m1", id "a" hashes
        /// "7|m1|a", keeping it consistent with Equals.
        /// </summary>
        public override int GetHashCode() {
            return (tenantId + "|" + mailboxId + "|" + id).GetHashCode();
        }
    }
}
