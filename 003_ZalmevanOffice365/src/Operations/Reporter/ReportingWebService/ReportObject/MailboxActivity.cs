/*
 * Defines a per-tenant daily mailbox activity summary and its NHibernate mapping, identified by
 * TenantId and Date together. Equals, GetHashCode and the composite id all use exactly those two
 * fields.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class MailboxActivity : SummaryReportObject
    {
        public virtual long AccountCreated { get; set; }

        public virtual long AccountDeleted { get; set; }

        public virtual long TotalNumberOfActiveMailboxes { get; set; }

        public override bool Equals(object obj)
        {
            MailboxActivity _object = (MailboxActivity)obj;
            return _object != null && _object.TenantId == TenantId && _object.Date == Date ;
        }

        public override int GetHashCode()
        {
            // Concatenates TenantId, "|" and Date's default string form, then hashes it. For
            // example, TenantId 12 gives "12|" followed by the date text.
            return (TenantId.ToString() + "|" + Date.ToString()).GetHashCode();
        }
    }

    public class MailboxActivityMap : ClassMapping<MailboxActivity>
    {
        public static string tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(MailboxActivity).Name);

        public MailboxActivityMap()
        {
            Table(tableName);

            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
            });

            // Count columns outside the key: two records for the same tenant and date are equal
            // even if these differ.
            Property(x => x.AccountCreated);
            Property(x => x.AccountDeleted);
            Property(x => x.TotalNumberOfActiveMailboxes);
        }
    }
}
