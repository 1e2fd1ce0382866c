/*
 * Holds one flat record of a user's part in a call session, together with chat, team and channel
 * details, device and network data, feedback and usage figures. Every property is a public virtual
 * auto-property with no logic, so whatever code creates the object sets and reads the values.
 * GetTableName returns the view name kept in CallSessionChatInfoChannelInfoViewMap. Equals and
 * GetHashCode give the record a value identity built from tenant, call, session, type, version,
 * user and time-window fields, so instances can be compared by value and used as keys in hashed
 * collections.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Zalmevan.Office365.MicrosoftTeam.Call.View
{
    public class CallSessionChatInfoChannelInfoView
    {
        /// <summary>
        /// tenantId is the first of the nine identity fields that Equals compares: tenantId,
        /// callId, SessionId, type, version, userId, userType, startDateTime and endDateTime.
        /// Changing any of them except SessionId on an object already stored in a hashed collection
        /// changes its hash code.
        /// </summary>
        public virtual int tenantId { get; set; }

        public virtual string callId { get; set; }

        public virtual string SessionId { get; set; }

        public virtual int type { get; set; }

        /// <summary>
        /// Nullable, so Equals treats two null versions as equal, and GetHashCode writes a null
        /// version as an empty string.
        /// </summary>
        public virtual int? version { get; set; }

        /// <summary>
        /// CallStartTime and CallEndTime play no part in identity. Equals and GetHashCode use only
        /// startDateTime and endDateTime below.
        /// </summary>
        public virtual DateTime? CallStartTime { get; set; }

        public virtual DateTime? CallEndTime { get; set; }

        /// <summary>
        /// Equality on these nullable DateTime values compares ticks only, so two times with the
        /// same ticks but a different Kind count as equal.
        /// </summary>
        public virtual DateTime? startDateTime { get; set; }

        public virtual DateTime? endDateTime { get; set; }

        public virtual int forUniqueParticipant { get; set; }

        public virtual string userAgentHeadervalue { get; set; }

        public virtual string userAgentApplicationVersion { get; set; }

        public virtual string userAgentPlatform { get; set; }

        public virtual int userAgentPlatformInt { get; set; }

        public virtual int userAgentProductfamily { get; set; }
        public virtual int serviceAgentRole { get; set; }

        public virtual int isFeedbackAvailable { get; set; }

        public virtual int userFeedbackRating { get; set; }

        public virtual string userFeedbackText { get; set; }

        public virtual string userFeedbacktoken { get; set; }

        public virtual int userTenantId { get; set; }

        public virtual int isExternalUser { get; set; }

        public virtual int userIdentityType { get; set; }

        public virtual string userId { get; set; }

        public virtual Guid userGuid { get; set; }

        public virtual string userDisplayName { get; set; }

        public virtual string userPrincipalName { get; set; }

        public virtual string userDomain { get; set; }

        public virtual bool isGuestUser { get; set; }

        public virtual int userType { get; set; }

        public virtual string userTenantIdString { get; set; }

        public virtual bool isCaller { get; set; }
        public virtual string department { get; set; }

        public virtual bool isMostRejoinFound { get; set; }
        public virtual bool isLateJoinedUser { get; set; }
        public virtual bool isQuickLeftUser { get; set; }
        public virtual bool UserTotalParticipationDurationIsLessThan20Percent { get; set; }

        public virtual int isOrganizer { get; set; }

        public virtual int modalities { get; set; }

        public virtual int isVoiceMail { get; set; }

        public virtual int isMissedCall { get; set; }

        public virtual int totalParticipants { get; set; }

        /// <summary>
        /// Fields ending in InSecs hold seconds. Some are long and some are double, so arithmetic
        /// that mixes them promotes the result to double.
        /// </summary>
        public virtual long userCallDurationInSecs { get; set; }

        public virtual long userAudioTimeInSecs { get; set; }

        public virtual long userVideoTimeInSecs { get; set; }

        public virtual long userVideoBasedScreenSharingTimeInSecs { get; set; }

        public virtual long userScreenSharingTimeInSecs { get; set; }

        public virtual long userDataTimeInSecs { get; set; }

        public virtual double userTimePercentageToTotalCallTimeInSecs { get; set; }

        public virtual int clientPlatformUsage { get; set; }

        public virtual int productFamilyUsage { get; set; }

        public virtual long sessionCallDurationInSecs { get; set; }

        public virtual double sessionTimePercentageToTotalCallTimeInSecs { get; set; }

        public virtual double callDurationInSecs { get; set; }

        public virtual int isExternalUserParticipatedinacall { get; set; }

        public virtual int isExternalUserIsaCaller { get; set; }

        public virtual int failureInfoStage { get; set; }
        public virtual string failureInfoReason { get; set; }
        public virtual int isFailedSession { get; set; }

        public virtual string joinWebUrl { get; set; }
        public virtual string joinWebUrlWithoutQuery { get; set; }
        public virtual string meetingId { get; set; }
        public virtual string channelId { get; set; }

        public virtual int audioQuality { get; set; }
        public virtual int videoQuality { get; set; }
        public virtual int videoBasedScreenSharingQuality { get; set; }

        /// <summary>
        /// Non-nullable, so an unset value reads as DateTime.MinValue rather than null, unlike
        /// CallStartTime and startDateTime.
        /// </summary>
        public virtual DateTime userFirstJoinTime { get; set; }

        public virtual DateTime userLastEndTime { get; set; }

        public virtual double userBehindTheCallDurationInSecs { get; set; }
        public virtual double userLeftEarlyDurationInSecs { get; set; }

        public virtual int userTotalRejoinCount { get; set; }

        public virtual string captureDeviceName_audio { get; set; }
        public virtual string captureDeviceDriver_audio { get; set; }

        public virtual string renderDeviceName_audio { get; set; }
        public virtual string renderDeviceDriver_audio { get; set; }

        // VIDEO DEVICE USED
        public virtual string captureDeviceName_video { get; set; }
        public virtual string captureDeviceDriver_video { get; set; }

        public virtual string renderDeviceName_video { get; set; }
        public virtual string renderDeviceDriver_video { get; set; }

        

        /// <summary>
        /// Nullable ratios, so a missing measurement stays null instead of reading as zero.
        /// </summary>
        public virtual double? audioMuteEventRatio { get; set; }

        public virtual double? audioRenderZeroVolumeEventRatio { get; set; }


        /// <summary>
        /// The nullable Wi-Fi readings likewise keep an absent value as null rather than zero.
        /// </summary>
        public virtual int? wifiSignalStrength { get; set; }

        public virtual int? wifiBatteryCharge { get; set; }

        public virtual int? wifiChannel { get; set; }

        public virtual string ipAddress { get; set; }

        public virtual string subnet { get; set; }

        public virtual string reflexiveIPAddress { get; set; }

        public virtual string macAddress { get; set; }

        public virtual string basicServiceSetIdentifier { get; set; }

        public virtual int wifiBand { get; set; }

        public virtual int wifiRadioType { get; set; }

        public virtual long networkConnectionTypesCombinedEnum { get; set; }

        public virtual bool isServiceAgentSession { get; set; }

        public virtual bool isClientAgentSession { get; set; }
        public virtual bool isSeparatedFromOneToOneSession { get; set; }
        public virtual int segmentCount { get; set; }

        public virtual string teamName { get; set; }
        public virtual string channelName { get; set; }
        public virtual Guid teamsId { get; set; }
        public virtual string chatTopic { get; set; }
        public virtual string chatCustomTopic { get; set; }
        public virtual string chatId { get; set; }


        public virtual string userEndPointName { get; set; }
        public virtual int userEndPointCpuProcessorSpeedInMhz { get; set; }
        public virtual string userEndPointCpuName { get; set; }
        public virtual int userEndPointCpuCoresCount { get; set; }
        
        public virtual string userPhoto48 { get; set; }
        public virtual string userPhoto96 { get; set; }
        /// <summary>
        /// Virtual, so a subclass can return a different name. This version just forwards the
        /// static viewName from the map class.
        /// </summary>
        public virtual string GetTableName()
        {
            return CallSessionChatInfoChannelInfoViewMap.viewName;
        }
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            CallSessionChatInfoChannelInfoView other = (CallSessionChatInfoChannelInfoView)obj;
            // All nine identity fields must match. Strings compare by value, and nullable fields
            // match when both sides are null.
            if (tenantId == other.tenantId
                && callId == other.callId
                && SessionId == other.SessionId
                && type == other.type
                && version == other.version
                && userId == other.userId
                && userType == other.userType                
                && startDateTime == other.startDateTime
                && endDateTime == other.endDateTime)
                return true;
            else
                return false;

        }
        public override int GetHashCode()
        {
            // Joins the identity fields with pipes and hashes the resulting string. For example,
            // tenantId 5, callId "c1", type 1, a null version, userId "u1" and userType 2 give
            // "5|c1|1||u1|2||" followed by the start time, a pipe and the end time. SessionId is
            // left out, so objects that are equal still hash alike, and records that differ only
            // by session share a hash. The times are formatted with the current culture, so hash
            // values can differ between cultures but stay consistent within one.
            return (tenantId.ToString() + "|" + callId + "|" + type.ToString() + "|" + version.ToString() + "|" + userId + "|" + userType.ToString() + "|" + "|" + startDateTime.ToString() + "|" + endDateTime.ToString()).GetHashCode();
        }
    }
}
