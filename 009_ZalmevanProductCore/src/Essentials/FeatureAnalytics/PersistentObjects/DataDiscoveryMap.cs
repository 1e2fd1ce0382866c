/*
 * Maps DataDiscovery to the tracker table through NHibernate. ProductName, FeatureName, Purpose,
 * Key and Data together form the key, so there is one row per distinct combination, and the other
 * columns hold counts, times and flags.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.FeatureAnalytics.PersistentObjects
{
    public class DataDiscoveryMap : ClassMapping<DataDiscovery>
    {
        public DataDiscoveryMap()
        {
            Table(tableName);

            ComposedId(map =>
            {
                map.Property(x => x.ProductName);
                map.Property(x => x.FeatureName);
                map.Property(x => x.Purpose);
                map.Property(x => x.Key, mapping =>
                   {
                       mapping.Length(4001);
                   });
                map.Property(x => x.Data, mapping =>
                   {
                       mapping.Length(4001);
                   });
            });
            Property(x => x.AddedDateTime);
            Property(x => x.TotalOccurrenceCount);
            Property(x => x.LatestOccurrenceTime);
            Property(x => x.InstallationId);
            Property(x => x.TotalCxCount);
            Property(x => x.IsGlobalData);
        }

        /// <summary>
        /// A static field, so it is set when the class is first used, before any mapping instance
        /// reads it.
        /// </summary>
        public static string tableName = $"productcore_tracker_{StringUtil.CamelCaseToUnderscroreCase("DataDiscovery")}";
    }
}
