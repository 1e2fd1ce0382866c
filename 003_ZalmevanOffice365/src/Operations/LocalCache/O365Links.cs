/*
 * Builds the annotated left-hand link tree from ProductLinks.json and registers its report links
 * with product search. Each entry gets a breadcrumb "labels" path, a possibly inherited icon class
 * and, where relevant, a uniqueString. Entries whose route-name matches a link already loaded by
 * FillOtherThanReportsLinks push their labels and icon into that shared ProductLink. So that
 * method must run before the constructor for those updates to happen. Fourth-level items are
 * treated as reports: each is completed from ReportConfigCache by id, then registered. The
 * finished tree is published in allLhsLinks.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.ProductSearch;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.TableSync;
using Zalmevan.Office365.Constants;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.LocalCache
{
    public class O365Links
    {
        /// <summary>
        /// Holds the whole annotated tree and is replaced as a unit at the end of each Initialize.
        /// </summary>
        public static List<Dictionary<string, object>> allLhsLinks = new List<Dictionary<string, object>>();
        /// <summary>
        /// Keyed by route name. Initialize only updates links already present here and never adds
        /// new ones.
        /// </summary>
        public static Dictionary<string, ProductLink> lhsLinksOtherthanReports = new Dictionary<string, ProductLink>();

        public O365Links()
        {
            // Registers the table-sync settings for product-link usage before any links are built
            // and added. FillOtherThanReportsLinks uses the same usage key for its links.
            TableSyncSettings.AddConfiguration(
                "TopProductLinks",
                TableSyncSettings.ProductLinksUsage,
                default(System.DateTime),
                100,
                true,
                true
            );

            Initialize();
        }

        public void Initialize()
        {
            // Read LHS Links from configuration files.
            var allLinksConfig = Plugin.Office365.ReadConfigFile<List<Dictionary<string, object>>>("ProductLinks.json");

            foreach (var linkConfig in allLinksConfig)
            {
                // A missing or null "sub-menu" on a top-level entry becomes an empty list, so the
                // loop below is simply skipped.
                linkConfig.TryGetValue("sub-menu", out object topSubMenuJSON);
                // Round-tripping the value through JSON turns whatever object the config reader
                // produced for the nested array into a typed list that can be walked and edited.
                var subMenu = (topSubMenuJSON == null) ? new List<Dictionary<string, object>>() : topSubMenuJSON.ToJsonString().DeserializeFromJson<List<Dictionary<string, object>>>();
                /////////////////////////////////////////////////////////////////
                // level 1.
                /////////////////////////////////////////////////////////////////
                var labels = new List<string> { (string)linkConfig["link-name"] };
                // The breadcrumb path: level 1 holds only its own name, e.g. ["Mail"]; a sub-tab
                // "Usage" under it gets ["Mail","Usage"].
                linkConfig["labels"] = labels;
                // Writes the converted list back, so the published tree holds typed children.
                linkConfig["sub-menu"] = subMenu;
                // The shared ProductLink takes this entry's icon and labels, and the entry takes
                // the link's uniqueString, so the menu item and the search result point at one
                // identity.
                if (linkConfig.ContainsKey("route-name") && lhsLinksOtherthanReports.ContainsKey((string)linkConfig["route-name"]))
                {
                    if (linkConfig.ContainsKey("class-name"))
                    {
                        lhsLinksOtherthanReports[(string)linkConfig["route-name"]].iconClassName = (string)linkConfig["class-name"];
                    }
                    lhsLinksOtherthanReports[(string)linkConfig["route-name"]].labels = labels;
                    linkConfig["uniqueString"] = lhsLinksOtherthanReports[(string)linkConfig["route-name"]].uniqueString;
                }
                foreach (var subTab in subMenu)
                {
                    /////////////////////////////////////////////////////////////////
                    // level 2.
                    /////////////////////////////////////////////////////////////////
                    var labels2 = new List<string>();
                    // Each level builds a new list by copying its parent's path, so appending
                    // never changes the parent's labels.
                    labels2.AddRange(labels);
                    labels2.Add((string)subTab["link-name"]);
                    subTab["labels"] = labels2;
                    // Add route name with labels to LhsLinksOtherthanReportsDict.
                    if (subTab.ContainsKey("route-name") && lhsLinksOtherthanReports.ContainsKey((string)subTab["route-name"]))
                    {
                        if (subTab.ContainsKey("class-name"))
                        {
                            lhsLinksOtherthanReports[(string)subTab["route-name"]].iconClassName = (string)subTab["class-name"];
                        }
                        else
                        {
                            // With no icon of its own, the sub-tab inherits the top-level icon.
                            // Writing it into subTab lets deeper levels inherit it too, but only
                            // when this route matched.
                            if (linkConfig.ContainsKey("class-name"))
                            {
                                lhsLinksOtherthanReports[(string)subTab["route-name"]].iconClassName = (string)linkConfig["class-name"];
                                subTab["class-name"] = (string)linkConfig["class-name"];
                            }
                        }
                        lhsLinksOtherthanReports[(string)subTab["route-name"]].labels = labels2;
                        subTab["uniqueString"] = lhsLinksOtherthanReports[(string)subTab["route-name"]].uniqueString;
                    }

                    subTab.TryGetValue("data", out object dataJSON);
                    // "data" holds the level-3 entries, converted the same way and written back.
                    var data = (dataJSON==null)? new List<Dictionary<string, object>>() : dataJSON.ToJsonString().DeserializeFromJson<List<Dictionary<string, object>>>();
                    subTab["data"] = data;
                    foreach (var subTabData in data)
                    {
                        /////////////////////////////////////////////////////////////////
                        // level 3.
                        /////////////////////////////////////////////////////////////////
                        var labels3 = new List<string>();
                        labels3.AddRange(labels2);
                        labels3.Add((string)subTabData["link-name"]);
                        subTabData["labels"] = labels3;
                        // Add route name with labels to LhsLinksOtherthanReportsDict.
                        if (subTabData.ContainsKey("route-name") && lhsLinksOtherthanReports.ContainsKey((string)subTabData["route-name"]))
                        {
                            if (subTabData.ContainsKey("class-name"))
                            {
                                lhsLinksOtherthanReports[(string)subTabData["route-name"]].iconClassName = (string)subTabData["class-name"];
                            }
                            else
                            {
                                // Inherits the sub-tab's icon, which may itself have been copied
                                // down from level 1.
                                if (subTab.ContainsKey("class-name"))
                                {
                                    lhsLinksOtherthanReports[(string)subTabData["route-name"]].iconClassName = (string)subTab["class-name"];
                                    subTabData["class-name"] = (string)subTab["class-name"];
                                }
                            }
                            lhsLinksOtherthanReports[(string)subTabData["route-name"]].labels = labels3;
                            subTabData["uniqueString"] = lhsLinksOtherthanReports[(string)subTabData["route-name"]].uniqueString;
                        }

                        subTabData.TryGetValue("sub-menu", out object subMenuJSON);
                        // Children of a level-3 entry are the report items.
                        var subMenu2 = (subMenuJSON == null) ? new List<Dictionary<string, object>>() : subMenuJSON.ToJsonString().DeserializeFromJson<List<Dictionary<string, object>>>();
                        subTabData["sub-menu"] = subMenu2;

                        foreach (var item in subMenu2)
                        {
                            var labels4 = new List<string>();
                            // The report's own link-name is not appended, so its labels equal its
                            // parent's path.
                            labels4.AddRange(labels3);

                            // Convert.ToInt32 accepts the numeric or string form the JSON reader
                            // may give for "id".
                            var reportId = System.Convert.ToInt32(item["id"]);
                            var linkName = (string)item["link-name"];
                            var routeName = (string)item["route-name"];
                            // Reads the icon of the level-3 entry, which may be inherited. Without
                            // one, the tab's icon is used, else no icon.
                            var iconClassName = subTabData.TryGetValue("class-name", out object entryIconObj) ? (string)entryIconObj : (subTab.TryGetValue("class-name", out object tabIconObj) ? (string)tabIconObj : null);
                            // For report id 42 this gives "<product name>/Reports/42", the key the
                            // report is registered under.
                            var uniqueString = string.Format("{0}/Reports/{1}", NameConstants.ProductNameOffice365, reportId);

                            // Overwrites any icon on the item with the inherited one, which may be
                            // null.
                            item["class-name"] = iconClassName;
                            item["labels"] = labels4;
                            item["urlModuleName"] = "Reports";
                            item["uniqueString"] = uniqueString;

                            // The item is passed along so the report's facets can be written back
                            // into the tree.
                            FillReportsLink(uniqueString, reportId, linkName, routeName, iconClassName, labels4, item);
                        }
                    }
                }
            }
            // Published only after the whole tree is processed; if any step throws, the previous
            // tree stays in place.
            allLhsLinks = allLinksConfig;
        }

        /// <summary>
        /// Values already on the cached report config take precedence: route name and labels are
        /// filled only when empty. The method then registers a search link built from the config,
        /// using the tree's icon.
        /// </summary>
        private void FillReportsLink(string uniqueString, int reportId, string linkName, string routeName, string iconClassName, List<string> labels, Dictionary<string, object> subTab)
        {
            var reportConfig = ReportConfigCache.reportsById[reportId];
            if (reportConfig.routeName.IsNullOrEmpty())
            {
                reportConfig.routeName = routeName;
            }
            if (reportConfig.labels == null || reportConfig.labels.Count == 0)
            {
                reportConfig.labels = labels;
            }
            // Example: facets {category:["Mail"]} becomes {category:["Mail","Reports"],
            // productName:[product name]}. With no facets at all, a new dictionary is built
            // holding just those two keys.
            if (reportConfig.facets == null || reportConfig.facets.Count == 0 || !reportConfig.facets["category"].Contains("Reports"))
            {
                if (reportConfig.facets != null && reportConfig.facets.ContainsKey("category"))
                {
                    reportConfig.facets.Add("productName", new List<string>() { NameConstants.ProductNameOffice365 });
                    reportConfig.facets["category"].Add("Reports");
                }
                else
                {
                    reportConfig.facets = new Dictionary<string, List<string>>();
                    reportConfig.facets.Add("productName", new List<string>() { NameConstants.ProductNameOffice365 });
                    reportConfig.facets.Add("category", new List<string>() { "Reports" });
                }
            }
            // The tree item and the report config share one facets dictionary.
            subTab["facets"] = reportConfig.facets;
            // The report id travels as the "reportId" route parameter. The report config's name,
            // keywords and labels fill the rest of the link.
            ProductSearch.AddProductLink(
                new ProductLink(TableSyncSettings.ProductLinksUsage, uniqueString, reportConfig.reportName, "Reports", reportConfig.routeName, new Dictionary<string, object> { { "reportId", reportConfig.reportId } }, null, iconClassName, reportConfig.facets, reportConfig.keywords, reportConfig.labels)
            );
        }

        /// <summary>
        /// It will fill LhsLinksOtherthanReportsDict serve in product search.
        /// </summary>
        public static void FillOtherThanReportsLinks()
        {
            // A new dictionary is created on each call, so any labels and icons set by an earlier
            // Initialize are not carried over.
            lhsLinksOtherthanReports = new Dictionary<string, ProductLink>();
            var productLinks = Plugin.Office365.ReadConfigFile<List<ProductLink>>("LinksOtherThanReports.json");
            // Tags every loaded link with the same usage key the constructor registers.
            productLinks.ForEach(item => item.featureName = TableSyncSettings.ProductLinksUsage);
            ProductSearch.AddProductLink(productLinks);
            foreach (var productLink in productLinks)
            {
                // A repeated routeName makes Add throw an ArgumentException. This happens after
                // all links have been registered with search.
                lhsLinksOtherthanReports.Add(productLink.routeName, productLink);
            }
        }
    }
}
