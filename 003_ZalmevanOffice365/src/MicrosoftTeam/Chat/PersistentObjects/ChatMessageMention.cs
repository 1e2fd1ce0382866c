/*
 * Shapes for a mention inside a Teams chat message: its id within the message, the text shown and
 * what it points at. A conversation identity adds its kind to the inherited id and display name.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class ChatMessageMention
    {
        public virtual int? id { get; set; }
        public virtual MentionsIdentitySet mentioned { get; set; }
        public virtual string mentionText { get; set; }
        [JsonIgnore]
        [JsonExtensionData]
        public virtual IDictionary<string, object> AdditionalData { get; set; }
        [JsonIgnore]
        [JsonProperty("@odata.type")]
        public virtual string ODataType { get; set; }
    }
    public class TeamworkConversationIdentity : Identity
    {
        public virtual TeamworkConversationIdentityType? conversationIdentityType { get; set; }
    }
}
