/*
 * Maps TeamsUserActivityUserDetail rows to a table through NHibernate's by-code ClassMapping, and
 * the whole mapping is built in the constructor. Rows are identified by a composite key of tenant,
 * report refresh date, user id and user principal name. Every other report field becomes a column
 * with default settings, except the assigned-products text, which gets an explicit length.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class TeamsUserActivityUserDetailMap : ClassMapping<TeamsUserActivityUserDetail>
    {
        /// <summary>
        /// The field is static, so the name is computed once per process. It is the shared
        /// UsageReport prefix followed by the TeamsUserActivityUserDetail type name passed through
        /// CamelCaseToUnderscroreCase, which keeps all report tables under one prefix.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + typeof(TeamsUserActivityUserDetail).Name.CamelCaseToUnderscroreCase();
        public TeamsUserActivityUserDetailMap()
        {
            Table(tableName);
            // All four parts together form the row identity, so rows for the same user and tenant
            // can coexist as long as their refresh dates differ. userId has no separate Property
            // mapping below and is stored only as a key column.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportRefreshDate);
                map.Property(x => x.userId);
                map.Property(x => x.userPrincipalName);
            });
            Property(x => x.reportRefreshDate);
            Property(x => x.userPrincipalName);
            Property(x => x.lastActivityDate);
            Property(x => x.isDeleted);
            Property(x => x.deletedDate);
            Property(x => x.teamChatMessageCount);
            Property(x => x.privateChatMessageCount);
            Property(x => x.callCount);
            Property(x => x.meetingCount);
            Property(x => x.hasOtherAction);
            // A length of 4001 sizes this column well past NHibernate's default string length of
            // 255, to hold long product lists.
            Property(x => x.T_assignedProducts, mapping => mapping.Length(4001));
            Property(x => x.meetingsOrganizedCount);
            Property(x => x.lastActiveMeetingsOrganizedCount);
            Property(x => x.meetingsAttendedCount);
            Property(x => x.lastActiveMeetingsAttendedCount);
            Property(x => x.adHocMeetingsOrganizedCount);
            Property(x => x.lastActiveAdHocMeetingsOrganizedCount);
            Property(x => x.adHocMeetingsAttendedCount);
            Property(x => x.lastActiveAdHocMeetingsAttendedCount);
            Property(x => x.scheduledOneTimeMeetingsOrganizedCount);
            Property(x => x.lastActiveScheduledOneTimeMeetingsOrganizedCount);
            Property(x => x.scheduledOneTimeMeetingsAttendedCount);
            Property(x => x.lastActiveScheduledOneTimeMeetingsAttendedCount);
            Property(x => x.scheduledRecurringMeetingsOrganizedCount);
            Property(x => x.lastActiveScheduledRecurringMeetingsOrganizedCount);
            Property(x => x.scheduledRecurringMeetingsAttendedCount);
            Property(x => x.lastActiveScheduledRecurringMeetingsAttendedCount);
            Property(x => x.T_audioDuration);
            Property(x => x.lastAudioActivity);
            Property(x => x.T_videoDuration);
            Property(x => x.lastVideoActivity);
            Property(x => x.T_screenShareDuration);
            Property(x => x.lastScreenShareActivity);
            Property(x => x.isLicensed);
            Property(x => x.T_audioDurationMinutes);
            Property(x => x.T_videoDurationMinutes);
            Property(x => x.T_screenShareDurationMinutes);
            Property(x => x.isMeetingActivityPresent);
            Property(x => x.postMessages);
            Property(x => x.replyMessages);
            Property(x => x.urgentMessages);
            Property(x => x.tenantDisplayName);
            Property(x => x.sharedChannelTenantDisplayNames);
            Property(x => x.isExternal);
        }
    }
}
