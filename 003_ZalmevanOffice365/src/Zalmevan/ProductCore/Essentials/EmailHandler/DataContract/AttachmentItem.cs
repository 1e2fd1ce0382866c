/*
 * Stores an email attachment as a dictionary of Graph-style metadata plus its raw bytes, and turns
 * it into an Attachment object. GetMeta wraps that dictionary under the key "AttachmentItem", and
 * GetAttachment reads it back from there. File attachments carry bytes, size and inline data, and
 * any other OData type carries only its source URL, type and name.
 */
using Zalmevan.Office365.Mgmt.ManagementObjects;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.EmailHandler.DataContract
{
    public class AttachmentItem
    {
        private Dictionary<string, object> Meta { get; set; }

        public byte[] Data { get; set; }

        /// <summary>
        /// contentId is set to the name. "size" is added only when content is non-null, and
        /// "sourceUrl" only when one is given.
        /// </summary>
        public AttachmentItem( string name, byte[] content, bool isInline = false, string ODataType = "#microsoft.graph.fileAttachment", string sourceUrl = null)
        {
            Meta = new Dictionary<string, object>
            {
                { "@odata.type", ODataType},
                {"name", name},
                { "attachmentType", "file" },
                { "isInline", isInline},
                { "contentId", name}
            };

            if (content != null)
            {
                Data = content;
                Meta.Add("size", content.Length);
            }

            if (sourceUrl != null)
                Meta.Add("sourceUrl", sourceUrl);
        }
        /// <summary>
        /// The file branch reads Data.Length, so it needs non-null content. The other branch needs
        /// a sourceUrl, or the key lookup throws KeyNotFoundException. ContentType takes the
        /// "attachmentType" value, which the constructor sets to "file".
        /// </summary>
        public static Attachment GetAttachment(AttachmentItem attachment)
        {
            Dictionary<string, object> attachmentItem = attachment.GetMeta()["AttachmentItem"];
            if((string)attachmentItem["@odata.type"]== "#microsoft.graph.fileAttachment")
                return new Attachment
                {
                    Name = (string)attachmentItem["name"],
                    ODataType = (string)attachmentItem["@odata.type"],
                    ContentBytes = attachment.Data,
                    Size = attachment.Data.Length,
                    ContentType = (string)attachmentItem["attachmentType"],
                    IsInline = (bool)attachmentItem["isInline"],
                    ContentId = (string)attachmentItem["contentId"]                  
                };          
            
            else
                return new Attachment
                {
                    SourceUrl = (string)attachmentItem["sourceUrl"],
                    ODataType = (string)attachmentItem["@odata.type"],
                    Name=(string)attachmentItem["name"]
                };
        }

        public Dictionary<string, Dictionary<string, object>> GetMeta()
        {
            return new Dictionary<string, Dictionary<string, object>> { { "AttachmentItem", Meta } };
        }
    }
}
