/*
 * Models one member of one chat within a tenant and persists it through NHibernate. Besides the
 * member's own identity, it carries copies of the chat's topic and type and a snapshot of the
 * latest message, mention and reaction. It also stores the other party's details for one-on-one
 * chats. ChatMemberMap persists only part of these properties; roles, actionType, needToPersist,
 * isStaleStat and several last-sender, mention and reaction identity fields have no column and
 * live only in memory. Equality and hashing use the same three fields as the composite key.
 * TeamworkUserIdentity extends Identity with a type string and a tenant id string.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{

    public class ChatWindowMember : IGenericLastActivityStats
    {
        public virtual string chatId { get; set; }
        public virtual string chatTopic { get; set; }
        public virtual string chatCustomTopic { get; set; }
        public virtual int chatType { get; set; }

        /// <summary>
        /// Has no column of its own; only rolesString is persisted.
        /// </summary>
        public virtual List<string> roles { get; set; }
        public virtual string rolesString { get; set; }
        public virtual string displayName { get; set; }
        public virtual DateTime visibleHistoryStartDateTime { get; set; }
        public virtual string userId { get; set; }
        /// <summary>
        /// Starts as Guid.Empty until a caller sets it.
        /// </summary>
        public virtual Guid userGuid { get; set; } = Guid.Empty;
        /// <summary>
        /// Filled from the JSON key "email" on deserialisation.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("email")]
        public virtual string memberUpn { get; set; }

        /// <summary>
        /// Filled from the JSON key "tenantId"; the separate int TenantId is what forms part of the
        /// key.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("tenantId")]
        public virtual Guid tenantIdGuid { get; set; }
        public virtual string domainName { get; set; }
        public virtual int TenantId { get; set; }
        public virtual bool isExternalUser { get; set; } = false;
        public virtual bool IsGuestUser { get; set; } = false;
        public virtual bool IsRemovedMember { get; set; } = false;
        public virtual bool isStaleStat { get; set; } = false;
        public virtual ActionTypeToChatWindow actionType { get; set; }
        /// <summary>
        /// Not mapped, so it is never stored and is false on every loaded row.
        /// </summary>
        public virtual bool needToPersist { get; set; } = false;
        public virtual string lastMessageId { get; set; }
        public virtual DateTime lastMessageCreatedDateTime { get; set; }
        public virtual int lastmessageType { get; set; }
        public virtual string LastMessageEventDetailJson { get; set; }
        public virtual string lastMessage_body_contenttype { get; set; }
        public virtual string lastMessage_body_content { get; set; }
        public virtual string lastMessage_fromEntityid { get; set; }
        public virtual int lastMessage_fromEntityType { get; set; }
        public virtual string lastMentionedEntityId { get; set; }
        public virtual string lastMentionedMessageId { get; set; }
        public virtual int lastMentionedEntityType { get; set; }
        public virtual DateTime lastMentionedCreatedDateTime { get; set; }
        public virtual Guid lastReactedUserGuid { get; set; }
        public virtual DateTime lastReactionCreatedDateTime { get; set; }
        public virtual int lastReactionType { get; set; }
        public virtual string lastReactionMessageId { get; set; }
        public virtual string lastMentionedEntityDisplayName { get; set; }
        public virtual string lastReactedUserDisplayName { get; set; }
        public virtual string lastMessage_fromEntityDisplayName { get; set; }
        public virtual string lastMessage_fromEntityUpn { get; set; }
        public virtual string lastReactedUserUpn { get; set; }
        public virtual string lastMentionedEntityUpn { get; set; }
        public virtual string oneOnOneMemberUpn { get; set; }
        public virtual string oneOnOneMemberuserId { get; set; }
        public virtual bool oneOnOneMemberIsExternal { get; set; }
        public virtual bool oneOnOneMemberIsGuest { get; set; } = false;
        public virtual string oneOnOneMemberDisplayName { get; set; }
        public virtual string oneOnOneMemberDomainName { get; set; }
        /// <summary>
        /// Returns the same static name that ChatMemberMap uses for its table.
        /// </summary>
        public virtual string GetTableName()
        {
            return ChatMemberMap.tableName;
        }

        /// <summary>
        /// The property names in the criteria must match the mapped property names. On any
        /// exception the error is logged and null is returned, so callers must tell null (failure)
        /// apart from an empty list (no members).
        /// </summary>
        public static List<ChatWindowMember> GetChatWindowMembers(int tenantId, string chatId)
        {
            try
            {
                return DBService.FetchDatabaseItems<ChatWindowMember>(Restrictions.Eq("TenantId", tenantId) && Restrictions.Eq("chatId", chatId)).ToList();
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        /// <summary>
        /// Replaces the stored body content in place with its decoded form;
        /// LastMessageEventDetailJson is left untouched.
        /// </summary>
        public virtual void UnMaskMessageContent()
        {
            lastMessage_body_content = SecurityCryptoMask.DecodeMaskValue(lastMessage_body_content);
        }

        /// <summary>
        /// Replaces the body content in place with the encoded text built from the current content,
        /// the encrypt flag and displayText.
        /// </summary>
        public virtual void MaskMessageContent(bool shouldEncrypt, string displayText)
        {
            lastMessage_body_content = SecurityCryptoMask.GetEncodedText(lastMessage_body_content, shouldEncrypt, displayText);
        }
        /// <summary>
        /// Two members are equal when TenantId, userId and chatId match, using case-sensitive
        /// string comparison, even if every other property differs.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            ChatWindowMember memberToCompare = (ChatWindowMember)obj;
            if (memberToCompare.TenantId == TenantId && memberToCompare.userId == userId && memberToCompare.chatId == chatId)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Builds the hash from the same three key fields, for example TenantId 5, chatId "c1" and
        /// userId "u2" give "5|c1|u2", so members that are equal always share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            return (TenantId.ToString() + "|" + chatId + "|" + userId).GetHashCode();
        }
        /// <summary>
        /// Copies only the topic and the custom topic alias; chatType and the last-message fields
        /// are not taken from the chat.
        /// </summary>
        public virtual void CopyPropertiesOf(ChatWindow chat)
        {
            this.chatTopic = chat.topic;
            this.chatCustomTopic = chat.CustomTopicAlias;
        }
    }
    /// <summary>
    /// Maps ChatWindowMember to its table, named from the table prefix plus the converted type
    /// name.
    /// </summary>
    public class ChatMemberMap : ClassMapping<ChatWindowMember>
    {
        public static string tableName = BaseObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(ChatWindowMember).Name);
        public ChatMemberMap()
        {
            Table(tableName);

            // The key is TenantId, userId and chatId, the same three fields that Equals and
            // GetHashCode compare, so NHibernate's identity checks and in-memory equality agree.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.userId);
                map.Property(x => x.chatId);
            });
            Property(x => x.userGuid);
            Property(x => x.chatType);
            Property(x => x.chatCustomTopic);
            Property(x => x.chatTopic);
            Property(x => x.rolesString);
            Property(x => x.displayName);
            Property(x => x.visibleHistoryStartDateTime);
            Property(x => x.memberUpn);
            Property(x => x.tenantIdGuid);
            Property(x => x.domainName);
            Property(x => x.isExternalUser);
            Property(x => x.IsGuestUser);
            Property(x => x.IsRemovedMember);
            Property(x => x.lastMessageId);
            Property(x => x.lastMessageCreatedDateTime);
            Property(x => x.lastmessageType);
            // Like the body content column below, this one gets a length above 4000 so that long
            // JSON is not cut to a 4000-character column.
            Property(x => x.LastMessageEventDetailJson, mapping => { mapping.Length(4001); });
            Property(x => x.lastMessage_body_content, mapping => { mapping.Length(4001); });
            Property(x => x.lastMessage_body_contenttype);
            Property(x => x.lastMentionedMessageId);
            Property(x => x.lastMentionedCreatedDateTime);
            Property(x => x.lastReactionType);
            Property(x => x.lastReactionCreatedDateTime);
            Property(x => x.lastReactionMessageId);
            Property(x => x.oneOnOneMemberUpn);
            Property(x => x.oneOnOneMemberuserId);
            Property(x => x.oneOnOneMemberIsExternal);
            Property(x => x.oneOnOneMemberIsGuest);
            Property(x => x.oneOnOneMemberDisplayName);
            Property(x => x.oneOnOneMemberDomainName);
        }
    }


    /// <summary>
    /// Extends Identity with two string properties, one for the identity type and one for the
    /// tenant id.
    /// </summary>
    public class TeamworkUserIdentity : Identity
    {
        public virtual string UserIdentityType { get; set; }
        public virtual string tenantId { get; set; }

    }
}
