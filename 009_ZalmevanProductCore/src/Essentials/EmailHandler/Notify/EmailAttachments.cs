/*
 * Holds an email's attachments in three dictionaries keyed by string. File and inline attachments
 * carry bytes, and reference attachments carry strings. All three start empty, so readers such as
 * TriggerMail and TotalAttachments can use them without null checks unless a setter replaces one
 * with null.
 */
using Zalmevan.ProductCore.Essentials.Notification.Interfaces;
using System.Collections.Generic;
using System.Net.Mail;

namespace Zalmevan.ProductCore.Essentials.EmailHandler.Notify
{
    /// <summary>
    /// Configuration to handle attachment in email
    /// </summary>
    public class EmailAttachments : INotifyAttachments
    {
        public Dictionary<string, byte[]> FileAttachments { get; set; } 
        public Dictionary<string, byte[]> InlineAttachments { get; set; } 
        public Dictionary<string, string> ReferenceAttachments { get; set; }

        public EmailAttachments()
        {
            FileAttachments = new Dictionary<string, byte[]>();
            InlineAttachments = new Dictionary<string, byte[]>();
            ReferenceAttachments = new Dictionary<string, string>();

        }

        public int TotalAttachments 
        {
            get
            {
                // For example, two files, one inline image and no references give 3.
                return FileAttachments.Count + InlineAttachments.Count + ReferenceAttachments.Count;
            }
        }
    }
}
