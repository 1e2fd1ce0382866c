/*
 * Maps LinkClickDetails objects to an NHibernate table named with the product-search table prefix
 * followed by the class name as converted by StringUtil.CamelCaseToUnderscroreCase.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ProductSearch;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.FeatureAnalytics.PersistentObjects
{
    public class LinkClickDetailsMap : ClassMapping<LinkClickDetails>
    {
        public static string tableName = $"{ProductSearch.ProductSearch.TablePrefix}{StringUtil.CamelCaseToUnderscroreCase(nameof(LinkClickDetails))}";
        public LinkClickDetailsMap()
        {
            Table(tableName);

            // A row is identified by all five key columns together, so two rows may share an id if
            // their date, product, feature or displayed row number differ.
            ComposedId(map =>
            {
                map.Property(x => x.id);
                map.Property(x => x.date);
                map.Property(x => x.productName);
                map.Property(x => x.featureName);
                map.Property(x => x.displayedRowNo);
            });

           
            // Length 4001 goes past the 4000-character bound, so long text in these five fields is
            // not cut off.
            Property(x => x.searchAttemptPaths, mapping => mapping.Length(4001));
            Property(x => x.uniqueString, mapping => mapping.Length(4001));
            Property(x => x.facets, mapping => mapping.Length(4001));
            Property(x => x.linkName, mapping => mapping.Length(4001));
            Property(x => x.linkUrl, mapping => mapping.Length(4001));
            Property(x => x.totalCount);
            Property(x => x.isGlobalData);
        }
    }
}
