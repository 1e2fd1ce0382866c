/*
 * Defines the data shapes of product search and a static registry of per-table, per-feature,
 * per-product search settings. ProductSearchConfig, ProductSearchContainer and SearchTypes are
 * public-field shapes for categories, their result blocks and their search type labels, and
 * ProductSearchConfiguration is the settings record. ProductSearchSettings stores those records in
 * three nested dictionaries and returns a fresh default record when a lookup misses.
 * SearchQueryParams carries one search request and can fill in its product name from the facets.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.FeatureAnalytics;
using Zalmevan.ProductCore.AppEnvironment;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using NHibernate;
using System;
using System.Text.Json.Serialization;
using Zalmevan.ProductCore.Essentials.Reporting.Util;

namespace Zalmevan.ProductCore.Essentials.ProductSearch
{
    using Configurations = Zalmevan.Configurations;
    /// <summary>
    /// One search category: its containers keyed by name, display text, counts, and the search
    /// types it offers.
    /// </summary>
    public class ProductSearchConfig
    {
        public Dictionary<string, ProductSearchContainer> container;
        public string icon;
        public int totalResultCount;
        public string category;
        public string label;
        public string value;
        public string tooltip;
        public List<SearchTypes> searchTypes;
        public int count;
        public bool showAlways;
    }

    /// <summary>
    /// One block of results. Paging starts at pageIndex 1 with pageSize 40 unless set. Links are
    /// held both keyed in data and as a list in linkForClient, and hasNextPage tells whether more
    /// pages follow.
    /// </summary>
    public class ProductSearchContainer
    {
        public string title;
        public int pageIndex = 1;
        public int pageSize = 40;
        public string label;
        public string tooltip;
        public string searchPaneTitle;
        public string searchPaneFilter;
        public string value;
        public int count;
        public Dictionary<string, PSLinkClient> data;
        public List<string> andCondition;
        public List<string> orCondition;
        public bool showInLhs;
        public bool showInOverAll;
        public List<string> searchType;
        public string category;
        public bool hasNextPage;
        public List<PSLinkClient> linkForClient;
    }

    public class SearchTypes
    {
        public string label;
        public string searchType;
        public string category;
        public string color;
        public string icon;
        public string priority;
    }
    /// <summary>
    /// Settings for one table, feature and product. Every property is virtual and a parameterless
    /// constructor exists, so proxy types can override them.
    /// </summary>
    public class ProductSearchConfiguration
    {
        public virtual string tableName { get; set; }
        public virtual string featureName { get; set; }
        public virtual DateTime lastUpdateTime { get; set; }
        public virtual int rowCount { get; set; }
        public virtual bool isGlobalData { get; set; }
        public virtual bool computeTrendingLink { get; set; }
        public virtual string productName { get; set; } 
        public ProductSearchConfiguration()
        {
        }
        /// <summary>
        /// Default record returned when a lookup misses: rowCount 100, global data, no trending
        /// link, and lastUpdateTime left at DateTime.MinValue.
        /// </summary>
        public ProductSearchConfiguration(string tableName, string featureName, string productName)
        {
            this.tableName = tableName;
            this.featureName = featureName;
            this.rowCount = 100;
            this.isGlobalData = true;
            this.computeTrendingLink = false;
            this.productName = productName;
        }
        public ProductSearchConfiguration(string tableName, string featureName, string productName, DateTime lastUpdateTime, int rowCount, bool isGlobalData, bool computeTrendingLink)
        {
            this.tableName = tableName;
            this.featureName = featureName;
            this.lastUpdateTime = lastUpdateTime;
            this.rowCount = rowCount;
            this.isGlobalData = isGlobalData;
            this.computeTrendingLink = computeTrendingLink;
            this.productName = productName;
        }
    }

    /// <summary>
    /// Static registry shared by every caller in the process.
    /// </summary>
    public class ProductSearchSettings
    {
        // table name as key and dict0
        // dict0 has feature name as key and dict1
        // dict 1 has product name as key and ProductSearchConfiguration as value
        public static Dictionary<string, Dictionary<string, Dictionary<string, ProductSearchConfiguration>>> config = null;

        static ProductSearchSettings()
        {
            config = new Dictionary<string, Dictionary<string, Dictionary<string, ProductSearchConfiguration>>>();
        }

        /// <summary>
        /// Creates any missing intermediate dictionaries. A second registration for the same table,
        /// feature and product is logged as an error, and the first one is kept.
        /// </summary>
        public static void AddConfiguration(string tableName, string featureName, string productName, DateTime lastUpdateTime, int rowCount, bool isGlobalData, bool computeTrendingLink)
        {
            var c = new ProductSearchConfiguration(tableName,featureName,productName, lastUpdateTime, rowCount, isGlobalData, computeTrendingLink);
            if (!config.ContainsKey(tableName))
            {
                config[tableName] = new Dictionary<string, Dictionary<string, ProductSearchConfiguration>>();
            }
            if (!config[tableName].ContainsKey(featureName))
            {
                config[tableName][featureName] = new Dictionary<string, ProductSearchConfiguration>();
            }
            if (!config[tableName][featureName].ContainsKey(productName))
            {
                config[tableName][featureName][productName] = c;
            }
            else
            {
                Log.Error("Already TableSyncSettings configuration exists for table " + tableName + " and feaureName " + featureName);
            }
        }

        /// <summary>
        /// productName defaults to empty text. A miss at any of the three levels returns a new
        /// default record that is not stored. Any other exception, such as a null key, is logged
        /// and gives null.
        /// </summary>
        public static ProductSearchConfiguration Get(string tableName, string featureName, string productName = "")
        {
            try
            {
                return config[tableName][featureName][productName];
            }
            catch (System.Collections.Generic.KeyNotFoundException)
            {
                return new ProductSearchConfiguration(tableName, featureName, productName);
            }
            catch(Exception exception)
            {
                Log.Exception(exception);
            }

            return null;
        }
        public static string ProductLinksUsage = "ProductSearch";
    }

    /// <summary>
    /// Parameters of one search request. facets maps each facet name to its selected values.
    /// </summary>
    public class SearchQueryParams
    {
        public string productName { get; set; }
        public string featureName { get; set; }
        public string searchText { get; set; }
        public Dictionary<string, List<string>> facets { get; set; }        
        public List<String> searchAttemptPaths { get; set; }
        public int boardId { get; set; }
        public int pageIndex { get; set; }
        public int pageSize { get; set; }
        public string searchModuleName { get; set; }
        public List<int> selectedId { get; set; }
        public Dictionary<String, ProductSearchContainer> container { set; get; }

        /// <summary>
        /// An explicit productName wins, and only the product-name constant is swapped for the
        /// installation's configured name. Otherwise the first value of the productName facet is
        /// taken and mapped the same way; extra values are logged but ignored. With neither source
        /// the name stays unset and an error is logged.
        /// </summary>
        public void UpdateProductName()
        {
            if(!productName.IsNullOrEmpty())
            {
                if (productName == Configurations.ProductNameConstants.ProductNameOffice365)
                {
                    this.productName = Configurations.InstallationConfig.ProductNameOffice365;
                }
                return;
            }

            if (!this.facets.ContainsKey("productName")) 
            {
                Log.Error("ProductName is empty in facets and productName is not set in SearchQueryParams. this should not happen, searchQueryParams should contain productName value");
                return;
            }
            this.productName = this.facets["productName"][0];
            if (this.productName == Configurations.ProductNameConstants.ProductNameOffice365)
            {
                this.productName = Configurations.InstallationConfig.ProductNameOffice365;
            }
            if (this.facets["productName"].Count > 1) Log.Error("SearchQueryParams expected to be single value. We are not handling multiple productName value");
        }

    }


    /// <summary>
    /// The default constructor tags each new instance with the type Synonyms unless it is changed
    /// later.
    /// </summary>
    public class Synonym
    {
        public int id { get; set; }
        public string type { get; set; }
        public List<string> synonyms { get; set; }

        public Synonym()
        {
            type = "Synonyms";
        }
    }
}
