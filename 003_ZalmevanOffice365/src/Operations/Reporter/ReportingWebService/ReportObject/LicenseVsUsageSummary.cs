using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class LicenseVsUsageSummary : BaseReportObject
    {
        public virtual DateTime Date { get; set; }

        public virtual Guid TenantGuid { get; set; }

        public virtual string Workload { get; set; }

        public virtual long NonTrialEntitlements { get; set; }

        public virtual long TrialEntitlements { get; set; }

        public virtual long ActiveUsers { get; set; }

        public override bool Equals(object obj)
        {
            // A direct cast, so passing an object of another type throws instead of returning
            // false.
            LicenseVsUsageSummary _object = (LicenseVsUsageSummary)obj;
            // Equality compares only TenantId and Date, while the mapped key also includes
            // TenantGuid and Workload. Two rows for different workloads on the same day therefore
            // compare equal.
            return _object != null && _object.TenantId == TenantId && _object.Date == Date;
        }

        public override int GetHashCode()
        {
            // The hash is built from the same two fields as Equals, keeping equal objects on equal
            // hashes.
            return string.Join("|", new List<object> { TenantId, Date }).GetHashCode();
        }
    }

    public class LicenseVsUsageSummaryMap : ClassMapping<LicenseVsUsageSummary>
    {
        public static string tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(LicenseVsUsageSummary).Name);

        public LicenseVsUsageSummaryMap()
        {
            Table(tableName);

            // The key has four columns, so a tenant can hold one row per workload per day.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
                map.Property(x => x.TenantGuid);
                map.Property(x => x.Workload);
            });

            Property(x => x.NonTrialEntitlements);
            Property(x => x.TrialEntitlements);
            Property(x => x.ActiveUsers);
        }
    }
}
