/*
 * Records which users shared a call. For each call, one CallDataInteraction row is written per
 * ordered pair of user participants, keyed by period, tenant, date and both users' object ids.
 * Persists fills the call-level fields once: the daily period, the local start date, a 1/0 count
 * for the call type and, for peer-to-peer calls, per-modality seconds. It then walks the pairs,
 * reusing one instance and calling AddSourceUser and AddTargetUser to overwrite the user fields
 * and organizer flags before each TryInsertOrUpdate. IsOrganizer reads the call and type captured
 * by the two-argument constructor, so that constructor must have been used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.Call.Data;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject
{
    public class CallDataInteraction
    {
        /// <summary>
        /// Starts at 0, and Persists sets it to the daily period.
        /// </summary>
        public virtual int period { get; set; } = 0;
        public virtual int tenantId { get; set; }
        public virtual DateTime date { get; set; }

        public virtual String sourceUserTenantidString { get; set; }
        public virtual String sourceUserTenantDomainName { get; set; }
        public virtual String targetUserTenantidString { get; set; }
        public virtual String targetUserTenantDomainName { get; set; }
        public virtual Guid sourceUserObjectId { get; set; }
        public virtual Guid targetUserObjectId { get; set; }

        public virtual int peerToPeerCallCount { get; set; }
        public virtual int groupCallCount { get; set; }
        public virtual int channelMeetingCount { get; set; }
        public virtual int calendarMeetingCount { get; set; }
        /// <summary>
        /// Always returns the sum of the four type counts, because the setter discards any assigned
        /// value. Persists sets at most one count to 1, so the sum is 0 or 1; for example, a group
        /// call gives 0+1+0+0 = 1.
        /// </summary>
        public virtual int totalPartcipantionCount
        {
            get
            {
                return peerToPeerCallCount + groupCallCount + calendarMeetingCount + channelMeetingCount;
            }
            set { }
        }

        /// <summary>
        /// Each source/target pair holds 1 when that user organized the call and 0 otherwise. These
        /// fields are set through IsOrganizer, so only the pair for the call's own type can be 1.
        /// </summary>
        public virtual int peerToPeerSourceUserCallInitiated { get; set; }
        public virtual int peerToPeerTargetUserCallInitiated { get; set; }


        public virtual int groupCallSourceUserCallInitiated { get; set; }
        public virtual int groupCallTargetUserCallInitiated { get; set; }


        public virtual int channelMeetingSourceUserCallInitiated { get; set; }
        public virtual int channelMeetingTargetUserCallInitiated { get; set; }

        public virtual int calendarMeetingSourceUserCallInitiated { get; set; }
        public virtual int calendarMeetingTargetUserCallInitiated { get; set; }


        /// <summary>
        /// Filled only for peer-to-peer calls; for other calls they stay at 0.
        /// </summary>
        public virtual long peerToPeerAudioSec { get; set; }
        public virtual long peerToPeerVideoSec { get; set; }
        public virtual long peerToPeerVbssSec { get; set; }
        public virtual long peerToPeerScreenSharingSec { get; set; }
        public virtual long peerToPeerDataSec { get; set; }
        public virtual long peerToPeerTotalSec { get; set; }

        public virtual CallRecord1 call { get; set; }
        public virtual CallType thisType { get; set; }
        public CallDataInteraction(int tenantId, CallRecord1 call)
        {
            this.tenantId = tenantId;
            this.call = call;
            // The type is computed once here, and every count and organizer flag is compared
            // against this cached value.
            this.thisType = call.GetCallType();
        }
        public CallDataInteraction()
        {
        }

        public virtual int TotalMeetingCount { get; set; }

        public virtual String GetTableName()
        {
            return CallDataInteractionMap.tableName;
        }

        /// <summary>
        /// Equality uses only the five key fields, so instances that differ in counts or seconds
        /// still compare equal.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj == null)
                return false;
            CallDataInteraction other = (CallDataInteraction)obj;
            if (period == other.period &&
                tenantId == other.tenantId &&
                date == other.date &&
                sourceUserObjectId == other.sourceUserObjectId &&
                targetUserObjectId == other.targetUserObjectId)
                return true;
            return false;
        }

        /// <summary>
        /// Joins the same five fields as Equals with "|" separators and hashes that string, so
        /// equal instances get equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            return (period.ToString() +
                "|" + tenantId.ToString() +
                "|" + date.ToString() +
                "|" + sourceUserObjectId.ToString() +
                "|" + targetUserObjectId.ToString()).GetHashCode();
        }


        public static void Persists(int tenantId, CallRecord1 call, Dictionary<String, Dictionary<Modality, List<DurationTime>>> userModalityDurationListCache)
        {
            var participantList = call.participants_v2;
            CallDataInteraction callInteractionData = new CallDataInteraction(tenantId, call);
            callInteractionData.period = (int)PeriodType.Daily;
            callInteractionData.date = call.startDateTime.ToLocalTime();

            // At most one of these four is 1. A call of any other type leaves all four at 0.
            callInteractionData.peerToPeerCallCount = callInteractionData.thisType == CallType.PeerToPeer ? 1 : 0;
            callInteractionData.groupCallCount = callInteractionData.thisType == CallType.GroupCall ? 1 : 0;
            callInteractionData.channelMeetingCount = callInteractionData.thisType == CallType.ChannelMeeting1 ? 1 : 0;
            callInteractionData.calendarMeetingCount = callInteractionData.thisType == CallType.Meeting1 ? 1 : 0;
            callInteractionData.TotalMeetingCount = callInteractionData.channelMeetingCount + callInteractionData.calendarMeetingCount;

            if (callInteractionData.thisType == CallType.PeerToPeer)
            {
                var modalities = call.GetModalities();
                // Every modality present is credited with the whole call length. For example, a
                // 300-second audio and video call stores 300 for audio, 300 for video and 300 in
                // total, so the modality values can add up to more than the total.
                var totalSecs = CallDataCollector.TimeDifferenceInSecs(call.startDateTime, call.endDateTime);
                callInteractionData.peerToPeerAudioSec = modalities.HasFlag(Modality.Audio) ? totalSecs : 0;
                callInteractionData.peerToPeerVideoSec = modalities.HasFlag(Modality.Video) ? totalSecs : 0;
                callInteractionData.peerToPeerVbssSec = modalities.HasFlag(Modality.VideoBasedScreenSharing) ? totalSecs : 0;
                callInteractionData.peerToPeerScreenSharingSec = modalities.HasFlag(Modality.ScreenSharing) ? totalSecs : 0;
                callInteractionData.peerToPeerDataSec = modalities.HasFlag(Modality.Data) ? totalSecs : 0;
                callInteractionData.peerToPeerTotalSec = totalSecs;
            }



            // The inner loop starts at j = i + 1, so each unordered pair is visited once; 3 user
            // participants give 3 pairs and 6 writes. Participants whose identity has no user are
            // skipped.
            for (int i = 0; i < participantList.Count; i++)
            {
                if (!isUser(participantList[i])) continue;
                for (int j = i + 1; j < participantList.Count; j++)
                {
                    if (!isUser(participantList[j])) continue;

                    // Ordering by Guid puts the smaller id first, so the first write for a pair
                    // has the smaller Guid as source whatever the participant order. GetGuid
                    // parses with new Guid, which throws on text that is not a Guid and ends
                    // Persists.
                    var tempList = new List<CallRecord1.IdentitySet>{ participantList[i].identity, participantList[j].identity }.OrderBy(g => GetGuid(g));

                    // Because isUser already required a user, this only drops pairs where a user
                    // id parses to Guid.Empty.
                    if (tempList.Any(x => GetGuid(x) == Guid.Empty))
                        continue;

                    // Two writes per pair store the interaction in both directions, so either user
                    // can be found as the source. The same instance is changed between writes, so
                    // each Add call must come before its insert.
                    callInteractionData.AddSourceUser(tempList.First());
                    callInteractionData.AddTargetUser(tempList.Last());
                    DBService.TryInsertOrUpdate(callInteractionData);

                    callInteractionData.AddSourceUser(tempList.Last());
                    callInteractionData.AddTargetUser(tempList.First());
                    DBService.TryInsertOrUpdate(callInteractionData);
                }
            }
        }

        /// <summary>
        /// Overwrites every source-side field, so nothing from the previous pair carries over. The
        /// return value is always true.
        /// </summary>
        private bool AddSourceUser(CallRecord1.IdentitySet identitySet)
        {
            sourceUserTenantidString = identitySet.GetSingleIdentity().tenantId;
            sourceUserTenantDomainName = identitySet.GetUserDomainName();
            sourceUserObjectId = GetGuid(identitySet);

            peerToPeerSourceUserCallInitiated = this.IsOrganizer(sourceUserObjectId, CallType.PeerToPeer);
            groupCallSourceUserCallInitiated = this.IsOrganizer(sourceUserObjectId, CallType.GroupCall);
            channelMeetingSourceUserCallInitiated = this.IsOrganizer(sourceUserObjectId, CallType.ChannelMeeting1);
            calendarMeetingSourceUserCallInitiated = this.IsOrganizer(sourceUserObjectId, CallType.Meeting1);
            return true;
        }

        private bool AddTargetUser(CallRecord1.IdentitySet identitySet)
        {
            targetUserTenantidString = identitySet.GetSingleIdentity().tenantId;
            targetUserTenantDomainName = identitySet.GetUserDomainName();
            targetUserObjectId = GetGuid(identitySet);

            peerToPeerTargetUserCallInitiated = this.IsOrganizer(targetUserObjectId, CallType.PeerToPeer);
            groupCallTargetUserCallInitiated = this.IsOrganizer(targetUserObjectId, CallType.GroupCall);
            channelMeetingTargetUserCallInitiated = this.IsOrganizer(targetUserObjectId, CallType.ChannelMeeting1);
            calendarMeetingTargetUserCallInitiated = this.IsOrganizer(targetUserObjectId, CallType.Meeting1);
            return true;
        }

        /// <summary>
        /// Returns 1 or 0 so the result can be summed as a count of calls organised. An organizer
        /// without a user identity gives 0.
        /// </summary>
        public virtual int IsOrganizer(Guid userId, CallType type)
        {
            if (type != this.thisType)
                return 0;
            // Guid.ToString() yields the lowercase hyphenated form, so the organizer id must match
            // that exact text. A null organizer user makes the right side null, giving 0.
            return userId.ToString() == call.organizer_v2.identity.user?.id ? 1 : 0;
        }

        private static bool isUser(CallRecord1.IdentitySetV2 identitySet)
        {
            // Tests the nested identity's user, so participants with only non-user identities
            // count as non-users.
            return identitySet.identity.user != null;
        }

        /// <summary>
        /// Returns Guid.Empty when there is no user, and Persists skips any pair containing Empty.
        /// </summary>
        static private Guid GetGuid(CallRecord1.IdentitySet identitySet)
        {
            if (identitySet.user != null)
                return new Guid(identitySet.user.id);
            else
                return Guid.Empty;
        }
    }
}
