/*
 * Maps the SkypeForBusinessActivityUserDetail report row onto a database table through
 * NHibernate's by-code mapping. The constructor names the table and declares a four-part composite
 * key of tenant, refresh date, user id and user principal name. It then maps the per-user session
 * counts, call minutes, last-activity dates and account flags as ordinary columns.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class SkypeForBusinessActivityUserDetailMap : ClassMapping<SkypeForBusinessActivityUserDetail>
    {
        /// <summary>
        /// Computed once, when the type is first used, as the shared UsageReport.tablePrefix
        /// followed by the entity's type name converted from camel case to underscore form, so the
        /// table name follows the class name.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(SkypeForBusinessActivityUserDetail).Name);

        public SkypeForBusinessActivityUserDetailMap()
        {
            Table(tableName);

            // A row is identified by the tenant, report refresh date, user id and principal name
            // together, so two rows that differ in any one of these four values are stored
            // separately.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportRefreshDate);
                map.Property(x => x.userId);
                map.Property(x => x.userPrincipalName);
            });
            Property(x => x.totalPeerToPeerSessionCount);
            Property(x => x.totalOrganizedConferenceCount);
            Property(x => x.totalParticipatedConferenceCount);

            Property(x => x.peerToPeerLastActivityDate);
            Property(x => x.organizedConferenceLastActivityDate);
            Property(x => x.participatedConferenceLastActivityDate);

            Property(x => x.peerToPeerIMCount);
            Property(x => x.peerToPeerAudioCount);
            Property(x => x.peerToPeerAudioMinutes);
            Property(x => x.peerToPeerVideoCount);
            Property(x => x.peerToPeerVideoMinutes);
            Property(x => x.peerToPeerAppSharingCount);
            Property(x => x.peerToPeerFileTransferCount);

            Property(x => x.organizedConferenceIMCount);
            Property(x => x.organizedConferenceAudioVideoCount);
            Property(x => x.organizedConferenceAudioVideoMinutes);
            Property(x => x.organizedConferenceAppSharingCount);
            Property(x => x.organizedConferenceWebCount);
            Property(x => x.organizedConferenceDialInOut3rdPartyCount);
            Property(x => x.organizedConferenceCloudDialInOutMicrosoftCount);
            Property(x => x.organizedConferenceCloudDialInMicrosoftMinutes);
            Property(x => x.organizedConferenceCloudDialOutMicrosoftMinutes);

            Property(x => x.participatedConferenceIMCount);
            Property(x => x.participatedConferenceAudioVideoCount);
            Property(x => x.participatedConferenceAudioVideoMinutes);
            Property(x => x.participatedConferenceAppSharingCount);
            Property(x => x.participatedConferenceWebCount);
            Property(x => x.participatedConferenceDialInOut3rdPartyCount);

            Property(x => x.reportRefreshDate);
            Property(x => x.userPrincipalName);

            Property(x => x.isDeleted);
            Property(x => x.deletedDate);
            Property(x => x.lastActivityDate);
            Property(x => x.hasImActivity);
            // T_assignedProducts is the only column given an explicit length; 4001 is one more
            // than 4000, so the column is sized for text longer than 4000 characters.
            Property(x => x.T_assignedProducts, mapping =>
            {
                mapping.Length(4001);
            });
        }
    }
}
