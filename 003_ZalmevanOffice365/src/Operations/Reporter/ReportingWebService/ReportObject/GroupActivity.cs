/*
 * Holds a tenant's group-created and group-deleted counts for one Summary and Date, persisted by
 * NHibernate under a composite key. The key's three columns match the fields Equals and
 * GetHashCode compare, which NHibernate relies on to identify composite-keyed rows.
 */
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class GroupActivity : SummaryReportObject
    {
        public virtual long GroupCreated { get; set; }
        public virtual long GroupDeleted { get; set; }

        public override bool Equals(object obj)
        {
            GroupActivity instance = (GroupActivity)obj;
            if (instance?.TenantId == TenantId && instance?.Summary == Summary && instance.Date == Date) { return true; }

            return false;
        }

        public override int GetHashCode()
        {
            // For tenant 2 the hashed text is "2|" then Summary's and Date's strings joined by
            // "|", covering exactly the key fields.
            return (TenantId.ToString() + "|" + Summary.ToString() + "|" + Date.ToString()).GetHashCode();
        }
    }

    public class GroupActivityMap : ClassMapping<GroupActivity>
    {
        public GroupActivityMap()
        {
            Table(BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(GroupActivity).Name));
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Summary);
                map.Property(x => x.Date);
            });
            Property(x => x.GroupCreated);
            Property(x => x.GroupDeleted);
        }
    }
}
