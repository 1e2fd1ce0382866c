/*
 * Records one audit row for each tracked bot activity and stores it through NHibernate, keyed by
 * the pair of activity id and conversation id. UpdateBotActiveAudit builds the row from a bot
 * response and its recipient and inserts it. It then passes the same timestamp on to the
 * conversation record, except for welcome messages and conversation creation. Equals, GetHashCode
 * and the mapping's composite id all use the same two key fields, so they must change together.
 */
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Config
{
    public class BotActivityAudit
    {
        public virtual string ActivityId { get; set; }  // Id of the activity(not activity id) (Guid.New())
        public virtual string ConversationId { get; set; }
        public virtual DateTime CreatedDateTime { get; set; }
        public virtual int RecipientTenantId { get; set; }
        public virtual string RecipientObjectId { get; set; }
        public virtual string RecipientDisplayName { get; set; }
        public virtual TeamsRecipientType RecipientType { get; set; }
        public virtual TeamsBotActivityType ActivityType { get; set; }
        public virtual TeamsBotActivityStatus ActivityStatus { get; set; }
        public virtual string StatusMessage { get; set; }  // Response message / Error while sending message


        /// <summary>
        /// NHibernate materializes rows through this parameterless constructor, and the virtual
        /// properties let it build proxies.
        /// </summary>
        public BotActivityAudit()
        {
        }

        private BotActivityAudit(string id,
                        string conversationId,
                        DateTime createdDateTime,
                        RecipientDetail recipientDetail,
                        TeamsBotActivityType activityType,
                        TeamsBotActivityStatus activityStatus,
                        string statusMessage)
        {
            // A null id from the response gets a fresh GUID string, so ActivityId, part of the
            // key, is never null on rows built here.
            ActivityId = id ?? Guid.NewGuid().ToString();
            ConversationId = conversationId;
            CreatedDateTime = createdDateTime;
            ActivityType = activityType;
            ActivityStatus = activityStatus;
            StatusMessage = statusMessage;

            // With no recipient, the four recipient columns keep their defaults: zero tenant, null
            // strings and the enum's default value.
            if (recipientDetail != null)
            {
                RecipientTenantId = recipientDetail.TenantId;
                RecipientObjectId = recipientDetail.ObjectId;
                RecipientDisplayName = recipientDetail.DisplayName;
                RecipientType = recipientDetail.Type;
            }
        }

        public static void UpdateBotActiveAudit(BotResponse botResponse 
                            , RecipientDetail recipientDetail
                            , TeamsBotActivityType activityType)
        {
            // A null or untracked response leaves no audit row and no conversation update.
            if(botResponse != null && botResponse.TrackStatus)
            {
                // One timestamp is taken so the audit row and the conversation's interaction
                // details carry the same time.
                DateTime utcDateTimeNow = DateTime.UtcNow;
                BotActivityAudit botActivityAudit = new BotActivityAudit(botResponse.Id,
                recipientDetail.ConversationId,
                utcDateTimeNow,
                recipientDetail,
                activityType,
                botResponse.Status,
                botResponse.StatusMessage);

                DBService.Insert(botActivityAudit, false);

                // The last argument is true only for Sent and Reply activities; every other type
                // that reaches this call passes false.
                if (!botResponse.IsWelcomeMessageResponse && (activityType != TeamsBotActivityType.CreateConversation))
                    BotConversationInfo.UpdateBotInteractionDetails(botResponse, recipientDetail.ConversationId, utcDateTimeNow,
                                                                        activityType.EqualsAnyOf(TeamsBotActivityType.Sent, TeamsBotActivityType.Reply));
            }
        }

        public override bool Equals(object obj)
        {
            BotActivityAudit botActivityAudit = (BotActivityAudit)obj;

            // Two audits are equal when both key parts match, the same pair the mapping uses as
            // its composite id.
            if (botActivityAudit?.ActivityId == ActivityId && botActivityAudit?.ConversationId == ConversationId)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the key pair joined with "|": ActivityId "a1" and ConversationId "c9" hash
            // the string "a1|c9", so equal objects hash alike.
            return string.Join("|", new List<object>() { ActivityId, ConversationId }).GetHashCode();
        }
    }

    public class BotActivityAuditMap : ClassMapping<BotActivityAudit>
    {
        public BotActivityAuditMap()
        {
            Table(TableName);

            // A row is identified by ActivityId and ConversationId together, and NHibernate
            // compares such keys through the overridden Equals and GetHashCode.
            ComposedId(map =>
            {
                map.Property(x => x.ActivityId);
                map.Property(x => x.ConversationId);
            });

            Property(x => x.CreatedDateTime);
            Property(x => x.RecipientTenantId);
            Property(x => x.RecipientObjectId);
            Property(x => x.RecipientDisplayName);
            Property(x => x.RecipientType);
            Property(x => x.ActivityType);
            Property(x => x.ActivityStatus);
            Property(x => x.StatusMessage);
        }

        /// <summary>
        /// The static field is initialized before the constructor reads it in Table(TableName); the
        /// name is the fixed prefix followed by the converted class name.
        /// </summary>
        public static string TableName = "productcore_teamsbot_" + StringUtil.CamelCaseToUnderscroreCase(nameof(BotActivityAudit));
    }
}
