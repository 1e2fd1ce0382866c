/*
 * Keeps one tenant's daily mailbox counts, split into an active figure and three inactivity bands
 * named by day ranges, and maps them to a table with NHibernate. TenantId and Date form the
 * composed id. They are also the only fields that Equals and GetHashCode look at.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class StaleMailbox : BaseReportObject
    {

        public virtual long ActiveMailboxes
        {
            get;
            set;
        }

        public virtual DateTime Date
        {
            get;
            set;
        }

        public virtual long InactiveMailboxes31To60Days
        {
            get;
            set;
        }
        public virtual long InactiveMailboxes61To90Days
        {
            get;
            set;
        }
        public virtual long InactiveMailboxes91To1460Days
        {
            get;
            set;
        }

        public override bool Equals(object obj)
        {
            if (((StaleMailbox)obj)?.TenantId == this.TenantId && ((StaleMailbox)obj)?.Date == this.Date)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Builds "TenantId|Date" by concatenation rather than String.Join. The result matches
            // the Equals key, so equal rows hash alike.
            return (TenantId.ToString() + "|" + Date.ToString()).GetHashCode();
        }

    }

    public class StaleMailboxMap : ClassMapping<StaleMailbox>
    {
        public StaleMailboxMap()
        {
            // The table name comes from BaseReportObject.tablePrefix and the class name converted
            // by StringUtil.
            Table(BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(StaleMailbox).Name));
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);

                map.Property(x => x.Date);

            });
            Property(x => x.ActiveMailboxes);
            Property(x => x.InactiveMailboxes31To60Days);
            Property(x => x.InactiveMailboxes61To90Days);
            Property(x => x.InactiveMailboxes91To1460Days);

        }
    }
}
