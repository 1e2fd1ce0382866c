/*
 * Holds To, Cc and Bcc recipients as three hash sets and builds flattened views from them on each
 * read. Every view lists To, then Cc, then Bcc. An address present in two sets therefore appears
 * twice and counts twice in TotalRecipients, while duplicates within one set follow
 * RecipientIdentity equality.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zalmevan.ProductCore.Essentials.Notification.Interfaces;
using Zalmevan.ProductCore.Essentials.Notification.Schema;

namespace Zalmevan.ProductCore.Essentials.EmailHandler.Notify
{
    public class EmailRecipients : INotifyRecipients
    {
        public List<string> RecipientsDisplayNames
        {
            get
            {
                List<string> recipients = new List<string>();
                recipients.AddRange(ToRecipients.Select(x => x.DisplayName).ToList());
                recipients.AddRange(CcRecipients.Select(x => x.DisplayName).ToList());
                recipients.AddRange(BccRecipients.Select(x => x.DisplayName).ToList());
                return recipients;
            }
        }
        public List<string> RecipientsList
        {
            get
            {
                List<string> recipients = new List<string>();
                recipients.AddRange(ToRecipients.Select(x => x.Email).ToList());
                recipients.AddRange(CcRecipients.Select(x => x.Email).ToList());
                recipients.AddRange(BccRecipients.Select(x => x.Email).ToList());
                return recipients;
            }
        }
        public List<RecipientIdentity> RecipientsWithIdentity
        {
            get
            {
                List<RecipientIdentity> recipients = new List<RecipientIdentity>();
                recipients.AddRange(ToRecipients.ToList());
                recipients.AddRange(CcRecipients.ToList());
                recipients.AddRange(BccRecipients.ToList());
                return recipients;
            }
        }

        public int TotalRecipients
        {
            get
            {
                // Builds the full address list on every read just to count it.
                return RecipientsList.Count;
            }
        }
        public HashSet<RecipientIdentity> ToRecipients { get; set; } = new HashSet<RecipientIdentity>();
        public HashSet<RecipientIdentity> CcRecipients { get; set; } = new HashSet<RecipientIdentity>();
        public HashSet<RecipientIdentity> BccRecipients { get; set; } = new HashSet<RecipientIdentity>();

        public EmailRecipients()
        {
            ToRecipients = new HashSet<RecipientIdentity>();
            CcRecipients = new HashSet<RecipientIdentity>();
            BccRecipients = new HashSet<RecipientIdentity>();
        }

        /// <summary>
        /// E.g. no recipients gives the fixed message, one gives that address alone, and a, b, c
        /// gives "3 Recipients (a, b, c)".
        /// </summary>
        public string GetRecipientsString()
        {
            if (TotalRecipients == 0)
            {
                return "No Email Recipients Configured";
            }
            else if(TotalRecipients ==1)
            {
                return RecipientsList.FirstOrDefault();
            }
            StringBuilder recipientsStr = new StringBuilder();
            recipientsStr.Append($"{TotalRecipients} Recipients (");
            recipientsStr.Append(string.Join(", ", RecipientsList));
            recipientsStr.Append(")");
            return recipientsStr.ToString();
        }

    }
}
