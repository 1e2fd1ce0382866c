/*
 * Models mail attachments: MailAttachment wraps one AttachmentItem, and
 * MailAttachmentUploadSession holds an upload session's URL, expiry and the ranges still expected.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Mgmt.ManagementObjects
{
    public class MailAttachment
    {
        public AttachmentItem AttachmentItem { get; set; }
    }

    public class AttachmentItem
    {
        /// <summary>
        /// With no parameterless constructor, Newtonsoft.Json matches JSON keys to these parameters
        /// by name when deserializing.
        /// </summary>
        public AttachmentItem(string attachmentType, string name, long size)
        {
            AttachmentType = attachmentType;
            Name = name;
            Size = size;
        }

        public string AttachmentType { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
    }

    public class MailAttachmentUploadSession
    {
        [JsonProperty("@odata.context")]
        public string ODataType { get; set; }
        public DateTimeOffset? ExpirationDateTime { get; set; }
        public IEnumerable<string> NextExpectedRanges { get; set; }
        public string UploadUrl { get; set; }
        public IDictionary<string, object> AdditionalData { get; set; }
    }
}
