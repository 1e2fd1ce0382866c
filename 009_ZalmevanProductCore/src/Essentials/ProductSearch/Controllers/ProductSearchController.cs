/*
 * Serves the product search HTTP API: it records search and link-click events for analytics,
 * returns per-category result counts with the matching feature configuration, and lists product
 * links plus recent, top and trending searches. The click endpoints read SearchQueryParams from
 * the posted body and fill in its product name. They log text hits and click details only when the
 * click came from a search-results context, then save the link to TopProductLinks under the
 * logged-in user. GetReportCounts gets its links through GetProductLinks, which runs through the
 * static GetProductLinksWrap before ProductSearch does the lookup. Most endpoints swap the
 * Office365 product-name constant for the installation's configured name before querying.
 */
using Zalmevan.ProductCore.Essentials.FeatureAnalytics;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Zalmevan.ProductCore.Essentials.FeatureAnalytics.PersistentObjects;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;

namespace Zalmevan.ProductCore.Essentials.ProductSearch.Controllers
{
    /// <summary>
    /// All routes below sit under api/productSearch, and the action routes are fixed by the Route
    /// attributes on each method.
    /// </summary>
    [Route("api/productSearch")]
    [ApiController]
    public class ProductSearchController : ControllerBase
    {
        #region Action methods

        /// <summary>
        /// Served at linkClicks; the posted body must hold a productLink object and a
        /// searchQueryParams object, while link name, URL, container and row number come from the
        /// query string.
        /// </summary>
        [AcceptVerbs("POST")]
        [Route("linkClicks")]
        public object LinkClick(string linkName, string linkUrl, [FromBody] JObject postData,string containerName="", int displayedRowNo=0)
        {

            //We could have logged this along with productLink from the client side. But we are logging like this due to the following reason.
            // If client sends the filters that will be added to the searchQueryParams parameter. 
            //Also note that we have to log only when the user is using from search results UI. Agreed that we can do that from client. But that could block our UI interaction flow.
            //We are reading model directly from JObject rather than modelling `LinkClickData` model due to the following reason
            // The model from which this is produced is quite generic that it only has productLinkString. But for analytical purpose we need to de-serialize it to productLink model.

            var productLink = postData["productLink"].ToObject<ProductLink>();
            // A body lacking either key makes the JObject indexer return null, so ToObject throws
            // and the request fails before anything is saved.
            var searchQueryParams = postData["searchQueryParams"].ToObject<SearchQueryParams>();

            searchQueryParams.UpdateProductName();  // search query params not having productname field in it so setting it here

            DateTime? searchQueryTime = null;
           // Only these two exact, case-sensitive container names log the attempted text and click
           // details; with the default empty containerName both saves are skipped and
           // searchQueryTime stays null.
           if ("SearchResultReports".Equals(containerName) || "SearchResultDashboards".Equals(containerName))
            {
                TextHitCount.SaveEveryAttemptedText(searchQueryParams);
                LinkClickDetails.Save(searchQueryParams, productLink.uniqueString, linkName, linkUrl, displayedRowNo);
                // The timestamp is taken after both saves and is passed on to TopProductLinks so
                // the click can be tied to a search.
                searchQueryTime = DateTime.UtcNow;
            }

            int loggedInUserId = AppAuthenticator.GetLoggedInUserId();
            // The container link is derived from the feature and container names, so an empty
            // containerName still yields whatever default GetDefault returns.
            string containerLink = LinkDetailsTransformer.GetDefault(searchQueryParams.featureName, containerName);
            TopProductLinks.Save(searchQueryParams.productName, searchQueryParams.featureName, 
                loggedInUserId, productLink.uniqueString, linkName, linkUrl, containerLink,searchQueryTime);
            return "ok";
        }

        /// <summary>
        /// Served at linkClick; the link is looked up by uniqueId in ProductSearch.productLinks, so
        /// the link name saved comes from that stored link rather than from the request.
        /// </summary>
        [AcceptVerbs("POST")]
        [Route("linkClick")]
        public object LinkClicks(string uniqueId, string linkUrl, [FromBody] JObject postData, string containerName = "", int displayedRowNo = 0)
        {

            var productLink = ProductSearch.productLinks[uniqueId];
            var searchQueryParams = postData["searchQueryParams"].ToObject<SearchQueryParams>();
            searchQueryParams.UpdateProductName();

            DateTime? searchQueryTime = null;
            // Unlike LinkClick, any non-empty container name qualifies here, but the search text
            // must also be non-empty for the text hit and click details to be logged.
            if (!containerName.IsNullOrEmpty() && !searchQueryParams.searchText.IsNullOrEmpty())
            {
                TextHitCount.SaveEveryAttemptedText(searchQueryParams);
                LinkClickDetails.Save(searchQueryParams, productLink.uniqueString, productLink.linkName, linkUrl, displayedRowNo);
                searchQueryTime = DateTime.UtcNow;
            }
            int loggedInUserId = AppAuthenticator.GetLoggedInUserId();
            string containerLink = LinkDetailsTransformer.GetDefault(searchQueryParams.featureName, containerName);
            TopProductLinks.Save(searchQueryParams.productName, searchQueryParams.featureName,
                loggedInUserId, productLink.uniqueString, productLink.linkName, linkUrl, containerLink, searchQueryTime);
            return "ok";
        }


