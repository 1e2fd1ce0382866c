/*
 * Defines a per-tenant mailbox usage snapshot and its NHibernate mapping. Identity rests on
 * TenantId and Date in Equals, GetHashCode and the composite id alike, so the key allows one row
 * per tenant and Date value. The four counts are plain columns.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class MailboxUsage : BaseReportObject
    {
        public virtual DateTime Date { get; set; }

        public virtual long MailboxesOverWarningSize { get; set; }

        public virtual long MailboxesUsedLessThan25Percent { get; set; }

        public virtual long TotalInactiveMailboxCount { get; set; }

        public virtual long TotalMailboxCount { get; set; }

        public override bool Equals(object obj)
        {
            MailboxUsage _object = (MailboxUsage)obj;
            // A null argument yields false, and the counts play no part in equality.
            return _object != null && _object.TenantId == TenantId && _object.Date == Date;
        }

        public override int GetHashCode()
        {
            // Hashes the same two fields Equals compares, joined as TenantId, "|", then Date's
            // default string form.
            return (TenantId.ToString() + "|" + Date.ToString()).GetHashCode();
        }
    }

    public class MailboxUsageMap : ClassMapping<MailboxUsage>
    {
        /// <summary>
        /// The shared table prefix plus the converted class name, evaluated once per type.
        /// </summary>
        public static string tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(MailboxUsage).Name);

        public MailboxUsageMap()
        {
            Table(tableName);

            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
            });

            Property(x => x.MailboxesOverWarningSize);
            Property(x => x.MailboxesUsedLessThan25Percent);
            Property(x => x.TotalInactiveMailboxCount);
            Property(x => x.TotalMailboxCount);
        }
    }
}
