/*
 * Holds one user's Teams activity row for a tenant and report date, identified by tenantId,
 * reportRefreshDate and userPrincipalName in Equals and GetHashCode. Transform fills the derived
 * fields from the raw ones. It looks up userId in UserIdCache, serializes assignedProducts to
 * JSON, and converts duration strings to ticks and whole minutes. It also stamps each lastActive
 * or lastX field with lastActivityDate when the matching count or duration is positive.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.ComponentModel.DataAnnotations;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;

using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class TeamsUserActivityUserDetail : UsageReport
    {
        public virtual string userPrincipalName { get; set; }

        public virtual DateTime? lastActivityDate { get; set; }

        public virtual bool isDeleted { get; set; }

        public virtual DateTime? deletedDate { get; set; }

        /// <summary>
        /// Filled from the raw report and serialized into T_assignedProducts by Transform. It stays
        /// null in T_assignedProducts when the list is null.
        /// </summary>
        public virtual List<string> assignedProducts { get; set; }  // T_assignedProducts

        public virtual int? teamChatMessageCount { get; set; }

        public virtual int? privateChatMessageCount { get; set; }

        public virtual int? callCount { get; set; }

        public virtual int? meetingCount { get; set; }

        public virtual bool hasOtherAction { get; set; }

        public virtual string reportPeriod { get; set; }        

        public virtual Guid userId { get; set; }

        public virtual string T_assignedProducts { get; set; }

        public virtual int meetingsOrganizedCount { get; set; }

        public virtual int meetingsAttendedCount { get; set; }

        public virtual int adHocMeetingsOrganizedCount { get; set; }

        public virtual int adHocMeetingsAttendedCount { get; set; }


        public virtual int scheduledOneTimeMeetingsOrganizedCount { get; set; }

        public virtual int scheduledOneTimeMeetingsAttendedCount { get; set; }

        public virtual int scheduledRecurringMeetingsOrganizedCount { get; set; }

        public virtual int scheduledRecurringMeetingsAttendedCount { get; set; }        

        /// <summary>
        /// Raw duration strings in xs:duration form, parsed by XmlConvert.ToTimeSpan in Transform.
        /// </summary>
        public virtual string audioDuration { get; set; }

        public virtual string videoDuration { get; set; }

        public virtual string screenShareDuration { get; set; }
        /// <summary>
        /// The T_ fields and the lastX dates in this block are written by Transform rather than
        /// read from the report.
        /// </summary>
        public virtual long T_audioDuration { get; set; }
        public virtual DateTime? lastAudioActivity { get; set; }
        public virtual long T_videoDuration { get; set; }
        public virtual DateTime? lastVideoActivity { get; set; }
        public virtual long T_screenShareDuration { get; set; }
        public virtual DateTime? lastScreenShareActivity { get; set; }
        public virtual long T_audioDurationMinutes { get; set; }
        public virtual long T_videoDurationMinutes { get; set; }
        public virtual long T_screenShareDurationMinutes { get; set; }
        public virtual bool isLicensed { get; set; }
        public virtual DateTime? lastActiveMeetingsOrganizedCount { get; set; }
        public virtual DateTime? lastActiveMeetingsAttendedCount { get; set; }
        public virtual DateTime? lastActiveAdHocMeetingsOrganizedCount { get; set; }
        public virtual DateTime? lastActiveAdHocMeetingsAttendedCount { get; set; }
        public virtual DateTime? lastActiveScheduledOneTimeMeetingsOrganizedCount { get; set; }
        public virtual DateTime? lastActiveScheduledOneTimeMeetingsAttendedCount { get; set; }
        public virtual DateTime? lastActiveScheduledRecurringMeetingsOrganizedCount { get; set; }
        public virtual DateTime? lastActiveScheduledRecurringMeetingsAttendedCount { get; set; }
        public virtual bool isMeetingActivityPresent { get; set; }
        public virtual int? postMessages { get; set; }
        public virtual int? replyMessages { get; set; }
        public virtual int? urgentMessages { get; set; }
        
        public virtual string tenantDisplayName { get; set; }
        public virtual string sharedChannelTenantDisplayNames { get; set; }
        public virtual bool isExternal { get; set; }
        // id 자리에 tenantId, reportRefreshDate, userPrincipalName이 들어가야 함
        public override bool Equals(object obj)
        {
            // The cast lets null through, and the null-conditional keeps the first comparison from
            // throwing. Any exception, such as a cast failure for another type, yields false.
            try
            {
                var other = (TeamsUserActivityUserDetail)obj;
                return ((other?.tenantId == this.tenantId)
                    && other.reportRefreshDate == this.reportRefreshDate
                    && other.userPrincipalName == this.userPrincipalName);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // id의 hash로 진행
        public override int GetHashCode()
        {

            // Uses the same three fields as Equals, joined with "|", so equal rows hash alike.
            var RepresentativeKey = tenantId + "|" + reportRefreshDate + "|" + userPrincipalName;
            return RepresentativeKey.GetHashCode();
        }

        public override void Transform()
        {
            // Requires tenantId and userPrincipalName to be set beforehand, since the cached id is
            // looked up by both.
            userId = Zalmevan.Office365.Operations.Sync.UserIdCache.Get(tenantId, userPrincipalName);
            this.T_assignedProducts = this.assignedProducts?.ToJsonString();

            // A null string gives 0 ticks, and a malformed one throws FormatException from
            // XmlConvert. Example: "PT1M30S" is 90 seconds, which is 900,000,000 ticks.
            this.T_audioDuration = (audioDuration != null) ? XmlConvert.ToTimeSpan(audioDuration).Ticks : 0;
            this.T_videoDuration = (videoDuration != null) ? XmlConvert.ToTimeSpan(videoDuration).Ticks : 0;
            this.T_screenShareDuration = (screenShareDuration != null) ? XmlConvert.ToTimeSpan(screenShareDuration).Ticks : 0;

            // 10,000,000 ticks is one second, so any duration from 1 s to 90 s inclusive counts as
            // exactly one minute. Outside that band Convert.ToInt64 rounds TotalMinutes to the
            // nearest integer, with ties going to even. Example: 20 s would round to 0 and 90 s
            // (1.5 min) to 2 without the band, but both give 1 here. Under 1 s, such as 0.5 s,
            // still gives 0.
            this.T_audioDurationMinutes = (this.T_audioDuration >= 10000000 && this.T_audioDuration <= 900000000) ? 1 : Convert.ToInt64(TimeSpan.FromTicks(this.T_audioDuration).TotalMinutes);
            this.T_screenShareDurationMinutes = (this.T_screenShareDuration >= 10000000 && this.T_screenShareDuration <= 900000000) ? 1 : Convert.ToInt64(TimeSpan.FromTicks(this.T_screenShareDuration).TotalMinutes);
            this.T_videoDurationMinutes = (this.T_videoDuration >= 10000000 && this.T_videoDuration <= 900000000) ? 1 : Convert.ToInt64(TimeSpan.FromTicks(this.T_videoDuration).TotalMinutes);
            
            // Each lastActive field takes lastActivityDate only when its own count is positive.
            // Otherwise it keeps whatever value it already had.
            if(meetingsOrganizedCount > 0)
                this.lastActiveMeetingsOrganizedCount = this.lastActivityDate;
            if (meetingsAttendedCount > 0)
                this.lastActiveMeetingsAttendedCount = this.lastActivityDate;
            if (adHocMeetingsOrganizedCount > 0)
                this.lastActiveAdHocMeetingsOrganizedCount = this.lastActivityDate;
            if (adHocMeetingsAttendedCount > 0)
                this.lastActiveAdHocMeetingsAttendedCount = this.lastActivityDate;
            if (scheduledOneTimeMeetingsOrganizedCount > 0)
                this.lastActiveScheduledOneTimeMeetingsOrganizedCount = this.lastActivityDate;
            if (scheduledOneTimeMeetingsAttendedCount > 0)
                this.lastActiveScheduledOneTimeMeetingsAttendedCount = this.lastActivityDate;
            if (scheduledRecurringMeetingsOrganizedCount > 0)
                this.lastActiveScheduledRecurringMeetingsOrganizedCount = this.lastActivityDate;
            if (scheduledRecurringMeetingsAttendedCount > 0)
                this.lastActiveScheduledRecurringMeetingsAttendedCount = this.lastActivityDate;
            // Uses the tick totals, so a null or zero-length duration leaves the matching lastX
            // date untouched.
            if (this.T_audioDuration > 0)
                this.lastAudioActivity = this.lastActivityDate;
            if (this.T_videoDuration > 0)
                this.lastVideoActivity = this.lastActivityDate;
            if (this.T_screenShareDuration > 0)
                this.lastScreenShareActivity = this.lastActivityDate;
            // meetingCount is nullable; a null count compares as false, so the flag is only ever
            // set to true here and never cleared.
            if (this.meetingCount > 0)
                this.isMeetingActivityPresent = true;
        }
    }
}
