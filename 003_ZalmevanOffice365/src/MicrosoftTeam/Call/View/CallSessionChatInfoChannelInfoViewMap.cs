/*
 * Exposes a read-only reporting view that joins each call session row with the user directory,
 * Teams channel data and chat data, and maps its columns for NHibernate. The constructor maps the
 * view as an entity with a six-column composite key and plain properties for every other column.
 * NHibernate is told never to create or alter the object, so CreateView must have built the view
 * in the database before any query uses this mapping. The shared viewName ties the mapped table
 * name to the name used in the CREATE VIEW statement.
 */
using System;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;

namespace Zalmevan.Office365.MicrosoftTeam.Call.View
{
    public class CallSessionChatInfoChannelInfoViewMap : ClassMapping<CallSessionChatInfoChannelInfoView>
    {
        /// <summary>
        /// Both Table() and CreateView read this single name, so changing it renames the mapped
        /// object and the created view together.
        /// </summary>
        public static string viewName = "o365_call_record_" + StringUtil.CamelCaseToUnderscroreCase(nameof(CallSessionChatInfoChannelInfoView));
        public CallSessionChatInfoChannelInfoViewMap()
        {
            // With SchemaAction.None, NHibernate schema export and update skip this object, so the
            // view comes only from CreateView.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            Table(viewName);
            // No single column identifies a row, so identity is all six values together; within
            // one NHibernate session, rows equal in all six resolve to the same entity instance.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.callId);
                map.Property(x => x.SessionId);
                map.Property(x => x.type);
                map.Property(x => x.userId);
                map.Property(x => x.userType);
            });
            Property(x => x.userGuid);
            // Department, guest flag, domain and photos are not call session columns; they come
            // from the left-joined user table and are null when no user matches.
            Property(x => x.department);
            Property(x => x.version);
            Property(x => x.CallStartTime);
            Property(x => x.CallEndTime);
            Property(x => x.startDateTime);
            Property(x => x.endDateTime);
            Property(x => x.forUniqueParticipant);
            Property(x => x.userAgentHeadervalue);
            Property(x => x.userAgentApplicationVersion);
            Property(x => x.userAgentPlatform);
            Property(x => x.userAgentPlatformInt);
            Property(x => x.userAgentProductfamily);
            Property(x => x.serviceAgentRole);
            Property(x => x.isFeedbackAvailable);
            Property(x => x.userFeedbackRating);
            Property(x => x.userFeedbackText);
            Property(x => x.userFeedbacktoken);
            Property(x => x.userTenantId);
            Property(x => x.isExternalUser);
            Property(x => x.userIdentityType);
            Property(x => x.userDisplayName);
            Property(x => x.userPrincipalName);
            Property(x => x.userDomain);
            Property(x => x.isGuestUser);
            Property(x => x.userTenantIdString);
            Property(x => x.isCaller);
            Property(x => x.isOrganizer);
            Property(x => x.modalities);
            Property(x => x.isVoiceMail);
            Property(x => x.isMissedCall);
            Property(x => x.totalParticipants);
            Property(x => x.userCallDurationInSecs);
            Property(x => x.userAudioTimeInSecs);
            Property(x => x.userVideoTimeInSecs);
            Property(x => x.userVideoBasedScreenSharingTimeInSecs);
            Property(x => x.userScreenSharingTimeInSecs);
            Property(x => x.userDataTimeInSecs);
            Property(x => x.userTimePercentageToTotalCallTimeInSecs);
            Property(x => x.clientPlatformUsage);
            Property(x => x.productFamilyUsage);
            Property(x => x.sessionCallDurationInSecs);
            Property(x => x.sessionTimePercentageToTotalCallTimeInSecs);
            Property(x => x.isExternalUserParticipatedinacall);
            Property(x => x.isExternalUserIsaCaller);
            Property(x => x.failureInfoStage);
            Property(x => x.failureInfoReason);
            Property(x => x.isFailedSession);
            // The explicit length of 4001 declares this URL column longer than NHibernate's
            // default string length, which the other string properties keep.
            Property(x => x.joinWebUrl, mapping => { mapping.Length(4001); });
            Property(x => x.meetingId);
            Property(x => x.audioQuality);
            Property(x => x.videoQuality);
            Property(x => x.videoBasedScreenSharingQuality);
            Property(x => x.captureDeviceName_audio);
            Property(x => x.captureDeviceDriver_audio);
            Property(x => x.renderDeviceName_audio);
            Property(x => x.renderDeviceDriver_audio);
            Property(x => x.captureDeviceName_video);
            Property(x => x.captureDeviceDriver_video);
            Property(x => x.renderDeviceName_video);
            Property(x => x.renderDeviceDriver_video);
            Property(x => x.audioMuteEventRatio);
            Property(x => x.audioRenderZeroVolumeEventRatio);
            Property(x => x.wifiSignalStrength);
            Property(x => x.wifiBatteryCharge);
            Property(x => x.wifiChannel);
            Property(x => x.ipAddress);
            Property(x => x.subnet);
            Property(x => x.reflexiveIPAddress);
            Property(x => x.macAddress);
            Property(x => x.basicServiceSetIdentifier);
            Property(x => x.wifiBand);
            Property(x => x.wifiRadioType);
            Property(x => x.networkConnectionTypesCombinedEnum);
            Property(x => x.isServiceAgentSession);
            Property(x => x.isClientAgentSession);
            Property(x => x.isSeparatedFromOneToOneSession);
            Property(x => x.segmentCount);
            Property(x => x.userFirstJoinTime);
            Property(x => x.userLastEndTime);
            Property(x => x.userBehindTheCallDurationInSecs);
            Property(x => x.userLeftEarlyDurationInSecs);
            Property(x => x.userTotalRejoinCount);
            Property(x => x.channelId);
            Property(x => x.joinWebUrlWithoutQuery);
            // These team, channel and chat columns come from the left joins and stay null for
            // sessions with no matching channel or chat.
            Property(x => x.teamName);
            Property(x => x.channelName);
            Property(x => x.teamsId);
            Property(x => x.chatTopic);
            Property(x => x.chatCustomTopic);
            Property(x => x.joinWebUrlWithoutQuery);
            Property(x => x.chatId);
            Property(x => x.userEndPointName);
            Property(x => x.userEndPointCpuProcessorSpeedInMhz);
            Property(x => x.userEndPointCpuName);
            Property(x => x.userEndPointCpuCoresCount);
            //user photo related
            Property(x => x.userPhoto48);
            Property(x => x.userPhoto96);
            Property(x => x.isLateJoinedUser);
            Property(x => x.isQuickLeftUser);
            Property(x => x.isMostRejoinFound);
            Property(x=>x.UserTotalParticipationDurationIsLessThan20Percent);
        }

        /// <summary>
        /// Builds the view and reports success as a bool: any exception is logged and turned into
        /// false, so callers must check the result instead of catching.
        /// </summary>
        public static bool CreateView(bool dropViewIfExists = true)
        {
            try
            {
                // A table with the view's name would block the view, so it is dropped whenever it
                // exists, whatever the flag says.
                if (DBService.CheckTableExists(viewName))
                {
                    DBService.DropTable(viewName);
                }
                // Only the existing view honours the flag; when false, CREATE OR REPLACE redefines
                // the view in place instead of dropping it first.
                if (dropViewIfExists && DBService.CheckViewExists(viewName))
                {
                    DBService.DropView(viewName);
                }
                Log.Info("Creating View '" + viewName + "'...");
                // Placeholders: {0} view, {1} call sessions, {2} users, {3} Teams channels, {4}
                // chat info, {5} partition id. Every join is a left join, so each session row
                // appears even with no match, but a second matching row in a joined table repeats
                // the session row. Users match on object_id cast to text against user_id, channels
                // match case-insensitively within one partition, and user_domain prefers the
                // session's tenant domain name, falling back to the user's domain part.
                string query =
                    "CREATE OR REPLACE VIEW {0} " +
                    "AS SELECT" +
                    "              {1}.* ,{3}.group_name as team_name,{3}.display_name as channel_name,{3}.teams_id as teams_id,{4}.topic as chat_topic,{4}.custom_topic_alias as chat_custom_topic,{2}.department," +
                    "              {2}.is_guest_user," +
                    "              {2}.photo48 as user_photo48," +
                    "              {2}.photo96 as user_photo96," +
                    "              case when {1}.user_tenant_domain_name is not null then {1}.user_tenant_domain_name  else {2}.user_domain_part end as user_domain" +
                    "              from {1}" +
                    "              left join {2} on {2}.tenant_id = {1}.tenant_id AND CAST({2}.object_id as VARCHAR) = {1}.user_id" +
                    "              left join {3} on {3}.tenant_id = {1}.tenant_id AND lower({3}.id) = lower({1}.channel_id) AND {3}.partition_id = {5}" +
                    "              left join {4} on {4}.tenant_id = {1}.tenant_id AND {4}.id = {1}.chat_id\r\n";
                // The partition id is written into the SQL as literal text, so the view stays
                // fixed to the partition current at creation and ignores later changes until it is
                // recreated.
                query = query.FormatWith(viewName, CallSessionMap.tableName, UserMap.tableName, TeamsChannelsMap.tableName, ChatInfoMap.tableName, PartitionRecordManager.GetUpdatedPartitionId<Zalmevan.Office365.MicrosoftTeam.PersistentObjects.TeamsChannels>());
                DBService.CreateView(typeof(CallSessionChatInfoChannelInfoView), query);
            }
            catch (Exception e)
            {
                // Logging and returning false keeps a failed view build from throwing out of this
                // method.
                Log.Exception(e);
                return false;
            }
            return true;
        }
    }
}
