/*
 * Defines the persisted record for one tenant geo location, its NHibernate mapping, and the two
 * classes the Graph sites response is read into. Equals and GetHashCode identify a record by
 * TenantId plus TenantAdminUrl. The mapping's composite key also includes partitionId.
 */
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.SharePoint.Multi_Geo
{
    public class SpoGeoTenant : IPartitionRecord
    {
        public virtual long partitionId { get; set; }

        [SubPartitionId]
        public virtual int TenantId { get; set; }
        public virtual string DataLocation { get; set; }
        public virtual string MySiteHostUrl { get; set; }
        public virtual string RootSiteUrl { get; set; }
        public virtual string TenantAdminUrl { get; set; }
        public virtual string HostName { get; set; }
        public virtual string TenantName { get; set; }


        public SpoGeoTenant() { }

        public virtual string GetTableName()
        {
            return SpoGeoTenantMapping.tableName;
        }


        /// <summary>
        /// partitionId is not compared, so records that differ only in partition count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            var geoLocations = (SpoGeoTenant)obj;
            if (this.TenantId == geoLocations.TenantId && this.TenantAdminUrl == geoLocations.TenantAdminUrl)
                return true;
            return false;

        }

        public override int GetHashCode()
        {
            return $"{this.TenantId}|{this.TenantAdminUrl}".GetHashCode();
        }
    }

    public class SpoGeoTenantMapping : ClassMapping<SpoGeoTenant>
    {
        public static string tableName = "o365_spo_geo_beta_testing";
        public SpoGeoTenantMapping()
        {
            Table(tableName);

            // The key is partitionId, TenantId and TenantAdminUrl together. TenantAdminUrl is
            // mapped only here, not again as a plain property.
            ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.TenantId);
                map.Property(x => x.TenantAdminUrl);

            });
            Property(x => x.DataLocation);
            Property(x => x.MySiteHostUrl);
            Property(x => x.RootSiteUrl);
            Property(x => x.HostName);
            Property(x => x.TenantName);
        }
    }

    /// <summary>
    /// One element of the response's value array. Property names match the JSON fields chosen by
    /// select.
    /// </summary>
    public class Value
    {
        public string webUrl { get; set; }
        public SiteCollection2 siteCollection { get; set; }
    }

    public class SiteCollection2
    {
        public string dataLocationCode { get; set; }
        public string hostname { get; set; }
    }
}
