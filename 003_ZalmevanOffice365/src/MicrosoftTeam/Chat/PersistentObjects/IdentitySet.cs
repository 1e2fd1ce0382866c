using Newtonsoft.Json;
using System.Collections.Generic;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    /// <summary>
    /// A mention target. It adds conversation and tag to the application, device and user
    /// identities.
    /// </summary>
    public class MentionsIdentitySet : IdentitySet
    {
        public virtual TeamworkConversationIdentity conversation { get; set; }
        public virtual Identity tag { get; set; }
    }
    public class IdentitySet
    {
        public virtual ApplicationIdentitySet application { get; set; }
        public virtual Identity device { get; set; }
        public virtual TeamworkUserIdentity user { get; set; }

        [JsonIgnore]
        [JsonExtensionData]
        public virtual IDictionary<string, object> AdditionalData { get; set; }
        [JsonIgnore]
        [JsonProperty("@odata.type")]
        public string ODataType { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (!(obj is IdentitySet))
                return false;

            IdentitySet id = ((IdentitySet)obj);

            // Equal when the application, device and user ids all match. A missing part equals a
            // missing part, so two empty sets are equal.
            if ((id?.application?.id == this.application?.id) && (id?.device?.id == this.device?.id) && (id?.user?.id == this.user?.id))
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the application id when present, otherwise "|" plus the device id. User id is
            // left out, so sets differing only by user share a hash, which Equals still tells
            // apart.
            return (application?.id ?? "|" + device?.id).GetHashCode();
        }
    }
    public class ApplicationIdentitySet : Identity
    {
        public virtual string applicationIdentityType { get; set; }
    }
    public class Identity
    {
        public virtual string id { get; set; }
        public virtual string displayName { get; set; }
        public virtual dynamic thumbnails { get; set; }

        [JsonIgnore]
        [JsonExtensionData]
        public virtual IDictionary<string, object> AdditionalData { get; set; }
        [JsonIgnore]
        [JsonProperty("@odata.type")]
        public string ODataType { get; set; }
    }
}
