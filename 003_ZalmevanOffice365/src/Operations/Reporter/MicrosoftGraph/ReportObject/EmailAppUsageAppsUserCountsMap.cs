/*
 * Maps the EmailAppUsageAppsUserCounts report row to its table with NHibernate mapping by code.
 * Rows are keyed on tenant and report date, and each mail client count gets its own column.
 */
using NHibernate;
using NHibernate.Mapping.ByCode.Conformist;
using System.Data.Common;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class EmailAppUsageAppsUserCountsMap : ClassMapping<EmailAppUsageAppsUserCounts>
    {
        /// <summary>
        /// Set once, when the class is first used, to UsageReport.tablePrefix followed by the type
        /// name run through StringUtil.CamelCaseToUnderscroreCase, so renaming the class changes
        /// the table name.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(EmailAppUsageAppsUserCounts).Name);
        public EmailAppUsageAppsUserCountsMap()
        {
            Table(tableName);

            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });
            Property(x => x.mailForMac);
            Property(x => x.outlookForMac);
            Property(x => x.outlookForWindows);
            Property(x => x.outlookForMobile);
            Property(x => x.otherForMobile);
            Property(x => x.outlookForWeb);
            Property(x => x.pop3App);
            Property(x => x.imap4App);
            Property(x => x.smtpApp);
        }
    }
}
