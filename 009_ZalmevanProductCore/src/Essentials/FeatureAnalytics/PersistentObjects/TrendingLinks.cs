/*
 * Serves a shared, ranked list of trending links per product and feature. GetTrendLinks can first
 * refresh the stored list: when the TopProductLinks search settings mark the data as global and
 * ask for trending links, and a day has passed since the last refresh, UpdateTrendLinks asks the
 * license host's trending-search endpoint for the list and replaces this product and feature's
 * rows with the answer. The getter then pages the stored rows by ascending priority and resolves
 * each key through ProductSearch.productLinks.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.ProductSearch;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.FeatureAnalytics.PersistentObjects
{
    /// <summary>
    /// Rows are shared by product and feature and hold no user or count, only an order given by
    /// priority.
    /// </summary>
    public class TrendingLinks
    {
        #region Properties...
        public virtual Guid id { get; set; }
        public virtual string productName { get; set; } = string.Empty;
        public virtual string featureName { get; set; } = string.Empty;
        public virtual string linkName { get; set; } = string.Empty;
        public virtual string uniqueString { get; set; } = string.Empty;
        /// <summary>
        /// Lower values are listed first.
        /// </summary>
        public virtual int priority { get; set; }
        #endregion

        #region Constructor...
        public TrendingLinks()
        {
            id = Guid.NewGuid();
        }

        public TrendingLinks(string productName, string featureName, string linkName, string uniqueString)
        {
            id = Guid.NewGuid();
            this.productName = productName;
            this.featureName = featureName;
            this.linkName = linkName;
            this.uniqueString = uniqueString;
        }
        #endregion

        /// <summary>
        /// Returns up to 20 trending links, refreshing the stored list first when the settings call
        /// for it; errors are logged and the links gathered so far are returned.
        /// </summary>
        public static List<PSLinkClient> GetTrendLinks(string productName, string featureName, int pageIndex)
        {
            var listTopProductLinks = new List<PSLinkClient>();

            try
            {

                // The settings are read under the TopProductLinks table name, not this class's
                // name.
                var tableSyncSettings = ProductSearchSettings.Get(nameof(TopProductLinks), featureName, productName);


                // A refresh needs settings that exist, are global, and enable trending
                // computation.
                if (tableSyncSettings != null && tableSyncSettings.isGlobalData && tableSyncSettings.computeTrendingLink)
                {
                    if (DateRangeUtil.IsDaysCrossed(1, tableSyncSettings.lastUpdateTime))
                    {
                        ExceptionUtil.Try(() => UpdateTrendLinks(productName, featureName, tableSyncSettings));
                        // The time is recorded on the settings object even when the refresh fails
                        // or returns nothing, so the next attempt waits another day.
                        tableSyncSettings.lastUpdateTime = DateTime.UtcNow;
                    }
                }
                using ISession session = DBService.GetSession(false);
                // Pages are 20 rows wide, so pageIndex 1 returns priorities ranked 21 to 40.
                var result = session.CreateCriteria(nameof(TrendingLinks))
                                             .Add(Restrictions.Eq("productName", productName))
                                             .Add(Restrictions.Eq("featureName", featureName))
                                             .AddOrder(new Order("priority", ascending: true))
                                             .SetFirstResult(pageIndex * 20)
                                             .SetMaxResults(20)
                                             .List<TrendingLinks>();

                if (result != null && result.Count > 0)
                {
                    foreach (var row in result)
                    {
                        // Rows whose key is not in the productLinks cache are dropped from the
                        // result.
                        if (ProductSearch.ProductSearch.productLinks.ContainsKey(row.uniqueString))
                        {
                            listTopProductLinks.Add(new PSLinkClient(row.uniqueString, ProductSearch.ProductSearch.productLinks[row.uniqueString]));
                        }
                        else
                        {
                            // Only O365 special cases will not be in the productLinks cache, So log error if it is not a special case
                            if (!row.uniqueString.StartsWith("O365/Dashboards"))
                            {
                                Log.Error($"There was no entry in ProductLinks master cache for {row.ToJsonString()}");
                            }

                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            // Unlike the TopProductLinks getters, this list is returned without the product-name
            // replacement step.
            return listTopProductLinks;
        }

        /// <summary>
        /// Replaces this product and feature's stored trending rows with the list from the remote
        /// service; the row count sent comes from the settings.
        /// </summary>
        public static void UpdateTrendLinks(string productName, string featureName, ProductSearchConfiguration tableSyncSettings)
        {
            // Can throw, for example on a missing statusCode; the caller catches and logs it, and
            // the update time is still advanced.
            var reportBoardDetailsJSON = HttpUtil.Post(WebSiteLink.licenseHost + "api/productSearch/update/v1/getTrendingSearches", new Dictionary<string, string>()
            {
                { "productName", productName },
                { "featureName", featureName },
                { "rowCount", tableSyncSettings.rowCount.ToString() ?? "" }
            });
            // With no response body the stored rows stay as they are.
            if (reportBoardDetailsJSON == null)
                return;



            // Any status other than the success code leaves the stored rows unchanged.
            var apiResult = reportBoardDetailsJSON.DeserializeFromJson<ApiResponse>();


            if (apiResult.statusCode == ApiResponse.SUCCESS_CODE)
            {
                // The data payload is serialized back to JSON and read again as a list of
                // TrendingLinks rows.
                var list = JsonConvert.DeserializeObject<List<TrendingLinks>>(apiResult.data.ToJsonString());

                // Returning before Delete means an empty answer leaves the current rows in place.
                if (list == null || list.Count == 0)
                {
                    Log.Error("Trending Search result cant be empty");
                    return;
                }

                try
                {
                    //Delete the existing rows in database for reports
                    Delete(productName, featureName);
                    DBService.BulkInsertOrUpdate<TrendingLinks>(list);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }
        }

        /// <summary>
        /// Methods to delete the rows in trendingLinks table based product and feature
        /// </summary>
        /// <param name="productName"></param>
        /// <param name="featureName"></param>
        static void Delete(string productName, string featureName)
        {
            using ISession session = DBService.GetSession(false);
            // The query names the entity and its properties through nameof and binds both values
            // as parameters; the count of deleted rows is logged.
            string deleteSql = $"delete from {nameof(TrendingLinks)} where {nameof(productName)} = :productName and {nameof(featureName)} = :featureName";
            var updateJSONS = session.CreateQuery(deleteSql);
            updateJSONS.SetParameter("productName", productName);
            updateJSONS.SetParameter("featureName", featureName);
            int resultCount = updateJSONS.ExecuteUpdate();
            Log.Enabled($"Trending deleted for {productName} and {featureName} and resultCount : {resultCount}");
        }

        /// <summary>
        /// Equality uses the three composite-key fields mapped below.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            TrendingLinks p = (TrendingLinks)obj;
            return id == p.id && this.productName == p.productName && this.featureName == p.featureName;
        }

        public override int GetHashCode()
        {
            return string.Join("|", new List<object> { id, productName, featureName }).GetHashCode();
        }
    }

    public class TrendingLinksMap : ClassMapping<TrendingLinks>
    {
        /// <summary>
        /// The table name is the search table prefix plus the class name in underscore case.
        /// </summary>
        public static string tableName = ProductSearch.ProductSearch.TablePrefix + StringUtil.CamelCaseToUnderscroreCase(nameof(TrendingLinks));
        public TrendingLinksMap()
        {
            this.Table(tableName);
            // id, productName and featureName together form the primary key, matching Equals and
            // GetHashCode.
            ComposedId(map =>
            {
                map.Property(x => x.id);
                map.Property(x => x.productName);
                map.Property(x => x.featureName);
            });
            this.Property(x => x.uniqueString, mapping => { mapping.Length(4001); });
            this.Property(x => x.linkName, mapping => { mapping.Length(4001); });
            this.Property(x => x.priority);
        }
    }
}
