/*
 * Describes, for NHibernate, how SpoSiteUser rows are rolled up into SpoSiteUserStats and where
 * those stats are stored. The projection scopes rows by tenantId, groups them by id and sums
 * count. The stats table is keyed on the same tenantId and id pair that Equals and GetHashCode
 * compare.
 */
using System.Linq.Expressions;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByCode;

namespace Zalmevan.Office365.SharePoint.PersistentObjects
{
    public class SpoSiteUserAggregationMap : ProjectionMapping<SpoSiteUser, SpoSiteUserStats>
    {
        public SpoSiteUserAggregationMap()
        {
            Map(() =>
            {
                Scope(x => x.tenantId, null);
                GroupBy(x => x.id, null);
                Sum(x => x.count, null);
            });
        }
    }

    public class SpoSiteUserStats
    {
        virtual public int tenantId { get; set; }
        virtual public string id { get; set; }
        virtual public int count { get; set; }

        /// <summary>
        /// Equality uses only the two composed-id columns and ignores count, so NHibernate can
        /// match composite identifiers.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            SpoSiteUserStats a = (SpoSiteUserStats)obj;
            if (tenantId == a.tenantId && id == a.id) return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the concatenated text, so id "abc" with tenantId 7 hashes "abc7" and equal
            // objects share a hash.
            return (id + tenantId).GetHashCode();
        }
    }

    public class SpoSiteUserStatsMap : ClassMapping<SpoSiteUserStats>
    {
        public static string tableName = "o365_" + StringUtil.CamelCaseToUnderscroreCase(typeof(SpoSiteUserStats).Name);

        public SpoSiteUserStatsMap()
        {
            Table(tableName);
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.id);
            });

            Property(x => x.count);

        }
    }
}
