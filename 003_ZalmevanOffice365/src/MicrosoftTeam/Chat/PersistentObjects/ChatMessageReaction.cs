/*
 * Holds one reaction on a Teams chat message as received. The raw reactionType string is the only
 * stored reaction value; reactionTypeInt and reactionName are recomputed from it through
 * TeamsReactionsHelper on each read.
 */
using Zalmevan.Office365.MicrosoftTeam.Chat.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class ChatMessageReaction
    {
        public virtual DateTime createdDateTime { get; set; }
        /// <summary>
        /// Assignments are accepted by the empty setter and discarded, so the value always follows
        /// reactionType.
        /// </summary>
        public virtual int reactionTypeInt
        {
            get { return (int)TeamsReactionsHelper.Parse(reactionType); }
            set { }
        }
        public virtual string reactionType { get; set; }
        public virtual string reactionName
        {
            get { return TeamsReactionsHelper.GetEmojiName(reactionType); }
            set { }
        }
        public virtual IdentitySet user { get; set; }
        public virtual string reactionContentUrl { get; set; }
        [JsonExtensionData]
        [JsonIgnore]
        public virtual IDictionary<string, object> AdditionalData { get; set; }
        [JsonProperty("@odata.type")]
        [JsonIgnore]
        public string ODataType { get; set; }

        public int GetOnlyBasicReactionType()
        {
            int reactionId = this.reactionTypeInt;
            // Zero and any value of 7 or more become 7, and other values pass through unchanged: 3
            // stays 3, while 0 and 12 both give 7.
            if (reactionId == 0)
                return 7;
            else if (reactionId >= 7)
                return 7;
            else
                return reactionId;
        }
    }
}
