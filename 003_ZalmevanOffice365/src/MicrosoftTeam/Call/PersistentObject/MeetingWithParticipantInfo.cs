/*
 * Records one row per participant of a meeting or channel-meeting call. Persist skips every other
 * call type. For each participant it builds an entity, sets tenant, meeting and channel ids,
 * copies identity details through Populate, and inserts the entity. Populate marks a participant
 * as external when its tenant id string is present and differs from the tenant's scope GUID
 * string. The duration view joins this table to call sessions by tenant, meeting and participant
 * id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.MicrosoftTeam.Call.Data;
using System.Diagnostics.CodeAnalysis;
using Zalmevan.Office365.Operations.Setup.Tenant;
using static Zalmevan.Office365.MicrosoftTeam.Call.Data.CallRecord1;
using Zalmevan.ProductCore.Essentials.Caching;

namespace Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject
{
    public class MeetingWithParticipantInfo
    {
        public virtual int TenantId { get; set; }
        public virtual string meetingId { get; set; }
        public virtual string channelId { get; set; }
        public virtual int meetingType { get; set; }
        public virtual string participantId { get; set; }
        public virtual int isParticipantIsExternal { get; set; }
        public virtual int participantIdentityType { get; set; }
        public virtual string participantDisplayName { get; set; }
        public virtual int participantUserType { get; set; }
        public virtual string participantTenantIdString { get; set; }
        public virtual string participantTenantDomainName { get; set; }

        public virtual bool isServiceUserAgent { get; set; }
        public virtual bool isClientUserAgent { get; set; }

        public virtual string GetTableName()
        {
            return MeetingWithParticipantInfoMap.tableName;
        }
        /// <summary>
        /// Same five-field equality as the duration view row. It also casts without a type check.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            MeetingWithParticipantInfo that = (MeetingWithParticipantInfo)obj;
            if (TenantId == that.TenantId && meetingId == that.meetingId && meetingType == that.meetingType && participantId == that.participantId && participantUserType == that.participantUserType)
                return true;
            return false;
        }
        public override int GetHashCode()
        {

            return string.Join("|", new List<Object> { TenantId, meetingId, meetingType, participantId }).GetHashCode();

        }
        /// <summary>
        /// Reads TenantId for the external check, so TenantId must be set before this runs; Persist
        /// does that.
        /// </summary>
        public virtual void Populate(IdentitySetV2 identitySet)
        {
            var identity = identitySet.identity.GetSingleIdentity();
            participantId = identitySet.id;
            participantDisplayName = identity.displayName;
            participantUserType =(int)identitySet.GetIdentityType();

            isServiceUserAgent = identitySet.identity.isServiceUserAgent;
            isClientUserAgent = identitySet.identity.isClientUserAgent;

            participantTenantIdString = identity.tenantId;
            participantTenantDomainName = identitySet.identity.GetUserDomainName();


            // This is an exact string comparison against Guid.ToString, which produces lowercase
            // hyphenated text. A null tenant id string leaves isParticipantIsExternal at 0.
            if (participantTenantIdString != null && participantTenantIdString != ScopeInfoCache<TenantInfo>.GetScopeGuid(TenantId).ToString())
                isParticipantIsExternal = 1;
        }

        [SuppressMessage("Style", "IDE0060", Justification = "Intentionally retained")]
        internal static void Persist(int tenantId, CallRecord1 call, Dictionary<string, Dictionary<string, CallSession>> statsCache, OverallCallStat overallCallStat)
        {
            var callType = call.GetCallType();
            // Calls of any other type return without writing anything.
            if (callType != CallType.Meeting1 && callType != CallType.ChannelMeeting1)
                return;
            // Each entry in participants_v2 produces its own inserted row.
            foreach (IdentitySetV2 participant in call.participants_v2)
            {

                MeetingWithParticipantInfo meeting = new MeetingWithParticipantInfo();
                meeting.TenantId = tenantId;
                meeting.meetingId= call.GetMeetingId();
                meeting.channelId = call.GetChannelId();
                meeting.meetingType = (int)callType ;
                
                meeting.Populate(participant);
                DBService.Insert(meeting);

            }

        }
    }
    public class MeetingWithParticipantInfoMap
    {
        /// <summary>
        /// The duration view's SQL selects and joins on this name.
        /// </summary>
        public static string tableName = "o365_call_record_" + StringUtil.CamelCaseToUnderscroreCase(typeof(MeetingWithParticipantInfo).Name);
    }
}
