/*
 * Defines the mailbox usage row type for the reporting-web-service report, together with its
 * NHibernate mapping. A row is identified by tenant, date and WindowsLiveID. Equals, GetHashCode
 * and the composite id all use those same three fields, so rows loaded or compared in memory match
 * the key in the database.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using System;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService
{
    public class ReportResult
    {
    }
}

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class MailboxUsageDetail : BaseReportObject
    {
        public virtual long CurrentMailboxSize { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual bool IsInactive { get; set; }
        public virtual string MailboxPlan { get; set; }
        public virtual long MailboxSize { get; set; }
        public virtual long PercentUsed { get; set; }
        public virtual string UserName { get; set; }
        public virtual string WindowsLiveID { get; set; }
        public virtual long IssueWarningQuota { get; set; }
        public virtual bool IsOverWarningQuota { get; set; }

        /// <summary>
        /// Only the three key fields count. Two rows that differ in size or plan but share tenant,
        /// date and WindowsLiveID are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var input = (MailboxUsageDetail)obj;
            if (input?.TenantId == TenantId && input.Date == Date && input.WindowsLiveID == WindowsLiveID)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // The hash comes from joining the three key fields with '|', such as "5|<date
            // text>|user@x". Equal rows therefore hash alike. The date part depends on the current
            // culture's DateTime.ToString format.
            return (TenantId.ToString() + '|' + Date + '|' + WindowsLiveID).GetHashCode();
        }
    }

    public class MailboxUsageDetailMap : ClassMapping<MailboxUsageDetail>
    {
        /// <summary>
        /// The table name is the shared report prefix followed by the class name in underscore
        /// case.
        /// </summary>
        public static string tableName = BaseReportObject.tablePrefix + typeof(MailboxUsageDetail).Name.CamelCaseToUnderscroreCase();
        public MailboxUsageDetailMap()
        {
            Table(tableName);
            // The Graph report's MailboxUsageDetail is mapped too: this one goes by an entity name of its own, so
            // that the short name stays one class's.
            EntityName("ReportingWebServiceMailboxUsageDetail");

            // These three columns make the primary key, so they are mapped here and not again as
            // plain properties below.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
                map.Property(x => x.WindowsLiveID);
            });

            Property(x => x.CurrentMailboxSize);
            Property(x => x.IsInactive);
            Property(x => x.MailboxPlan);
            Property(x => x.MailboxSize);
            Property(x => x.PercentUsed);
            Property(x => x.UserName);
            Property(x => x.IsOverWarningQuota);
            Property(x => x.IssueWarningQuota);

        }
    }
}