        /// <summary>
        /// Records a search that ended without a link click: the attempted text is counted and the
        /// search parameters are saved as a non-click.
        /// </summary>
        [AcceptVerbs("POST")]
        [Route("linkNotClickUpdate")]
        public object LinkNotClickUpdate(SearchQueryParams searchQueryParams)
        {
            searchQueryParams.UpdateProductName();// search query params not having productname field in it so setting it here
            TextHitCount.SaveEveryAttemptedText(searchQueryParams);
            LinkNotClickDetails.Save(searchQueryParams);
            return "ok";
        }

        /// <summary>
        /// Runs the search, tallies results by kind and returns those tallies with the per-feature
        /// configuration trimmed to the search types that produced results.
        /// </summary>
        [AcceptVerbs("POST")]
        [Route("getReportsCounts")]
        public object GetReportCounts(string productname, SearchQueryParams searchQueryParam)
        {
            try
            {
                // These counters are filled by reference inside ProductSearch.StoreDetails, one
                // result at a time.
                int reportsCount = 0;
                int adReportsCount = 0;
                int dashBoardsCount = 0;
                int settingsCount = 0;
                int managementActionsCount = 0;
                int internalCount = 0;
                int externalCount = 0;
                int allInternalCount = 0;


                // Calls the endpoint method directly, so loadDataWithIndex is false and the same
                // feature-name check and trimming apply.
                List<PSLinkClient> resultData = GetProductLinks(searchQueryParam, productname);

                var lhsConfig = SidebarLinks.GetLhsConfigCache();
                int currentProductId = MicroserviceContext.GetCurrentContext().GetCurrentProductId(0);
                // The configuration is looked up by the current product id from the call context.
                Dictionary<string, ProductSearchConfig> productSearchConfigInMemory =
                    ProductSearch.productSearchConfig[currentProductId];

                var dicProductSearchConfigCount = new Dictionary<string, ProductSearchConfig>();
                Dictionary<string, List<string>> searchTypeForFeature = new Dictionary<string, List<string>>();
                Dictionary<string, PSLinkClient> psDataForSchedule = new Dictionary<string, PSLinkClient>();
                Dictionary<string, PSLinkClient> psDataForAlerts = new Dictionary<string, PSLinkClient>();

                resultData.ForEach(item =>
                                {
                                    ProductSearch.StoreDetails(item, searchQueryParam, ref reportsCount, ref adReportsCount, ref dashBoardsCount, ref managementActionsCount, ref searchTypeForFeature, ref settingsCount, ref internalCount, ref psDataForSchedule, ref psDataForAlerts);
                                });

                // A feature is skipped when no result mapped to any of its search types, unless
                // its config has showAlways set.
                foreach (var item in productSearchConfigInMemory)
                {
                    if ((!searchTypeForFeature.ContainsKey(item.Key) || searchTypeForFeature[item.Key].IsNullOrEmpty()) && !item.Value.showAlways)
                        continue;

                    if (!dicProductSearchConfigCount.ContainsKey(item.Key))
                        dicProductSearchConfigCount[item.Key] = item.Value.DeepCopy();

                    ProductSearch.WhiteLabelConfigContent(dicProductSearchConfigCount[item.Key]);
                    if (!dicProductSearchConfigCount[item.Key].searchTypes.IsNullOrEmpty())
                    {
                        // Only search types that produced results stay. For a feature shown only
                        // through showAlways there is no map entry, so none of its search types stay.
                        dicProductSearchConfigCount[item.Key].searchTypes = dicProductSearchConfigCount[item.Key].searchTypes.Where(p => searchTypeForFeature.ContainsKey(item.Key) && searchTypeForFeature[item.Key].Contains(p.searchType)).ToList();

                        foreach (var search in dicProductSearchConfigCount[item.Key].searchTypes)
                        {
                            // Each kept search type takes the category of its feature config.
                            search.category = item.Value.category;
                        }
                    }
                }

                // The counts cover every distinct entry, but only the first 40 are sent back: 55
                // alerts give alertsResultCount 55 and an alertCache of 40.
                int alertsResultCount = psDataForAlerts.Count;
                var alertCache = psDataForAlerts.Values.Take(40).ToList();

                int scheduleResultCount = psDataForSchedule.Count;
                var scheduleCache = psDataForSchedule.Values.Take(40).ToList();

                // With 3 reports, 2 dashboards, 1 management action and 4 AD reports the external
                // total is 10; settings 2 plus internal 5 gives an internal total of 7.
                externalCount = reportsCount + dashBoardsCount + managementActionsCount + adReportsCount;
                allInternalCount = settingsCount + internalCount;

                return new Dictionary<string, dynamic>() { { "reportsCount", reportsCount }, { "dashBoardsCount", dashBoardsCount }, { "adReportsCount", adReportsCount }, { "managementActionsCount", managementActionsCount }, { "allResultCount", resultData.Count }, { "productSearchConfig", dicProductSearchConfigCount }, { "settings", settingsCount }, { "alertsResultCount", alertsResultCount }, { "alertCache", alertCache }, { "scheduleResultCount", scheduleResultCount }, { "scheduleCache", scheduleCache }, { "productFeatureCount", internalCount }, { "allExternalCount", externalCount }, { "allInternalCount", allInternalCount } };

            }
            catch (Exception e)
            {
                // Any failure is logged and the action returns null, so the caller receives no
                // counts instead of an error.
                Zalmevan.Common.Utils.Log.Exception(e);
                return null;
            }

        }


