/*
 * Holds a snapshot of an email's addresses, subject and attachment names for notification
 * metadata; attachment contents are dropped and only the dictionary keys are kept. The full
 * constructor stores the three address lists as given. It merges file and reference attachment
 * names into one list and puts inline attachment names in ImagesInBody.
 */
using Zalmevan.ProductCore.Essentials.Notification.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Zalmevan.ProductCore.Essentials.EmailHandler.DataContract
{
    public class EmailMetaData : INotifyMetaData
    {
        public List<string> To { get; set; } = new List<string>();
        public List<string> Cc { get; set; } = new List<string>();
        public List<string> Bcc { get; set; } = new List<string>();
        public string Subject { get; set; } = String.Empty;
        public List<string> Attachments { get; set; } = new List<string>();
        public List<string> ImagesInBody { get; set; } = new List<string>();

        public EmailMetaData() { }

        public EmailMetaData(List<string> to, List<string> cc, List<string> bcc, string subject, Dictionary<string, byte[]> fileAttachments, Dictionary<string, byte[]> inlineAttachments,Dictionary<string,string> referenceAttachments)
        {
            To = to;
            Cc = cc;
            Bcc = bcc;
            Subject = subject;
            // File names come first, then reference names; e.g. files {a.pdf} and references
            // {b.txt} give [a.pdf, b.txt].
            Attachments = GetAllAttachmentNames(fileAttachments, referenceAttachments);
            ImagesInBody = inlineAttachments.Keys.ToList();
        }
        private List<string> GetAllAttachmentNames(Dictionary<string, byte[]> fileAttachments, Dictionary<string,string> referenceAttachments)
        {
            List<string> attachments = new List<string>();
            // Either dictionary may be null; a null one adds nothing, and if both are null the
            // list is empty.
            if (fileAttachments != null)
            {
                attachments.AddRange(fileAttachments.Keys);
            }
            if (referenceAttachments != null)
            {
                attachments.AddRange(referenceAttachments.Keys);
            }
            return attachments;
        }
    }
}
