/*
 * Mail message contract whose attachments are stored as dictionaries shaped like Microsoft Graph
 * fileAttachment objects.
 */
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.EmailHandler.DataContract
{
    public class Message
    {   
        public string Subject { get; set; }
        public MessageBody Body { get; set; }
        public List<Recipient> ToRecipients { get; set; }
        public Recipient Sender { get; set; }
        public List<Dictionary<string, Object>> attachments { get; set; }

        public Message()
        {
            // Only the attachment list is created up front, so AddAttachment can append at once.
            // ToRecipients stays null until it is assigned.
            this.attachments = new List<Dictionary<string, object>>();
        }

        public void AddAttachment(string name, byte[] content)
        {
            Dictionary<string, Object> attachment = new Dictionary<string, Object>();
            attachment["@odata.type"] = "#microsoft.graph.fileAttachment";
            attachment["name"] = name;
            // The bytes are stored as Base64 text; for example, 3 bytes become 4 characters. Null
            // content makes Convert throw ArgumentNullException.
            attachment["contentBytes"] = Convert.ToBase64String(content);
            this.attachments.Add(attachment);
        }

    }
}
