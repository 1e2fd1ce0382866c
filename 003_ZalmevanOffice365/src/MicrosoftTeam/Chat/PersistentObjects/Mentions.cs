/*
 * Holds one mention found in a Teams chat message: who was mentioned, by whom, in which chat, team
 * or channel, and the sentiment scores of the message and its reactions. Rows go to the table
 * named by BaseTableAllMessageMentionsMap. Equality is per tenant, chat, mentioned entity and
 * message.
 */
using System;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects.CommonProperty;
using NHibernate.Mapping.ByCode.Conformist;
namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class Mentions : IChatInfo
    {
        public virtual string chatId {get; set;}
        public virtual string chatTopic {get;set;}
        public virtual string chatCustomTopic {get; set;}
        public virtual string TeamName {get;set;}
        public virtual string ChannelName {get;set;}
        public virtual int TenantId {get;set;}
        public virtual int syncType {get;set;}
        public virtual string messageId {get;set;}
        public virtual Guid TeamId {get;set;}
        public virtual string ChannelId {get;set;}
        public virtual string mentionedEntityId {get;set;}
        public virtual string mentionedUserUpn {get;set;}
        public virtual int MentionedTeamsEntityType {get;set;}
        public virtual string MentionedEntityDisplayName {get;set;}
        public virtual string EntityId {get;set;}
        public virtual Guid userGuid {get;set;}
        public virtual string EntityUpn {get;set;}
        public virtual int teamsEntityType {get;set;}
        public virtual string EntityDisplayName {get;set;}
        public virtual int chatType {get;set;}
        public virtual DateTime date {get; set;}
        public virtual DateTime localDate{get;set;}
        public virtual string importance {get;set;}
        public virtual long message_PositiveScore {get; set;}
        public virtual long message_NegativeScore {get; set;}
        /// <summary>
        /// Always computed from the two message scores, and the empty setter discards any value
        /// assigned. For example, positive 5 and negative 2 read back as 7.
        /// </summary>
        public virtual long message_TotalScore {get { return message_PositiveScore + message_NegativeScore; } set { }}
        public virtual long reaction_PositiveScore {get;set;}
        public virtual long reaction_NegativeScore {get;set;}
        /// <summary>
        /// Works the same way for reactions: the getter returns the sum of the positive and
        /// negative reaction scores and ignores any value that is set.
        /// </summary>
        public virtual long reaction_TotalScore {get { return reaction_PositiveScore + reaction_NegativeScore; } set { }}
        public virtual DateTime messageLastModifiedDateTime {get;set;}
        /// <summary>
        /// Returns the table name of BaseTableAllMessageMentionsMap, not a name derived from this
        /// class.
        /// </summary>
        public virtual string GetTableName()
        {
            return BaseTableAllMessageMentionsMap.tableName;
        }
        /// <summary>
        /// Two mentions are equal when tenant, chat, chat type, mentioned entity, mentioned entity
        /// type and message id all match. The mentioning entity, dates and scores are not compared.
        /// The argument is cast without a type test.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            var mentions = (Mentions)obj;
            if ((TenantId == mentions.TenantId) &&
                (chatId == mentions.chatId) &&
                (chatType == mentions.chatType) &&
                (mentionedEntityId == mentions.mentionedEntityId) &&
                (MentionedTeamsEntityType == mentions.MentionedTeamsEntityType) &&
                (messageId == mentions.messageId))
                return true;
            return false;
        }
        public override int GetHashCode()
        {
            // Hashes a pipe-joined string of tenant, mentioning EntityId, mentioned entity, chat
            // and message id. EntityId appears in this hash but is not compared by Equals.
            return (TenantId.ToString() + "|" + EntityId + "|" + mentionedEntityId + "|" + chatId + "|" + messageId).GetHashCode();
        }
    }
}
