/*
 * Maps the Teams channel entity onto its own database table, with one row per team and channel
 * pair. The constructor registers the table, the composite key and each stored column in turn. The
 * columns hold channel details, the delta paging state, and the latest message, mention and
 * reaction. They also hold member counts and aggregation times. Every column except three uses the
 * default mapping.
 */
using Zalmevan.Office365.MicrosoftTeam.TeamsEntities;
using Zalmevan.ProductCore.Entity.Tracking;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode;

namespace Zalmevan.Office365.MicrosoftTeam.TeamsEntities
{
    public class TeamsChannelEntityMap : EntityTrackingMapping<TeamsChannelEntity>
    {
        /// <summary>
        /// The table name is the fixed prefix plus the entity's class name in underscore case. It
        /// is static so that other code can refer to the same name without building a mapping.
        /// </summary>
        public static string tableName = "ms_teams_entity_" + Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(nameof(TeamsChannelEntity));

        public TeamsChannelEntityMap() : base(true, true)
        {
            Table(tableName);

            // TeamId and ChannelId together form the key, so a channel is identified only within
            // its team.
            ComposedId(map =>
            {
                map.Property(x => x.TeamId);
                map.Property(x => x.ChannelId);
            });

            Property(x => x.membershipTypeCode);


            // The paging link, the event JSON and the message body get an explicit length of 4001.
            // All other columns keep the default length.
            Property(x => x.nextLink, mapping =>
            {
                mapping.Length(4001);
            });

            // Records whether nextLink holds a delta link rather than a plain next-page link.
            Property(x => x.isDeltaLink);

            Property(x => x.lastMessageId);
            Property(x => x.lastMessageCreatedDateTime);
            Property(x => x.lastmessageType);
            Property(x => x.LastMessageEventDetailJson, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.lastMessage_body_content, mapping =>
            {
                mapping.Length(4001);
            });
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

            Property(x => x.TeamDisplayName);

            Property(x => x.ChannelDisplayName);
            Property(x => x.createdDateTime);
            Property(x => x.lastMessage_fromEntityDisplayName);
            Property(x => x.lastReactedUserDisplayName);
            Property(x => x.lastMentionedEntityDisplayName);



            Property(x => x.lastMessage_fromEntityUpn);
            Property(x => x.lastReactedUserUpn);
            Property(x => x.lastMentionedEntityUpn);

            Property(x => x.tabsCount);


            Property(x => x.totalMemberCount);

            Property(x => x.ownerCount);
            Property(x => x.memberCount);
            Property(x => x.guestCount);
            Property(x => x.sharedChannelTypeCode);
            Property(x => x.externalMemberCount);

            Property(x => x.IsAggregated);
            Property(x => x.chatId);
            Property(x => x.AggregationStartTime);
            Property(x => x.messageCollectionStartTime);
        }
    }
}
