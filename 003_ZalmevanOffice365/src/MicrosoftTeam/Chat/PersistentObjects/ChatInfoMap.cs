/*
 * Maps the ChatWindow entity onto a database table with NHibernate's by-code mapping and creates a
 * one-time descending index on its created date. The table name is built once from
 * BaseObject.tablePrefix plus the converted type name. Rows are keyed by TenantId, id and
 * chatTypeInt together. createIndex works through a BatchExecutionTracker, so the index step runs
 * only while that tracker reports pending work. LastMessagePreview is a separate plain shape for a
 * message preview whose event detail is read from JSON.
 */
using Microsoft.SharePoint.Client;


using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;
using System.Linq.Expressions;
using NHibernate.Mapping;
using NHibernate.Mapping.ByCode;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class ChatInfoMap : ClassMapping<ChatWindow>
    {
        /// <summary>
        /// Static and computed once at type initialisation, so the mapping and createIndex always
        /// agree on the table name.
        /// </summary>
        public static string tableName = BaseObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(ChatWindow).Name);
        public ChatInfoMap()
        {
            Table(tableName);
            // The three columns together form the key, so the same id stored under a different
            // chatTypeInt or TenantId is a separate row.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.id);
                map.Property(x => x.chatTypeInt);
            });


            Property(x => x.createdDateTime);
            Property(x => x.lastUpdatedDateTime);
            Property(x => x.tenantGuid);
            // A length above 4000 is given only to the long text columns here (URLs, JSON and
            // message body); on SQL Server dialects NHibernate then uses an unbounded text column
            // instead of a 4000-character one.
            Property(x => x.webUrl, mapping => { mapping.Length(4001); });
            Property(x => x.topic);
            Property(x => x.CustomTopicAlias);
            Property(x => x.ExternalUserCount);
            Property(x => x.GuestUserCount);
            Property(x => x.totalMembersCount);
            Property(x => x.onlineMeetingInfoJson, mapping => { mapping.Length(4001); });
            Property(x => x.NextChatSyncLastModifiedMessageDateTime);
            Property(x => x.lastMessageId);
            Property(x => x.lastMessageCreatedDateTime);
            Property(x => x.lastmessageType);
            Property(x => x.LastMessageEventDetailJson, mapping => { mapping.Length(4001); });
            Property(x => x.lastMessage_body_content, mapping => { mapping.Length(4001); });
            Property(x => x.lastMessage_body_contenttype);
            Property(x => x.lastMessage_fromEntityid);
            Property(x => x.lastMessage_fromEntityType);
            Property(x => x.lastMentionedEntityId);
            Property(x => x.lastMentionedEntityType);
            Property(x => x.lastMentionedMessageId);
            Property(x => x.lastMentionedCreatedDateTime);
            Property(x => x.lastReactedUserGuid);
            Property(x => x.lastReactionType);
            Property(x => x.lastReactionCreatedDateTime);
            Property(x => x.lastReactionMessageId);
            Property(x => x.lastMessagePreviewId);
            Property(x => x.lastMessage_fromEntityDisplayName);
            Property(x => x.lastReactedUserDisplayName);
            Property(x => x.lastMentionedEntityDisplayName);
            Property(x => x.isExternalUserPresentInaChat);
            Property(x => x.isGuestUserPresentInaChat);
            Property(x => x.lastMessage_fromEntityUpn);
            Property(x => x.lastReactedUserUpn);
            Property(x => x.lastMentionedEntityUpn);
            Property(x => x.isChatMessagesSyncHappened);
            Property(x => x.webUrlWithoutQuery, mapping => { mapping.Length(4001); });
            Property(x => x.maxLastModifiedDateTimeInChat);
            Property(x => x.AggregationStartTime);
            Property(x => x.IsAggregated);
            Property(x => x.messageCollectionStartTime);
        }

        /// <summary>
        /// Returns true at once when the tracker has no pending task; otherwise it returns whatever
        /// Execute reports for the index step.
        /// </summary>
        public static bool createIndex()
        {

            BatchExecutionTracker trackCreateIndex = new BatchExecutionTracker("DBIndex_ChatWindow");
            if (trackCreateIndex.HasAnyPendingTask())
            {
                bool result;
                // The index name is tableName plus "_created_date_time", and the column is the
                // underscored form of createdDateTime, sorted descending.
                result = trackCreateIndex.Execute(tableName + "_created_date_time", () => DBService.CreateIndex(tableName, new List<string>() { StringUtil.CamelCaseToUnderscroreCase("createdDateTime") + " desc" }, tableName + "_created_date_time"));

                // Reached whether Execute returned true or false; an exception thrown from Execute
                // skips it.
                trackCreateIndex.Done();

                return result;
            }
            return true;
        }
    }

    /// <summary>
    /// Plain property bag for a chat's latest message, not covered by a mapping class in this file.
    /// </summary>
    public class LastMessagePreview
    {
        public virtual string id { get; set; }
        public virtual DateTime createdDateTime { get; set; }
        public virtual bool isDeleted { get; set; }
        public virtual string messageType { get; set; }
        /// <summary>
        /// The JSON key "eventDetail" is deserialised into an EventMessageDetail object, even
        /// though the property is named eventDetailString.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("eventDetail")]
        public virtual EventMessageDetail eventDetailString { get; set; }
        public virtual ItemBody body { get; set; }
        public virtual IdentitySet from { get; set; }
    }
}
