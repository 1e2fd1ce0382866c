/*
 * Registers notification attributes, templates and policies as links in the shared
 * ProductSearch.productLinks dictionary, and runs searches over those links to recover template
 * ids. Each link is keyed by a uri built from the attribute name or the template's profileId. Each
 * link also carries facets from GetFacets, whose category is the feature name, and the same facets
 * are passed again when searching. Searching can only return template ids stored in a link's
 * dynamic segment by AddProductLinkForTemplate.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.FeatureAnalytics;
using Zalmevan.ProductCore.Essentials.ProductSearch;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating
{
    public class NotificationSearch
    {
        /// <summary>
        /// Each name serves both as a link's feature name and as the category facet for that link.
        /// </summary>
        public static string NOTIFICATION_PROPERTY_SEARCH_NAME = "NotificationProperty";
        public static string NOTIFICATION_TEMPLATE_SEARCH_NAME = "NotificationTemplate";
        public static string NOTIFICATION_POLICY_SEARCH_NAME = "NotificationPolicy";

        /// <summary>
        /// Property search facets
        /// </summary>
        private static Dictionary<string, List<string>> GetFacets(string category)
        {
            // A fresh dictionary and fresh lists are built on every call, so no two links share
            // facet lists.
            Dictionary< string, List<string>> facets = new Dictionary<string, List<string>>()
            {
                { "productName", new List<string>() {InstallationConfig.ProductNameOffice365}},
                { "category",    new List<string>() { category }},
                {"type",  new List<string>() { "External" }},
            };
            return facets;
        }

        /// <summary>
        /// Adding property search
        /// </summary>
        public static void AddProductLinkForAttribute(Attributes attribute, string persistent)
        {
            var uri = $"NotificationSearch/attribute/{attribute.attributeName}";
            // An attribute with a non-empty globalIdentifier counts as dynamic, and its link is
            // rebuilt on every call. Otherwise an existing link at the uri is kept as is.
            var isDynamic = attribute.globalIdentifier != null && attribute.globalIdentifier.Count > 0;
            if (!(ProductSearch.ProductSearch.productLinks.ContainsKey(uri)) || isDynamic)
            {
                // The breadcrumb's display name comes from the persistent argument, while the
                // dynamic segment stores attribute.persistentModel.
                var persistentDisplayName = PersistentModelInfo.Items[persistent].displayName;
                Dictionary<string, dynamic> dynamicSegment = new Dictionary<string, dynamic>()
                        {
                            {"attributeId", attribute.attributeId},
                            {"persistent", attribute.persistentModel}
                        };
                List<string> breadCrumb = new List<string> { persistentDisplayName, attribute.attributeTag.ToString() };

                // Property links always use NotificationProperty as both feature name and
                // category, whatever the persistent model is.
                ProductLink productLink = new ProductLink(NOTIFICATION_PROPERTY_SEARCH_NAME, uri, attribute.attributeDisplayName, 10, "", dynamicSegment, null, "", GetFacets(NOTIFICATION_PROPERTY_SEARCH_NAME), new Dictionary<string, int>(), breadCrumb);
                ProductSearch.ProductSearch.productLinks[uri] = productLink;
            }
        }

        public static void AddProductLinkForTemplate(NotifierTemplate template, bool isPolicy = false)
        {
            try
            {
                string featureName = isPolicy ? NOTIFICATION_POLICY_SEARCH_NAME : NOTIFICATION_TEMPLATE_SEARCH_NAME;
                string uri = $"NotificationSearch/template/{template.profileId}";
                // Template and policy links share one uri per profileId; a repeat call with the
                // same isPolicy value is skipped, and a call with the other one replaces the link.
                if (!(ProductSearch.ProductSearch.productLinks.ContainsKey(uri)) || ProductSearch.ProductSearch.productLinks[uri].featureName != featureName)
                {
                    Dictionary<string, dynamic> dynamicSegment = new Dictionary<string, dynamic>
                        {
                            {"profileId", template.profileId}
                        };

                    // Only the first notification rule is read. A template with no rules throws
                    // here, the catch below logs it, and no link is added.
                    ReportConfig report = ReportConfigCache.Get(template.notificationRules[0].reportId);
                    List<string> breadCrumb = new List<string> { template.name, report.reportName, report.displayPersistentModelName };
                    // One attribute display name is appended for each event key, in the
                    // dictionary's enumeration order. So a template with two events yields a
                    // breadcrumb of five entries.
                    foreach (KeyValuePair<int, NotificationEvent> ke in template.notificationRules[0].notificationEvents)
                    {
                        breadCrumb.Add(AttributesCache.GetAttributeInfo(report.reportId, ke.Key).attributeDisplayName);
                    }

                    ProductLink productLink = new ProductLink(featureName, uri, template.name, 10, "", dynamicSegment, null, "", GetFacets(featureName), new Dictionary<string, int>(), breadCrumb);
                    ProductSearch.ProductSearch.productLinks[uri] = productLink;
                }
            }
            catch (System.Exception e)
            {
                // Any failure is logged with the profileId, and whatever link was already stored
                // at the uri stays unchanged.
                Log.Exception(e, $"template - {template.profileId}", true);
            }
        }

        /// <summary>
        /// Get template ids matching the given string
        /// </summary>
        public static List<int> GetTemplateSearchIdsForStr(string searchStr, bool isDeployed = false)
        {
            // With isDeployed true, the search covers policy links rather than template links.
            string featureName = isDeployed ? NOTIFICATION_POLICY_SEARCH_NAME : NOTIFICATION_TEMPLATE_SEARCH_NAME;
            SearchQueryParams param = new SearchQueryParams()
            {
                featureName = featureName,
                facets = GetFacets(featureName),
                searchText = searchStr,
                searchAttemptPaths = new List<string>()
            };
            List<PSLinkClient> result = ProductSearch.ProductSearch.GetProductLinks(param);
            List<int> templateIds = new List<int>();
            foreach (PSLinkClient ps in result)
            {
                // The profileId is read back from the dynamic segment set by
                // AddProductLinkForTemplate, so a stored 42 returns as 42. Ids keep the order of
                // the returned links.
                templateIds.Add(System.Convert.ToInt32(ps.productLink.dynamicSegments["profileId"]));
            }

            return templateIds;
        }

    }
}
