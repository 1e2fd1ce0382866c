/*
 * Maps the OverallCallStat entity to a relational table through NHibernate's by-code mapping and
 * creates a supporting index on that table. The table name is computed once into a static field.
 * The constructor and the index routine both use that field, so the mapping and the index always
 * point at the same table. The constructor declares a composite key and then maps each remaining
 * member as a plain column. createIndex runs separately from the mapping, through a named batch
 * tracker.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Tracking;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;
using static Zalmevan.Common.Utils.StringUtil;

namespace Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject
{
    /// <summary>
    /// NHibernate instantiates this class while building its configuration, and the constructor
    /// registers the table, key and columns.
    /// </summary>
    public class OverallCallStatMap : ClassMapping<OverallCallStat>
    {
        /// <summary>
        /// The table name is the fixed prefix plus the entity type name, converted from camel case
        /// by StringUtil.CamelCaseToUnderscroreCase. Renaming the OverallCallStat class therefore
        /// changes the table name.
        /// </summary>
        public static string tableName = "o365_call_record_" + StringUtil.CamelCaseToUnderscroreCase(typeof(OverallCallStat).Name);

        /// <summary>
        /// Members not listed here are not persisted. A new entity member needs its own Property
        /// call here to get a column.
        /// </summary>
        public OverallCallStatMap()
        {
            Table(tableName);
            // Rows are identified by the combination of tenantId, callId, type and startDateTime.
            // Two records with the same call id but a different type or start time are stored as
            // separate rows.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.callId);
                map.Property(x => x.type);
                map.Property(x => x.startDateTime);
            });

            Property(x => x.endDateTime);
            Property(x => x.lastModifiedDateTime);
            Property(x => x.callTypeWithoutChannelMeetingSeperation);
            Property(x => x.version);
            Property(x => x.totalDurationInSecs);
            Property(x => x.modalities);
            Property(x => x.isAudio);
            Property(x => x.isVideo);
            Property(x => x.isData);
            Property(x => x.isScreenSharing);
            Property(x => x.isVideoBasedScreenSharing);
            Property(x => x.organizerTenantId);
            Property(x => x.isOrganizerIsExternal);
            Property(x => x.organizerUserIdentityType);
            Property(x => x.organizerId);
            Property(x => x.organizerGuid);
            Property(x => x.organizerDisplayName);
            Property(x => x.organizerUserType);
            Property(x => x.organizerTenantIdString);
            Property(x => x.organizerDomainName);
            Property(x => x.participantCount);
            Property(x => x.clientAgentParticipantCount);
            Property(x => x.serviceAgentParticipantCount);
            Property(x => x.isExternalUserParticipatedinacall);
            Property(x => x.externalUserParicipatedCount);
            Property(x => x.audioPoorSessions);
            Property(x => x.audioGoodSessions);
            Property(x => x.audioUnknownSessions);
            Property(x => x.videoPoorSessions);
            Property(x => x.videoGoodSessions);
            Property(x => x.videoUnknownSessions);
            Property(x => x.vbssPoorSessions);
            Property(x => x.vbssGoodSessions);
            Property(x => x.vbssUnknownSessions);
            Property(x => x.sessionCount);
            Property(x => x.failedSessionCount);
            Property(x => x.callSetupFailedSessionCount);
            Property(x => x.midCallFailedSessionCount);
            Property(x => x.voiceMailSessionCount);
            Property(x => x.missedCallSessionCount);
            Property(x => x.totalFeedbackCount);
            Property(x => x.notRatedFeedbackRatingCount);
            Property(x => x.badFeedbackRatingCount);
            Property(x => x.poorFeedbackRatingCount);
            Property(x => x.fairFeedbackRatingCount);
            Property(x => x.goodFeedbackRatingCount);
            Property(x => x.excellentFeedbackRatingCount);
            Property(x => x.unknownNetworkSession);
            Property(x => x.wiredNetworkSession);
            Property(x => x.wifiNetworkSession);
            Property(x => x.mobileNetworkSession);
            Property(x => x.tunnelNetworkSession);
            Property(x => x.teamsProductFamilyCount);
            Property(x => x.skypeForBussinessProductFamilyCount);
            Property(x => x.LyncProductFamilyCount);
            Property(x => x.azureCommunicationServicesProductFamilyCount);
            Property(x => x.windowsClientPlatformCount);
            Property(x => x.macosClientPlatformCount);
            Property(x => x.iosClientPlatformCount);
            Property(x => x.androidClientPlatformCount);
            Property(x => x.webClientPlatformCount);
            Property(x => x.ipphoneClientPlatformCount);
            Property(x => x.roomsystemClientPlatformCount);
            Property(x => x.surfacehubClientPlatformCount);
            Property(x => x.hololensClientPlatformCount);
            // joinWebUrl, participantsDisplayNamesJson, participantCountby5MinIntervalJson and
            // joinWebUrlWithoutQuery are the only columns given an explicit length. Every other
            // column keeps the type mapping NHibernate chooses by default.
            Property(x => x.joinWebUrl, mapping => { mapping.Length(4001); });
            Property(x => x.meetingId);
            Property(x => x.participantTenantId);
            Property(x => x.isparticipantIsExternal);
            Property(x => x.participantUserIdentityType);
            Property(x => x.participantId);
            Property(x => x.participantDisplayName);
            Property(x => x.participantUserType);
            Property(x => x.participantTenantIdString);
            Property(x => x.participantDomainName);
            Property(x => x.participantsDisplayNamesJson, mapping => { mapping.Length(4001); });
            Property(x => x.onlyInternalCallCount);
            Property(x => x.channelId);
            Property(x => x.mostRejoinUserCount);
            Property(x => x.quickLeftUserCount);
            Property(x => x.lateJoinUserCount);
            Property(x => x.participantCountWithLowDuration);
            Property(x => x.participantCountby5MinIntervalJson, mapping => { mapping.Length(4001); });
            Property(x => x.channelId);
            Property(x => x.successSessionCount);
            Property(x => x.internalUserParticipatedCount);
            Property(x => x.countTemp);
            Property(x => x.joinWebUrlWithoutQuery, mapping => { mapping.Length(4001); });
            Property(x => x.chatId);
            Property(x => x.goodSessions);
            Property(x => x.poorSessions);
            Property(x => x.unKnownSessions);
            Property(x => x.guestUsersParticipatedCount);
            Property(x => x.isGuestUserParticipatedinacall);
            Property(x => x.startDateTimeLocalTime);
        }

        /// <summary>
        /// Returns true when there is nothing to do or when every tracked step reports success. It
        /// returns false as soon as any step's Execute result is false.
        /// </summary>
        public static bool createIndex()
        {
            bool isSuccess = true;
            // The tracker is keyed by the name "DBIndex_OverallCallStat". Renaming it changes
            // which tracked tasks this routine consults.
            BatchExecutionTracker tracker = new BatchExecutionTracker("DBIndex_OverallCallStat");
            // Exits before issuing any database call when the tracker reports no pending work.
            if (!tracker.HasAnyPendingTask()) return true;

            // The task is keyed by the index name. The column name is built with the same
            // camel-to-underscore conversion as the table name, so it matches the column generated
            // for startDateTime, sorted descending. The &= keeps a single failure from being
            // masked by a later success.
            isSuccess &= tracker.Execute(tableName + "_startDateTime",
                () => DBService.CreateIndex(tableName, new List<string>() { StringUtil.CamelCaseToUnderscroreCase("startDateTime") + " desc"}
                    , tableName + "_startDateTime"));
            // Done is called whether or not the Execute call above succeeded. The method's return
            // value is the only signal of failure.
            tracker.Done();

            return isSuccess;
        }
    }
}
