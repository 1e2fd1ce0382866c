/*
 * Turns one finished call's per-user session statistics into per-user summary rows and
 * bulk-inserts them. Persist walks the session cache keyed by user id and picks each user's
 * flagged session to seed the row. It then adds up counts and flags from every session and segment
 * through ApplyAudioVolumeEventRatio and ApplyWifiStrength. An external organizer who has no row
 * of their own gets a minimal one. Create fills the five fields that Equals and GetHashCode treat
 * as the row's identity: period, tenant, user, call type and call date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject
{
    /// <summary>
    /// One summary row per user per call; the int fields are either per-session counters or 0/1
    /// presence flags, depending on how Persist fills them.
    /// </summary>
    public class AggregatedUserCallCount
    {
        /// <summary>
        /// Always 0 for rows built by Create.
        /// </summary>
        public virtual int period { get; set; }

        public virtual int tenantId { get; set; }

        public virtual string userId { get; set; }

        /// <summary>
        /// Holds the call type enum as an int, set by Create from call.GetCallType().
        /// </summary>
        public virtual int type { get; set; }

        /// <summary>
        /// Call start converted to local time by Create; part of the row identity.
        /// </summary>
        public virtual DateTime date { get; set; }
        public virtual int totalCallInitiated { get; set; }
        public virtual int totalCallParticipated { get; set; }
        public virtual long avgTimePerCall { get; set; }
        public virtual long timeSpentInSecs { get; set; }
        public virtual int initiatedToExternalUsersCallCount { get; set; }
        public virtual int participationCountByExternalPresence { get; set; }
        public virtual int participationCountByExternalInitiatedcalls { get; set; }
        public virtual long initiatedtoExternalTimeInSecs { get; set; }
        public virtual long participatedinExternalTimeInSecs { get; set; }
        public virtual long participatedInExternalInitiatedTimeInSecs { get; set; }
        public virtual long audioTimeInSecs { get; set; }
        public virtual long videoTimeInSecs { get; set; }
        public virtual long videoBasedScreenSharingTimeInSecs { get; set; }
        public virtual long screenSharingTimeInSecs { get; set; }
        public virtual long dataTimeInSecs { get; set; }
        public virtual int audioPoorSessions { get; set; }
        public virtual int audioGoodSessions { get; set; }
        public virtual int audioUnknownSessions { get; set; }
        public virtual int videoPoorSessions { get; set; }
        public virtual int videoGoodSessions { get; set; }
        public virtual int videoUnknownSessions { get; set; }
        public virtual int vbssPoorSessions { get; set; }
        public virtual int vbssGoodSessions { get; set; }
        public virtual int vbssUnknownSessions { get; set; }
        public virtual int voiceCallCount { get; set; }
        public virtual int missedCallCount { get; set; }
        public virtual int failedSessionCount { get; set; }
        public virtual int midCallFailedSessionCount { get; set; }
        public virtual int setupFailedSessionCount { get; set; }

        public virtual int wifiSessionCount { get; set; }
        public virtual int wiredSessionCount { get; set; }
        public virtual int mobileNetworkSessionCount { get; set; }
        public virtual int tunnelSessionCount { get; set; }


        public virtual int androidSessionCount { get; set; }
        public virtual int hololensSesionCount { get; set; }
        public virtual int iosSessionCount { get; set; }
        public virtual int ipPhoneSessionCount { get; set; }
        public virtual int macOsSessionCount { get; set; }
        public virtual int roomSystemSessionCount { get; set; }
        public virtual int surfaceHubSessionCount { get; set; }
        public virtual int webSessionCount { get; set; }
        public virtual int windowsSessionCount { get; set; }

        /// <summary>
        /// Presence flags, not counts: ApplyWifiStrength sets a bucket to 1 and never clears it, so
        /// one row can have several buckets set when segments differ.
        /// </summary>
        public virtual int wifiStrength1_10 { get; set; }
        public virtual int wifiStrength11_20 { get; set; }
        public virtual int wifiStrength21_50 { get; set; }
        public virtual int wifiStrength51_100 { get; set; }

        /// <summary>
        /// Presence flags set to 1 once any session reports the band; later sessions without the
        /// band keep the earlier value.
        /// </summary>
        public virtual int wifiBandFrequency24GHz { get; set; }
        public virtual int wifiBandFrequency50GHz { get; set; }
        public virtual int wifiBandFrequency60GHz { get; set; }

        /// <summary>
        /// Counts of sessions whose mute or zero-volume ratio, taken as a percentage, falls in the
        /// named range; see ApplyAudioVolumeEventRatio.
        /// </summary>
        public virtual int audioMuteEventSessionCount11_50 { get; set; }
        public virtual int audioMuteEventSessionCount51_100 { get; set; }
        public virtual int audioZeroVolumeEventSessionCount11_50 { get; set; }
        public virtual int audioZeroVolumeEventSessionCount51_100 { get; set; }

        /// <summary>
        /// 1 only when the call is peer-to-peer and this user was not the organizer.
        /// </summary>
        public virtual int oneOnOneReceivedCallCount { get; set; }

        public virtual string GetTableName()
        {
            return AggregatedUserCallCountMap.tableName;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            else
            {
                AggregatedUserCallCount inst = (AggregatedUserCallCount)obj;
                // Identity is the five key fields only; every metric field is ignored. An argument
                // of any other type makes the cast above throw instead of returning false.
                if (this.period == inst.period && this.tenantId == inst.tenantId && this.userId == inst.userId && this.type == inst.type && this.date == inst.date)
                    return true;
                else
                    return false;
            }

        }
        public override int GetHashCode()
        {
            // Joins the same five key fields as Equals, so equal rows hash equally; e.g. user
            // "u1", tenant 5, period 0, type 1 gives "u1|5|0|1|" followed by the date's text.
            return (this.userId + "|" + this.tenantId.ToString() + "|" + this.period.ToString() + "|" + this.type.ToString() + "|" + this.date.ToString()).GetHashCode();
        }


        /// <summary>
        /// statsCache maps a user id to that user's sessions. Each qualifying user gets one row,
        /// and the organizer may get one more. All rows go to the database in a single bulk insert
        /// at the end. Nothing is written for users that fail the filter.
        /// </summary>
        internal static void Persist(int tenantId, Zalmevan.Office365.MicrosoftTeam.Call.Data.CallRecord1 call, Dictionary<string, Dictionary<string, CallSession>> statsCache, OverallCallStat overallCallStat)
        {
            var aggregatedUserCallCountdata = new Dictionary<string, AggregatedUserCallCount>();

            foreach (KeyValuePair<string, Dictionary<string, CallSession>> data in statsCache)
            {
                // Picks the first session flagged forUniqueParticipant == 1 as the user's
                // representative session; a non-empty inner dictionary with no such entry makes
                // First throw. A null inner dictionary yields null here and is stopped by the
                // Count check below.
                var lastSegment = data.Value?.Where(x => x.Value.forUniqueParticipant == 1).First().Value;
                // Only internal users (isExternalUser not 1) with userType 1 whose session comes
                // from a client agent get a row.
                if (data.Value?.Count > 0 && lastSegment.isExternalUser != 1 && lastSegment.userType == 1 && lastSegment.isClientAgentSession)
                {
                    // Assigning by key means a repeated user id would replace the earlier row
                    // rather than add a second.
                    aggregatedUserCallCountdata[data.Key] = Create(tenantId, call);
                    var auccd = aggregatedUserCallCountdata[data.Key];
                    auccd.userId = data.Key;
                    auccd.totalCallParticipated = 1;
                    auccd.avgTimePerCall = lastSegment.userCallDurationInSecs;
                    auccd.timeSpentInSecs = lastSegment.userCallDurationInSecs;
                    // Peer-to-peer plus isOrganizer == 0 gives 1; any other call type or an
                    // organizer gives 0.
                    auccd.oneOnOneReceivedCallCount = (call.GetCallType() != Call.Data.CallType.PeerToPeer || lastSegment.isOrganizer != 0) ? 0 : 1;
                    auccd.audioTimeInSecs = lastSegment.userAudioTimeInSecs;
                    auccd.videoTimeInSecs = lastSegment.userVideoTimeInSecs;
                    auccd.videoBasedScreenSharingTimeInSecs = lastSegment.userVideoBasedScreenSharingTimeInSecs;
                    auccd.dataTimeInSecs = lastSegment.userDataTimeInSecs;
                    auccd.screenSharingTimeInSecs = lastSegment.userScreenSharingTimeInSecs;
                    // A quality value of 8 counts as a good session and 2 as a poor one; any other
                    // value sets neither, and the unknown-session fields are left at 0.
                    auccd.audioGoodSessions = (lastSegment.audioQuality == 8) ? 1 : 0;
                    auccd.audioPoorSessions = (lastSegment.audioQuality == 2) ? 1 : 0;
                    auccd.videoGoodSessions = (lastSegment.videoQuality == 8) ? 1 : 0;
                    auccd.videoPoorSessions = (lastSegment.videoQuality == 2) ? 1 : 0;
                    auccd.vbssGoodSessions = (lastSegment.videoBasedScreenSharingQuality == 8) ? 1 : 0;
                    auccd.vbssPoorSessions = (lastSegment.videoBasedScreenSharingQuality == 2) ? 1 : 0;
                    // Copies the organizer flag directly, so an organizer gets 1 and other users
                    // 0.
                    auccd.totalCallInitiated = lastSegment.isOrganizer;
                    // Both the count and the time below need this user to be the organizer and an
                    // external user to have joined; otherwise both stay 0.
                    auccd.initiatedToExternalUsersCallCount = lastSegment.isOrganizer == 1 && overallCallStat.isExternalUserParticipatedinacall == 1 ? 1 : 0;
                    auccd.initiatedtoExternalTimeInSecs = lastSegment.isOrganizer == 1 && overallCallStat.isExternalUserParticipatedinacall == 1 ? lastSegment.userCallDurationInSecs : 0;
                    if (overallCallStat.isExternalUserParticipatedinacall == 1)
                    {
                        auccd.participationCountByExternalPresence = 1;
                        // Uses the segment's callDurationInSecs, falling back to 0 when it is
                        // null, rather than the user's own duration used elsewhere.
                        auccd.participatedinExternalTimeInSecs = (long)(lastSegment?.callDurationInSecs ?? 0);
                    }
                    // Credits the user with joining an externally organized call only when the
                    // organizer's identity type is not 1.
                    if (overallCallStat.isOrganizerIsExternal == 1 && overallCallStat.organizerUserIdentityType != 1)
                    {
                        auccd.participationCountByExternalInitiatedcalls = 1;
                        auccd.participatedInExternalInitiatedTimeInSecs = lastSegment.userCallDurationInSecs;
                    }
                    // Unlike the fields above, which come from the single representative session,
                    // these totals add up over every session the user had in the call.
                    foreach (var session in data.Value)
                    {
                        var segment = session.Value;

                        // Reassigned on each pass, so it stays 1 no matter how many sessions the
                        // user had.
                        auccd.totalCallParticipated = 1;
                        auccd.missedCallCount += segment.isMissedCall;
                        auccd.voiceCallCount += segment.isVoiceMail;
                        auccd.failedSessionCount += segment.isFailedSession;
                        // Counts sessions by failure stage, checked as flags. A session whose
                        // stage has both flags set is counted in both fields.
                        auccd.midCallFailedSessionCount += ((Call.Data.FailureStage)segment.failureInfoStage).HasFlag(Call.Data.FailureStage.Midcall) ? 1 : 0;
                        auccd.setupFailedSessionCount += ((Call.Data.FailureStage)segment.failureInfoStage).HasFlag(Call.Data.FailureStage.CallSetup) ? 1 : 0;
                        // Each connection type is tested separately, so one session can add to
                        // several network counters.
                        auccd.wifiSessionCount += ((Call.Data.NetworkConnectionType)segment.networkConnectionTypesCombinedEnum).HasFlag(Call.Data.NetworkConnectionType.Wifi) ? 1 : 0;
                        auccd.wiredSessionCount += ((Call.Data.NetworkConnectionType)segment.networkConnectionTypesCombinedEnum).HasFlag(Call.Data.NetworkConnectionType.Wired) ? 1 : 0;
                        auccd.mobileNetworkSessionCount += ((Call.Data.NetworkConnectionType)segment.networkConnectionTypesCombinedEnum).HasFlag(Call.Data.NetworkConnectionType.Mobile) ? 1 : 0;
                        auccd.tunnelSessionCount += ((Call.Data.NetworkConnectionType)segment.networkConnectionTypesCombinedEnum).HasFlag(Call.Data.NetworkConnectionType.Tunnel) ? 1 : 0;

                        // Sets the flag to 1 when this session has the band; otherwise keeps
                        // whatever an earlier session set.
                        auccd.wifiBandFrequency24GHz = ((Call.Data.WifiBand)segment.wifiBand).HasFlag(Call.Data.WifiBand.Frequency24GHz) ? 1 : auccd.wifiBandFrequency24GHz;
                        auccd.wifiBandFrequency50GHz = ((Call.Data.WifiBand)segment.wifiBand).HasFlag(Call.Data.WifiBand.Frequency50GHz) ? 1 : auccd.wifiBandFrequency50GHz;
                        auccd.wifiBandFrequency60GHz = ((Call.Data.WifiBand)segment.wifiBand).HasFlag(Call.Data.WifiBand.Frequency60GHz) ? 1 : auccd.wifiBandFrequency60GHz;

                        // One session can add to several platform counters if its platform value
                        // has more than one matching flag.
                        auccd.androidSessionCount += ((Call.Data.ClientPlatform)segment.userAgentPlatformInt).HasFlag(Call.Data.ClientPlatform.Android) ? 1 : 0;
                        auccd.hololensSesionCount += ((Call.Data.ClientPlatform)segment.userAgentPlatformInt).HasFlag(Call.Data.ClientPlatform.HoloLens) ? 1 : 0;
                        auccd.iosSessionCount += ((Call.Data.ClientPlatform)segment.userAgentPlatformInt).HasFlag(Call.Data.ClientPlatform.IOS) ? 1 : 0;
                        auccd.ipPhoneSessionCount += ((Call.Data.ClientPlatform)segment.userAgentPlatformInt).HasFlag(Call.Data.ClientPlatform.IpPhone) ? 1 : 0;
                        auccd.macOsSessionCount += ((Call.Data.ClientPlatform)segment.userAgentPlatformInt).HasFlag(Call.Data.ClientPlatform.MacOS) ? 1 : 0;
                        auccd.roomSystemSessionCount += ((Call.Data.ClientPlatform)segment.userAgentPlatformInt).HasFlag(Call.Data.ClientPlatform.RoomSystem) ? 1 : 0;
                        auccd.surfaceHubSessionCount += ((Call.Data.ClientPlatform)segment.userAgentPlatformInt).HasFlag(Call.Data.ClientPlatform.SurfaceHub) ? 1 : 0;
                        auccd.webSessionCount += ((Call.Data.ClientPlatform)segment.userAgentPlatformInt).HasFlag(Call.Data.ClientPlatform.Web) ? 1 : 0;
                        auccd.windowsSessionCount += ((Call.Data.ClientPlatform)segment.userAgentPlatformInt).HasFlag(Call.Data.ClientPlatform.Windows) ? 1 : 0;

                        // Adds at most one to each mute and zero-volume bucket per session.
                        auccd.ApplyAudioVolumeEventRatio(segment.audioMuteEventRatio, segment.audioRenderZeroVolumeEventRatio);

                        foreach (var callSegment in segment.segments)
                        {
                            // The user's Wi-Fi strength is read from the caller side or the callee
                            // side, depending on which end of the segment they are; segments where
                            // they are neither are skipped.
                            if (auccd.userId == callSegment.callerId)
                            {
                                auccd.ApplyWifiStrength(callSegment.wifiSignalStrength_clr);
                            }
                            else if (auccd.userId == callSegment.calleeId)
                            {
                                auccd.ApplyWifiStrength(callSegment.wifiSignalStrength_cle);
                            }
                        }
                    }
                }
            }

            // An external organizer whose identity type is not 1, and who has no row from the
            // loop, gets a row carrying only initiation data and no participation metrics.
            if (overallCallStat.isOrganizerIsExternal != 0 && !aggregatedUserCallCountdata.ContainsKey(overallCallStat.organizerId) && overallCallStat.organizerUserIdentityType != 1)
            {
                aggregatedUserCallCountdata[overallCallStat.organizerId] = Create(tenantId, call);
                aggregatedUserCallCountdata[overallCallStat.organizerId].userId = overallCallStat.organizerId;
                aggregatedUserCallCountdata[overallCallStat.organizerId].totalCallInitiated = 1;
                // Stores the flag (1 or 0) in the initiated-to-external call count field.
                aggregatedUserCallCountdata[overallCallStat.organizerId].initiatedToExternalUsersCallCount = overallCallStat.isExternalUserParticipatedinacall == 1 ? 1 : 0;
            }
            // Sends the rows of the dictionary, one per user id, to the database in one call.
            DBService.BulkInsert<AggregatedUserCallCount>(aggregatedUserCallCountdata.Select(x => x.Value)?.ToList(), true);
        }

        /// <summary>
        /// Converts each ratio to a whole percentage and adds one to its bucket. 0.35 gives 35 and
        /// lands in the 11–50 bucket; 0.105 truncates to 10 and is ignored. Values up to 10 or
        /// above 100 change nothing.
        /// </summary>
        public virtual void ApplyAudioVolumeEventRatio(double? muteevent, double? zeroVolumeEvent)
        {
            if (!muteevent.HasValue && !zeroVolumeEvent.HasValue)
            {
                return;
            }
            if (muteevent.HasValue)
            {
                // The cast truncates toward zero, so 0.509 becomes 50 and stays in the lower
                // bucket.
                var count = (int)(muteevent * 100);
                if (count > 10)
                {
                    if (count <= 50)
                    {
                        this.audioMuteEventSessionCount11_50 += 1;
                    }
                    else if (count <= 100)
                    {
                        this.audioMuteEventSessionCount51_100 += 1;
                    }
                }
            }
            if (zeroVolumeEvent.HasValue)
            {
                var count = (int)(zeroVolumeEvent * 100);
                // This return and the one below end the whole method, which only works because the
                // zero-volume check is the last step.
                if (count <= 10)
                {
                    return;
                }
                else if (count <= 50)
                {
                    this.audioZeroVolumeEventSessionCount11_50 += 1;
                }
                else if (count <= 100)
                {
                    this.audioZeroVolumeEventSessionCount51_100 += 1;
                }
                else
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Sets one presence flag for the first range that holds the value. For example, 15 sets
        /// wifiStrength11_20. Null, 0 and values above 100 are ignored, while negative values pass
        /// every check down to the first and land in the 1–10 range.
        /// </summary>
        public virtual void ApplyWifiStrength(int? wifiStrength)
        {
            if (wifiStrength == null || wifiStrength == 0)
                return;

            if (wifiStrength <= 10)
            {
                this.wifiStrength1_10 = 1;
                return;
            }
            if (wifiStrength <= 20)
            {
                this.wifiStrength11_20 = 1;
                return;
            }
            if (wifiStrength <= 50)
            {
                this.wifiStrength21_50 = 1;
                return;
            }
            if (wifiStrength <= 100)
            {
                this.wifiStrength51_100 = 1;
                return;
            }
        }

        /// <summary>
        /// Fills only the identity fields; every metric starts at 0 and is set by Persist.
        /// </summary>
        private static AggregatedUserCallCount Create(int tenantId, Zalmevan.Office365.MicrosoftTeam.Call.Data.CallRecord1 call)
        {
            var callCntSummary = new AggregatedUserCallCount();
            callCntSummary.tenantId = tenantId;
            callCntSummary.period = 0;
            callCntSummary.type = (int)call.GetCallType();
            // ToLocalTime uses the server's time zone, so the stored date and the row identity
            // depend on where this runs.
            callCntSummary.date = call.startDateTime.ToLocalTime();

            return callCntSummary;
        }
    }
}
