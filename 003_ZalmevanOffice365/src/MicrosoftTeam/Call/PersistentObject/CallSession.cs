/*
 * Builds and stores one row per participant session of a call, filled step by step from the call
 * record, the endpoint and identity, the session timing, any failure info, the modalities and the
 * media segments. Populate(int, CallRecord1) must run first, because it sets tenantId and
 * callRecord, and the later overloads read both. The endpoint overload sets isCaller, and the
 * session overload sets the start and end times; Populate(CallSegment) reads all three to choose
 * and merge segment fields. BulkPersist then walks a cache of these sessions and writes each
 * session and its segments through DBService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.MicrosoftTeam.Call.Data;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Setup.Tenant;

namespace Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject
{
    public class CallSession
    {

        public virtual int tenantId { get; set; }

        /// <summary>
        /// Always derived from tenantId through the tenant scope cache; assignments are ignored, so
        /// changing the tenant means changing tenantId.
        /// </summary>
        public virtual Guid tenantGuid
        {
            get
            {
                return ScopeInfoCache<TenantInfo>.GetScopeGuid(tenantId, false);
            }
            set
            {

            }
        }

        public virtual string callId { get; set; }

        public virtual string SessionId { get; set; }

        public virtual int type { get; set; }

        public virtual int? version { get; set; }

        public virtual DateTime? CallStartTime { get; set; }

        public virtual DateTime? CallEndTime { get; set; }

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

        public virtual string userEndPointName { get; set; }

        public virtual int? userEndPointCpuProcessorSpeedInMhz { get; set; }

        public virtual string userEndPointCpuName { get; set; }

        public virtual int? userEndPointCpuCoresCount { get; set; }

        /// <summary>
        /// Set to -99 when the participant's tenant GUID is not known to the tenant scope cache.
        /// </summary>
        public virtual int userTenantId { get; set; }

        public virtual string userTenantDomainName { get; set; }

        public virtual int isExternalUser { get; set; }

        public virtual int userIdentityType { get; set; }

        public virtual string userId { get; set; }

        public virtual Guid userGuid { get; set; }

        public virtual string userDisplayName { get; set; }

        public virtual string userPrincipalName { get; set; }

        public virtual int userType { get; set; }

        public virtual string userTenantIdString { get; set; }

        /// <summary>
        /// Chooses which side of each segment (the _clr or the _cle fields) Populate(CallSegment)
        /// reads from.
        /// </summary>
        public virtual bool isCaller { get; set; }

        /// <summary>
        /// Only CheckIfOrganizer sets this, to 1; nothing here resets it to 0.
        /// </summary>
        public virtual int isOrganizer { get; set; }

        /// <summary>
        /// Bitwise OR of every parsed Modality passed to Populate(List&lt;string&gt;); modalityList
        /// keeps the same values in order.
        /// </summary>
        public virtual int modalities { get; set; }

        public virtual List<Modality> modalityList { get; set; }

        public virtual int isVoiceMail { get; set; }

        public virtual int isMissedCall { get; set; }

        public virtual int totalParticipants { get; set; }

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

        public virtual string chatId { get; set; }

        public virtual string meetingId { get; set; }

        public virtual string channelId { get; set; }
        #region Extra

        public virtual int audioQuality { get; set; }
        public virtual int videoQuality { get; set; }
        public virtual int videoBasedScreenSharingQuality { get; set; }

        public virtual DateTime userFirstJoinTime { get; set; }

        public virtual DateTime userLastEndTime { get; set; }

        public virtual double userBehindTheCallDurationInSecs { get; set; }

        public virtual double userLeftEarlyDurationInSecs { get; set; }

        public virtual int userTotalRejoinCount { get; set; }

        public virtual bool isMostRejoinFound { get; set; }

        public virtual bool isLateJoinedUser { get; set; }

        public virtual bool isQuickLeftUser { get; set; }

        public virtual bool UserTotalParticipationDurationIsLessThan20Percent { get; set; }

        #endregion

        /// <summary>
        /// Shared with other sessions of the same call; the endpoint overload writes
        /// serviceAgentUserIds and participant flags back into it.
        /// </summary>
        public virtual CallRecord1 callRecord { get; set; }


        /// <summary>
        /// statsCache is keyed first by callId and then by a session key. Each session's type is
        /// recomputed from its callRecord and segmentCount is taken from the list before the
        /// session is written. Segments are written after their session and inherit its call type.
        /// Every session must have a callRecord, or GetCallType is called on null.
        /// </summary>
        internal static void BulkPersist(Dictionary<string, Dictionary<string, CallSession>> statsCache)
        {
            foreach (var callId in statsCache.Keys)
            {
                foreach (var callSession in statsCache[callId].Values)
                {
                    callSession.type = (int)callSession.callRecord.GetCallType();
                    callSession.segmentCount = callSession.segments.Count;
                    DBService.TryInsertOrUpdate(callSession);
                    foreach (var segment in callSession.segments)
                    {
                        segment.callType = callSession.type;
                        DBService.TryInsertOrUpdate(segment);
                    }
                }
            }
        }

        /// <summary>
        /// Filled only through PopulateAndAddSegment; its Count becomes segmentCount in
        /// BulkPersist.
        /// </summary>
        public virtual List<CallSegment> segments { get; set; }
        public virtual string captureDeviceName_audio { get; set; }

        public virtual string captureDeviceDriver_audio { get; set; }

        public virtual string renderDeviceName_audio { get; set; }

        public virtual string renderDeviceDriver_audio { get; set; }

        public virtual string captureDeviceName_video { get; set; }

        public virtual string captureDeviceDriver_video { get; set; }

        public virtual string renderDeviceName_video { get; set; }

        public virtual string renderDeviceDriver_video { get; set; }

        public virtual double? audioMuteEventRatio { get; set; }

        public virtual double? audioRenderZeroVolumeEventRatio { get; set; }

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

        /// <summary>
        /// Bitwise OR of the connection types of all segments merged so far.
        /// </summary>
        public virtual long networkConnectionTypesCombinedEnum { get; set; }

        /// <summary>
        /// This flag and isClientAgentSession are set by the endpoint overload; each call past its
        /// null check sets exactly one of them to true.
        /// </summary>
        public virtual bool isServiceAgentSession { get; set; }

        public virtual bool isClientAgentSession { get; set; }

        public virtual bool isSeparatedFromOneToOneSession { get; set; }

        /// <summary>
        /// Assigned in BulkPersist from segments.Count just before the row is written.
        /// </summary>
        public virtual int segmentCount { get; set; }

        /// <summary>
        /// The lists are created here so that the Populate overloads can append to them without
        /// null checks.
        /// </summary>
        public CallSession()
        {
            modalityList = new List<Modality>();
            segments = new List<CallSegment>();
        }

        /// <summary>
        /// Call-level fields are copied once per session. totalParticipants falls back to 0 when
        /// participants_v2 is null. callRecord is kept for the later overloads, and the call's own
        /// start and end times are stored beside the session's.
        /// </summary>
        public virtual void Populate(int tenantId, CallRecord1 call)
        {
            this.tenantId = tenantId;
            callId = call.id;
            type = (int)call.GetCallType();
            version = call.version;
            callDurationInSecs = CallDataCollector.TimeDifferenceInSecs(call.startDateTime, call.endDateTime);
            totalParticipants = call.participants_v2?.Count ?? 0;
            joinWebUrl = call.GetDecodedJoinWebUrl();
            joinWebUrlWithoutQuery = call.GetDecodedJoinWebUrlWithoutQuery();
            chatId = call.GetChatId();
            meetingId = call.GetMeetingId();
            channelId = call.GetChannelId();
            callRecord = call;
            CallStartTime = call.startDateTime;
            CallEndTime = call.endDateTime;
            isExternalUserIsaCaller = call.isExternalUserIsaCaller1;
        }

        /// <summary>
        /// Each string is parsed with Modality.UnKnown as the fallback. With ["audio", "video"],
        /// both parsed values are appended to modalityList and OR'd into modalities. Calling again
        /// appends duplicates to the list, but the OR leaves modalities unchanged. A null list
        /// changes nothing.
        /// </summary>
        public virtual void Populate(List<string> modalities)
        {
            if (modalities == null) return;
            foreach (var modality in modalities)
            {
                modalityList.Add(modality.EnumParser(Modality.UnKnown));
                this.modalities = this.modalities | (int)modality.EnumParser(Modality.UnKnown);
            }
        }


        /// <summary>
        /// isCaller is stored before the null check, so an endpoint without an identity still
        /// records its role. The identity must be populated before CheckIfOrganizer, which compares
        /// userId and userTenantIdString.
        /// </summary>
        public virtual void Populate(CallSessionWithSegments.EndPoint caller, bool isCaller)
        {
            this.isCaller = isCaller;
            if (caller == null || caller.associatedIdentity == null) return;
            Populate(caller.associatedIdentity);
            CheckIfOrganizer();
            if (caller.userAgent != null)
            {
                userAgentHeadervalue = caller.userAgent.headerValue;
                userAgentApplicationVersion = caller.userAgent.applicationVersion;
                userAgentProductfamily = caller.userAgent.productFamily.intEnumParser(ProductFamily.Unknown);
                userAgentPlatform = caller.userAgent.platform;
                userAgentPlatformInt = caller.userAgent.platform.intEnumParser(ClientPlatform.Unknown);
                serviceAgentRole = caller.userAgent.role.intEnumParser(ServiceRole.Unknown);
                isVoiceMail = serviceAgentRole == (int) ServiceRole.VoiceMail ? 1 : 0;
                // A voicemail session is always missed. Otherwise a non-organizer counts as missed
                // when startDateTime equals endDateTime. These come from
                // Populate(CallSessionWithSegments), and before that runs both are null and
                // compare equal.
                isMissedCall = isVoiceMail == 1 || (isOrganizer != 1 && startDateTime == endDateTime) ? 1 : 0;
            }

            // When feedback is null, the whole expression is null and the rating becomes 0.
            // isFeedbackAvailable is 1 only for a rating other than UnKnown or UnRated.
            userFeedbackRating = caller.feedback?.rating.intEnumParser(UserFeedbackRating.UnKnown) ?? 0;
            isFeedbackAvailable = userFeedbackRating == (int) UserFeedbackRating.UnKnown ||
                                  userFeedbackRating == (int) UserFeedbackRating.UnRated
                ? 0
                : 1;
            userFeedbackText = caller.feedback?.text;
            // Feedback tokens are stored as a JSON string; they stay null when feedback or tokens
            // is null.
            userFeedbacktoken = caller.feedback?.tokens?.ToJsonString(true);

            userEndPointName = caller.name;
            userEndPointCpuProcessorSpeedInMhz = caller.cpuProcessorSpeedInMhz;
            userEndPointCpuName = caller.cpuName;
            userEndPointCpuCoresCount = caller.cpuCoresCount;

            // A service user agent that is not voicemail counts as a service session: its userId
            // is added to the call record's list, and matching participants are flagged. A null
            // userAgent, a different OData type or a voicemail session all fall to the client
            // branch. This mutates the shared callRecord.
            if ((caller.userAgent?.OdataType?.Contains("serviceUserAgent") ?? false) && isVoiceMail == 0)
            {
                isServiceAgentSession = true;
                callRecord.serviceAgentUserIds.Add(userId);
                foreach (var participant in callRecord.participants_v2)
                    if (participant.identity.GetSingleIdentity()?.id == userId) participant.identity.isServiceUserAgent = true;
            }
            else
            {
                isClientAgentSession = true;
                foreach (var participant in callRecord.participants_v2)
                    if (participant.identity.GetSingleIdentity()?.id == userId) participant.identity.isClientUserAgent = true;
            }
        }

        /// <summary>
        /// Organizer status needs both the user id and the tenant id string to match the call
        /// record's organizer fields; a match on only one leaves isOrganizer as it was.
        /// </summary>
        public virtual void CheckIfOrganizer()
        {
            var organizer1 = callRecord.organizer_v2.id;
            if (userId == callRecord.organizerUserId1 && userTenantIdString == callRecord.organizerUserTenantId1)
            {
                isOrganizer = 1;
            }
        }

        public virtual void Populate(CallSessionWithSegments.UserIdentity identity)
        {
            userId = identity.id;
            // Parsing is wrapped in ExceptionUtil.Try, so a userId that is not a GUID string is
            // handled by that helper instead of throwing here.
            userGuid = ExceptionUtil.Try(() => new Guid(userId));
            userDisplayName = identity.displayName;
            userType = (int)identity.identityType;
            userPrincipalName = identity.userPrincipalName;
            userTenantIdString = identity.tenantId;
            if (userTenantIdString != null)
            {
                // The tenant string is parsed as a GUID and looked up in the scope cache, with -99
                // when the tenant is not cached.
                userTenantId = ScopeInfoCache<TenantInfo>.HasScopeGuid(new Guid(userTenantIdString)) ? ScopeInfoCache<TenantInfo>.GetScopeId(new Guid(userTenantIdString)) : -99;
                userTenantDomainName = identity.GetUserDomainName();
            }
            // External means the participant's tenant differs from tenantGuid, which is derived
            // from tenantId, so the call-level Populate must have run. A null tenant string gives
            // Unknown. A matching tenant leaves isExternalUser and userIdentityType unchanged.
            if (userTenantIdString != null && tenantGuid != new Guid(userTenantIdString))
            {
                isExternalUser = 1;
                userIdentityType = (int) UserIdentityType.External;
                isExternalUserParticipatedinacall = 1;
            }
            else if (userTenantIdString.IsNullOrEmpty())
            {
                userIdentityType = (int) UserIdentityType.Unknown;
            }
        }

        /// <summary>
        /// Any non-null failure info marks the session failed. The stage is parsed only when
        /// present; otherwise failureInfoStage keeps its previous value.
        /// </summary>
        public virtual void Populate(CallSessionWithSegments.FailureInfo failureInfo)
        {
            if (failureInfo == null) return;
            isFailedSession = 1;
            failureInfoReason = failureInfo.reason;
            if (failureInfo.stage != null) failureInfoStage = failureInfo.stage.intEnumParser(FailureStage.Unknown);
        }

        /// <summary>
        /// Session times and duration come from the session. The percentage divides by the full
        /// call duration from callRecord: a 300 s session in a 1200 s call gives 25. A zero-length
        /// call gives NaN or infinity, which is reset to 0.
        /// </summary>
        public virtual void Populate(CallSessionWithSegments sessionWithSegments)
        {
            SessionId = sessionWithSegments.id;
            startDateTime = sessionWithSegments.startDateTime;
            endDateTime = sessionWithSegments.endDateTime;
            sessionCallDurationInSecs = CallDataCollector.TimeDifferenceInSecs(startDateTime, endDateTime);
            sessionTimePercentageToTotalCallTimeInSecs = ((double)sessionCallDurationInSecs / (double)CallDataCollector.TimeDifferenceInSecs(callRecord.startDateTime, callRecord.endDateTime)) * 100;
            if (double.IsNaN(sessionTimePercentageToTotalCallTimeInSecs) ||
                double.IsPositiveInfinity(sessionTimePercentageToTotalCallTimeInSecs) ||
                double.IsNegativeInfinity(sessionTimePercentageToTotalCallTimeInSecs))
                sessionTimePercentageToTotalCallTimeInSecs = 0;
        }

        /// <summary>
        /// Merges the segment's fields into this session before keeping it, so the session fields
        /// reflect every segment in the list.
        /// </summary>
        public virtual void PopulateAndAddSegment(CallSegment segment)
        {
            Populate(segment);
            segments.Add(segment);
        }

        /// <summary>
        /// Merges one segment into the session, reading the caller (_clr) fields when isCaller is
        /// true and the callee (_cle) fields otherwise. Strings and nullable values use ??, so the
        /// first segment that supplies a value wins and later ones cannot overwrite it. Flag-style
        /// integers are OR'd together.
        /// </summary>
        public virtual void Populate(CallSegment segment)
        {
            if (isCaller)
            {
                if (segment.mediaLabel.Contains("audio"))
                {
                    // Mute and zero-volume ratios come only from an audio segment whose span
                    // exactly equals the session's. A later segment with the same span overwrites
                    // the earlier one.
                    if (segment.startDateTime == startDateTime && segment.endDateTime == endDateTime)
                    {
                        audioMuteEventRatio = segment.renderMuteEventRatio_clr;
                        audioRenderZeroVolumeEventRatio = segment.renderZeroVolumeEventRatio_clr;
                    }
                    captureDeviceName_audio = captureDeviceName_audio ?? segment.captureDeviceName_clr;
                    captureDeviceDriver_audio = captureDeviceDriver_audio ?? segment.captureDeviceDriver_clr;
                    renderDeviceName_audio = renderDeviceName_audio ?? segment.renderDeviceName_clr;
                    renderDeviceDriver_audio = renderDeviceDriver_audio ?? segment.renderDeviceDriver_clr;
                }
                else if (segment.mediaLabel.Contains("video"))
                {
                    captureDeviceName_video = captureDeviceName_video ?? segment.captureDeviceName_clr;
                    captureDeviceDriver_video = captureDeviceDriver_video ?? segment.captureDeviceDriver_clr;
                    renderDeviceName_video = renderDeviceName_video ?? segment.renderDeviceName_clr;
                    renderDeviceDriver_video = renderDeviceDriver_video ?? segment.renderDeviceDriver_clr;
                }
                ipAddress = ipAddress ?? segment.ipAddress_clr;
                subnet = subnet ?? segment.subnet_clr;
                reflexiveIPAddress = reflexiveIPAddress ?? segment.reflexiveIPAddress_clr;
                macAddress = macAddress ?? segment.macAddress_clr;
                basicServiceSetIdentifier = basicServiceSetIdentifier ?? segment.basicServiceSetIdentifier_clr;
                // OR across segments accumulates bits: 2 followed by 4 leaves 6.
                wifiBand = wifiBand | segment.wifiBand_clr;
                wifiRadioType = wifiRadioType | segment.wifiRadioType_clr;
                networkConnectionTypesCombinedEnum = networkConnectionTypesCombinedEnum | segment.connectionType_clr;
                wifiSignalStrength = wifiSignalStrength ?? segment.wifiSignalStrength_clr;
                wifiBatteryCharge = wifiBatteryCharge ?? segment.wifiBatteryCharge_clr;
                wifiChannel = wifiChannel ?? segment.wifiChannel_clr;
            }
            else
            {
                if (segment.mediaLabel.Contains("audio"))
                {
                    // The callee-side counterpart of the exact-span rule for the mute ratios.
                    if (segment.startDateTime == startDateTime && segment.endDateTime == endDateTime)
                    {
                        audioMuteEventRatio = segment.renderMuteEventRatio_cle;
                        audioRenderZeroVolumeEventRatio = segment.renderZeroVolumeEventRatio_cle;
                    }
                    captureDeviceName_audio = captureDeviceName_audio ?? segment.captureDeviceName_cle;
                    captureDeviceDriver_audio = captureDeviceDriver_audio ?? segment.captureDeviceDriver_cle;
                    renderDeviceName_audio = renderDeviceName_audio ?? segment.renderDeviceName_cle;
                    renderDeviceDriver_audio = renderDeviceDriver_audio ?? segment.renderDeviceDriver_cle;
                }
                else if (segment.mediaLabel.Contains("video"))
                {
                    captureDeviceName_video = captureDeviceName_video ?? segment.captureDeviceName_cle;
                    captureDeviceDriver_video = captureDeviceDriver_video ?? segment.captureDeviceDriver_cle;
                    renderDeviceName_video = renderDeviceName_video ?? segment.renderDeviceName_cle;
                    renderDeviceDriver_video = renderDeviceDriver_video ?? segment.renderDeviceDriver_cle;
                }
                ipAddress = ipAddress ?? segment.ipAddress_cle;
                subnet = subnet ?? segment.subnet_cle;
                reflexiveIPAddress = reflexiveIPAddress ?? segment.reflexiveIPAddress_cle;
                macAddress = macAddress ?? segment.macAddress_cle;
                basicServiceSetIdentifier = basicServiceSetIdentifier ?? segment.basicServiceSetIdentifier_cle;
                wifiBand = wifiBand | segment.wifiBand_cle;
                wifiRadioType = wifiRadioType | segment.wifiRadioType_cle;
                networkConnectionTypesCombinedEnum = networkConnectionTypesCombinedEnum | segment.connectionType_cle;
                wifiSignalStrength = wifiSignalStrength ?? segment.wifiSignalStrength_cle;
                wifiBatteryCharge = wifiBatteryCharge ?? segment.wifiBatteryCharge_cle;
                wifiChannel = wifiChannel ?? segment.wifiChannel_cle;
            }
        }

        /// <summary>
        /// Returns the table name defined by CallSessionMap.
        /// </summary>
        public virtual string GetTableName()
        {
            return CallSessionMap.tableName;
        }

        /// <summary>
        /// Two sessions are equal when nine identifying fields match: tenant, call, session, type,
        /// version, user id, user type and the session start and end. Other fields such as device
        /// data are ignored.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj == null) return false;

            CallSession session = (CallSession)obj;
            if (tenantId == session.tenantId
                && callId == session.callId
                && SessionId == session.SessionId
                && type == session.type
                && version == session.version
                && userId == session.userId
                && userType == session.userType
                && startDateTime == session.startDateTime
                && endDateTime == session.endDateTime)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // The hash joins the same fields that Equals compares, so equal sessions produce equal
            // hashes. Null values become empty pieces in the joined string.
            return (tenantId + "|" + callId + "|" + type + "|" + version + "|" + userId + "|" + userType + "||" + startDateTime + "|" + endDateTime).GetHashCode();

        }
    }
}
