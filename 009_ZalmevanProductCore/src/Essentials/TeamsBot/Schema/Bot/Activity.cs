/*
 * Mirrors a bot activity message as a flat set of properties for JSON mapping. It covers message
 * text, sender and recipient accounts, conversation, membership and reaction changes, and loosely
 * typed payloads. Nothing is computed or checked.
 */
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot
{
    public class Activity
    {
        public string Action { get; set; }
        public string AttachmentLayout { get; set; }
        public Attachment[] Attachments { get; set; }
        public string CallerId { get; set; }
        /// <summary>
        /// Typed as object, so whatever JSON shape arrives is kept untyped; with Newtonsoft it
        /// comes back as a JToken that callers must inspect or convert.
        /// </summary>
        public object ChannelData { get; set; }
        public string ChannelId { get; set; }
        public string Code { get; set; }
        public ConversationAccount Conversation { get; set; }
        public string DeliveryMode { get; set; }
        public object Entities { get; set; }
        public string Expiration { get; set; }
        public ChannelAccountInfo From { get; set; }
        /// <summary>
        /// AttachmentLayout and HistoryDisclosed bind by this exact spelling, so renaming them
        /// changes which JSON keys they map to.
        /// </summary>
        public bool HistoryDisclosed { get; set; }
        public string Id { get; set; }
        public string Importance { get; set; }
        public string InputHint { get; set; }
        public string Label { get; set; }
        public string[] ListenFor { get; set; }
        public string Locale { get; set; }
        public string LocalTimeStamp { get; set; }
        public string LocalTimeZone { get; set; }
        /// <summary>
        /// These arrays stay null when the activity carries no member changes, so readers must
        /// check for null before iterating.
        /// </summary>
        public ChannelAccountInfo[] MembersAdded { get; set; }
        public ChannelAccountInfo[] MembersRemoved { get; set; }
        public string Name { get; set; }
        public MessageReaction[] ReactionAdded { get; set; }
        public MessageReaction[] ReactionRemoved { get; set; }
        public ChannelAccountInfo Recipient { get; set; }
        public ConversationReference RelatesTo { get; set; }
        public string ReplyToId { get; set; }
        public string ServiceUrl { get; set; }
        public string Speak { get; set; }
        public string Summary { get; set; }
        public string Text { get; set; }
        public string TextFormat { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Timestamps are kept as strings, so their format passes through unparsed and no time-zone
        /// conversion happens here.
        /// </summary>
        public string TimeStamp { get; set; }
        public string TopicName { get; set; }
        public object Value { get; set; }
        public string ValueType { get; set; }
    }
}
