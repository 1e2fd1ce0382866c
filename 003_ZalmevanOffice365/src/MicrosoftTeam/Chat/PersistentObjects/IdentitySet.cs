namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    /// <summary>
    /// An identity of a chat message or event as Graph sends it: an id and a display name.
    /// </summary>
    public class Identity
    {
        public virtual string id { get; set; }
        public virtual string displayName { get; set; }
    }

    /// <summary>
    /// The application that sent a message or is mentioned in one.
    /// </summary>
    public class ApplicationIdentitySet : Identity
    {
        public virtual string applicationIdentityType { get; set; }
    }

    /// <summary>
    /// Who sent a message or started an event: a user, an application or a device. Two sets are
    /// equal when they name the same identities, so a set of senders counts each once.
    /// </summary>
    public class IdentitySet
    {
        public virtual TeamworkUserIdentity user { get; set; }
        public virtual ApplicationIdentitySet application { get; set; }
        public virtual Identity device { get; set; }

        public override bool Equals(object obj)
        {
            return obj is IdentitySet other && other.user?.id == user?.id && other.application?.id == application?.id && other.device?.id == device?.id;
        }

        public override int GetHashCode()
        {
            return $"{user?.id}|{application?.id}|{device?.id}".GetHashCode();
        }
    }

    /// <summary>
    /// What a mention names: an identity as above, or a conversation (team, channel) or a tag.
    /// </summary>
    public class MentionsIdentitySet : IdentitySet
    {
        public virtual TeamworkConversationIdentity conversation { get; set; }
        public virtual Identity tag { get; set; }
    }
}