        /// <summary>
        /// The endpoint only forwards to the static wrapper, and isCrossDomainRequest is left at
        /// its default of false.
        /// </summary>
        [AcceptVerbs("POST")]
        [Route("getProductLinks")]
        [CancelableQuery]
        public List<PSLinkClient> GetProductLinks(SearchQueryParams searchQueryParams, string productname, bool loadDataWithIndex = false)
        {
            return GetProductLinksWrap(searchQueryParams, productname, loadDataWithIndex);
        }



        public static List<PSLinkClient> GetProductLinksWrap(SearchQueryParams searchQueryParams, string productname, bool loadDataWithIndex = false, bool isCrossDomainRequest = false)
        {

            // Without a feature name the search is not run; the error is logged and an empty list
            // is returned.
            if (searchQueryParams.featureName.IsNullOrEmpty())
            {
                Log.Error($"Fearure Name is mandatorry arguments(It refers to which place Search functionality is used");
                return new List<PSLinkClient>();
            }

            // A null searchText throws here, since Trim is called on it directly.
            searchQueryParams.searchText = searchQueryParams.searchText.Trim();
             //This case we handled only for API

            if (productname == Zalmevan.Configurations.ProductNameConstants.ProductNameOffice365)
            {
                productname = InstallationConfig.ProductNameOffice365;
            }

            // Links returned by ProductSearch pass through ReplaceProductNameInProductLink before
            // reaching the caller.
            return ProductSearch.ReplaceProductNameInProductLink(
                        ProductSearch.GetProductLinks(searchQueryParams, isCrossDomainRequest, productname, loadDataWithIndex));
        }


        [AcceptVerbs("POST")]
        [Route("getProductLinksForAllSearch")]
        [CancelableQuery]
        public Dictionary<string, ProductSearchContainer> GetProductLinksForAllSearch(SearchQueryParams searchQueryParams, string productname, bool loadDataWithIndex = false)
        {
            // This endpoint never marks the request as cross-domain.
            var isCrossDomainRequest = false;
            if (searchQueryParams.featureName.IsNullOrEmpty())
            {
                Log.Error($"Fearure Name is mandatorry arguments(It refers to which place Search functionality is used");
                return new Dictionary<string, ProductSearchContainer>();
            }

            searchQueryParams.searchText = searchQueryParams.searchText.Trim();
            //This case we handled only for API

            if (productname == Zalmevan.Configurations.ProductNameConstants.ProductNameOffice365)
            {
                productname = InstallationConfig.ProductNameOffice365;
            }

            // Unlike GetProductLinksWrap, results come back grouped in containers by key and skip
            // the product-name replacement step.
            return ProductSearch.GetProductLinkForAllSearch(searchQueryParams, isCrossDomainRequest, productname, loadDataWithIndex);
        }
        /// <summary>
        /// Recent searches are per user: the logged-in user's id scopes the page of links.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("getRecentSearches")]
        [CancelableQuery]
        public List<PSLinkClient> GetRecentSearches(string productName, string featureName, int pageIndex)
        {
            int loggedInUserId = AppAuthenticator.GetLoggedInUserId(); 

            if (productName == Zalmevan.Configurations.ProductNameConstants.ProductNameOffice365)
            {
                productName = InstallationConfig.ProductNameOffice365;
            }

            return TopProductLinks.GetRecentSearchLinks(productName, featureName, loggedInUserId, pageIndex);
        }

        /// <summary>
        /// Frequently used links are also scoped to the logged-in user and paged by pageIndex.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("getTopSearches")]
        [CancelableQuery]
        public List<PSLinkClient> GetTopSearches(string productName, string featureName, int pageIndex)
        {
            int loggedInUserId = AppAuthenticator.GetLoggedInUserId();

            if (productName == Zalmevan.Configurations.ProductNameConstants.ProductNameOffice365)
            {
                productName = InstallationConfig.ProductNameOffice365;
            }

            return TopProductLinks.GetFrequentLinks(productName, featureName, loggedInUserId, pageIndex);
        }

        /// <summary>
        /// Trending links take no user id, so every user gets the same page for a given product and
        /// feature.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("getTrendingSearches")]
        [CancelableQuery]
        public List<PSLinkClient> GetTrendingSearches(string productName, string featureName, int pageIndex)
        {

            if (productName == Zalmevan.Configurations.ProductNameConstants.ProductNameOffice365)
            {
                productName = InstallationConfig.ProductNameOffice365;
            }

            return TrendingLinks.GetTrendLinks(productName, featureName, pageIndex);
        }


        #endregion

    }
}
