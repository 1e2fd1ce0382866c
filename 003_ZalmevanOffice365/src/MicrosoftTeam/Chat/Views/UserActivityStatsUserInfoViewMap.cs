/*
 * Maps the read-only UserActivityStatsUserInfoView entity onto a database view with NHibernate,
 * and builds that view with SQL. The constructor declares a six-column composite key and maps
 * every other column as a plain property, with schema actions turned off so NHibernate does not
 * create or alter the object itself. CreateView composes SQL that joins per-user chat activity
 * stats to user directory rows and left-joins aggregated call counts, then hands it to DBService.
 * The view name comes from a static field built from the shared prefix and the entity type name,
 * and both the mapping and CreateView read it.
 */
using System;

using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.Persistence;

using NHibernate.Mapping.ByCode.Conformist;

using static Zalmevan.Common.Utils.StringUtil;
using static Zalmevan.Common.Extensions.StringExtensions;
using Zalmevan.Office365.MicrosoftTeam.Chat.Views;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.Views
{
    public class UserActivityStatsUserInfoViewMap : ClassMapping<UserActivityStatsUserInfoView>
    {
        public UserActivityStatsUserInfoViewMap()
        {
            // With schema action None, NHibernate schema export or update leaves this object
            // alone; the view exists only through CreateView.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);

            Table(viewName);

            // The view has no single key column, so a row is identified by these six values
            // together; rows that share all six would be treated as the same entity.
            ComposedId(map =>
            {
                map.Property(x => x.period);
                map.Property(x => x.TenantId);
                map.Property(x => x.EntityId);
                map.Property(x => x.EntityType);
                map.Property(x => x.chatType);
                map.Property(x => x.date);
            });

            // Each property here must line up with a column that the view's SELECT yields, either
            // from the activity stats table through its star selection or from the user and call
            // columns listed explicitly in CreateView.
            Property(x => x.userGuid);
            Property(x => x.userPrincipalName);
            Property(x => x.department);
            Property(x => x.isGuestUser);
            Property(x => x.MessageCount);
            Property(x => x.PostMessageCount);
            Property(x => x.oneToOnereceivedMessageCount);
            Property(x => x.oneToOneTotalMessageCount);
            Property(x => x.ReplyMessageCount);
            Property(x => x.TotalLinkSent);
            Property(x => x.TotalSentWordCount);
            Property(x => x.TotalSentLetterCount);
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
            Property(x => x.sentHighImpartanceMessagesCount);
            Property(x => x.sentUrgentImpartanceMessagesCount);
            Property(x => x.receivedHeartReactionsCount);
            Property(x => x.receivedLikeReactionsCount);
            Property(x => x.receivedAngryReactionsCount);
            Property(x => x.receivedSadReactionsCount);
            Property(x => x.receivedSurprisedReactionsCount);
            Property(x => x.receivedLaughReactionsCount);
            Property(x => x.receivedReactionsCount);
            Property(x => x.receivedOtherReactionsCount);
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
            Property(x => x.conversationDuration);
            Property(x => x.conversationParticipationCount);
            Property(x => x.totalMentionsCount);
            Property(x => x.totalReactionsCount);
            Property(x => x.callStarted);
            Property(x => x.callParticipated);
            Property(x => x.callTime);
            Property(x => x.writingTime);
            Property(x => x.readingTime);
            Property(x => x.totalTime);
            Property(x => x.referenceAttachmentCount);
            // The view supplies this column by aliasing the user table's user_domain_part as
            // user_domain.
            Property(x => x.userDomain);
            Property(x => x.aad_isDeleted);
            Property(x => x.aad_isSoftDeleted);
            Property(x => x.photo48);
            Property(x => x.photo96);
            // These call totals come from the left-joined aggregated call view, so they are null
            // in rows that found no matching call row.
            Property(x => x.totalCallInitiated);
            Property(x => x.totalCallParticipated);
            Property(x => x.timeSpentInSecs);

            // The external-call, media-time, session-quality, network and device counts below also
            // come only from the left-joined call view, and they follow the same null rule.
            Property(x => x.initiatedToExternalUsersCallCount);
            Property(x => x.participationCountByExternalPresence);
            Property(x => x.participationCountByExternalInitiatedcalls);
            Property(x => x.initiatedtoExternalTimeInSecs);
            Property(x => x.participatedinExternalTimeInSecs);
            Property(x => x.participatedInExternalInitiatedTimeInSecs);
            Property(x => x.audioTimeInSecs);
            Property(x => x.videoTimeInSecs);
            Property(x => x.videoBasedScreenSharingTimeInSecs);
            Property(x => x.screenSharingTimeInSecs);
            Property(x => x.dataTimeInSecs);
            Property(x => x.audioGoodSessions);
            Property(x => x.audioPoorSessions);
            Property(x => x.videoGoodSessions);
            Property(x => x.videoPoorSessions);
            Property(x => x.vbssGoodSessions);
            Property(x => x.vbssPoorSessions);
            Property(x => x.voiceCallCount);
            Property(x => x.missedCallCount);
            Property(x => x.failedSessionCount);
            Property(x => x.midCallFailedSessionCount);
            Property(x => x.setupFailedSessionCount);
            Property(x => x.wifiSessionCount);
            Property(x => x.wiredSessionCount);
            Property(x => x.mobileNetworkSessionCount);
            Property(x => x.tunnelSessionCount);
            Property(x => x.androidSessionCount);
            Property(x => x.hololensSesionCount);
            Property(x => x.iosSessionCount);
            Property(x => x.ipPhoneSessionCount);
            Property(x => x.macOsSessionCount);
            Property(x => x.roomSystemSessionCount);
            Property(x => x.surfaceHubSessionCount);
            Property(x => x.webSessionCount);
            Property(x => x.windowsSessionCount);
            Property(x => x.avgTimePerCall);
        }

        /// <summary>
        /// Returns true once the view has been created and false after logging any exception, so
        /// callers get a status rather than an error. The SQL reads the aggregated call view, so
        /// that view has to exist before this runs.
        /// </summary>
        public static bool CreateView(bool dropViewIfExists = true)
        {
            try
            {
                // A table holding the view's name is dropped whatever dropViewIfExists says, which
                // frees the name for the view.
                if (DBService.CheckTableExists(viewName))
                    DBService.DropTable(viewName);

                // When dropViewIfExists is false, an existing view is not dropped, and the CREATE
                // OR REPLACE statement below redefines it in place instead.
                if (dropViewIfExists && DBService.CheckViewExists(viewName))
                    DBService.DropView(viewName);

                Log.Info("Creating View '{0}'...", viewName);

                // FormatWith fills the placeholders: {0} is the view, {1} the activity stats
                // table, {2} the user table, {3} the aggregated call view, and {4} to {7} the type
                // pairings. The inner join on tenant and on object_id cast to varchar matching
                // entity_id drops stats rows that have no user. The left join keeps every
                // remaining row and requires tenant, period, user and date to match, plus one of
                // the pairings. For example, a stats row with chat_type 1 picks up only call rows
                // of type 2, and chat_type 2 picks up only type 1, while types 3 and 4 pair with
                // themselves.
                var viewSQL = "CREATE OR REPLACE VIEW {0} \r\n                      AS SELECT\r\n                      {1}.* ,{2}.user_principal_name,{2}.department,{2}.is_guest_user,{2}.user_domain_part as user_domain,\r\n                      {2}.aad_is_deleted,{2}.aad_is_soft_deleted,{2}.photo48,{2}.photo96,{3}.total_call_initiated,{3}.total_call_participated,{3}.time_spent_in_secs,{3}.avg_time_per_call,{2}.object_id as user_guid,\r\n                      {3}.initiated_to_external_users_call_count,\r\n                      {3}.participation_count_by_external_presence,\r\n                      {3}.participation_count_by_external_initiatedcalls,\r\n                      {3}.initiatedto_external_time_in_secs,\r\n                      {3}.participatedin_external_time_in_secs,\r\n                      {3}.participated_in_external_initiated_time_in_secs,\r\n                      {3}.audio_time_in_secs,\r\n                      {3}.video_time_in_secs,\r\n                      {3}.video_based_screen_sharing_time_in_secs,\r\n                      {3}.screen_sharing_time_in_secs,\r\n                      {3}.data_time_in_secs,\r\n                      {3}.audio_poor_sessions,\r\n                      {3}.audio_good_sessions,\r\n                      {3}.video_poor_sessions,\r\n                      {3}.video_good_sessions,\r\n                      {3}.vbss_poor_sessions,\r\n                      {3}.vbss_good_sessions,\r\n                      {3}.voice_call_count,\r\n                      {3}.missed_call_count,\r\n                      {3}.failed_session_count,\r\n                      {3}.mid_call_failed_session_count,\r\n                      {3}.setup_failed_session_count,\r\n                      {3}.wifi_session_count,\r\n                      {3}.wired_session_count,\r\n                      {3}.mobile_network_session_count,\r\n                      {3}.tunnel_session_count,\r\n                      {3}.android_session_count,\r\n                      {3}.hololens_sesion_count,\r\n                      {3}.ios_session_count,\r\n                      {3}.ip_phone_session_count,\r\n                      {3}.mac_os_session_count,\r\n                      {3}.room_system_session_count,\r\n                      {3}.surface_hub_session_count,\r\n                      {3}.web_session_count,\r\n                      {3}.windows_session_count\r\n                      from {1} \r\n                      join {2} on {2}.tenant_id = {1}.tenant_id AND CAST({2}.object_id as varchar(255)) = {1}.entity_id\r\n                      left join {3} on {3}.tenant_id = {1}.tenant_id and {3}.period = {1}.period and {3}.user_id = {1}.entity_id and {3}.date = {1}.date\r\n                      and ({4} or {5} or {6} or {7})\r\n                      \r\n".FormatWith(
                                           viewName,
                                           UserActivityStatsMap.tableName,
                                           UserMap.tableName,
                                           AggregatedUserCallCountUserInfoViewMap.viewName,
                                           $"{AggregatedUserCallCountUserInfoViewMap.viewName}.type = 2 and {UserActivityStatsMap.tableName}.chat_type = 1",
                                           $"{AggregatedUserCallCountUserInfoViewMap.viewName}.type = 1 and {UserActivityStatsMap.tableName}.chat_type = 2",
                                           $"{AggregatedUserCallCountUserInfoViewMap.viewName}.type = 3 and {UserActivityStatsMap.tableName}.chat_type = 3",
                                           $"{AggregatedUserCallCountUserInfoViewMap.viewName}.type = 4 and {UserActivityStatsMap.tableName}.chat_type = 4");

                // DBService receives the entity type along with the finished SQL.
                DBService.CreateView(typeof(UserActivityStatsUserInfoView), viewSQL);
            }
            catch (Exception ex)
            {
                // A failure in any drop step skips creation completely and ends here, with the
                // exception logged and false returned.
                Log.Exception(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The name is the shared chat prefix followed by the entity type name run through
        /// CamelCaseToUnderscroreCase. It is static, so it is set before the mapping constructor
        /// passes it to Table and before CreateView uses it.
        /// </summary>
        public static string viewName = BaseObject.tablePrefix + typeof(UserActivityStatsUserInfoView).Name.CamelCaseToUnderscroreCase();
    }
}
