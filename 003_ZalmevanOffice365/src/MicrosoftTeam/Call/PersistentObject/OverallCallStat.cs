/*
 * Builds one aggregated statistics row for a call record and stores it through DBService.
 * Transform copies the record's header fields and fills the modality, organizer and participant
 * figures. Populate(CallSession) is then called once for each session: it adds failure, feedback,
 * network, voicemail and missed-call counts and gathers each user's platforms and product
 * families. The cache overload of Populate adds per-user behaviour counts and a participation
 * timeline in 5-minute steps, and ApplyPeerToPeerInfo fills in the other party of a one-on-one
 * call. Persist turns the gathered per-user sets into counts and then inserts or updates the row.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.Call.Data;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject
{
    /// <summary>
    /// Equals and GetHashCode use only the identifying fields (tenant, call id, type, version,
    /// last-modified, start and end), so two instances with different counts for the same call
    /// version compare equal.
    /// </summary>
    public class OverallCallStat
    {
        /// <summary>
        /// Scope id of the owning tenant. tenantGuid is derived from it, and it must be set before
        /// the participant and organizer counts are worked out.
        /// </summary>
        public virtual int tenantId { get; set; }
        /// <summary>
        /// Looked up in the scope cache on every read. The setter discards any value, so this
        /// always follows tenantId.
        /// </summary>
        public virtual Guid tenantGuid { get { return ScopeInfoCache<Zalmevan.Office365.Operations.Setup.Tenant.TenantInfo>.GetScopeGuid(tenantId); } set { } }
        public virtual string callId { get; set; }
        public virtual int type { get; set; }
        /// <summary>
        /// Same as type, except that ChannelMeeting1 is folded into Meeting1 (see Transform).
        /// </summary>
        public virtual int callTypeWithoutChannelMeetingSeperation { get; set; }
        public virtual string meetingId { get; set; }
        public virtual int? version { get; set; }
        public virtual DateTime lastModifiedDateTime { get; set; }
        public virtual DateTime startDateTime { get; set; }
        public virtual DateTime startDateTimeLocalTime { get; set; }
        public virtual DateTime endDateTime { get; set; }
        /// <summary>
        /// Seconds between startDateTime and endDateTime, as computed by
        /// CallDataCollector.TimeDifferenceInSecs.
        /// </summary>
        public virtual long totalDurationInSecs { get; set; }
        /// <summary>
        /// Bitwise OR of the parsed Modality values; the isAudio to isVideoBasedScreenSharing
        /// fields below are 0/1 flags taken from the same list.
        /// </summary>
        public virtual int modalities { get; set; }
        public virtual int isAudio { get; set; }
        public virtual int isVideo { get; set; }
        public virtual int isData { get; set; }
        public virtual int isScreenSharing { get; set; }
        public virtual int isVideoBasedScreenSharing { get; set; }
        public virtual int organizerTenantId { get; set; }
        public virtual string organizerDomainName { get; set; }
        /// <summary>
        /// Set to 1 only when the organizer tenant parses as a GUID and differs from tenantGuid.
        /// </summary>
        public virtual int isOrganizerIsExternal { get; set; }
        public virtual int organizerUserIdentityType { get; set; }
        public virtual string organizerId { get; set; }
        public virtual Guid organizerGuid { get; set; }
        public virtual string organizerDisplayName { get; set; }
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
        /// <summary>
        /// 1 when no external or guest participant was counted, otherwise 0.
        /// </summary>
        public virtual int onlyInternalCallCount { get; set; }
        public virtual int internalUserParticipatedCount { get; set; }
        public virtual int audioPoorSessions { get; set; } = 0;
        public virtual int audioGoodSessions { get; set; } = 0;
        public virtual int audioUnknownSessions { get; set; } = 0;
        public virtual int videoPoorSessions { get; set; } = 0;
        public virtual int videoGoodSessions { get; set; } = 0;
        public virtual int videoUnknownSessions { get; set; } = 0;
        public virtual int vbssPoorSessions { get; set; } = 0;
        public virtual int vbssGoodSessions { get; set; } = 0;
        public virtual int vbssUnknownSessions { get; set; } = 0;
        public virtual int sessionCount { get; set; }
        /// <summary>
        /// Derived value, and the setter ignores writes. For example, 10 sessions with 3 failed
        /// give 7.
        /// </summary>
        public virtual int successSessionCount { get { return sessionCount - failedSessionCount; } set { } }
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
        /// <summary>
        /// The four counters below are filled by the cache overload of Populate, at most once per
        /// user.
        /// </summary>
        public virtual int mostRejoinUserCount { get; set; }
        public virtual int quickLeftUserCount { get; set; }
        public virtual int lateJoinUserCount { get; set; }
        public virtual int participantCountWithLowDuration { get; set; }
        /// <summary>
        /// JSON of sample time to the number of users in session at that instant, written by the
        /// cache overload of Populate.
        /// </summary>
        public virtual string participantCountby5MinIntervalJson { get; set; }
        /// <summary>
        /// Maps a user id to the distinct platform values seen across that user's sessions. A set
        /// means repeated sessions on the same platform count once.
        /// </summary>
        public virtual Dictionary<string, HashSet<int>> userWithPlatform { get; set; }
        public virtual Dictionary<string, HashSet<int>> userWithproductFamily { get; set; }
        public virtual string participantsDisplayNamesJson { get; set; }
        public virtual string channelId { get; set; }
        public virtual string joinWebUrl { get; set; }
        public virtual string joinWebUrlWithoutQuery { get; set; }
        public virtual string chatId { get; set; }
        public virtual int goodSessions { get; set; }
        public virtual int poorSessions { get; set; }
        public virtual int unKnownSessions { get; set; }
        /// <summary>
        /// Set to totalDurationInSecs in Transform.
        /// </summary>
        public virtual long countTemp { get; set; }



        /// <summary>
        /// CallStat Constructor.
        /// </summary>
        public OverallCallStat()
        {
            // Both maps are created here so that CacheUserAgentstatsOfSession can add to them
            // without null checks.
            this.userWithPlatform = new Dictionary<string, HashSet<int>>();
            this.userWithproductFamily = new Dictionary<string, HashSet<int>>();
        }

        /// <summary>
        /// Transform CallRecord object to CallStat object.
        /// </summary>
        public virtual void Transform(int tenantId, CallRecord1 call)
        {
            // Assigned first because tenantGuid, which the participant and organizer steps below
            // compare against, is derived from tenantId.
            this.tenantId = tenantId;
            this.callId = call.id;
            this.type = (int)call.GetCallType();
            this.callTypeWithoutChannelMeetingSeperation = this.type;
            // Channel meetings are folded into plain meetings in this field only; type keeps the
            // distinction.
            if (this.callTypeWithoutChannelMeetingSeperation is (int)CallType.ChannelMeeting1)
                this.callTypeWithoutChannelMeetingSeperation = (int)CallType.Meeting1;
            this.meetingId = call.GetMeetingId();
            this.channelId = call.GetChannelId();
            this.version = call.version;
            this.lastModifiedDateTime = call.lastModifiedDateTime;
            this.startDateTime = call.startDateTime;
            // ToLocalTime converts using the host's time zone and the value's DateTimeKind.
            this.startDateTimeLocalTime = call.startDateTime.ToLocalTime();
            this.endDateTime = call.endDateTime;
            this.totalDurationInSecs = CallDataCollector.TimeDifferenceInSecs(startDateTime, endDateTime);
            this.countTemp = this.totalDurationInSecs;
            // The organizer must be populated before the participants, because
            // Populate(participants) reads organizerDisplayName and type when it builds the
            // display text.
            Populate(call.modalities);
            Populate(call.organizer_v2);
            Populate(call.participants_v2);
            this.joinWebUrl = call.GetDecodedJoinWebUrl();
            this.joinWebUrlWithoutQuery = call.GetDecodedJoinWebUrlWithoutQuery();
            this.chatId = call.GetChatId();
        }

        public virtual void Populate(List<CallRecord1.IdentitySetV2> participants)
        {
            // A null list is treated as empty. All counts then end at zero and
            // onlyInternalCallCount becomes 1.
            participants = participants ?? new List<CallRecord1.IdentitySetV2>();
            this.participantCount = participants?.Count ?? 0;
            this.clientAgentParticipantCount = participants.Where(x => x.identity.isClientUserAgent).Count();
            this.serviceAgentParticipantCount = participants.Where(x => x.identity.isServiceUserAgent).Count();
            // Compares with ordinal string equality against tenantGuid.ToString(), which is
            // lowercase and hyphenated, so the user's tenant text must match that form exactly to
            // count as internal.
            this.externalUserParicipatedCount = participants.Where(x => x?.identity.user != null && x?.identity.user.tenantId != this.tenantGuid.ToString()).Count();
            // Counts participants whose single identity IsGuest reports as true for this tenant.
            this.guestUsersParticipatedCount = participants.Where(x => x != null && x.identity.user != null && x?.identity.GetSingleIdentity()?.IsGuest(this.tenantId) == true).Count();
            // 1 only when both external and guest counts are zero. For example, 0 external and 1
            // guest gives 0.
            this.onlyInternalCallCount = (this.externalUserParicipatedCount + this.guestUsersParticipatedCount) > 0 ? 0 : 1;
            // A null result from GetSingleIdentity or IsGuest fails the == false test, so such
            // participants are left out of the internal count.
            this.internalUserParticipatedCount = participants.Where(x => x != null && x.identity.user != null && x.identity.user.tenantId == this.tenantGuid.ToString() && x?.identity.GetSingleIdentity()?.IsGuest(this.tenantId) == false).Count();
            this.isExternalUserParticipatedinacall = this.externalUserParicipatedCount > 0 ? 1 : 0;
            this.isGuestUserParticipatedinacall = this.guestUsersParticipatedCount > 0 ? 1 : 0;
            // Default text that stays in place if building the display names throws.
            this.participantsDisplayNamesJson = "UnKnown";
            try
            {
                // ind is shared by the lambdas and advances only as Aggregate enumerates. The
                // suffix reads it afterwards, which relies on C# evaluating the left operand of +
                // first.
                int ind = 0;
                // The titled form is used only when the organizer name is known, more than three
                // client agents took part and the call type is known. Otherwise the plain list
                // below is used.
                if (!string.IsNullOrEmpty(this.organizerDisplayName) && this.clientAgentParticipantCount > 3 && this.type != (int)CallType.Unknown)
                {
                    // Label for the call type, taken from GetCallDisplayName.
                    var callDisplayName = this.GetCallDisplayName();
                    // ind is incremented only for named client agents other than the organizer,
                    // because the && stops at the name check. Only the first two such names pass
                    // into the list. The suffix then reports as others the client agents left after
                    // the organizer and the names shown. For example, with 6 named agents including
                    // the organizer, ind ends at 5, two names are shown and the suffix reads " & 3 others".
                    var callDisplayParticipantsName = participants.Where(x => x != null && x.identity.user?.displayName.IsNullOrEmpty() == false && x.identity.isClientUserAgent).Select(x => x.identity.user.displayName).Where(x => x != this.organizerDisplayName && ++ind <= 2).Aggregate((x, y) => x + ',' + y) + (this.clientAgentParticipantCount - Math.Min(ind, 2) - 1 > 0 ? $" & {this.clientAgentParticipantCount - Math.Min(ind, 2) - 1} others" : "");
                    // Produces text such as "Group call By X with Y,Z & 3 others".
                    this.participantsDisplayNamesJson = $"{callDisplayName} By {organizerDisplayName} with {callDisplayParticipantsName}";
                }
                else
                {
                    // This lists up to the first three named client agents; the client agents not
                    // shown are reported as others. Aggregate throws on an empty sequence; the
                    // catch below then leaves the "UnKnown" text set above.
                    this.participantsDisplayNamesJson = participants.Where(x => x != null && x.identity.user?.displayName.IsNullOrEmpty() == false && x.identity.isClientUserAgent && ++ind <= 3).Select(x => x.identity.user.displayName).Aggregate((x, y) => x + ',' + y) + (this.clientAgentParticipantCount - Math.Min(ind, 3) > 0 ? $" & {this.clientAgentParticipantCount - Math.Min(ind, 3)} others" : "");
                }
                
            }
            catch (Exception e)
            {
                // Failures in either branch are logged and not rethrown. This includes Aggregate
                // on an empty sequence in the first branch, when no named client agent other than
                // the organizer exists.
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Maps type to a readable label; values outside the four listed cases give "Unknown".
        /// </summary>
        public virtual string GetCallDisplayName()
        {
            switch ((CallType)this.type)
            {
                case CallType.PeerToPeer:
                    return "One on one call";
                case CallType.GroupCall:
                    return "Group call";
                case CallType.Meeting1:
                    return "Meeting";
                case CallType.ChannelMeeting1:
                    return "Channel Meeting";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Expected once per session: sessionCount rises by one on each call, and the three helpers
        /// add that session's figures to the running totals.
        /// </summary>
        public virtual void Populate(CallSession session)
        {
            this.sessionCount++;
            PopulateFailureInfo(session);
            PopulateFeedBack(session);
            CacheUserAgentstatsOfSession(session);
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so sessions are skipped when they belong to the
        /// organizer, or when they are service-agent sessions that are not voicemail. Every
        /// remaining session overwrites the participant fields, so the last one visited in
        /// dictionary order wins. Calls that are not PeerToPeer return at once.
        /// </summary>
        public virtual void ApplyPeerToPeerInfo(Dictionary<string, Dictionary<string, CallSession>> statsCache)
        {
            if (this.type != (int)CallType.PeerToPeer) return;
            foreach (var participants in statsCache.Values)
            {
                foreach (var participant in participants.Values)
                {
                    if (participant.isOrganizer.Equals(1) || participant.isServiceAgentSession && participant.isVoiceMail.Equals(0)) continue;
                    this.participantId = participant.userId;
                    this.participantTenantId = participant.userTenantId;
                    this.participantDomainName = participant.userTenantDomainName;
                    this.participantUserIdentityType = participant.userIdentityType;
                    this.participantUserType = participant.userType;
                    this.participantTenantIdString = participant.userTenantIdString;
                    this.participantDisplayName = participant.userDisplayName;
                    this.isparticipantIsExternal = participant.isExternalUser;
                }
            }
        }

        public virtual void Populate(CallRecord1.IdentitySetV2 identitySet)
        {
            // Organizer fields are read from the single identity of the set. The id comes from the
            // set itself.
            var identity = identitySet.identity.GetSingleIdentity();
            this.organizerId = identitySet.id;
            // new Guid throws on text that is not a GUID; new Guid() is passed to
            // ExceptionUtil.Try as the fallback value.
            this.organizerGuid = ExceptionUtil.Try(() => new Guid(this.organizerId), new Guid());
            this.organizerDisplayName = identity.displayName;
            this.organizerUserType = (int)identitySet.GetIdentityType();
            this.organizerTenantIdString = identity.tenantId;
            // The tenant id, domain and external status are worked out only when the organizer's
            // tenant text parses as a GUID.
            bool organizerTenantValid = Guid.TryParse(this.organizerTenantIdString, out Guid organizerTenantGuid);
            if (organizerTenantValid)
            {
                // An organizer tenant that is not in the scope cache is stored as -99 instead of a
                // scope id. A malformed or empty tenant string is treated as no tenant id.
                this.organizerTenantId = ScopeInfoCache<Operations.Setup.Tenant.TenantInfo>.HasScopeGuid(organizerTenantGuid) ? ScopeInfoCache<Operations.Setup.Tenant.TenantInfo>.GetScopeId(organizerTenantGuid) : -99;
                this.organizerDomainName = identitySet.identity.GetUserDomainName();
            }
            
            // If the tenant text is non-empty but not a GUID, or matches tenantGuid, neither
            // branch runs. isOrganizerIsExternal and organizerUserIdentityType then keep their
            // existing values.
            if (organizerTenantValid && this.tenantGuid != organizerTenantGuid)
            {
                this.isOrganizerIsExternal = 1;
                this.organizerUserIdentityType = (int)UserIdentityType.External;
            }
            else if (organizerTenantIdString.IsNullOrEmpty())
            {
                this.organizerUserIdentityType = (int)UserIdentityType.Unknown;
            }
        }

        /// <summary>
        /// Populate Modality field.
        /// </summary>
        public virtual void Populate(List<string> modalities)
        {
            // With no list, all modality fields keep their current values.
            if (modalities == null) return;
            foreach (var modality in modalities)
            {
                // Each string is parsed into a Modality, with Modality.UnKnown as the fallback,
                // and its bits are OR'd into the mask.
                this.modalities |= (int)modality.EnumParser<Modality>(Modality.UnKnown, true);
            }
            // List.Contains compares exact, case-sensitive strings, so these flags are set only
            // for names written exactly as shown.
            this.isVideo = modalities.Contains("video") ? 1 : 0;
            this.isAudio = modalities.Contains("audio") ? 1 : 0;
            this.isVideoBasedScreenSharing = modalities.Contains("videoBasedScreenSharing") ? 1 : 0;
            this.isData = modalities.Contains("data") ? 1 : 0;
            this.isScreenSharing = modalities.Contains("screenSharing") ? 1 : 0;
        }

        /// <summary>
        /// Populate User Count.
        /// </summary>

        public virtual void Populate(Dictionary<string, Dictionary<string, CallSession>> usersWithSessionCache, Dictionary<string, Dictionary<Modality, List<DurationTime>>> userModalityWithDurationTime)
        {
            // For each user, only the first session marked forUniqueParticipant is used. Users
            // with no such session are skipped, and only client-agent sessions add to the
            // counters.
            foreach (var participants in usersWithSessionCache.Values)
            {
                var session = participants.Values.FirstOrDefault(x => x.forUniqueParticipant.Equals(1));
                if (session == null)
                {
                    continue;
                }
                else if (session.isClientAgentSession)
                {
                    if (session.isMostRejoinFound)
                        this.mostRejoinUserCount++;
                    if (session.UserTotalParticipationDurationIsLessThan20Percent )
                        this.participantCountWithLowDuration++;
                    if (session.isLateJoinedUser)
                        this.lateJoinUserCount++;
                    if (session.isQuickLeftUser)
                        this.quickLeftUserCount++;
                }
            }


            // Takes samples every 5 minutes from startDateTime up to and including endDateTime.
            // For example, a 12-minute call starting at 10:00 is sampled at 10:00, 10:05 and
            // 10:10. If endDateTime is earlier than startDateTime, the map stays empty.
            var tempStartTime = startDateTime;
            var dictionary = new Dictionary<DateTime, int>();
            while (tempStartTime <= endDateTime)
            {
                dictionary[tempStartTime] = 0;
                foreach (var userModalities in userModalityWithDurationTime.Values)
                {
                    if (userModalities.ContainsKey(Modality.Session))
                    {
                        // Both interval bounds are inclusive, and Any counts a user once per
                        // sample even when that user's intervals overlap. Users with no Session
                        // entry are never counted.
                        var check = userModalities[Modality.Session].Where(x => x != null).Any(x => x.startTime <= tempStartTime && x.endTime >= tempStartTime);
                        if (check) dictionary[tempStartTime]++;
                    }
                }
                tempStartTime = tempStartTime.AddMinutes(5);
            }
            // Serialized with DateTime keys; the key format depends on ToJsonString.
            this.participantCountby5MinIntervalJson = dictionary.ToJsonString();
        }

        public virtual void PopulateFailureInfo(CallSession session)
        {
            // isFailedSession is added as a number, so the failure total grows by its value.
            this.failedSessionCount += session.isFailedSession;
            // Stage values not listed here leave both stage counters unchanged.
            switch (session.failureInfoStage)
            {
                case (int)FailureStage.Unknown:
                    {
                        break;
                    }
                case (int)FailureStage.CallSetup:
                    {
                        this.callSetupFailedSessionCount++;
                        break;
                    }
                case (int)FailureStage.Midcall:
                    {
                        this.midCallFailedSessionCount++;
                        break;
                    }
            }
        }
       
        public virtual void PopulateFeedBack(CallSession session)
        {
            // isFeedbackAvailable is added as a number, like isFailedSession above.
            this.totalFeedbackCount += session.isFeedbackAvailable;
            // The session's combined value is treated as a set of flags. Each enum member whose
            // bits are set is counted once, so one session can add to several network counters.
            // Enum.HasFlag returns true for a zero-valued member on every session.
            foreach (NetworkConnectionType networkType in Enum.GetValues(typeof(NetworkConnectionType)).Cast<NetworkConnectionType>().Where(x => ((NetworkConnectionType)session.networkConnectionTypesCombinedEnum).HasFlag(x)).ToArray())
            {
                switch (networkType)
                {
                    case NetworkConnectionType.Unknown:
                        {
                            this.unknownNetworkSession++;
                            break;
                        }
                    case NetworkConnectionType.Wired:
                        {
                            this.wiredNetworkSession++;
                            break;
                        }
                    case NetworkConnectionType.Wifi:
                        {
                            this.wifiNetworkSession++;
                            break;
                        }
                    case NetworkConnectionType.Mobile:
                        {
                            this.mobileNetworkSession++;
                            break;
                        }
                    case NetworkConnectionType.Tunnel:
                        {
                            this.tunnelNetworkSession++;
                            break;
                        }
                }
            }
            // A rating of 0, or any value not listed, adds to no rating counter.
            switch (session.userFeedbackRating)
            {
                case 0:
                    break;
                case (int)UserFeedbackRating.NotRated:
                    {
                        this.notRatedFeedbackRatingCount++;
                        break;
                    }
                case (int)UserFeedbackRating.Bad:
                    {
                        this.badFeedbackRatingCount++;
                        break;
                    }
                case (int)UserFeedbackRating.Poor:
                    {
                        this.poorFeedbackRatingCount++;
                        break;
                    }
                case (int)UserFeedbackRating.Fair:
                    {
                        this.fairFeedbackRatingCount++;
                        break;
                    }
                case (int)UserFeedbackRating.Good:
                    {
                        this.goodFeedbackRatingCount++;
                        break;
                    }
                case (int)UserFeedbackRating.Excellent:
                    {
                        this.excellentFeedbackRatingCount++;
                        break;
                    }
            }
        }

        /// <summary>
        /// Platform and product family are recorded only for sessions that have a userId and whose
        /// userType is a user.
        /// </summary>
        public virtual void CacheUserAgentstatsOfSession(CallSession session)
        {
            if (session.serviceAgentRole == (int)ServiceRole.VoiceMail)
                this.voiceMailSessionCount++;
            if (session.isMissedCall != 0)
            {
                this.missedCallSessionCount++;
            }
            if (session.userId != null && session.userType == (int)CallEntityIdentity.user)
            {
                if (this.userWithPlatform.NotContainsKey(session.userId))
                    this.userWithPlatform.Add(session.userId, new HashSet<int>());
                this.userWithPlatform[session.userId].Add(session.userAgentPlatformInt);
                if (this.userWithproductFamily.NotContainsKey(session.userId))
                    this.userWithproductFamily.Add(session.userId, new HashSet<int>());
                this.userWithproductFamily[session.userId].Add(session.userAgentProductfamily);
            }
        }

        /// <summary>
        /// Counts each user once for each distinct platform and each distinct product family. A
        /// user seen on both Windows and Web adds one to each counter. The counters are added to
        /// and never reset here.
        /// </summary>
        public virtual void PopulatePlatform_productFamily_Counts()
        {
            foreach (var user in this.userWithPlatform)
            {
                foreach (var plastform in user.Value)
                    switch (plastform)
                    {
                        case (int)ClientPlatform.Unknown:
                            {
                                break;
                            }
                        case (int)ClientPlatform.Windows:
                            {
                                this.windowsClientPlatformCount++;
                                break;
                            }
                        case (int)ClientPlatform.MacOS:
                            {
                                this.macosClientPlatformCount++;
                                break;
                            }
                        case (int)ClientPlatform.IOS:
                            {
                                this.iosClientPlatformCount++;
                                break;
                            }
                        case (int)ClientPlatform.Android:
                            {
                                this.androidClientPlatformCount++;
                                break;
                            }
                        case (int)ClientPlatform.Web:
                            {
                                this.webClientPlatformCount++;
                                break;
                            }
                        case (int)ClientPlatform.IpPhone:
                            {
                                this.ipphoneClientPlatformCount++;
                                break;
                            }
                        case (int)ClientPlatform.RoomSystem:
                            {
                                this.roomsystemClientPlatformCount++;
                                break;
                            }
                        case (int)ClientPlatform.SurfaceHub:
                            {
                                this.surfacehubClientPlatformCount++;
                                break;
                            }
                        case (int)ClientPlatform.HoloLens:
                            {
                                this.hololensClientPlatformCount++;
                                break;
                            }
                    }
            }

            foreach (var user in this.userWithproductFamily)
            {
                foreach (var productFamily in user.Value)
                {
                    switch (productFamily)
                    {
                        case (int)ProductFamily.Unknown:
                            {
                                break;
                            }
                        case (int)ProductFamily.Teams:
                            {
                                this.teamsProductFamilyCount++;
                                break;
                            }
                        case (int)ProductFamily.SkypeForBusiness:
                            {
                                this.skypeForBussinessProductFamilyCount++;
                                break;
                            }
                        case (int)ProductFamily.Lync:
                            {
                                this.LyncProductFamilyCount++;
                                break;
                            }
                        case (int)ProductFamily.AzureCommunicationServices:
                            {
                                this.azureCommunicationServicesProductFamilyCount++;
                                break;
                            }
                    }
                }
            }
        }



        /// <summary>
        /// Persistent Real Time Data
        /// </summary>
        public virtual void Persist()
        {
            // Must run before the write so that the stored platform and product counts reflect the
            // gathered per-user sets.
            PopulatePlatform_productFamily_Counts();
            // Writes the row through DBService.TryInsertOrUpdate.
            DBService.TryInsertOrUpdate(this);
        }

        /// <summary>
        /// GetTableName.
        /// </summary>
        public virtual string GetTableName()
        {
            // Table name is taken from OverallCallStatMap.
            return OverallCallStatMap.tableName;
        }

        public override bool Equals(object obj)
        {
            // Requires the exact runtime type OverallCallStat, so instances of derived types never
            // compare equal here.
            if (obj == null || obj.GetType() != typeof(OverallCallStat)) return false;

            var call = (OverallCallStat)obj;
            if (this.tenantId == call.tenantId && this.callId == call.callId && this.type == call.type && this.version == call.version && this.lastModifiedDateTime == call.lastModifiedDateTime && this.startDateTime == call.startDateTime && this.endDateTime == call.endDateTime) return true;

            return false;
        }
        public override int GetHashCode()
        {
            // Built from the same fields as Equals, so equal objects hash the same. A null version
            // contributes an empty segment, because Nullable.ToString returns an empty string for
            // null.
            return (this.tenantId.ToString() + "|" + this.callId + "|" + this.version.ToString() + "|" + this.type.ToString() + "|" + this.lastModifiedDateTime.ToString() + "|" + this.startDateTime.ToString() + "|" + this.endDateTime.ToString()).GetHashCode();
        }
    }
}
