/*
 * Plain shapes for the body and the attachments of a Teams chat message, filled from Graph JSON by
 * Newtonsoft.Json. ItemBody keeps JSON members that have no matching property in AdditionalData
 * instead of dropping them.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class ItemBody
    {
        public virtual string content { get; set; }
        public virtual string contentType { get; set; }
        [JsonExtensionData]
        public virtual IDictionary<string, object> AdditionalData { get; set; }
        [JsonProperty("@odata.type")]
        public string ODataType { get; set; }
    }
    public class ChatMessageAttachment
    {
        public virtual string content { get; set; }
        public virtual string contentType { get; set; }
        public virtual bool? isInline { get; set; }
        public virtual int? size { get; set; }
        public virtual string contentUrl { get; set; }
        public virtual string id { get; set; }
        public virtual string name { get; set; }
        public virtual string thumbnailUrl { get; set; }
        [JsonIgnore]
        [JsonExtensionData]
        public virtual IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>
        /// JsonIgnore is also set here, so Newtonsoft skips this property when reading and writing,
        /// and the mapped name has no effect.
        /// </summary>
        [JsonIgnore]
        [JsonProperty("@odata.type")]
        public string ODataType { get; set; }
    }
}
