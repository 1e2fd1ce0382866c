/*
 * Keeps a process-wide registry of searchable product links keyed by slash-separated unique
 * strings such as product/feature/id, along with a synonym table and per-service search
 * configuration, and answers search queries against them. A query's text is lowercased and split
 * into word pieces. The links the caller may see are then gathered either by scanning the whole
 * registry or by walking delegated items, board items and static links. Each candidate passes
 * feature-name, facet and already-selected filters in GetResult, is weighted against the text, and
 * is added to a result dictionary, optionally routed into per-pane containers. That dictionary is
 * then sorted by key, paged and ordered by total weight, while helper methods decide link access
 * and tally per-feature counts for summaries.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;

using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.FeatureAnalytics;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using ReportBoardHelper = Zalmevan.ProductCore.Essentials.ReportBoard.ReportBoardHelper;
using SidebarLinks = Zalmevan.ProductCore.Essentials.ReportBoard.SidebarLinks;
using Zalmevan.ProductCore.MicroserviceManagement;
using NHibernate;
using NHibernate.Criterion;

using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;

#endregion

namespace Zalmevan.ProductCore.Essentials.ProductSearch
{
    public class ProductSearch
    {

        #region Vars
        public static string TablePrefix = "productcore_ps_";

        /// <summary>
        /// Registry of searchable links keyed by ProductLink.uniqueString. The search paths read
        /// the key's second segment as the feature name and its third as a numeric id, with 0
        /// marking static links.
        /// </summary>
        public static Dictionary<string, ProductLink> productLinks ;
        /// <summary>
        /// Maps each lowercased word to the other words from its synonym line; filled by
        /// LoadSynonyms.
        /// </summary>
        public static Dictionary<string, List<string>> synonymsDict;

        /// <summary>
        /// Suffixes tried in this order by GetSynonymsListByRemovingSuffix when reducing a search
        /// term to a synonym key.
        /// </summary>
        public static List<string> sufffix = new List<string> { "s", "es", "ed", "ing" };
        public static string RELEVANCY_WEITAGE_CALCULATION = "Relevancy";
        public static string RELEVANCY_WEITAGE_CALCULATION_BY_HALF = "RelevancyByHalf";

        /// <summary>
        /// Search configuration per service id, then per config key; LoadProductSearchConfig keeps
        /// only the first config supplied for a service.
        /// </summary>
        public static Dictionary<int, Dictionary<string,ProductSearchConfig>> productSearchConfig ;
        #endregion

        #region static constructor

        /// <summary>
        /// Creates the empty shared registries before any member runs, so the Add and lookup
        /// methods start with empty dictionaries rather than null ones.
        /// </summary>
        static ProductSearch()
        {
            try
            {
                productLinks = new Dictionary<string, ProductLink>();
                synonymsDict = new Dictionary<string, List<string>>();
                productSearchConfig= new Dictionary<int, Dictionary<string, ProductSearchConfig>>();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        #endregion

        #region methods

        /// <summary>
        /// Reads synonym lines from Synonyms.adj and registers every word of a line, lowercased, as
        /// a key whose value is the rest of that line. For a line Car, Auto, Vehicle the entries
        /// become car to [auto, vehicle], auto to [car, vehicle] and vehicle to [car, auto]. A word
        /// already present from an earlier line keeps its first entry and the repeat is logged. A
        /// failure while reading stops loading but keeps the entries added so far.
        /// </summary>
        public static void LoadSynonyms()
        {
            try
            {
                List<Synonym> synonyms = Plugin.Essentials.ReadConfigFile<List<Synonym>>("Synonyms.adj", true);
                foreach (Synonym line in synonyms)
                {
                    List<string> temp = line.synonyms.Select(item => item.ToLower()).ToList();

                    foreach (string word in temp)
                    {
                        try
                        {
                            // Dictionary.Add throws ArgumentException on a repeated key, which is
                            // how duplicates across lines are caught. The Where drops every copy
                            // of the word itself from its own list.
                            synonymsDict.Add(word, temp.Where(item => !item.Equals(word)).ToList());
                        }
                        catch (ArgumentException)
                        {
                            Log.Error($"Synonyms already exists: Key: {word} :: Line: {line.ToJsonString()}");
                        }
                        catch (Exception ex)
                        {
                            Log.Exception(ex, $"Key: {word} :: Line: {line.ToJsonString()}");
                        }
                    }
                }
            }catch (Exception ex)
            {
                Log.Exception(ex, "");
            }
           
        }

        /// <summary>
        /// Bulk registration uses Dictionary.Add directly. A uniqueString already present therefore
        /// throws ArgumentException to the caller, and the links after it in the list are not
        /// added.
        /// </summary>
        public static void AddProductLink(List<ProductLink> incomeProductLinks)
        {
            foreach(ProductLink productLink in incomeProductLinks)
            {
                productLinks.Add(productLink.uniqueString, productLink);
            }
        }

        /// <summary>
        /// Single registration that keeps the existing entry and logs an error when the
        /// uniqueString is already taken.
        /// </summary>
        public static void AddProductLink( ProductLink productLink)
        {
            if (!productLinks.ContainsKey(productLink.uniqueString)){
                productLinks.Add(productLink.uniqueString, productLink);
            }
            else {
                Log.Error($" This productLink uniqueString is already added in productLinks : {productLink.ToJsonString()}");
            }

        }

        /// <summary>
        /// Returns null instead of throwing when the key is absent or the lookup fails for any
        /// other reason.
        /// </summary>
        public static ProductLink GetProductLink(string uniqueString)
        {
            try {
                return productLinks[uniqueString];
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Removing an absent key does nothing.
        /// </summary>
        public static void RemoveProductLink(string uniqueString)
        {
            try
            {
                if (productLinks.ContainsKey(uniqueString))
                {
                    productLinks.Remove(uniqueString);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public static bool CheckProductLink(string uniqueString)
        {
            if (productLinks.ContainsKey(uniqueString))
                return true;
            return false;
        }

        /// <summary>
        /// Returns the registered links whose facets match the query's facets, ignoring search
        /// text, access and weighting.
        /// </summary>
        public static Dictionary<string,ProductLink> GetProductLinks1(SearchQueryParams searchQueryParams)
        {
            Dictionary<string, ProductLink> productLinks1 = new();
            foreach(ProductLink productLink in productLinks.Values)
            {
                if (productLink.IsMatchedFacets(searchQueryParams.facets))
                    productLinks1.Add(productLink.uniqueString, productLink);
            }
            return productLinks1;
        }

        /// <summary>
        /// Entry point for a text search. It lowercases the text once, fills a uniqueString-keyed
        /// result through LoadPsLinkForClient, then sorts and pages it. Any failure, such as a null
        /// search text, is logged and yields an empty list rather than an exception.
        /// </summary>
        public static List<PSLinkClient> GetProductLinks(SearchQueryParams searchQueryParams, bool isCrossDomainRequest = false, string productname = null, bool loadDataWithPageIndex = false)
        {
            var result = new Dictionary<string, PSLinkClient>();
            try
            {
                //Converted into lower case so that it does not mismatch
                string searchTextFull = searchQueryParams.searchText.ToLower();

                LoadPsLinkForClient(result, searchQueryParams, searchTextFull, isCrossDomainRequest, productname);


                List<PSLinkClient> selectedLinks = OrderSelectedLinkFromResult(result, searchTextFull, loadDataWithPageIndex, searchQueryParams);
                return selectedLinks;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "");
                return new List<PSLinkClient>();
            }


        }

        /// <summary>
        /// Turns the uniqueString-keyed result into the list sent to the client. Keys are sorted by
        /// their product and feature segments, then numerically by the third segment, then by the
        /// full key. For example Prod/Reports/3 comes before Prod/Reports/12, because 3 and 12 are
        /// compared as integers. Values are then ordered by descending totalWeitage;
        /// OrderByDescending is stable, so ties keep the order in which resultDict enumerates them.
        /// A key with fewer than three segments or a non-numeric third segment throws inside the
        /// sort, which is logged and gives an empty list.
        /// </summary>
        public static List<PSLinkClient> OrderSelectedLinkFromResult(Dictionary<string, PSLinkClient> result, string searchTextFull, bool loadDataWithPageIndex, SearchQueryParams searchQueryParams, bool loadMin = false)
        {

            try
            {
                if (!result.IsNullOrEmpty())
                {
                    List<PSLinkClient> selectedLinks = new List<PSLinkClient>();


                    var resultDict = result.OrderBy(kv => $"{kv.Key.Split('/')[0] + kv.Key.Split('/')[1]}")
                                             .ThenBy(kv => kv.Key.Split('/')[2], Comparer<string>.Create((x, y) => int.Parse(x).CompareTo(int.Parse(y))))
                                             .ThenBy(kv => kv.Key)
                                             .ToDictionary(kv => kv.Key, kv => kv.Value);
                    // With paging only one page of the weight-ordered list is returned; without it
                    // the whole ordered list is.
                    if (loadDataWithPageIndex)
                    {
                        List<PSLinkClient> list = resultDict.Values.OrderByDescending(o => o.totalWeitage).ToList();
                        try
                        {
                            // pageIndex is one-based: pageIndex 3 with pageSize 10 skips 20 items
                            // and takes the next 10. A pageIndex of 0 gives a negative start,
                            // which Skip treats as zero, so the first page comes back.
                            int startingIndex = (searchQueryParams.pageIndex * searchQueryParams.pageSize) - searchQueryParams.pageSize;
                            list = list.Skip(startingIndex).Take(searchQueryParams.pageSize).ToList();
                        }
                        catch (Exception ex)
                        {
                            Log.Exception(ex);
                        }
                        selectedLinks = list;
                    }
                    else
                    {
                        selectedLinks = resultDict.Values.OrderByDescending(o => o.totalWeitage).ToList();
                    }


                    // loadMin caps the output at the first 50 links of the already ordered and
                    // paged list, for example 50 of 120 or all 30 of 30.
                    if (loadMin)
                    {
                        List<PSLinkClient> selectedLinksForQuickConfig = new List<PSLinkClient>();
                        int j;
                        if (selectedLinks.Count >= 50)
                        {
                            j = 50;
                        }
                        else
                        {
                            j = selectedLinks.Count;
                        }
                        for (int i = 0; i < j; i++)
                        {
                            selectedLinksForQuickConfig.Add(selectedLinks[i]);
                        }
                        return selectedLinksForQuickConfig;
                    }

                    return selectedLinks;
                }
                else
                {
                    Log.Info("Result Was Empty so return empty List");
                    return new List<PSLinkClient>();
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex, "");
                return new List<PSLinkClient>();
            }
        }

        /// <summary>
        /// Splits the search text into lowercased word pieces and fills result with matching links
        /// the current user may see. Each whitespace-separated word goes through
        /// CamelCaseToSpaceSeparated. When that produces several parts, the parts and the whole
        /// word are all kept, so if dueDate became due Date the pieces would be due, date and
        /// duedate. Errors are logged by both the inner and outer handlers and then swallowed,
        /// leaving in result whatever was added before the failure.
        /// </summary>
        public static void LoadPsLinkForClient(Dictionary<string, PSLinkClient> result, SearchQueryParams searchQueryParams, string searchTextFull, bool isCrossDomainRequest = false, string productname = null)
        {
            List<string> splittedSearchTexts = new List<string>();
            try
            {
                try{

                    foreach (string word in searchQueryParams.searchText.Split())
                    {
                        string text = StringUtil.CamelCaseToSpaceSeparated(word);
                        if (text.Split().Length > 1)
                        {
                            text = text.ToLower();
                            splittedSearchTexts.AddRange(text.Split());
                            splittedSearchTexts.Add(word.ToLower());
                        }
                        else
                        {
                            splittedSearchTexts.Add(text.ToLower());
                        }
                    }
                    DelegationContext context = DelegationContext.GetCurrentContext();
                    Account Account = context.user;
                    // Every registered link is visible for a cross-domain request, or for a super
                    // admin who is not impersonating anyone and is not searching within a board.
                    // Every other case is limited by delegation or by the board's items.
                    if (isCrossDomainRequest || (!context.impersonation.isSet && Account.isSuperAdmin && searchQueryParams.boardId == 0))
                    {
                        foreach (var item in productLinks.Values)
                        {
                            GetResult(result, item, searchQueryParams, searchTextFull, splittedSearchTexts);
                        }
                    }
                    else
                    {
                        SearchWithDelegation(searchQueryParams, searchTextFull, splittedSearchTexts, result, productname);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    throw;
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }


        }

        /// <summary>
        /// Runs one search and splits its results across the panes defined in
        /// searchQueryParams.container. LoadPsLinkForClient must run first, because
        /// AddResultBasedOnModule fills each container's data while links are added. The loop then
        /// orders and pages each container's data on its own. Failures are logged, and the
        /// containers built so far are returned.
        /// </summary>
        public static Dictionary<string, ProductSearchContainer> GetProductLinkForAllSearch(SearchQueryParams searchQueryParams, bool isCrossDomainRequest = false, string productname = null, bool loadDataWithPageIndex = false)
        {
            var result = new Dictionary<string, PSLinkClient>();
            var result1 = new Dictionary<string, ProductSearchContainer>();
            try
            {
                //Converted into lower case so that it does not mismatch
                string searchTextFull = searchQueryParams.searchText.ToLower();

                LoadPsLinkForClient(result, searchQueryParams, searchTextFull, isCrossDomainRequest, productname);
                foreach (var item in searchQueryParams.container)
                {
                    result1[item.Key] = item.Value;
                    var container = item.Value;
                    // OrderSelectedLinkFromResult reads the page index from searchQueryParams, so
                    // it is overwritten with each container's own page index before ordering. The
                    // last container's value stays on searchQueryParams afterwards.
                    searchQueryParams.pageIndex = container.pageIndex;
                    // count is the container's full match count before paging.
                    result1[item.Key].count = !container.data.IsNullOrEmpty() ? container.data.Count : 0;
                    result1[item.Key].linkForClient = OrderSelectedLinkFromResult(container.data, searchTextFull, loadDataWithPageIndex, searchQueryParams,false);
                    // hasNextPage compares the total matches divided by the page size with the
                    // current page. For example, 25 matches with page size 10 give 2.5, which is
                    // true for page 2 and false for page 3. The query's pageSize is used when
                    // paging by index, and the container's own pageSize otherwise.
                    result1[item.Key].hasNextPage = !container.data.IsNullOrEmpty() && (((double)container.data.Count / (loadDataWithPageIndex ? searchQueryParams.pageSize : container.pageSize)) > container.pageIndex);
                    // The raw data is cleared once it has been turned into linkForClient, so only
                    // the ordered page is returned with the container.
                    result1[item.Key].data = null;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }


            return result1;

        }
        /// <summary>
        /// Picks entries of result by key in the order of selectedLink, skipping keys that are not
        /// present; a null or empty selection gives an empty list.
        /// </summary>
        public static List<PSLinkClient> GetSelectedLinkFromResult(List<string> selectedLink, Dictionary<string, PSLinkClient> result)
        {
            try
            {
                List<PSLinkClient> linkForClient = new();
                if (!selectedLink.IsNullOrEmpty())
                {
                    foreach (var item in selectedLink)
                    {
                        if (result.ContainsKey(item))
                        {
                            linkForClient.Add(result[item]);
                        }
                    }
                }
                return linkForClient;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return new List<PSLinkClient>();
            }
        }
        /// <summary>
        /// Gathers candidate links for a user without full access. With no board, each delegated
        /// item is mapped to its link keys by feature type. Static links, whose key has 0 as its
        /// third segment, are added when CheckForAdminAccess allows their data for the current
        /// product. With a board, each board item's key is built as productname/featureName/id and
        /// looked up directly. Failures are logged and the partial result is kept.
        /// </summary>
        public static void SearchWithDelegation(SearchQueryParams searchQueryParams, string searchTextFull, List<string> splittedSearchTexts, Dictionary<string, PSLinkClient> result, string productname = null)
        {
            try
            {
                List<BoardItem> boardItems = new List<BoardItem>();
                Conjunction junction = new Conjunction();

                if (searchQueryParams.boardId == 0)
                {
                    // Delegated items come grouped by delegation control id; controls with no
                    // matching FeatureType are skipped.
                    Dictionary<int, HashSet<object>> deligation = DelegatedItemCache.PrepareAccessEntryCache();

                    if (deligation != null && deligation.Count > 0)
                    {
                        foreach (KeyValuePair<int, HashSet<object>> kv in deligation)
                        {
                            FeatureType featureType = GetFeatureTypeFromControlId(kv.Key);

                            if (featureType == FeatureType.None) 
                                continue;

                            foreach (object objId in kv.Value)
                            {
                                // Unboxing requires each delegated id to be stored as an int. Any
                                // other type throws and ends the whole gathering through the outer
                                // catch.
                                int itemId = (int)objId;
                                LoadLinkFromDelegation( productname,  itemId, featureType,  result, searchQueryParams,  searchTextFull, splittedSearchTexts);
                            }
                        }
                    }
                    //For Static
                    List<string> staticKeys = productLinks.Keys.Where(key =>
                    {
                        var keyParts = key.Split('/');
                        // Keys with fewer than three segments or a non-numeric third segment are
                        // skipped rather than failing.
                        return keyParts.Length > 2 && int.TryParse(keyParts[2], out int numericValue) && numericValue == 0;
                    }).ToList();

                    if (staticKeys.Any())
                    {
                        int currentProductId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                        foreach (string item in staticKeys)
                        {
                            if (productLinks.ContainsKey(item))
                            {
                                ProductLink productlink = productLinks[item];
                                // Static links without data are not offered on this path.
                                if (!productlink.data.IsNullOrEmpty())
                                {
                                    if (SidebarLinks.CheckForAdminAccess(productlink.data, currentProductId))
                                    {
                                        GetResult(result, productlink, searchQueryParams, searchTextFull, splittedSearchTexts);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    boardItems = ReportBoardHelper.GetBoardItems(searchQueryParams.boardId);
                    foreach (BoardItem item in boardItems)
                    {
                        string featureName = FeatureName.GetFeatureName(item.type);
                        string uniqueString = $"{productname}/{featureName}/{item.id}";
                        if (productLinks.ContainsKey(uniqueString))
                        {
                            GetResult(result, productLinks[uniqueString], searchQueryParams, searchTextFull, splittedSearchTexts);
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                Log.Exception(ex, "");
            }

        }

        /// <summary>
        /// Identifies whose delegation applies. When impersonating a role it returns the negated
        /// role id. When impersonating an account with role id 0 it returns the impersonated
        /// technician's id. Otherwise it returns the signed-in user's id. Role ids are negated in
        /// the same form that IsReportPresentInDelegation passes to DelegatedItemCache.
        /// </summary>
        public static long GetDelegationContextId()
        {
            DelegationContext impersonation = DelegationContext.GetCurrentContext();

            if (impersonation.impersonation.isSet)
            {
                if (impersonation.impersonation.roleId != 0)
                    return -impersonation.impersonation.roleId;
                return AccountManager.GetTechnicianById(impersonation.impersonation.accountId).id;
            }

            return impersonation.user.id;
        }

        /// <summary>
        /// Maps a delegation control id to the feature whose links it grants. Controls other than
        /// the four listed give None, which SearchWithDelegation skips.
        /// </summary>
        public static FeatureType GetFeatureTypeFromControlId(int controlId)
        {
            if (controlId == EssentialsDelegationControl.Report.id)
                return FeatureType.Report;

            else if (controlId == EssentialsDelegationControl.Dashboard.id)
                return FeatureType.Dashboard;

            else if (controlId == EssentialsDelegationControl.ManagementActions.id)
                return FeatureType.ManagementActions;

            else if (controlId == EssentialsDelegationControl.Explorer.id)
                return FeatureType.ObjectExplorer;


            return FeatureType.None;
        }

        /// <summary>
        /// Expands one delegated item into its link keys (for a report group, the keys of its
        /// default reports) and scores every key that is registered.
        /// </summary>
        public static void LoadLinkFromDelegation(string productName, int itemId, FeatureType featureType, Dictionary<string, PSLinkClient> result ,SearchQueryParams searchQueryParams, string searchTextFull,List<string> splittedSearchTexts)
        {
            var uniqueStrings = GetUniqueString(itemId, productName, featureType);
            foreach(var uniqueString in uniqueStrings)
            {
                if (productLinks.ContainsKey(uniqueString))
                {
                    GetResult(result, productLinks[uniqueString], searchQueryParams, searchTextFull, splittedSearchTexts);
                }
            }
        }

        /// <summary>
        /// Filters one link and, when it passes, scores it and records it in result. A link must
        /// match the requested feature name and facets, and must not be a report the caller already
        /// selected. With empty search text every passing link is added once without weights.
        /// Otherwise five weights are computed, from link name words, the full link name, label,
        /// keywords and id, and a link scoring zero on all five is left out. Every shown caller
        /// ignores the return value, which is null in that zero case and result otherwise.
        /// </summary>
        public static Dictionary<string,PSLinkClient> GetResult(Dictionary<string, PSLinkClient> result ,ProductLink productLink, SearchQueryParams searchQueryParams, string searchTextFull, List<string> splittedSearchTexts)
        {
            try
            {
                if (productLink.IsFeatureNameMatched(searchQueryParams.featureName) && productLink.IsMatchedFacets(searchQueryParams.facets) && !CheckLinkLoadedAlready(searchQueryParams, productLink))
                {
                    if (searchTextFull.IsNullOrEmpty())
                    {
                        var temp = new PSLinkClient(productLink.uniqueString, productLink);
                        if (!result.ContainsKey(productLink.uniqueString))
                        {
                            AddResultBasedOnModule(productLink.uniqueString, temp, searchQueryParams.searchModuleName, result, searchQueryParams);
                        }
                        return result;
                    }

                    PSLinkWeitage weightAgeByMatchingLinkName = productLink.GetWeitageByMatchingLinkName(splittedSearchTexts);
                    PSLinkWeitage weightAgeByMatchingFullLinkName = productLink.GetWeitageByMatchingFullLinkName(searchTextFull);
                    PSLinkWeitage weightAgeByMatchingLabel = productLink.GetWeitageByMatchingLabel(searchTextFull,splittedSearchTexts);
                    PSLinkWeitage weightAgeByMatchingKeywords = productLink.GetWeitageByMatchingKeywords(searchTextFull, splittedSearchTexts);
                    // The id weight depends on AppConfig.IsDevMode as well as on the text.
                    PSLinkWeitage weightAgeById = productLink.GetIdWeightAge(searchTextFull, AppConfig.IsDevMode);

                    if (weightAgeByMatchingLinkName.weitage == 0 && weightAgeByMatchingFullLinkName.weitage == 0 && weightAgeByMatchingLabel.weitage == 0 && weightAgeByMatchingKeywords.weitage == 0 && weightAgeById.weitage == 0)
                        return null;

                    // A link reached again through another path is not added twice; its new
                    // weights are handed to the existing entry's AddWeitage.
                    if (result.ContainsKey(productLink.uniqueString))
                    {
                        PSLinkClient client = result[productLink.uniqueString];
                        client.AddWeitage(weightAgeByMatchingFullLinkName, weightAgeByMatchingLinkName, weightAgeByMatchingLabel, weightAgeByMatchingKeywords, weightAgeById);
                    }
                    else
                    {
                        PSLinkClient temp = new PSLinkClient(productLink.uniqueString, productLink);
                        temp.AddWeitage(weightAgeByMatchingFullLinkName, weightAgeByMatchingLinkName, weightAgeByMatchingLabel, weightAgeByMatchingKeywords, weightAgeById);
                        AddResultBasedOnModule(temp.uniqueString, temp, searchQueryParams.searchModuleName, result, searchQueryParams);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Exception while Add ProductLink = {productLink.uniqueString} in a result");
            }
            return result;
        }

        /// <summary>
        /// True only when the caller passed selected ids and the link is a report, by its category
        /// facet, whose reportId segment is among them. Such links are excluded from results. The
        /// reportId segment must be a boxed int; a missing or differently typed value is logged and
        /// counted as not loaded.
        /// </summary>
        public static bool CheckLinkLoadedAlready(SearchQueryParams searchQueryParams, ProductLink productLink)
        {
            try
            {
                if (!searchQueryParams.selectedId.IsNullOrEmpty() && productLink.facets.ContainsKey("category") && productLink.facets["category"].Contains("Reports"))
                {
                    int reportId = (int)productLink.dynamicSegments["reportId"];
                    return searchQueryParams.selectedId.Contains(reportId);
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        /// <summary>
        /// Adds a scored link to result according to the module that is searching. For alerts, a
        /// link whose third key segment is a report id is dropped when that report is found and
        /// either has no schedule types or has aggregate columns. For example, a report with one
        /// schedule type and no aggregate columns is kept. Alerts and schedule also require
        /// CheckReportGroupReportAccess. Only the default branch routes the link into the query's
        /// containers. Dictionary.Add throws on an existing key, which is logged and leaves result
        /// unchanged.
        /// </summary>
        public static Dictionary<string, PSLinkClient> AddResultBasedOnModule(string uniqueString, PSLinkClient linkForClient, string ModuleName, Dictionary<string, PSLinkClient> result, SearchQueryParams searchQueryParams)
        {
            try
            {
                if (ModuleName == "alerts")
                {
                    int reportId = -1;
                    ReportConfig report;
                    bool showDataInSearch = true;
                    // A key with fewer than three segments throws here and is caught below, so the
                    // link is not added.
                    string key = uniqueString.Split('/')[2];
                    if (int.TryParse(key, out reportId))
                    {
                        report = ReportConfigCache.Get(reportId);
                        if (report != null)
                        {
                            if (!(report.scheduleType != null && report.scheduleType.Any()) || (report.aggreagateColumns != null && report.aggreagateColumns.Any()))
                                showDataInSearch = false;
                        }
                    }
                    if (showDataInSearch && CheckReportGroupReportAccess(uniqueString, linkForClient, result))
                    {
                        result.Add(uniqueString, linkForClient);
                        return result;
                    }
                    return result;
                }
                else if (ModuleName == "schedule")
                {
                    if (CheckReportGroupReportAccess(uniqueString, linkForClient, result))
                    {
                        result.Add(uniqueString, linkForClient);
                    }
                    return result;
                }
                result.Add(uniqueString, linkForClient);
                LoadResultInContainer(linkForClient, searchQueryParams);
                return result;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Exception while get result");
                return result;
            }
        }

        /// <summary>
        /// Copies a link into every container that accepts it. A container whose value is all takes
        /// every link. Any other container needs the link to have a category facet and needs at
        /// least one AND or OR condition, with the link passing both lists. A container with
        /// neither list and a value other than all receives nothing.
        /// </summary>
        public static void LoadResultInContainer(PSLinkClient linkForClient, SearchQueryParams searchQueryParams)
        {
            try
            {
                if (!searchQueryParams.container.IsNullOrEmpty())
                {
                    foreach (var item in searchQueryParams.container)
                    {
                        var container = item.Value;
                        if (container.value == "all")
                        {
                            StoreDataInContainer(container, searchQueryParams, linkForClient);
                        }
                        else if (linkForClient.productLink.facets.ContainsKey("category") && (!container.andCondition.IsNullOrEmpty() || !container.orCondition.IsNullOrEmpty()))
                        {
                            if (CheckAndCondition(linkForClient.productLink.facets["category"], container.andCondition) && CheckOrCondition(linkForClient.productLink.facets["category"], container.orCondition))
                            {
                                StoreDataInContainer(container, searchQueryParams, linkForClient);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Stores the link in the container's data under its uniqueString, so storing the same link
        /// twice keeps one entry. When the container lists search types, the link must have a
        /// searchType facet that shares at least one of them; a link without that facet is skipped.
        /// </summary>
        public static void StoreDataInContainer(ProductSearchContainer container, SearchQueryParams queryParams, PSLinkClient linkForClient)
        {
            try
            {
                if (container.data.IsNullOrEmpty())
                    container.data = new();
                if (!container.searchType.IsNullOrEmpty())
                {
                    if (linkForClient.productLink.facets.ContainsKey("searchType"))
                    {
                        if (container.searchType.Any(type => linkForClient.productLink.facets["searchType"].Contains(type)))
                            container.data[linkForClient.uniqueString] = linkForClient;
                    }
                }
                else
                    container.data[linkForClient.uniqueString] = linkForClient;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Decides whether a report link may appear in the alerts or schedule modules. Links
        /// without a reportId segment pass, and a link whose report is itself a report group does
        /// not. A report without a groupId segment passes, while a report inside a group passes
        /// only if it is that group's default report. A report missing from ReportConfigCache, or
        /// non-int segment values, end in the catch and give false.
        /// </summary>
        public static bool CheckReportGroupReportAccess(string uniqueString, PSLinkClient linkForClient, Dictionary<string, PSLinkClient> result)
        {
            try
            {
                bool showDataInSearch = false;
                if (linkForClient.productLink.dynamicSegments.ContainsKey("reportId"))
                {
                    ReportConfig report1 = ReportConfigCache.Get((int)linkForClient.productLink.dynamicSegments["reportId"]);
                    if (report1.reportType != ProfiledAttributesConfigTypes.ReportGroup)
                    {
                        if (linkForClient.productLink.dynamicSegments.ContainsKey("groupId"))
                        {
                            bool isAlreadyLoaded = false;
                            // GetReportGroupParams supplies parentId, subParentId, childId and
                            // groupId from the link's segments; each must be an int for the casts
                            // below.
                            var reportGroupParams = ReportBoard.ReportBoard.GetReportGroupParams(linkForClient.productLink.dynamicSegments);
                            if (ReportConfigCache.IsDefaultReportForReportGroup((int)reportGroupParams["parentId"], (int)reportGroupParams["subParentId"], (int)reportGroupParams["childId"], (int)reportGroupParams["groupId"]) && !isAlreadyLoaded)
                            {
                                showDataInSearch = true;
                            }
                        }
                        else
                            showDataInSearch = true;
                    }
                }
                else
                {
                    showDataInSearch = true;
                }
                return showDataInSearch;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }



        /// <summary>
        /// Builds the registry keys for one delegated item. Non-report features and plain reports
        /// give a single productName/featureName/id key. A report group gives the keys of its
        /// default reports, and any other report type gives an empty list. A report id missing from
        /// ReportConfigCache throws and is logged, returning the empty list.
        /// </summary>
        public static List<string> GetUniqueString(int id, string productName, FeatureType featureType)
        {
            List<string> uniqueString = new List<string>();
            try
            {
                string featureName = FeatureName.GetFeatureName((int)featureType);
                if (featureType == FeatureType.Report)
                {
                    ReportConfig config = ReportConfigCache.Get(id);
                    if (config.reportType == ProfiledAttributesConfigTypes.Report)
                    {
                        uniqueString.Add($"{productName}/{featureName}/{id}");
                    }
                    else if (config.reportType == ProfiledAttributesConfigTypes.ReportGroup)
                    {
                        // The group id is read from the report group's dynamic segments through
                        // Convert.ToInt32, so any convertible value is accepted here.
                        uniqueString = GetDefaultReportsFromReportGroup(config.reportId, Convert.ToInt32(config.dynamicSegments["groupId"]), productName);
                    }
                    return uniqueString;
                }
                uniqueString.Add($"{productName}/{featureName}/{id}");
                return uniqueString;

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return uniqueString;
            }
        }

        /// <summary>
        /// Builds one key per default report of a group, in the form
        /// product/Reports/reportId/ReportGroup/parentReportId/groupId/parentId/subParentId/childId.
        /// Failures are logged and the keys built so far are returned.
        /// </summary>
        public static List<string> GetDefaultReportsFromReportGroup(int parentReportId, int groupId, string productname)
        {
            List<string> uniqueString = new List<string>();
            try
            {
                foreach (Dictionary<string, object> param in ReportBoard.ReportBoard.GetReportGroupReports(parentReportId, groupId))
                {
                    string uniqueString_temp = $"{productname}/Reports/{param["reportId"]}/ReportGroup/{parentReportId}/{groupId}/{param["parentId"]}/{param["subParentId"]}/{param["childId"]}";
                    uniqueString.Add(uniqueString_temp);
                }
                return uniqueString;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return uniqueString;
            }
        }

        /// <summary>
        /// Looks up synonyms for a term after removing a known suffix. Suffixes are tried in list
        /// order, stopping at the first stripped form that has an entry. Because s is tried before
        /// es, a term ending in es is looked up first with only the s removed. The unstripped term
        /// itself is not looked up, and null is returned when nothing matches.
        /// </summary>
        public static List<string> GetSynonymsListByRemovingSuffix(string searchTerm)
        {
            List<string> result = null;
            foreach (var suffix in sufffix)
            {
                if (searchTerm.EndsWith(suffix))
                {
                    synonymsDict.TryGetValue(searchTerm.TrimEnd(suffix), out result);
                    if (result != null)
                    {
                        break;
                    }
                }
            }

            return result;
        }

        public static List<PSLinkClient> ReplaceProductNameInProductLink(List<PSLinkClient> pslinkClient)
        {
            return pslinkClient;
        }

        /// <summary>
        /// True when the link's category facet includes category and the sidebar configuration has
        /// an entry keyed boardId/featureType/internalId. Here boardId belongs to the current
        /// product's microservice and internalId is the third key segment. For example, board 7,
        /// FeatureType value 2 and key Prod/Reports/15 give the lookup key 7/2/15. A link without a
        /// category facet throws and gives false.
        /// </summary>
        public static bool IsLinkPresentInConfig(ProductLink productLink, FeatureType featureType, string category, Dictionary<string, SidebarLinks.LhsConfig> lhsConfig)
        {
            try
            {
                int currentProductId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                string interalId = productLink.uniqueString.Split('/')[2];
                if (productLink.facets["category"].Contains(category))
                {
                    string lhsKey = $"{MicroserviceConfigCache.GetMicroserviceById(currentProductId).boardId}/{(int)featureType}/{interalId}";
                    if (lhsConfig.ContainsKey(lhsKey))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
            
        }

        /// <summary>
        /// Decides whether the current user may open a link. Missing arguments are derived:
        /// category from the key's feature segment, feature type from that name, and sidebar config
        /// from the cache. Access is granted at once when the user is not impersonating and is a
        /// super admin, or when the check is made for a board. Otherwise the link must be in the
        /// sidebar configuration or, for reports, in the user's delegated reports. Any failure
        /// counts as no access.
        /// </summary>
        public static bool IsLinkHasAccess(ProductLink productLink, FeatureType featureType = FeatureType.None, string category = "", Dictionary<string, SidebarLinks.LhsConfig> lhsConfig = null, int boardId = 0)
        {
            try
            {
                if (category.IsNullOrEmpty())
                category = GetFeatureNameByuniqueString(productLink.uniqueString);

                if (featureType == FeatureType.None) featureType = GetFeatureType(productLink.uniqueString);

                    if (lhsConfig.IsNullOrEmpty())
                    lhsConfig = SidebarLinks.GetLhsConfigCache();

                var delegationContext = DelegationContext.GetCurrentContext();
                bool hasImpersonation = delegationContext.impersonation.isSet;
                bool isSuperAdmin = delegationContext.user.isSuperAdmin;

                if (!hasImpersonation && (isSuperAdmin || boardId > 0))
                {
                    return true;
                }

                if (IsLinkPresentInConfig(productLink, featureType, category, lhsConfig))
                {
                    return true;
                }

                // The report id is the third key segment; a non-numeric segment throws and is
                // treated as no access.
                if (featureType == FeatureType.Report && IsReportPresentInDelegation(int.Parse(productLink.uniqueString.Split('/')[2])))
                {
                    return true;
                }

                return false;
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Checks the report against the delegated report set of the effective identity. That
        /// identity is the negated role id when a role id is set, otherwise the impersonated
        /// technician or the signed-in user.
        /// </summary>
        public static bool IsReportPresentInDelegation(int reportId)
        {
            try
            {
                DelegationContext context = DelegationContext.GetCurrentContext();
                Account technician = context.impersonation.isSet ? AccountManager.GetTechnicianById(context.impersonation.accountId) : context.user;

                long impersonationId = context.impersonation?.roleId != 0 ?
                                    -context.impersonation.roleId :
                                    technician.id;

                HashSet<object> allowedReports = DelegatedItemCache.GetAllowedItems(impersonationId, EssentialsDelegationControl.Report.id);
                if (!allowedReports.IsNullOrEmpty() && allowedReports.Contains(reportId))
                {
                    return true;
                }

                return false;
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Keys are slash-separated, so the second segment is the feature name; a key without a
        /// slash throws IndexOutOfRangeException.
        /// </summary>
        public static string GetFeatureNameByuniqueString(string uniqueString) =>  uniqueString.Split('/')[1];

        public static FeatureType GetFeatureType(string uniqueString)
        {
            string featureName = GetFeatureNameByuniqueString(uniqueString);
            return GetFeatureTypeByName(featureName);
        }

        /// <summary>
        /// Maps the feature segment of a key to a FeatureType; any other name, including Settings
        /// and ProductFeature, gives None.
        /// </summary>
        public static FeatureType GetFeatureTypeByName(string name)
        {
            if (name == "Reports")
                return FeatureType.Report;
            else if (name == "Dashboards")
                return FeatureType.Dashboard;
            else if (name == "ManagementActions")
                return FeatureType.ManagementActions;
            else
                return FeatureType.None;
        }

        /// <summary>
        /// Tallies one result into the per-feature counters and module dictionaries used for a
        /// search summary. A link is counted once for each of the five feature names its category
        /// facet contains. Report links are also offered to the alert and schedule dictionaries.
        /// </summary>
        public static void StoreDetails(PSLinkClient item, SearchQueryParams searchQueryParam, ref int reportsCount, ref int adReportsCount, ref int dashboardCount, ref int managementActionsCount, ref Dictionary<string, List<string>> searchTypeForFeature, ref int settingsCount, ref int internalCount, ref Dictionary<string, PSLinkClient> psDataForSchedule, ref Dictionary<string, PSLinkClient> psDataForAlerts)
        {
            try
            {
                StoreResultForModule(item, searchQueryParam, ref psDataForSchedule, ref psDataForAlerts);
                UpdatePsObjectValues(item, searchQueryParam, ref reportsCount, "Reports", ref adReportsCount, ref searchTypeForFeature);
                // adReportsCount is passed with every feature, but only the Reports call can
                // increment it.
                UpdatePsObjectValues(item, searchQueryParam, ref dashboardCount, "Dashboards", ref adReportsCount, ref searchTypeForFeature);
                UpdatePsObjectValues(item, searchQueryParam, ref managementActionsCount, "ManagementActions", ref adReportsCount, ref searchTypeForFeature);
                UpdatePsObjectValues(item, searchQueryParam, ref settingsCount, "Settings", ref adReportsCount, ref searchTypeForFeature);
                UpdatePsObjectValues(item, searchQueryParam, ref internalCount, "ProductFeature", ref adReportsCount, ref searchTypeForFeature);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, item.uniqueString ?? "");
            }
        }

        /// <summary>
        /// Report links go through the alerts and schedule rules of AddResultBasedOnModule into
        /// their own dictionaries. A link already present there raises Dictionary.Add's
        /// duplicate-key exception, which AddResultBasedOnModule logs.
        /// </summary>
        public static void StoreResultForModule(PSLinkClient item, SearchQueryParams searchQueryParam, ref Dictionary<string, PSLinkClient> psDataForSchedule, ref Dictionary<string, PSLinkClient> psDataForAlerts)
        {
            try
            {
                if (item.productLink.facets.ContainsKey("category") && item.productLink.facets["category"].Contains("Reports"))
                {
                    AddResultBasedOnModule(item.uniqueString, item, "alerts", psDataForAlerts, searchQueryParam);
                    AddResultBasedOnModule(item.uniqueString, item, "schedule", psDataForSchedule, searchQueryParam);
                }
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Counts the link under featureName when its category facet contains that name. A report
        /// that is also categorized Audit or Alert is counted in adReportsCount instead of the
        /// report count. Each counted link also records its search types for the feature.
        /// </summary>
        public static void UpdatePsObjectValues(PSLinkClient item, SearchQueryParams searchQueryParam, ref int featureResultCount, string featureName, ref int adReportsCount, ref Dictionary<string, List<string>> searchTypeForFeature)
        {
            try
            {
                if (item.productLink.facets.ContainsKey("category") && item.productLink.facets["category"].Contains(featureName))
                {
                    if (featureName == "Reports" && (item.productLink.facets["category"].Contains("Audit") || item.productLink.facets["category"].Contains("Alert")))
                            adReportsCount = adReportsCount+1;
                    else featureResultCount = featureResultCount + 1;
                    StoreCategory(item, featureName, ref searchTypeForFeature);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Collects the distinct non-empty searchType facet values seen for each feature; the
        /// feature's list is created at its first value.
        /// </summary>
        public static void StoreCategory(PSLinkClient item, string featureName, ref Dictionary<string, List<string>> searchTypeForFeature)
        {
            try
            {
                if (item.productLink.facets.ContainsKey("searchType") && !item.productLink.facets["searchType"].IsNullOrEmpty())
                {
                    List<string> categories = item.productLink.facets["searchType"];
                    foreach (string category in categories)
                    {
                        if (searchTypeForFeature.NotContainsKey(featureName))
                            searchTypeForFeature[featureName] = new();
                        if (!category.IsNullOrEmpty() && !category.IsNullOrEmpty())
                            if (!searchTypeForFeature[featureName].Contains(category))
                                searchTypeForFeature[featureName].Add(category);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, item.uniqueString ?? "");
            }
        }

        /// <summary>
        /// Registers a service's search configuration once; later calls for the same service id
        /// leave the first configuration in place. A null dictionary is replaced by a new one
        /// before use.
        /// </summary>
        public static void LoadProductSearchConfig(int serviceId, Dictionary<string, ProductSearchConfig> config)
        {
            try
            {
                if(productSearchConfig.IsNullOrEmpty())
                    productSearchConfig = new Dictionary<int, Dictionary<string, ProductSearchConfig>>();
                if (productSearchConfig.NotContainsKey(serviceId))
                    productSearchConfig[serviceId] = config;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Rewrites the user-visible texts of a config through ProductConfig.ReplaceProductName.
        /// The tooltip is rewritten in every case. The label and each container's pane title and
        /// tooltip are rewritten only when the config has containers.
        /// </summary>
        public static void WhiteLabelConfigContent(ProductSearchConfig config)
        {
            try
            {
                config.tooltip = ProductConfig.ReplaceProductName(config.tooltip);
                if (!config.container.IsNullOrEmpty())
                {
                    foreach (var item in config.container)
                    {
                        item.Value.searchPaneTitle = ProductConfig.ReplaceProductName(item.Value.searchPaneTitle);
                        item.Value.tooltip = ProductConfig.ReplaceProductName(item.Value.tooltip);
                    }
                    config.label = ProductConfig.ReplaceProductName(config.label);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Merges the containers of all configs into one dictionary; a container key repeated in a
        /// later config replaces the earlier one. A config with a null container list ends the
        /// merge with what was gathered so far.
        /// </summary>
        public static Dictionary<string, ProductSearchContainer> GetContainerFromConfig(Dictionary<string, ProductSearchConfig> configs)
        {
            var container = new Dictionary<string, ProductSearchContainer>();
            try
            {
                foreach (var config in configs)
                {
                    foreach (var item in config.Value.container)
                    {
                        container[item.Key] = item.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return container;
        }

        /// <summary>
        /// True when every condition holds against the category list, where a leading ! means the
        /// value must be absent. For categories Reports and Audit, the conditions Reports and
        /// !Alert pass, while Reports and !Audit fail at the second value. A null or empty
        /// condition list passes; a null category list throws and gives false.
        /// </summary>
        public static bool CheckAndCondition(List<string> category, List<string> conditionValue)
        {
            try
            {
                bool condition = false;
                if (conditionValue.IsNullOrEmpty()) return true;
                foreach (var value in conditionValue)
                {
                    if (value.StartsWith("!"))
                    {
                        string noMatch = value.Substring(1);
                        condition = !category.Contains(noMatch);
                    }
                    else
                    {
                        condition = category.Contains(value);
                    }
                    if(!condition) return condition;
                }
                return condition;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// True when at least one condition holds, with the same ! negation. For categories Reports
        /// and Audit, the conditions Dashboards and !Alert pass at the second value. A null or
        /// empty condition list passes.
        /// </summary>
        public static bool CheckOrCondition(List<string> category, List<string> conditionValue)
        {
            try
            {
                bool condition = false;                
                if (conditionValue.IsNullOrEmpty()) return true;
                foreach (var value in conditionValue)
                {
                    if (value.StartsWith("!"))
                    {
                        string noMatch = value.Substring(1);
                        condition = !category.Contains(noMatch);
                    }
                    else
                    {
                        condition = category.Contains(value);
                    }
                    if (condition) return condition;
                }
                return condition;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        #endregion
    }
}
