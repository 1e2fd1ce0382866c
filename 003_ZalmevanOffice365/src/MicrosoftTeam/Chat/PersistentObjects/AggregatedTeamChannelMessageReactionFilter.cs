/*
 * Declares two per-message row types built on zChannelMessageIdentity, which supplies tenant,
 * team, channel, message and reply fields. One records a mentioned entity and the mentioning
 * entity; the other records a user, the reacted user and a reaction type. Each also carries a date
 * and a count. Neither type has aggregation markers, and GetTableName on both returns an empty
 * string rather than a map value.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;
using FluentNHibernate.Mapping;
using System;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    #region AggregatedInteractionsByChannelMessageReactions
    public class zTeamChannelMessageMentions : zChannelMessageIdentity
    {
        public virtual String mentionedEntityId { get; set; }

        public virtual Int32 MentionedTeamsEntityType { get; set; }

        public virtual String EntityId { get; set; }

        public virtual Int32 teamsEntityType { get; set; }

        public virtual DateTime date { get; set; }

        public virtual Int64 count { get; set; }
        public virtual String GetTableName()
        {
            return "";
        }

        public override bool Equals(object obj)
        {
            // The base class here is zChannelMessageIdentity, which declares no Equals, so
            // equality is still by reference.
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Unlike the aggregated rows, messageId is part of the hash, so mentions on different
            // messages hash apart. TenantId, TeamId and ChannelId come from the base class.
            return (this.TenantId + "|" + this.TeamId + "|" + this.ChannelId + "|" + this.mentionedEntityId + "|" + this.messageId + "|" + this.EntityId).GetHashCode();
        }
    }

    public class TeamChannelMessageMentionsMap
    {
    }

    public class zTeamChannelMessageReactions : zChannelMessageIdentity
    {
        public virtual Guid userId { get; set; }

        public virtual Guid reactedUserId { get; set; }

        public virtual Int32 reactionType { get; set; }

        public virtual DateTime date { get; set; }

        public virtual Int64 count { get; set; }
        public virtual String GetTableName()
        {
            return "";
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Hashes seven fields, including messageId and both user ids; date and count are left
            // out.
            return (this.TenantId + "|" + this.TeamId + "|" + this.ChannelId + "|" + this.userId + "|" + this.messageId + "|" + this.reactionType + "|" + this.reactedUserId).GetHashCode();
        }
    }

    public class TeamChannelUserReactionsMap
    {
    }
    #endregion AggregatedInteractionsByChannelMessageReactions
}
