/*
 * Holds one row of a read-only call statistics view, in which call and participant details,
 * session, feedback, network and platform counts, and chat and channel context are flattened into
 * mutable virtual properties. The properties are plain storage except successSessionCount, which
 * is computed from two others. GetTableName reports the view name kept on the companion map class.
 * Equals and GetHashCode both rest on the same seven identity fields (tenant, call id, type,
 * version, last-modified, start and end times), so a row can be matched by identity and used as a
 * key in hashed collections.
 */
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.MicrosoftTeam.Call.View
{
    public class OverallCallStatChatInfoChannelInfoView
    {
        public virtual int tenantId { get; set; }
        public virtual string callId { get; set; }
        public virtual int type { get; set; }
        public virtual int callTypeWithoutChannelMeetingSeperation { get; set; }
        public virtual string meetingId { get; set; }
        /// <summary>
        /// Nullable, so two rows whose version is null on both sides still compare equal in Equals,
        /// and a null version adds an empty segment to the hash string.
        /// </summary>
        public virtual int? version { get; set; }
        public virtual DateTime lastModifiedDateTime { get; set; }
        public virtual DateTime startDateTime { get; set; }
        public virtual DateTime startDateTimeLocalTime { get; set; }
        public virtual DateTime endDateTime { get; set; }
        public virtual long totalDurationInSecs { get; set; }
        public virtual int modalities { get; set; }
        public virtual int isAudio { get; set; }
        public virtual int isVideo { get; set; }
        public virtual int isData { get; set; }
        public virtual int isScreenSharing { get; set; }
        public virtual int isVideoBasedScreenSharing { get; set; }

        public virtual int organizerTenantId { get; set; }

        public virtual string organizerDomain { get; set; }

        public virtual bool organizerIsGuest { get; set; }

        public virtual int isOrganizerIsExternal { get; set; }

        public virtual int organizerUserIdentityType { get; set; }
        public virtual string organizerId { get; set; }
        public virtual Guid organizerGuid { get; set; }
        public virtual string organizerDisplayName { get; set; }

        public virtual string organizerUpn { get; set; }

        public virtual int organizerUserType { get; set; }

        public virtual string organizerTenantIdString { get; set; }

        public virtual int participantTenantId { get; set; }

        public virtual string participantDomainName { get; set; }

        public virtual int isparticipantIsExternal { get; set; }

        public virtual int participantUserIdentityType { get; set; }
        public virtual string participantId { get; set; }
        public virtual string participantDisplayName { get; set; }
        public virtual int participantUserType { get; set; }
        public virtual string participantTenantIdString { get; set; }


        public virtual int participantCount { get; set; }
        public virtual int clientAgentParticipantCount { get; set; }
        public virtual int serviceAgentParticipantCount { get; set; }
        public virtual int isExternalUserParticipatedinacall { get; set; }
        public virtual int isGuestUserParticipatedinacall { get; set; }
        public virtual int externalUserParicipatedCount { get; set; }
        public virtual int guestUsersParticipatedCount { get; set; }
        public virtual int onlyInternalCallCount { get; set; }
        public virtual int internalUserParticipatedCount { get; set; }
        public virtual int audioPoorSessions { get; set; }
        public virtual int audioGoodSessions { get; set; }
        public virtual int audioUnknownSessions { get; set; }
        public virtual int videoPoorSessions { get; set; }
        public virtual int videoGoodSessions { get; set; }
        public virtual int videoUnknownSessions { get; set; }
        public virtual int vbssPoorSessions { get; set; }
        public virtual int vbssGoodSessions { get; set; }
        public virtual int vbssUnknownSessions { get; set; }
        public virtual int sessionCount { get; set; }
        /// <summary>
        /// Derived rather than stored: with sessionCount 10 and failedSessionCount 3 the getter
        /// returns 7. The setter deliberately discards its value, so anything that assigns this
        /// property has no effect, and nothing clamps the result, so it goes negative if failures
        /// exceed sessions.
        /// </summary>
        public virtual int successSessionCount { get => sessionCount - failedSessionCount; set { } }
        public virtual int failedSessionCount { get; set; }
        public virtual int callSetupFailedSessionCount { get; set; }
        public virtual int midCallFailedSessionCount { get; set; }
        public virtual int voiceMailSessionCount { get; set; }
        public virtual int missedCallSessionCount { get; set; }
        public virtual int totalFeedbackCount { get; set; }
        public virtual int notRatedFeedbackRatingCount { get; set; }
        public virtual int badFeedbackRatingCount { get; set; }
        public virtual int poorFeedbackRatingCount { get; set; }
        public virtual int fairFeedbackRatingCount { get; set; }
        public virtual int goodFeedbackRatingCount { get; set; }
        public virtual int excellentFeedbackRatingCount { get; set; }
        public virtual int teamsProductFamilyCount { get; set; }
        public virtual int skypeForBussinessProductFamilyCount { get; set; }
        public virtual int LyncProductFamilyCount { get; set; }
        public virtual int azureCommunicationServicesProductFamilyCount { get; set; }
        public virtual int wiredNetworkSession { get; set; }
        public virtual int wifiNetworkSession { get; set; }
        public virtual int mobileNetworkSession { get; set; }
        public virtual int tunnelNetworkSession { get; set; }
        public virtual int unknownNetworkSession { get; set; }
        
        public virtual int windowsClientPlatformCount { get; set; }
        public virtual int macosClientPlatformCount { get; set; }
        public virtual int iosClientPlatformCount { get; set; }
        public virtual int androidClientPlatformCount { get; set; }
        public virtual int webClientPlatformCount { get; set; }
        public virtual int ipphoneClientPlatformCount { get; set; }
        public virtual int roomsystemClientPlatformCount { get; set; }
        public virtual int surfacehubClientPlatformCount { get; set; }
        public virtual int hololensClientPlatformCount { get; set; }

        public virtual int mostRejoinUserCount { get; set; }

        public virtual int quickLeftUserCount { get; set; }

        public virtual int lateJoinUserCount { get; set; }

        public virtual int participantCountWithLowDuration { get; set; }

        /// <summary>
        /// Kept as raw text; nothing in this class parses or checks the JSON.
        /// </summary>
        public virtual string participantCountby5MinIntervalJson { get; set; }

        /// <summary>
        /// Not initialised here, so it stays null until a caller assigns a dictionary; each key
        /// maps to a set, so adding the same int twice under one key keeps a single entry.
        /// </summary>
        public virtual Dictionary<String, HashSet<int>> userWithPlatform { get; set; }

        public virtual Dictionary<String, HashSet<int>> userWithproductFamily { get; set; }

        public virtual String participantsDisplayNamesJson { get; set; }

        public virtual string channelId { get; set; }

        public virtual string joinWebUrl { get; set; }

        public virtual long countTemp { get; set; }
        public virtual string teamName { get; set; }
        public virtual string channelName { get; set; }
        public virtual Guid teamsId { get; set; }

        public virtual String chatTopic { get; set; }

        public virtual String chatCustomTopic { get; set; }

        public virtual String joinWebUrlWithoutQuery { get; set; }

        public virtual String chatId { get; set; }

        public virtual int goodSessions { get; set; }

        public virtual int poorSessions { get; set; }

        public virtual int unKnownSessions { get; set; }


        public virtual string organizerPhoto48 { get; set; }

        public virtual string organizerPhoto96 { get; set; }

        /// <summary>
        /// Returns a static value from the map class, so every instance reports the same name
        /// regardless of its data.
        /// </summary>
        public virtual string GetTableName()
        {
            return OverallCallStatChatInfoChannelInfoViewMap.viewName;
        }

        /// <summary>
        /// The exact type test means an instance of any derived type, including one overriding
        /// these virtual members, never equals this type, even with identical fields.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || obj.GetType() != typeof(OverallCallStatChatInfoChannelInfoView))
                return false;

            OverallCallStatChatInfoChannelInfoView x = (OverallCallStatChatInfoChannelInfoView)obj;

            //Check identity attribute for rescond existance 
            if (this.tenantId == x.tenantId
                && this.callId == x.callId
                && this.type == x.type
                && this.version == x.version
                && this.lastModifiedDateTime == x.lastModifiedDateTime
                && this.startDateTime == x.startDateTime
                && this.endDateTime == x.endDateTime)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            // Joins the same seven fields that Equals checks into one pipe-separated string and
            // hashes it, so rows that are equal always produce the same hash. The field order
            // differs from Equals, which does not matter here. The DateTimes are rendered with
            // their default string form, which can drop sub-second detail; that only causes
            // harmless collisions between rows Equals still tells apart. Because the fields are
            // settable, changing any of them after the object is placed in a hashed collection
            // changes its hash and can make it unfindable there.
            return (this.tenantId + "|" +
               this.callId + "|" +
                this.version + "|" +
                this.type + "|" +
               this.lastModifiedDateTime + "|" +
               this.startDateTime + "|" +
               this.endDateTime).GetHashCode();
        }
    }
}
