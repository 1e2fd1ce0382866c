/*
 * Defines a daily per-workload summary of entitlements and active users, along with its NHibernate
 * mapping. Equals and GetHashCode cover exactly the four composite-key columns declared in the
 * map, and NHibernate relies on them for composite identifiers. A change to the key or to equality
 * must be mirrored in the other.
 */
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
            // A null argument casts to null and yields false.
            LicenseVsUsageSummary _object = (LicenseVsUsageSummary)obj;
            // Equality compares all four columns of the mapped key: TenantId, Date, TenantGuid and
            // Workload.
            return _object != null && _object.TenantId == TenantId && _object.Date == Date
                && _object.TenantGuid == TenantGuid && _object.Workload == Workload;
        }

        public override int GetHashCode()
        {
            // The hash is built from the same four fields as Equals, keeping equal objects on equal
            // hashes.
            return string.Join("|", new List<object> { TenantId, Date, TenantGuid, Workload }).GetHashCode();
        }
    }

    public class LicenseVsUsageSummaryMap : ClassMapping<LicenseVsUsageSummary>
    {
        /// <summary>
        /// The shared prefix plus the converted class name, evaluated once per type.
        /// </summary>
        public static string tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(LicenseVsUsageSummary).Name);

        public LicenseVsUsageSummaryMap()
        {
            Table(tableName);

            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
                map.Property(x => x.TenantGuid);
                map.Property(x => x.Workload);
            });

            // These counts are ordinary columns and play no part in identity.
            Property(x => x.NonTrialEntitlements);
            Property(x => x.TrialEntitlements);
            Property(x => x.ActiveUsers);
        }
    }
}
