/*
 * Mirrors a mail message as plain classes for JSON. Message holds timestamps, bodies, recipients,
 * headers and attachments, built from the local ItemBody, Recipient, EmailAddress and Attachment
 * types. InternetMessageHeader, BodyType and Importance come from Microsoft.Graph.Models, because
 * no local type shadows them. Every value-typed property of Message is nullable, so an absent JSON
 * value stays null instead of becoming false or a default date.
 */
using Microsoft.Graph.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Mgmt.ManagementObjects
{
    public class Message
    {
        public string Id { get; set; }
        public string ODataType { get; set; }
        public IDictionary<string, object> AdditionalData { get; set; }
        public DateTimeOffset? CreatedDateTime { get; set; }
        public DateTimeOffset? LastModifiedDateTime { get; set; }
        public string ChangeKey { get; set; }
        public IEnumerable<string> Categories { get; set; }
        public DateTimeOffset? ReceivedDateTime { get; set; }
        public DateTimeOffset? SentDateTime { get; set; }
        public bool? HasAttachments { get; set; }
        public string InternetMessageId { get; set; }
        public IEnumerable<InternetMessageHeader> InternetMessageHeaders { get; set; }
        public string Subject { get; set; }
        public ItemBody Body { get; set; }
        public string BodyPreview { get; set; }
        public Importance? Importance { get; set; }
        public string ParentFolderId { get; set; }
        public Recipient Sender { get; set; }
        public Recipient From { get; set; }
        public IEnumerable<Recipient> ToRecipients { get; set; }
        public IEnumerable<Recipient> CcRecipients { get; set; }
        public IEnumerable<Recipient> BccRecipients { get; set; }
        public IEnumerable<Recipient> ReplyTo { get; set; }
        public string ConversationId { get; set; }
        /// <summary>
        /// As a byte array, ConversationIndex is read and written by Newtonsoft.Json as a base64
        /// string.
        /// </summary>
        public byte[] ConversationIndex { get; set; }
        public ItemBody UniqueBody { get; set; }
        public bool? IsDeliveryReceiptRequested { get; set; }
        public bool? IsReadReceiptRequested { get; set; }
        public bool? IsRead { get; set; }
        public bool? IsDraft { get; set; }
        public string WebLink { get; set; }
        /// <summary>
        /// Resolves to the local Attachment class, because types in the enclosing namespace take
        /// precedence over those imported from Microsoft.Graph.Models.
        /// </summary>
        public List<Attachment> Attachments { get; set; }
    }
    public class ItemBody
    {
        public BodyType? ContentType { get; set; }
        /// <summary>
        /// Content starts as an empty string rather than null, so a body without content can be
        /// read without a null check; an explicit JSON null still overwrites it.
        /// </summary>
        public String Content { get; set; } = "";
    }
    public class Recipient
    {
        public EmailAddress EmailAddress { get; set; }
    }
    public class EmailAddress
    {
        public string Name { get; set; }
        public string Address { get; set; }
    }
    public class Attachment
    {
        public string Id { get; set; }
        public DateTimeOffset? LastModifiedDateTime { get; set; }
        public string Name { get; set; }
        public string ContentType { get; set; }
        public int? Size { get; set; }
        public bool? IsInline { get; set; }
        public string ContentId { get; set; }
        public string ContentLocation { get; set; }
        /// <summary>
        /// ContentBytes also travels as base64 text in JSON.
        /// </summary>
        public byte[] ContentBytes { get; set; }
        public string SourceUrl { get; set; }

        [JsonProperty( PropertyName = "@odata.type", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore )]
        public string ODataType { get; set; }

        public IDictionary<string, object> AdditionalData { get; set; }
    }
}
