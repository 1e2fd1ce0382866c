/*
 * Keeps per-feature click statistics for product links as a JSON string of counters, one counter
 * per place a link can be clicked from. LinkDetailsTransformer only acts when the feature name
 * matches ProductSearchSettings.ProductLinksUsage, ignoring case. For that feature it creates,
 * adds to or merges the counters by deserializing the stored JSON into LinkClickedPlaces and
 * serializing it back. For any other feature GetDefault returns an empty string, and Update and
 * Merge change nothing.
 */
using System;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.FeatureAnalytics.PersistentObjects;
using Zalmevan.ProductCore.Essentials.ProductSearch;

namespace Zalmevan.ProductCore.Essentials.FeatureAnalytics
{

    public class LinkDetailsTransformer
    {
        /// <summary>
        /// Builds the first details string for a new record: one click is counted for the container
        /// named in customParams, so "LHS" yields JSON with hitFromLHS 1 and every other counter 0.
        /// </summary>
        public static string GetDefault(string featureName, string customParams)
        {
            if (ProductSearchSettings.ProductLinksUsage.Equals(featureName, StringComparison.OrdinalIgnoreCase))
            {
                LinkClickedPlaces linkClickedPlaces = new LinkClickedPlaces();
                // A container name that matches no case leaves every counter at 0, but the record
                // is still written.
                linkClickedPlaces.Update(customParams);

                return linkClickedPlaces.ToJsonString(false);
            }
            else
                return "";
        }

        /// <summary>
        /// Adds the counters in the incoming JSON to those already stored on the record and writes
        /// the sum back, so the stored details hold running totals.
        /// </summary>
        public static void Update(TopProductLinks topProductLinks, string details)
        {
            if (ProductSearchSettings.ProductLinksUsage.Equals(topProductLinks.featureName, StringComparison.OrdinalIgnoreCase))
            {
                LinkClickedPlaces linkClickedPlaces = topProductLinks.details.DeserializeFromJson<LinkClickedPlaces>();
                linkClickedPlaces.Merge(details.DeserializeFromJson<LinkClickedPlaces>());
                topProductLinks.details = linkClickedPlaces.ToJsonString(false);
            }
        }

        /// <summary>
        /// Only destination.details changes: the source counters are added to it, and source stays
        /// as it was.
        /// </summary>
        public static void Merge(TopProductLinks source, TopProductLinks destination)
        {
            if (ProductSearchSettings.ProductLinksUsage.Equals(source.featureName, StringComparison.OrdinalIgnoreCase))
            {
                LinkClickedPlaces linkClickedPlaces = source.details.DeserializeFromJson<LinkClickedPlaces>();
                linkClickedPlaces.Merge(destination.details.DeserializeFromJson<LinkClickedPlaces>());
                destination.details = linkClickedPlaces.ToJsonString(false);
            }
        }

        /// <summary>
        /// Returns false when no settings entry exists for the table, feature and product
        /// combination.
        /// </summary>
        public static bool GetIsGlobalDataFlag(string tableName, string featureName, string ProductName)
        {
            if (ProductSearchSettings.Get(tableName, featureName, ProductName) != null)
            {
                return ProductSearchSettings.Get(tableName, featureName, ProductName).isGlobalData;
            }
            return false;
        }
    }

    /// <summary>
    /// Click counters for one product link, one per source, filled by Update and added up by Merge.
    /// </summary>
    public class LinkClickedPlaces
    {
        public int hitFromLHS { get; set; }
        public int hitFromSearchResult { get; set; }
        public int hitFromRecentSearch { get; set; }
        public int hitFromTopSearch { get; set; }
        public int hitFromTrendingSearch { get; set; }
        public int hitFromWhatsNewBox { get; set; }
        public int hitFromDashboards { get; set; }


        /// <summary>
        /// Matching is exact and case-sensitive, and an unknown or null name changes no counter.
        /// </summary>
        public void Update(string containerName)
        {
            switch (containerName)
            {
                // Clicks on reports and on dashboards in search results both go to the same
                // hitFromSearchResult counter.
                case "SearchResultReports":
                case "SearchResultDashboards":
                    hitFromSearchResult++;
                    break;
                case "RecentSearch":
                    hitFromRecentSearch++; 
                    break;
                case "TopSearch":
                    hitFromTopSearch++; 
                    break;
                case "TrendingSearch":
                    hitFromTrendingSearch++; 
                    break;
                case "LHS":
                    hitFromLHS++;
                    break;
                case "WhatsNewBox":
                    hitFromWhatsNewBox++;
                    break;
                case "Dashboards":
                    hitFromDashboards++;
                    break;
            }
        }

        /// <summary>
        /// Adds each of the seven counters separately, so 3 LHS clicks here plus 2 there give 5.
        /// </summary>
        public void Merge(LinkClickedPlaces fromTopProductLink)
        {
            this.hitFromLHS += fromTopProductLink.hitFromLHS;
            this.hitFromSearchResult += fromTopProductLink.hitFromSearchResult;
            this.hitFromRecentSearch += fromTopProductLink.hitFromRecentSearch;
            this.hitFromTopSearch += fromTopProductLink.hitFromTopSearch;
            this.hitFromTrendingSearch += fromTopProductLink.hitFromTrendingSearch;
            this.hitFromWhatsNewBox += fromTopProductLink.hitFromWhatsNewBox;
            this.hitFromDashboards += fromTopProductLink.hitFromDashboards;
        }
    }
}
