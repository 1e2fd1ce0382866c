/*
 * Base type for the detail attached to a chat event message, together with two small Graph shapes:
 * a call participant, and a channel identity that holds team and channel ids as strings.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class EventMessageDetail
    {
        [JsonIgnore]
        [JsonExtensionData]
        public virtual IDictionary<string, object> AdditionalData { get; set; }

        [JsonIgnore]
        [JsonProperty("@odata.type")]
        public virtual string ODataType { get; set; }

        /// <summary>
        /// Marked JsonIgnore, so Newtonsoft never fills type from JSON or writes it out.
        /// </summary>
        [JsonIgnore]
        public virtual string type { get; set; }

        // Here chat is received as a 'dynamic' msg, because of cyclic reference
        public virtual bool ChatEnventTrigger(dynamic obj)
        {
            // The base trigger ignores its argument and reports false.
            // EventMessageAudit.TraceEvent passes an anonymous object whose members are chat and
            // msg.
            return false;
        }
       
        
    }

    public class CallParticipantInfo
    {
        public virtual IdentitySet participant { get; set; }
        [JsonExtensionData]
        [JsonIgnore]
        public IDictionary<string, object> AdditionalData { get; set; }
        [JsonProperty("@odata.type")]
        [JsonIgnore]
        public string ODataType { get; set; }
    }

    public class ChannelIdentity
    {
        public virtual string channelId { get; set; }
        public virtual string teamId { get; set; }
        [JsonIgnore]
        [JsonExtensionData]
        public virtual IDictionary<string, object> AdditionalData { get; set; }
        [JsonIgnore]
        [JsonProperty("@odata.type")]
        public string ODataType { get; set; }
    }
}
