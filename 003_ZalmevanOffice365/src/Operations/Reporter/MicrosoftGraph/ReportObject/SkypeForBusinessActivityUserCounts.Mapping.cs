using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
#if OLDER_SKYPEUSERCOUNTS_ENTITY // Another copy of the entity: SkypeForBusinessActivityUserCounts.cs holds the one that is built; this file adds its Map.
    /// <summary>
    /// Per-tenant daily counts of users by activity type; the table is keyed by tenant and report
    /// date.
    /// </summary>
    public class SkypeForBusinessActivityUserCounts : UsageReport
    {
        public virtual int? peerToPeer { get; set; }
        public virtual int? organized { get; set; }
        public virtual int? participated { get; set; }
    }
#endif

    public class SkypeForBusinessActivityUserCountsMap : ClassMapping<SkypeForBusinessActivityUserCounts>
    {
        /// <summary>
        /// Table name is the shared prefix plus the class name in underscore case, so renaming the
        /// class renames the table.
        /// </summary>
        public static string tableName = $"{UsageReport.tablePrefix}{StringUtil.CamelCaseToUnderscroreCase(typeof(SkypeForBusinessActivityUserCounts).Name)}";

        public SkypeForBusinessActivityUserCountsMap()
        {
            Table(tableName);

            // Tenant plus report date form the key, so one row is stored per tenant per day.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });

            Property(x => x.peerToPeer);
            Property(x => x.organized);
            Property(x => x.participated);
        }
    }
}
