/*
 * Maps a read-only database view that joins per-call statistics with organizer user data, Teams
 * channel names and chat topics. The constructor binds the entity to the view name and defines its
 * identity and columns. SchemaAction.None keeps NHibernate schema tooling from creating or
 * altering the object. CreateView builds the view in SQL from the table names of the other
 * mappings and the current channel partition id. The view has to exist before entities of this
 * mapping can be loaded.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Linq;

namespace Zalmevan.Office365.MicrosoftTeam.Call.View
{
    public class OverallCallStatChatInfoChannelInfoViewMap : ClassMapping<OverallCallStatChatInfoChannelInfoView>
    {
        /// <summary>
        /// The view name is a fixed prefix followed by the entity class name as converted by
        /// StringUtil.CamelCaseToUnderscroreCase, so renaming the class renames the view.
        /// </summary>
        public static string viewName = $"o365_call_record_{StringUtil.CamelCaseToUnderscroreCase(nameof(OverallCallStatChatInfoChannelInfoView))}";

        public OverallCallStatChatInfoChannelInfoViewMap()
        {
            // The object is a view created by CreateView, so schema export or update must neither
            // create a table for it nor change it.
            this.SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);

            this.Table(viewName);

            // Rows are identified only by these four values together, so two view rows sharing all
            // four would be treated as the same entity within a session.
            this.ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.callId);
                map.Property(x => x.type);
                map.Property(x => x.startDateTime);
            });

            // The mapped columns come mainly from the call statistics table through its star
            // select; the rest are the aliases defined in CreateView's SQL.
            this.Property(x => x.endDateTime);
            this.Property(x => x.lastModifiedDateTime);
            this.Property(x => x.callTypeWithoutChannelMeetingSeperation);
            this.Property(x => x.version);
            this.Property(x => x.totalDurationInSecs);
            this.Property(x => x.modalities);
            this.Property(x => x.isAudio);
            this.Property(x => x.isVideo);
            this.Property(x => x.isData);
            this.Property(x => x.isScreenSharing);
            this.Property(x => x.isVideoBasedScreenSharing);
            this.Property(x => x.organizerTenantId);
            this.Property(x => x.isOrganizerIsExternal);
            this.Property(x => x.organizerUserIdentityType);
            this.Property(x => x.organizerId);
            this.Property(x => x.organizerGuid);
            this.Property(x => x.organizerDisplayName);
            // organizerUpn, organizerDomain, organizerIsGuest and the two photo columns are filled
            // from the left-joined user table, so they are null when no user row matches the
            // organizer.
            this.Property(x => x.organizerUpn);
            this.Property(x => x.organizerUserType);
            this.Property(x => x.organizerTenantIdString);
            this.Property(x => x.organizerDomain);
            this.Property(x => x.organizerIsGuest);  
            this.Property(x => x.participantCount);
            this.Property(x => x.clientAgentParticipantCount);
            this.Property(x => x.serviceAgentParticipantCount);
            this.Property(x => x.isExternalUserParticipatedinacall);
            this.Property(x => x.externalUserParicipatedCount);
            this.Property(x => x.audioPoorSessions);
            this.Property(x => x.audioGoodSessions);
            this.Property(x => x.audioUnknownSessions);
            this.Property(x => x.videoPoorSessions);
            this.Property(x => x.videoGoodSessions);
            this.Property(x => x.videoGoodSessions);
            this.Property(x => x.videoUnknownSessions);
            this.Property(x => x.vbssPoorSessions);
            this.Property(x => x.vbssGoodSessions);
            this.Property(x => x.vbssUnknownSessions);
            this.Property(x => x.sessionCount);
            this.Property(x => x.failedSessionCount);
            this.Property(x => x.callSetupFailedSessionCount);
            this.Property(x => x.midCallFailedSessionCount);
            this.Property(x => x.voiceMailSessionCount);
            this.Property(x => x.missedCallSessionCount);
            this.Property(x => x.totalFeedbackCount);
            this.Property(x => x.notRatedFeedbackRatingCount);
            this.Property(x => x.badFeedbackRatingCount);
            this.Property(x => x.poorFeedbackRatingCount);
            this.Property(x => x.fairFeedbackRatingCount);
            this.Property(x => x.goodFeedbackRatingCount);
            this.Property(x => x.excellentFeedbackRatingCount);
            this.Property(x => x.unknownNetworkSession);
            this.Property(x => x.wiredNetworkSession);
            this.Property(x => x.wifiNetworkSession);
            this.Property(x => x.mobileNetworkSession);
            this.Property(x => x.tunnelNetworkSession);
            this.Property(x => x.teamsProductFamilyCount);
            this.Property(x => x.skypeForBussinessProductFamilyCount);
            this.Property(x => x.LyncProductFamilyCount);
            this.Property(x => x.azureCommunicationServicesProductFamilyCount);
            this.Property(x => x.windowsClientPlatformCount);
            this.Property(x => x.macosClientPlatformCount);
            this.Property(x => x.iosClientPlatformCount);
            this.Property(x => x.androidClientPlatformCount);
            this.Property(x => x.webClientPlatformCount);
            this.Property(x => x.ipphoneClientPlatformCount);
            this.Property(x => x.roomsystemClientPlatformCount);
            this.Property(x => x.surfacehubClientPlatformCount);
            this.Property(x => x.hololensClientPlatformCount);
            // Length 4001 is set on URL and JSON columns so they are not held to NHibernate's
            // short default string length.
            this.Property(x => x.joinWebUrl, mapping => mapping.Length(4001));
            this.Property(x => x.meetingId);
            this.Property(x => x.participantTenantId);
            this.Property(x => x.isparticipantIsExternal);
            this.Property(x => x.participantUserIdentityType);
            this.Property(x => x.participantId);
            this.Property(x => x.participantDisplayName);
            this.Property(x => x.participantUserType);
            this.Property(x => x.participantTenantIdString);
            this.Property(x => x.participantDomainName);
            this.Property(x => x.participantsDisplayNamesJson, mapping => mapping.Length(4001));
            this.Property(x => x.onlyInternalCallCount); 
            this.Property(x => x.channelId);
            this.Property(x => x.mostRejoinUserCount);
            this.Property(x => x.quickLeftUserCount);
            this.Property(x => x.lateJoinUserCount);
            this.Property(x => x.participantCountWithLowDuration);
            this.Property(x => x.participantCountby5MinIntervalJson, mapping => mapping.Length(4001));
            this.Property(x => x.channelId);
            this.Property(x => x.successSessionCount); 
            this.Property(x => x.internalUserParticipatedCount);
            this.Property(x => x.countTemp);
            // teamName, channelName and teamsId come from the channel join and chatTopic and
            // chatCustomTopic from the chat join; each is null when its join finds no row.
            this.Property(x => x.teamName);
            this.Property(x => x.channelName);
            this.Property(x => x.teamsId);
            this.Property(x => x.chatTopic);
            this.Property(x => x.chatCustomTopic);
            this.Property(x => x.joinWebUrlWithoutQuery, mapping => mapping.Length(4001)); ;
            this.Property(x => x.chatId);
            this.Property(x => x.goodSessions);
            this.Property(x => x.poorSessions);
            this.Property(x => x.unKnownSessions);
            this.Property(x => x.organizerPhoto48);
            this.Property(x => x.organizerPhoto96);
            this.Property(x => x.startDateTimeLocalTime);
            this.Property(x => x.isGuestUserParticipatedinacall);
            this.Property(x => x.guestUsersParticipatedCount);
        }

        /// <summary>
        /// Returns true when the view is created and false when any step throws, after logging the
        /// exception. With dropViewIfExists false an existing view is not dropped first and is left
        /// to CREATE OR REPLACE.
        /// </summary>
        public static bool CreateView(bool dropViewIfExists = true)
        {
            try
            {
                // A table with the view's name is always dropped, whatever the flag, because a
                // view cannot be created under a name a table already holds.
                if (DBService.CheckTableExists(viewName)) DBService.DropTable(viewName);
                if (dropViewIfExists && DBService.CheckViewExists(viewName)) DBService.DropView(viewName);
                Log.Info($"Creating View '{viewName}'...");

                // Placeholders are 0 the view, 1 the call stat table, 2 users, 3 Teams channels, 4
                // chats and 5 the channel partition id. All joins are left joins, so every call
                // row appears even without matches. organizer_domain prefers the stat row's
                // organizer_domain_name and falls back to the user's domain part. object_id is
                // cast to VARCHAR to compare with the textual organizer_id, and channel ids are
                // compared case-insensitively. The partition id is written into the view text as a
                // fixed number, so the view keeps using that partition until CreateView runs
                // again.
                string sql = @"CREATE OR REPLACE VIEW {0} 
                      AS SELECT
                      {1}.* ,{3}.group_name as team_name,{3}.display_name as channel_name,{3}.teams_id as teams_id,{4}.topic as chat_topic,{4}.custom_topic_alias as chat_custom_topic,
                      case when {1}.organizer_domain_name is not null then {1}.organizer_domain_name  else {2}.user_domain_part end as organizer_domain,
                      {2}.user_principal_name as organizer_upn,
                      {2}.is_guest_user as organizer_is_guest,
                      {2}.photo96 as organizer_photo96,
                      {2}.photo48 as organizer_photo48
                      from {1}
                      left join {2} on {2}.tenant_id = {1}.tenant_id AND CAST({2}.object_id as VARCHAR) = {1}.organizer_id
                      left join {3} on {3}.tenant_id = {1}.tenant_id AND lower({3}.id) = lower({1}.channel_id) AND {3}.partition_id = {5}
                      left join {4} on {4}.tenant_id = {1}.tenant_id AND {4}.id = {1}.chat_id
".FormatWith(viewName, OverallCallStatMap.tableName, UserMap.tableName, TeamsChannelsMap.tableName, ChatInfoMap.tableName, PartitionRecordManager.GetUpdatedPartitionId<TeamsChannels>());

                // Hands the finished SQL and the entity type to DBService, which performs the
                // creation.
                DBService.CreateView(typeof(OverallCallStatChatInfoChannelInfoView), sql);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
            return true;
        }
    }
}
