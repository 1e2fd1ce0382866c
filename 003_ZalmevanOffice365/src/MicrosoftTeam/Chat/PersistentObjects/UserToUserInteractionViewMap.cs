/*
 * Maps the UserToUserInteractionView entity onto a database view and builds the SQL for that view.
 * The constructor binds the entity to the shared view name and turns off schema generation for it.
 * It uses eight grouping columns as a composite key and maps every other column as a plain
 * property. CreateView clears any table or view under that name, fills a SQL template with table
 * names from other maps and a partition id, and hands the query to DBService. Failures are logged
 * and returned as false rather than thrown.
 */
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using System;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System.Linq;
using NHibernate.Dialect.Schema;
using Zalmevan.Office365.Persistence;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using System.Dynamic;
using System.Reflection.Metadata.Ecma335;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Http.Features;
using System.Transactions;
using Zalmevan.Configurations;
using Quartz.Util;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class UserToUserInteractionViewMap : ClassMapping<UserToUserInteractionView>
    {
        /// <summary>
        /// The constructor and CreateView both read this name, so the mapped table and the created
        /// view always match. It is the table prefix followed by the entity type's name in
        /// underscore case.
        /// </summary>
        public static string viewName = BaseObject.tablePrefix + typeof(UserToUserInteractionView).Name.CamelCaseToUnderscroreCase();
        public UserToUserInteractionViewMap() :base() 
        {
            // NHibernate's schema tools must not create or drop anything under this name, because
            // CreateView builds the object as a view from its own SQL.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            Table(viewName);
            // A view has no single key, so the grouping columns together act as the identity. Two
            // rows with equal values in all eight would be loaded as one entity.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.period);
                map.Property(x => x.date);
                map.Property(x => x.chatId);
                map.Property(x => x.chatType);
                map.Property(x => x.EntityId);
                map.Property(x => x.EntityType);
                map.Property(x => x.targetUserId);
            });

            // The view's column aliases are the underscore forms of these property names, for
            // example targetUserDepartment and target_user_department. Renaming a property here
            // therefore also requires changing the matching alias in CreateView's SQL.
            Property(x => x.userGuid);
            Property(x => x.targetUserUpn);
            Property(x => x.userDomain);
            Property(x => x.targetUserDomain);
            Property(x => x.chatTopic);
            Property(x => x.chatCustomTopic);
            Property(x => x.EntityUpn);
            // CreateView's SQL does not alias columns like these counts by name. They can reach
            // the view only through its wildcard selections of the activity stats row and the app
            // catalog row.
            Property(x => x.MessageCount);
            Property(x => x.PostMessageCount);
            Property(x => x.ReplyMessageCount);
            Property(x => x.TotalLinkSent);
            Property(x => x.SentWordCount);
            Property(x => x.SentLetterCount);
            Property(x => x.CopyPasteMessageCount);
            Property(x => x.AsMentioneeCount);
            Property(x => x.mentionedToCount);
            Property(x => x.mentionedToUsersCount);
            Property(x => x.mentionedToAppCount);
            Property(x => x.mentionedToTeamCount);
            Property(x => x.mentionedToChannelCount);
            Property(x => x.mentionedToTagsCount);
            Property(x => x.InfluencedmentionedToCount);
            Property(x => x.sentLikeCount);
            Property(x => x.sentSadCount);
            Property(x => x.sentSurprisedCount);
            Property(x => x.sentLaughCount);
            Property(x => x.sentHeartCount);
            Property(x => x.sentAngryCount);
            Property(x => x.sentReactionsCount);
            Property(x => x.sentOtherReactionsCount);
            Property(x => x.attachmentsSentCount);
            Property(x => x.StartedThreadCount);
            Property(x => x.sentHighImportanceMessagesCount);
            Property(x => x.sentUrgentImportanceMessagesCount);
            Property(x => x.receivedHeartReactionsCount);
            Property(x => x.receivedLikeReactionsCount);
            Property(x => x.receivedAngryReactionsCount);
            Property(x => x.receivedSadReactionsCount);
            Property(x => x.receivedSurprisedReactionsCount);
            Property(x => x.receivedLaughReactionsCount);
            Property(x => x.receivedReactionsCount);
            Property(x => x.receivedOtherReactionsCount);
            Property(x => x.oneToOnereceivedMessageCount);
            Property(x => x.oneToOneTotalMessageCount);
            Property(x => x.teamName1);
            Property(x => x.channelName1);
            Property(x => x.TeamId);
            Property(x => x.ChannelId);
            Property(x => x.isUserIsExternalUser);
            Property(x => x.IsUserGuestUser);
            Property(x => x.isTargetExternalUser);
            Property(x => x.IsTargetGuestUser);
            Property(x => x.IsTargetRemovedMember);
            Property(x => x.ExternalUserCount);
            Property(x => x.GuestUserCount);
            // For chat type 4 rows, this value and GuestUserCount come from the team channel
            // record; for other chat types they come from chat info.
            Property(x => x.totalMembersCount);
            Property(x => x.totalReactionsCount);
            Property(x => x.totalMentionsCount);
            Property(x => x.callStarted);
            Property(x => x.callParticipated);
            Property(x => x.callTime);

            Property(x => x.message_PositiveScore);
            Property(x => x.message_NegativeScore);
            Property(x => x.message_TotalScore);
            Property(x => x.AsMentionee_mention_PositiveScore);
            Property(x => x.AsMentionee_mention_NegativeScore);
            Property(x => x.AsMentionee_mention_TotalScore);
            Property(x => x.AsMentionee_reaction_PositiveScore);
            Property(x => x.AsMentionee_reaction_NegativeScore);
            Property(x => x.AsMentionee_reaction_TotalScore);
            Property(x => x.sentReaction_positiveScore);
            Property(x => x.sentReaction_negativeScore);
            Property(x => x.sentReaction_totalScore);
            Property(x => x.receivedReaction_positiveScore);
            Property(x => x.receivedReaction_negativeScore);
            Property(x => x.receivedReaction_totalScore);
            Property(x => x.writingTime);
            Property(x => x.readingTime);
            Property(x => x.totalTime);
            Property(x => x.referenceAttachmentCount);
            Property(x => x.isExternalUserPresentInaChat);
            Property(x => x.isGuestUserPresentInaChat);
            Property(x => x.targetUserDepartment);
            Property(x => x.entityUserDepartment);
            // The entity user's flags come from the inner user join, so they are always matched.
            // The target user's flags come from the outer left join, so a target with no user
            // record gets nulls.
            Property(x => x.user_aad_isDeleted);
            Property(x => x.user_aad_isSoftDeleted);
            Property(x => x.targetUser_aad_isDeleted);
            Property(x => x.targetUser_aad_isSoftDeleted);
            Property(x => x.userPhoto48);
            Property(x => x.userPhoto96);
            Property(x => x.targetUserPhoto48);
            Property(x => x.targetUserPhoto96);

        }
        /// <summary>
        /// Returns true once the view exists, or false after logging if any step throws. Queries
        /// through this mapping need the view to exist, because the schema action leaves its
        /// creation to this method.
        /// </summary>
        public static bool CreateView(bool dropViewIfExists = true)
        {
            try
            {
                // A table under the view's name is dropped regardless of dropViewIfExists, since a
                // view cannot be created while a table holds the same name.
                if (DBService.CheckTableExists(viewName))
                    DBService.DropTable(viewName);
                // When the flag is false, the old view stays in place until CREATE OR REPLACE
                // overwrites it.
                if (dropViewIfExists)
                {
                    if (DBService.CheckViewExists(viewName))
                        DBService.DropView(viewName);
                }
                Log.Info("Creating View '{0}'...".FormatWith(viewName));
                // The inner query starts from the activity stats table and adds chat info, team
                // channel names and counts, app catalog columns and the entity's user record. The
                // user join is inner, so stats rows whose entity_id matches no user object id are
                // dropped. For chat type 1, each row is paired with every other non-external chat
                // member as the target, so one stats row in a chat with three such members becomes
                // three rows. The WHERE clause then removes type 1 rows that found no member. The
                // outer query adds the target's user record.
                var viewDef = @"CREATE OR REPLACE VIEW {0} As 
                    SELECT temp_user_user_chat_int_table.*,targetuserinfo.department as target_user_department,targetuserinfo.user_domain_part as target_user_domain,
                    targetuserinfo.aad_is_deleted as target_user_aad_is_deleted , targetuserinfo.aad_is_soft_deleted as target_user_aad_is_soft_deleted, targetuserinfo.photo48 as target_user_photo48, targetuserinfo.photo96 as target_user_photo96,targetuserinfo.is_guest_user as is_target_guest_user
                    from (
                    SELECT {1}.* ,chatothermember.member_upn as {3},chatothermember.user_id as {4},chatinfo.topic as chat_topic,chatinfo.custom_topic_alias as chat_custom_topic,userinfo1.user_principal_name as {6} ,teamschannels.group_name as team_name1,teamschannels.display_name as channel_name1 ,
                        chatothermember.is_external_user as is_target_external_user,chatothermember.is_removed_member as is_target_removed_member,
                        userinfo1.is_guest_user as is_user_guest_user,userinfo1.user_domain_part as user_domain,userinfo1.is_external_user as is_user_is_external_user,userinfo1.object_id as user_guid,
                        case when {1}.chat_type = 4 then teamschannels.total_member_count  else chatinfo.total_members_count end as total_members_count ,
                        case when {1}.chat_type = 4 then teamschannels.guest_count  else chatinfo.guest_user_count end as guest_user_count ,
                        chatinfo.external_user_count,app.*,chatinfo.is_external_user_present_ina_chat,chatinfo.is_guest_user_present_ina_chat,userinfo1.department as entity_user_department,
                        userinfo1.aad_is_deleted as user_aad_is_deleted,userinfo1.aad_is_soft_deleted as user_aad_is_soft_deleted,
                        userinfo1.photo48 as user_photo48,userinfo1.photo96 as user_photo96
                        FROM {1} 
                        LEFT JOIN {2} chatothermember ON {1}.tenant_id=chatothermember.tenant_id AND {1}.chat_id=chatothermember.chat_id AND {1}.entity_id<>chatothermember.user_id AND {1}.chat_type =1 AND chatothermember.is_external_user = false
                        LEFT JOIN {9} chatinfo ON {1}.tenant_id=chatinfo.tenant_id AND {1}.chat_id=chatinfo.id
                        JOIN {8} userinfo1 ON {1}.tenant_id=userinfo1.tenant_id AND CAST(userinfo1.object_id as varchar(255)) = {1}.entity_id 
                        LEFT JOIN {10} app ON app.id =  {1}.entity_id 
                        LEFT JOIN {7} teamschannels ON {1}.tenant_id=teamschannels.tenant_id AND {1}.team_id = teamschannels.teams_id AND lower(teamschannels.id) = lower({1}.channel_id) AND teamschannels.partition_id = {11}
                        ) as temp_user_user_chat_int_table
	                    LEFT JOIN {8} targetuserinfo on temp_user_user_chat_int_table.tenant_id = targetuserinfo.tenant_id and cast(targetuserinfo.object_id as varchar(255)) = temp_user_user_chat_int_table.target_user_id
                        where chat_type <>1 or  (chat_type=1 and {3} is not null)";
                // The placeholders are positional: {1} is the stats table, {2} chat members, {3}
                // and {4} the target user columns, {6} the entity UPN column, {7} team channels,
                // {8} users, {9} chat info, {10} app catalog and {11} the channel partition id, so
                // the argument order must follow the template. The partition id is written into
                // the SQL as text, so the view keeps reading that partition until CreateView runs
                // again.
                var query = viewDef.FormatWith(viewName, UserToChatidActivityStatsMap.tableName, ChatMemberMap.tableName, "targetUserUpn".CamelCaseToUnderscroreCase(), "targetUserId".CamelCaseToUnderscroreCase(), ChatMemberMap.tableName, "EntityUpn".CamelCaseToUnderscroreCase(), TeamsChannelsMap.tableName, UserMap.tableName, ChatInfoMap.tableName, TeamAppCatalogMap.tableName, PartitionRecordManager.GetUpdatedPartitionId<TeamsChannels>());
                DBService.CreateView(typeof(UserToUserInteractionView), query);
            }
            catch (Exception exp)
            {
                // Errors from dropping or creating are not rethrown, so callers learn of a failure
                // only through the false result.
                Log.Exception(exp);
                return false;
            }
            return true;
        }
    }
}
