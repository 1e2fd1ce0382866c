/*
 * Keeps a daily count, per product and feature, of search attempts that have a given set of search
 * paths and filters. Save uses GetCriteria to look for today's matching row, then either
 * increments its totalCount or inserts a new row with a count of one. During sync, IsExistsInTable
 * finds the stored row that an incoming row corresponds to, and Merge adds the incoming count into
 * it. LinkNotClickDetailsMap defines the table and its composite key.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ProductSearch;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Impl;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.FeatureAnalytics.PersistentObjects
{
    public class LinkNotClickDetails : ISyncTable
    {
        public static readonly object syncLock = new object();
        public virtual Guid id { get; set; }

        public virtual DateTime date { get; set; }

        // Website/AssetReports/userActivities
        public virtual string productName { get; set; }

        // AssetReports
        public virtual string featureName { get; set; }

        // AssetReports/Server Name
        public virtual string searchAttemptPaths { get; set; }

        // Number of clicks for PowerUser
        public virtual long totalCount { get; set; }

        // is this count data is need to show on all CustomerSites
        public virtual bool isGlobalData { get; set; }

        // json string of all filters
        public virtual string facets { get; set; }


        public LinkNotClickDetails()
        {
            // Each object gets a fresh Guid.
            this.id = Guid.NewGuid();
        }

        /// <summary>
        /// Builds the first row for a combination seen today. The count starts at 1, and the date
        /// is today's UTC date with no time part, the value GetCriteria filters on, so later saves
        /// on the same day find this row. Facets and paths are stored as JSON text so they can be
        /// compared as whole strings, and null facets stay null.
        /// </summary>
        public LinkNotClickDetails(SearchQueryParams searchQueryParams)
        {
            this.id = Guid.NewGuid();

            this.featureName = searchQueryParams.featureName;
            this.productName = searchQueryParams.productName;
            // The global flag comes from this type's name together with the feature and product
            // names.
            this.isGlobalData = LinkDetailsTransformer.GetIsGlobalDataFlag(nameof(LinkNotClickDetails), searchQueryParams.featureName, searchQueryParams.productName);
            this.facets = searchQueryParams.facets?.ToJsonString();
            this.searchAttemptPaths = searchQueryParams.searchAttemptPaths.ToJsonString();
            this.totalCount = 1;
            this.date = DateTime.UtcNow.Date;
        }

        /// <summary>
        /// Used during sync to find the stored row that an incoming row merges into. The path match
        /// ignores case, while the facet match is exact, where two null facets match.
        /// </summary>
        public virtual ISyncTable IsExistsInTable<T>(ISyncTable incomingRow, object tableResults)
        {
            LinkNotClickDetails incomingRowAfterCast = (LinkNotClickDetails)incomingRow;
            List<LinkNotClickDetails> tableResultsAfterCast = (List<LinkNotClickDetails>)tableResults;
            foreach (LinkNotClickDetails rowInTable in tableResultsAfterCast)
            {
                if(rowInTable.searchAttemptPaths.Equals(incomingRowAfterCast.searchAttemptPaths,StringComparison.OrdinalIgnoreCase) && string.Equals(incomingRowAfterCast.facets, rowInTable.facets))
                    return rowInTable;
            }
            return null;
        }

        public virtual void Merge(ISyncTable source)
        {
            LinkNotClickDetails sourceAfterCast = (LinkNotClickDetails)source;
            // Only the counts are combined. For example, a stored count of 3 merged with an
            // incoming count of 2 becomes 5, and the source's other fields are not copied.
            totalCount += sourceAfterCast.totalCount;
        }

        /// <summary>
        /// Counts one attempt by reading and then writing. Any exception is logged and swallowed,
        /// so if the save fails, that hit is lost and the caller is not told.
        /// </summary>
        public static void Save(SearchQueryParams searchQueryParams)
        {
            try
            {
                using (ISession session = DBService.GetSession(false))
                {
                    var criteria = session.CreateCriteria<LinkNotClickDetails>();
                    GetCriteria(criteria as CriteriaImpl, null, searchQueryParams);
                    var existingRecord = criteria.List<LinkNotClickDetails>();

                    // If several rows match, only the first is incremented. For example, the first
                    // save of a combination on a given day inserts a row with count 1, and the
                    // second save finds that row and raises it to 2.
                    if (existingRecord != null && existingRecord.Count > 0)
                    {
                        var record = existingRecord.First();
                        record.totalCount += 1;
                        DBService.Update(record);
                    }
                    else
                    {
                        var record = new LinkNotClickDetails(searchQueryParams);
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
        /// Restricts the query to the same product and feature, today's UTC date, and the same
        /// facets and paths JSON text that the constructor would store. With null searchQueryParams
        /// no restriction is added, so the criteria stays unfiltered.
        /// </summary>
        public static void GetCriteria(CriteriaImpl criteria, LinkNotClickDetails linkNotClick, SearchQueryParams searchQueryParams)
        {
            if (searchQueryParams != null)
            {
                criteria.Add(Restrictions.Eq("productName", searchQueryParams.productName))
                    .Add(Restrictions.Eq("featureName", searchQueryParams.featureName))
                    .Add(Restrictions.Eq("date", DateTime.UtcNow.Date))
                    .Add(Restrictions.Eq("facets", searchQueryParams.facets?.ToJsonString()))
                    .Add(Restrictions.Eq("searchAttemptPaths", searchQueryParams.searchAttemptPaths.ToJsonString()));
            }
        }
        /// <summary>
        /// Equality uses the four composite-key columns, id, date, product and feature, which
        /// NHibernate needs overridden for composite-id entities.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            var objLinkNotClick = (LinkNotClickDetails)obj;
            return id == objLinkNotClick.id
                && date == objLinkNotClick.date
                && productName == objLinkNotClick.productName
                && featureName == objLinkNotClick.featureName;
        }
        /// <summary>
        /// Hashes the pipe-joined text of the same four values, so the hash stays consistent with
        /// Equals.
        /// </summary>
        public override int GetHashCode()
        {
            var list = new List<object>() { id, date, productName, featureName };
            return string.Join("|", list).GetHashCode();
        }
    }

    public class LinkNotClickDetailsMap : ClassMapping<LinkNotClickDetails>
    {
        public static string tableName = $"{ProductSearch.ProductSearch.TablePrefix}{StringUtil.CamelCaseToUnderscroreCase(nameof(LinkNotClickDetails))}";
        public LinkNotClickDetailsMap()
        {
            Table(tableName);

            // Because the constructors assign a new Guid each time, the key alone never makes two
            // requests share a row. Counts are combined only through Save's lookup and through
            // sync merging.
            ComposedId(map =>
            {
                map.Property(x => x.id);
                map.Property(x => x.date);
                map.Property(x => x.productName);
                map.Property(x => x.featureName);
            });

            // Paths and facets are JSON text that can exceed 4000 characters, hence length 4001.
            Property(x => x.searchAttemptPaths, mapping => mapping.Length(4001));
            Property(x => x.facets, mapping => mapping.Length(4001));

            Property(x => x.totalCount);
            Property(x => x.isGlobalData);
        }
    }
}
