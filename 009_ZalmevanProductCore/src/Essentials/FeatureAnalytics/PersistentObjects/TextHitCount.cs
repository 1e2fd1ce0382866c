/*
 * Keeps a daily count, per product and feature, of each search text together with its filter set.
 * SaveEveryAttemptedText calls Save once for each attempted search path. Save either increments
 * today's matching row or inserts a new one with a count of one. During sync, IsExistsInTable
 * picks the stored row that an incoming row matches, and Merge adds the incoming count.
 * TextHitCountMap puts searchText and facets in the composite key alongside id, date, product and
 * feature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Essentials.ProductSearch;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using NHibernate;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Extensions;

namespace Zalmevan.ProductCore.Essentials.FeatureAnalytics.PersistentObjects
{
    public class TextHitCount : ISyncTable
    {
        public static readonly object syncLock = new object();

        public virtual Guid id { get; set; }

        public virtual DateTime date { get; set; }

        // Website/AssetReports/userActivities
        public virtual string productName { get; set; }

        // AssetReports
        public virtual string featureName { get; set; }

        // AssetReports/Server Name
        public virtual string searchText { get; set; }

        // Number of searches for PowerUser
        public virtual long totalCount { get; set; }

        // is this count data is need to show on all CustomerSites
        public virtual bool isGlobalData { get; set; }

        // json string of all filters
        public virtual string facets { get; set; }

        public TextHitCount()
        {
            this.id = Guid.NewGuid();
        }

        /// <summary>
        /// searchText is stored as given, while facets are turned into JSON text. The date is
        /// today's UTC date, matching the filter used in Save.
        /// </summary>
        public TextHitCount(SearchQueryParams searchQueryParams)
        {
            this.id = Guid.NewGuid();

            this.featureName = searchQueryParams.featureName;
            this.productName = searchQueryParams.productName;
            this.isGlobalData = LinkDetailsTransformer.GetIsGlobalDataFlag(nameof(TextHitCount), searchQueryParams.featureName, searchQueryParams.productName);
            this.facets = searchQueryParams.facets?.ToJsonString();
            this.searchText = searchQueryParams.searchText;
            this.totalCount = 1;
            this.date = DateTime.UtcNow.Date;
        }
        /// <summary>
        /// Matches on exact, case-sensitive searchText and exact facets text. An incoming row with
        /// null facets never matches, so it is never merged into a stored row, whereas
        /// LinkNotClickDetails lets two null facets match.
        /// </summary>
        public virtual ISyncTable IsExistsInTable<T>(ISyncTable incomingRow, object tableResults)
        {
            TextHitCount incomingRowAfterCast = (TextHitCount)incomingRow;
            List<TextHitCount> tableResultsAfterCast = (List<TextHitCount>)tableResults;
            foreach (TextHitCount rowInTable in tableResultsAfterCast)
            {
                if (rowInTable.searchText.Equals(incomingRowAfterCast.searchText) && incomingRowAfterCast.facets!=null && incomingRowAfterCast.facets.Equals(rowInTable.facets))
                    return rowInTable;
            }
            return null;
        }
        /// <summary>
        /// Only the count is added, so for example 4 plus an incoming 1 gives 5.
        /// </summary>
        public virtual void Merge(ISyncTable source)
        {
            TextHitCount sourceAfterCast = (TextHitCount)source;
            totalCount += sourceAfterCast.totalCount;
        }

        /// <summary>
        /// Overwrites searchQueryParams.searchText with each path in turn, so every path is counted
        /// on its own. For example, with paths "a" and "b", Save runs twice and searchText is left
        /// as "b". An empty path list saves nothing.
        /// </summary>
        public static void SaveEveryAttemptedText(SearchQueryParams searchQueryParams)
        {
            foreach (var item in searchQueryParams.searchAttemptPaths)
            {
                searchQueryParams.searchText = item;
                Save(searchQueryParams);
            }
        }

        /// <summary>
        /// Looks up today's row by facets JSON, product, feature, exact searchText and UTC date.
        /// Errors are logged and swallowed, so if a save fails, that hit goes uncounted without the
        /// caller knowing.
        /// </summary>
        public static void Save(SearchQueryParams searchQueryParams)
        {
            try
            {
                using (ISession session = DBService.GetSession(false))
                {
                    var existingRecord = session.CreateCriteria<TextHitCount>()
                        .Add(Restrictions.Eq("facets",searchQueryParams.facets?.ToJsonString()))
                        .Add(Restrictions.Eq("productName", searchQueryParams.productName))
                        .Add(Restrictions.Eq("featureName", searchQueryParams.featureName))
                        .Add(Restrictions.Eq("searchText", searchQueryParams.searchText))
                        .Add(Restrictions.Eq("date", DateTime.UtcNow.Date))
                        .List<TextHitCount>();

                    // If several rows match, only the first is incremented. If none match, a new
                    // row with count 1 is inserted.
                    if (existingRecord != null && existingRecord.Count > 0)
                    {
                        var record = existingRecord.First();
                        record.totalCount++;
                        DBService.Update(record);
                    }
                    else
                    {
                        var record = new TextHitCount(searchQueryParams);
                        DBService.Insert(record,false);
                    }
                }
            }
            catch (Exception ee)
            {
                Log.Exception(ee);
            }
        }

        /// <summary>
        /// Equality compares id, date, product and feature.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            var objLinkHitCount = (TextHitCount)obj;
            return id == objLinkHitCount.id
                && date == objLinkHitCount.date
                && productName == objLinkHitCount.productName
                && featureName == objLinkHitCount.featureName;
        }
        /// <summary>
        /// Hashes the pipe-joined text of the same four values that Equals compares.
        /// </summary>
        public override int GetHashCode()
        {
            var list = new List<object>() { id, date, productName, featureName };
            return string.Join("|", list).GetHashCode();
        }
    }

    public class TextHitCountMap : ClassMapping<TextHitCount>
    {
        public static string tableName = $"{ProductSearch.ProductSearch.TablePrefix}{StringUtil.CamelCaseToUnderscroreCase(nameof(TextHitCount))}";
        public TextHitCountMap()
        {
            Table(tableName);

            // Unlike the other two mappings, searchText and facets are key columns here, given
            // length 4001 so that long values are not cut to 4000 characters.
            ComposedId(map =>
            {
                map.Property(x => x.id);
                map.Property(x => x.date);
                map.Property(x => x.productName);
                map.Property(x => x.featureName);
                map.Property(x => x.searchText, mapping => mapping.Length(4001));
                map.Property(x => x.facets, mapping => mapping.Length(4001));
            });

            Property(x => x.totalCount);
            Property(x => x.isGlobalData);
        }
    }
}
