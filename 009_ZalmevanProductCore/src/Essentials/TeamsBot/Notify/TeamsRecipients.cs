/*
 * Keeps Teams recipients as entries of tenant, recipient type and a recipient set. On each read it
 * derives flat views from them: display names, a count, recipients tagged with their tenant, and a
 * summary string.
 */
using Zalmevan.ProductCore.Essentials.Notification.Interfaces;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Messenger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zalmevan.ProductCore.Essentials.Notification.Schema;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Notify
{
    public class TeamsRecipients : INotifyRecipients
    {
        public HashSet<TeamsRecipientsInfo> RecipientsInfo { get; set; } = new HashSet<TeamsRecipientsInfo>(); // HashSet to prevent duplicate recipients
        
        public TeamsRecipients() {
            RecipientsInfo = new HashSet<TeamsRecipientsInfo>();
        }

        public List<string> RecipientsDisplayNames => RecipientsList;

        /// <summary>
        /// Flattens across all entries. A person listed under two entries appears twice, and the
        /// count includes both.
        /// </summary>
        public List<string> RecipientsList => RecipientsInfo.SelectMany(info => info.Recipients).Select(recipient => recipient.DisplayName).ToList();

        public List<RecipientIdentity> RecipientsWithIdentity =>
        RecipientsInfo
        .SelectMany(info => info.Recipients.Select(recipient =>
                {
                    // Each returned recipient carries the TenantId of the entry that holds it.
                    recipient.TenantId = info.TenantId;
                    return recipient;
                }))
             .ToList();

        public int TotalRecipients => RecipientsList.Count;

        /// <summary>
        /// Example: no recipients give No Teams Recipients Configured, one gives that name alone,
        /// and three give 3 Recipients (a, b, c).
        /// </summary>
        public string GetRecipientsString() {
            if (TotalRecipients == 0) {
                return "No Teams Recipients Configured";
            }

            if (TotalRecipients == 1) {
                return RecipientsList.FirstOrDefault();
            }

            StringBuilder recipientsString = new StringBuilder();
            recipientsString.Append($"{TotalRecipients} Recipients (");
            recipientsString.Append(String.Join(", ", RecipientsList));
            recipientsString.Append(")");

            return recipientsString.ToString();
        }
    }
}
