/*
 * Turns a finished call record into attendance rows, one per participant per session interval, and
 * stores them through NHibernate. The static Persist goes through each participant that is not a
 * service agent and looks up that user's session intervals in the modality-times cache. For every
 * interval it builds a row from the call, the participant identity and the user's session stats
 * within that interval, then inserts or updates it. tenantId must be set before Populate runs,
 * because the principal-name lookup and the external check both read it. The mapping class sets
 * the table name and a six-column composite key, which Equals also compares.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.Call.Data;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.SqlCommand;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject
{
    /// <summary>
    /// One row of the report: a single join-to-leave interval of one user in one call. It carries
    /// call-level fields, identity fields, and quality and time figures aggregated from sessions.
    /// </summary>
    public class CallRecordAttendanceReport
    {
        public virtual int tenantId { get; set; }
        /// <summary>
        /// Derived from the cache on every read and never stored; the empty setter only lets it
        /// behave like a normal property. Populate(identitySet) compares it as a string with the
        /// participant's tenant id to flag external users.
        /// </summary>
        public virtual string tenantidString { get { return ScopeInfoCache<TenantInfo>.GetScopeGuid(tenantId).ToString(); } set { } }
        public virtual string callId { get; set; }
        public virtual DateTime callStartTime { get; set; }
        public virtual DateTime callEndTime { get; set; }
        public virtual int? version { get; set; }        
        public virtual string joinWeburl { get; set; }
        public virtual string joinWebUrlWithoutQuery { get; set; }
        public virtual string chatId { get; set; }
        public virtual string meetingId { get; set; }
        public virtual string channelId { get; set; }
        public virtual int callType { get; set; }
        public virtual string userTenantIdString { get; set; }
        public virtual string usertenantDomainName { get; set; }
        public virtual int userTenantId { get; set; }
        /// <summary>
        /// Set by the static Persist to 1 when userId equals the organizer's user id, otherwise 0.
        /// </summary>
        public virtual int isUserIsOrganizer { get; set; }
        public virtual string userId { get; set; }
        public virtual Guid userGuid { get; set; }
        public virtual string userDisplayName { get; set; }
        public virtual string userPrincipalName { get; set; }
        public virtual int userType { get; set; }
        /// <summary>
        /// 1 when the participant names a tenant other than the owning tenant; otherwise it stays
        /// 0.
        /// </summary>
        public virtual int isExternal { get; set; }
        /// <summary>
        /// 1 only when the participant carries no tenant id; external and same-tenant users both
        /// keep 0.
        /// </summary>
        public virtual int userIdentityType { get; set; }
        public virtual DateTime joinDateTime { get; set; }
        public virtual DateTime endDateTime { get; set; }
        /// <summary>
        /// Seconds of this one interval. userTotalDurationInSecs is computed from all of the user's
        /// session intervals, so every row for a user repeats the same total.
        /// </summary>
        public virtual long durationInSecs { get; set; }
        public virtual long userTotalDurationInSecs { get; set; }
        /// <summary>
        /// These numeric fields collect bit flags by OR across every applied segment, so they
        /// record which kinds were seen, not how many.
        /// </summary>
        public virtual long networkConnectionTypeUsed { get; set; }
        public virtual long platformUsed { get; set; }
        public virtual int feedBackRating { get; set; }
        public virtual string feedBackTexts { get; set; }
        public virtual int modalities { get; set; }
        public virtual string deviceNames { get; set; }
        public virtual string deviceDrivers { get; set; }
        public virtual int audioQuality { get; set; }
        public virtual int videoQuality { get; set; }
        public virtual int videoBasedScreenSharingQuality { get; set; }
        /// <summary>
        /// Summed from session stats in ApplySessionsStat; each value is cast to int before it is
        /// added.
        /// </summary>
        public virtual int audioSecs { get; set; }
        public virtual int videoSecs { get; set; }
        public virtual int vbssSecs { get; set; }
        public virtual int screenSharingSecs { get; set; }
        public virtual int dataSecs { get; set; }
        public virtual int sessionCount { get; set; }
        public CallRecordAttendanceReport()
        {

        }

        /// <summary>
        /// Sets tenantId before any Populate call, which needs it for the principal-name lookup and
        /// the external-user comparison.
        /// </summary>
        public CallRecordAttendanceReport(int tenantId)
        {
            this.tenantId = tenantId;
        }

        /// <summary>
        /// Writes one row per cached session interval per participant. For example, a user with two
        /// non-null Session intervals gets two rows: each has its own join and end times and
        /// duration, both have the same total, and each row's stats are limited to the sessions
        /// within its own interval.
        /// </summary>
        public static void Persist(int tenantId, CallRecord1 call, Dictionary<string, Dictionary<Modality, List<DurationTime>>> usersWithModalityTimesCache, Dictionary<string, Dictionary<string, CallSession>> stats)
        {
            foreach(var participant in call.participants_v2)
            {
                // Service agents are not attendees and get no rows.
                if (participant.identity.isServiceUserAgent) continue;

                // This first object only resolves userId and the user total; it is never written.
                CallRecordAttendanceReport attendanceReport = new CallRecordAttendanceReport(tenantId);
                attendanceReport.Populate(participant);

                // Participants without a user id, or with no entry in the modality-times cache,
                // produce no rows.
                if (!attendanceReport.userId.IsNotNullOrNonEmpty() || !usersWithModalityTimesCache.ContainsKey(attendanceReport.userId)) continue;
                attendanceReport.userTotalDurationInSecs = CallDataCollector.DateTimeDurationListToSecs(usersWithModalityTimesCache[attendanceReport.userId][Modality.Session]);

                foreach (DurationTime sessionExpesnes in usersWithModalityTimesCache[attendanceReport.userId][Modality.Session])
                {
                    // Null intervals are skipped and add no row.
                    if (sessionExpesnes == null) continue;
                    CallRecordAttendanceReport callRecordAttendanceReport = new CallRecordAttendanceReport(tenantId);
                    callRecordAttendanceReport.Populate(call);
                    callRecordAttendanceReport.Populate(participant);
                    // With the null-conditional chain, an organizer without a user id compares
                    // against null, so the flag is 0, because userId was already checked to be
                    // non-empty.
                    callRecordAttendanceReport.isUserIsOrganizer = (callRecordAttendanceReport.userId == call.organizer_v2.identity?.user?.id) ? 1 : 0;
                    callRecordAttendanceReport.userTotalDurationInSecs = attendanceReport.userTotalDurationInSecs;
                    callRecordAttendanceReport.durationInSecs = CallDataCollector.DateTimeDurationToSecs(sessionExpesnes);
                    // startTime and endTime are nullable; .Value requires both to be set on every
                    // non-null interval.
                    callRecordAttendanceReport.joinDateTime = sessionExpesnes.startTime.Value;
                    callRecordAttendanceReport.endDateTime = sessionExpesnes.endTime.Value;

                    // Picks from the user's per-session stats only those for this interval, so
                    // stats are split the same way as the rows.
                    var usersSessionStats = CallDataCollector.GetSessionsOfUserBySpecificTime(stats[callRecordAttendanceReport.userId], new DurationTime(callRecordAttendanceReport.joinDateTime, callRecordAttendanceReport.endDateTime));
                    // Needs callType, set earlier by Populate(call), because it decides which
                    // sessions' seconds count.
                    callRecordAttendanceReport.ApplySessionsStat(usersSessionStats);

                    // This instance Persist has an empty body; the database write is the following
                    // insert-or-update call.
                    callRecordAttendanceReport.Persist();
                    DBService.TryInsertOrUpdate(callRecordAttendanceReport);
                }
            }
        }

        /// <summary>
        /// Copies call-level fields; the URLs and ids come from extension helpers on the call
        /// record.
        /// </summary>
        public virtual void Populate(CallRecord1 call)
        {
            callId = call.id;
            version = call.version;
            callType = (int)call.GetCallType();
            joinWeburl = call.GetDecodedJoinWebUrl();
            joinWebUrlWithoutQuery = call.GetDecodedJoinWebUrlWithoutQuery();
            chatId = call.GetChatId();
            meetingId = call.GetMeetingId();
            channelId = call.GetChannelId();
            callStartTime = call.startDateTime;
            callEndTime = call.endDateTime;
        }

        public virtual void Persist()
        {

        }

        /// <summary>
        /// Adds the stats of the given sessions into this row. Flags are ORed for every session,
        /// but seconds and sessionCount grow only for sessions not split off a one-to-one session,
        /// or for any session when the call itself is one-to-one. For example, in a group call,
        /// sessions with 30 s of audio (not split) and 45 s (split) give audioSecs 30 and
        /// sessionCount 1.
        /// </summary>
        public virtual void ApplySessionsStat(IEnumerable<CallSession> sessions)
        {
            foreach (var session in sessions)
            {
                // Segment data is read from the caller side or the callee side, depending on which
                // one this user was in the session.
                ApplyAggregatedSegmentInfo(session.segments,session.isCaller);
                modalities |= session.modalities;
                if (!session.isSeparatedFromOneToOneSession || callType == (int)Call.Data.CallType.ONE_TO_ONE)
                {
                    audioSecs += (int)session.userAudioTimeInSecs;
                    videoSecs += (int)session.userVideoTimeInSecs;
                    vbssSecs += (int)session.userVideoBasedScreenSharingTimeInSecs;
                    screenSharingSecs += (int)session.userScreenSharingTimeInSecs;
                    dataSecs += (int)session.userDataTimeInSecs;
                    sessionCount++;
                }
            }
        }

        /// <summary>
        /// Merges one side's segment data into this row: numeric fields are bitwise ORed, and
        /// device names and drivers are gathered as comma-joined distinct values.
        /// </summary>
        public virtual void ApplyAggregatedSegmentInfo(List<CallSegment> segments, bool isCaller)
        {
            // Appends a comma plus val only when val is non-empty, is not already a substring, and
            // the text is under 4000 chars. For example, null then "Mic" gives ",Mic"; then
            // "Speaker" gives ",Mic,Speaker"; "Mic" again leaves it unchanged.
            Func<string, string, string> AppendDistinctString = (str, val) =>
            {
                str = str ?? "";
                if(str.Length < 4000 && val.IsNotNullOrNonEmpty() && !str.Contains(val)) return str + "," + val;
                return str;
            };

            // The caller reads the _clr fields and the callee the _cle fields; for the quality
            // fields, the suffix that ends in that side is used.
            if (isCaller)
            {
                segments.ForEach(x =>
                {
                    networkConnectionTypeUsed |= x.connectionType_clr;
                    platformUsed |= x.callerAgentPlatformInt;
                    feedBackRating |= x.callerFeedbackRating;
                    feedBackTexts = !x.callerFeedbackText.IsNotNullOrNonEmpty() ? feedBackTexts : (feedBackTexts ?? "," + x.callerFeedbackText);
                    deviceNames = AppendDistinctString(deviceNames, x.captureDeviceName_clr);
                    deviceNames = AppendDistinctString(deviceNames, x.renderDeviceName_clr);
                    deviceDrivers = AppendDistinctString(deviceDrivers, x.captureDeviceDriver_clr);
                    deviceDrivers = AppendDistinctString(deviceDrivers, x.renderDeviceDriver_clr);
                    audioQuality |= x.audioQuality_cle_clr;
                    videoQuality |= x.videoQuality_cle_clr;
                    videoBasedScreenSharingQuality |= x.videoBasedScreenSharingQuality_cle_clr;                    
                });
            }
            else
            {
                segments.ForEach(x =>
                {
                    networkConnectionTypeUsed |= x.connectionType_cle;
                    platformUsed |= x.calleeAgentPlatformInt;
                    feedBackRating |= x.calleeFeedbackRating;
                    feedBackTexts = !x.calleeFeedbackText.IsNotNullOrNonEmpty() ? feedBackTexts : (feedBackTexts ?? "," + x.calleeFeedbackText);
                    deviceNames = AppendDistinctString(deviceNames, x.captureDeviceName_cle);
                    deviceNames = AppendDistinctString(deviceNames, x.renderDeviceName_cle);
                    deviceDrivers = AppendDistinctString(deviceDrivers, x.captureDeviceDriver_cle);
                    deviceDrivers = AppendDistinctString(deviceDrivers, x.renderDeviceDriver_cle);
                    audioQuality |= x.audioQuality_clr_cle;
                    videoQuality |= x.videoQuality_clr_cle;
                    videoBasedScreenSharingQuality |= x.videoBasedScreenSharingQuality_clr_cle;
                });
            }
            // Strips the leading comma that each appended value brings, turning ",Mic,Speaker"
            // into "Mic,Speaker".
            feedBackTexts = feedBackTexts?.Trim(',');
            deviceNames = deviceNames?.Trim(',');
            deviceDrivers = deviceDrivers?.Trim(',');
        }

        public virtual void Populate(CallRecord1.IdentitySetV2 identitySet)
        {
            var identity = identitySet.identity.GetSingleIdentity();
            userId = identity.id;
            // An id that is not a Guid does not throw; userGuid gets the fallback value instead.
            userGuid = ExceptionUtil.Try(() => new Guid(userId), new Guid());
            // Cache lookup by tenant and user Guid; any failure, including a non-Guid id, leaves
            // the name null.
            userPrincipalName = ExceptionUtil.JustTry(() => UserIdCache.getUpn(tenantId, new Guid(userId)), null);
            userDisplayName = identity.displayName;
            userType = (int)identitySet.GetIdentityType();
            userTenantIdString = identity.tenantId;
            // Tenant id and domain name are set only when the identity's tenant string parses as a
            // Guid.
            if (Guid.TryParse(userTenantIdString, out Guid userTenantGuid)) 
            {
                // A foreign tenant not known to the cache is stored as -99. A malformed or empty
                // tenant string is treated as no tenant id.
                userTenantId = ScopeInfoCache<TenantInfo>.HasScopeGuid(userTenantGuid) ? ScopeInfoCache<TenantInfo>.GetScopeId(userTenantGuid) : -99;
                usertenantDomainName = identitySet.identity.GetUserDomainName();
            }
            // A plain string comparison with the cached tenant Guid's ToString form, so the tenant
            // string must match that exact text to count as the same tenant.
            if (userTenantIdString.IsNotNullOrNonEmpty() && tenantidString != userTenantIdString)
            {
                isExternal = 1;
                userIdentityType = 0;
            }
            else if (userTenantIdString.IsNullOrEmpty()) 
            {
                userIdentityType = 1;
            }

        }

        public virtual string GetTableName()
        {
            return CallRecordAttendanceReportMap.tableName;
        }

        /// <summary>
        /// Compares the same six fields that the mapping uses as the composite key, so two objects
        /// are equal when they stand for the same database row.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            var other = (CallRecordAttendanceReport)obj;
            if (tenantId == other.tenantId && callId == other.callId && userId == other.userId && userType == other.userType && joinDateTime == other.joinDateTime && endDateTime == other.endDateTime) return true;
            return false;

        }
        public override int GetHashCode()
        {
            return (tenantId.ToString() + "|" + callId + "|" + callType.ToString()+ "|" + userId + "|" + userType.ToString() + "|" + joinDateTime.ToString() + "|" +endDateTime.ToString()).GetHashCode();
        }
    }

    public class CallRecordAttendanceReportMap : ClassMapping<CallRecordAttendanceReport>
    {
        /// <summary>
        /// A fixed prefix plus the class name converted by StringUtil from camel case to underscore
        /// form.
        /// </summary>
        public static string tableName = $"o365_call_record_{StringUtil.CamelCaseToUnderscroreCase(nameof(CallRecordAttendanceReport))}";
        public CallRecordAttendanceReportMap()
        {
            Table(tableName);          

            // The key is one user's interval in one call: tenant, call, user, user type, and join
            // and end times. The static Persist varies only the interval times between a user's
            // rows.
            ComposedId(map =>
            {                
                map.Property(x => x.tenantId);
                map.Property(x => x.callId);                
                map.Property(x => x.userId);
                map.Property(x => x.userType);
                map.Property(x => x.joinDateTime);
                map.Property(x => x.endDateTime);
            });
            // The remaining properties map by name to default columns; tenantidString is left
            // unmapped because it is derived from tenantId.
            Property(x => x.userGuid);           
            Property(x => x.version);
            Property(x => x.userPrincipalName);           
            Property(x => x.callStartTime);
            Property(x => x.callEndTime);            
            // The column length is raised to 4001 rather than left at the default.
            Property(x => x.joinWeburl, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.meetingId);
            Property(x => x.callType);
            Property(x => x.userTenantIdString);
            Property(x => x.usertenantDomainName);
            Property(x => x.userTenantId);
            Property(x => x.isUserIsOrganizer);
            Property(x => x.userDisplayName);
            Property(x => x.isExternal);
            Property(x => x.userIdentityType);
            Property(x => x.durationInSecs);
            Property(x => x.userTotalDurationInSecs);
            Property(x => x.networkConnectionTypeUsed);
            Property(x => x.platformUsed);
            Property(x => x.feedBackRating);
            // Same 4001 length as the join URL column.
            Property(x => x.feedBackTexts, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.modalities);
            Property(x => x.deviceNames);
            Property(x => x.deviceDrivers);
            Property(x => x.audioQuality);
            Property(x => x.videoQuality);
            Property(x => x.videoBasedScreenSharingQuality);
            Property(x => x.audioSecs);
            Property(x => x.videoSecs);
            Property(x => x.vbssSecs);
            Property(x => x.screenSharingSecs);
            Property(x => x.dataSecs);
            Property(x => x.sessionCount);
            Property(x => x.channelId);
            Property(x => x.joinWebUrlWithoutQuery);
            Property(x => x.chatId);
        }

    }
}
