/*
 * Represents one searchable product link and scores how well a search query matches it. Each
 * constructor draws a new linkId from a static counter that all instances share. A caller splits
 * its query into terms and calls the separate scoring methods, each of which builds a fresh
 * PSLinkWeitage from the link name, the whole name, the labels, the keywords or the numeric id in
 * uniqueString. Name, label and keyword matching follow the same sequence of checks: an exact
 * word, then the term plus a suffix from ProductSearch.sufffix, then synonyms from
 * ProductSearch.synonymsDict or GetSynonymsListByRemovingSuffix. IsMatchedFacets filters links by
 * facet options, and FeatureName maps feature type values to display names.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Models;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.FeatureAnalytics;

namespace Zalmevan.ProductCore.Essentials.ProductSearch
{
    /// <summary>
    /// The scoring methods only read the link's properties and never modify them; each call returns
    /// a new weight object.
    /// </summary>
    public class ProductLink : IEquatable<ProductLink>
    {
        /// <summary>
        /// Both constructors increment this counter, so ids follow creation order starting at 1; it
        /// is a public static field, so assigning it changes the numbering for every later link.
        /// </summary>
        public static int linkIdGenerator = 1;

        public string featureName { get; set; }
        /// <summary>
        /// GetIdWeightAge reads the segment after the last slash here as a numeric id, and
        /// CloneForClient copies this value.
        /// </summary>
        public string uniqueString { get; set; }

        public int linkId { get; set; }
        public string linkName { get; set; }
        public string linkDescription { get; set; }
        public int urlModuleType { get; set; }
        public string title { get; set; }
        public Dictionary<string, dynamic> dynamicSegments { get; set; }
        public Dictionary<string, dynamic> queryParams { get; set; }
        public string iconClassName { get; set; }
        public int edition { get; set; }

        public int itemId { get; set; }
        public string urlLink { get; set; }
        public Dictionary<string, dynamic> data { get; set; }

        /// <summary>
        /// Maps a facet name to the option values this link carries; IsMatchedFacets requires every
        /// requested facet name to be present here.
        /// </summary>
        public Dictionary<string, List<string>> facets { get; set; }
        /// <summary>
        /// Maps a keyword to the weight that GetWeitageByMatchingKeywords adds when a search term
        /// matches it.
        /// </summary>
        public Dictionary<string, int> keywords { get; set; }
        /// <summary>
        /// Label names, possibly camel-cased, which GetWeitageByMatchingLabel compares both as a
        /// whole and word by word.
        /// </summary>
        public List<string> labels { get; set; }

        public bool isGlobalData { get; set; }

        public ProductLink()
        {
            // Every new instance takes the next counter value, including the temporary instances
            // built by CloneForClient.
            linkId = linkIdGenerator++;
        }

        public ProductLink(string featureName, string uniqueString, string linkName, int urlModuleType, string title,
            Dictionary<string, dynamic> dynamicSegments, Dictionary<string, dynamic> queryParams,
            string iconClassName, Dictionary<string, List<string>> facets, Dictionary<string, int> keywords, List<string> labels)
        {
            linkId = linkIdGenerator++;
            this.uniqueString = uniqueString;
            this.featureName = featureName;
            this.linkName = linkName;
            this.urlModuleType = urlModuleType;
            this.title = title;
            this.dynamicSegments = dynamicSegments;
            this.queryParams = queryParams;
            this.iconClassName = iconClassName;
            this.facets = facets;
            this.keywords = keywords;
            this.labels = labels;
        }


        public bool Equals(ProductLink? productLink)
        {
            if (productLink == null) { return false; }

            // Because the counter gives each construction a new id, linkId usually separates links
            // by itself, but the other four fields must also match for the result to be true.
            if ((linkId == productLink.linkId)
                && linkName.Equals(productLink.linkName)
                && (urlModuleType.Equals(productLink.urlModuleType))
                && (dynamicSegments.Equals(productLink.dynamicSegments))
                && (queryParams.Equals(productLink.queryParams)))
            {
                return true;
            }
            else { return false; }
        }

        public override int GetHashCode()
        {
            // Builds the hash from the same five fields that Equals compares, joined by '|' into
            // one string; a null dictionary contributes empty text.
            return ($"{linkId}|{linkName}|{urlModuleType}|{dynamicSegments?.ToString()}|{queryParams?.ToString()}").GetHashCode();
        }

        /// <summary>
        /// It return product link object with only needed props, instead of sending whole data of product link
        /// </summary>
        /// <returns></returns>
        public object CloneForClient()
        {
            // The object initializer runs the parameterless constructor first, which uses up one
            // counter value. It then overwrites linkId with this link's id, so the copy keeps the
            // original id and uniqueString while every other property stays at its default.
            return new ProductLink
            {
                uniqueString = uniqueString,
                linkId = linkId,
            };
        }

        /// <summary>
        /// It check and retun whether the incoming facets matches with link matching facets
        /// </summary>
        /// <param name="incomingFacets"></param>
        /// <returns></returns>
        public bool IsMatchedFacets(Dictionary<string, List<string>> incomingFacets)
        {
            try
            {
                // Every requested facet must be satisfied: an empty incomingFacets returns true,
                // and a facet name missing from this link returns false at once.
                foreach (var incomingFacet in incomingFacets.Keys)
                {
                    if (facets.ContainsKey(incomingFacet))
                    {
                        List<string> linkMatchedFacetsOptions = facets[incomingFacet];
                        List<string> reqFacetsOptions = incomingFacets[incomingFacet];

                        // A facet is satisfied when at least one requested option appears in the
                        // link's options; for example, requested Region [East, West] against link
                        // Region [West] matches. The loop keeps scanning after a hit, which does
                        // not change the result.
                        bool isMatched = false;
                        foreach (var incomingFacetsOption in reqFacetsOptions)
                        {
                            if (linkMatchedFacetsOptions.Contains(incomingFacetsOption))
                            {
                                isMatched = true;
                            }
                        }

                        if (!isMatched)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception, such as one from a null facets or incomingFacets dictionary, is
                // logged and treated as no match.
                Log.Exception(ex);

                return false;
            }

            return true;
        }

        public PSLinkWeitage GetWeitageByMatchingLinkName(List<string> splittedSearchTexts)
        {
            // A link without a name returns a new, empty weight object.
            if (linkName == null || linkName.ToString().IsNullOrEmpty())
            {
                return new PSLinkWeitage();
            }

            string linkNameLower = linkName.ToLower();
            // The weight object records how many terms were searched, alongside the matches added
            // below.
            var weitage = new PSLinkWeitage() { totalWordsCount = splittedSearchTexts.Count };
            bool isMatched = false;

            foreach (var splittedText in splittedSearchTexts)
            {
                // isMatched is reset for each term, so after the loop it reflects only the last
                // term; the noun phrase step below depends on this.
                isMatched = false;

                // Strongest case: the term equals a word of the link name and is recorded with the
                // full relevancy calculation; continue skips the weaker checks for this term.
                if (linkNameLower.WordSplitEquals(splittedText, StringComparison.OrdinalIgnoreCase))
                {
                    weitage.Add(splittedText, 0, searchTextStatus: "Equals", weightAgeCalculation: ProductSearch.RELEVANCY_WEITAGE_CALCULATION);
                    isMatched = true;
                    continue;
                }
                else
                {
                    //suffix checking
                    foreach (var sufffix in ProductSearch.sufffix)
                    {
                        // The term with a suffix appended still counts at full relevancy when it
                        // equals a word of the link name.
                        if (linkNameLower.WordSplitEquals($"{splittedText}{sufffix}", StringComparison.OrdinalIgnoreCase))
                        {
                            weitage.Add($"{splittedText}{sufffix}", 0, searchTextStatus: "Equals",
                                weightAgeCalculation: ProductSearch.RELEVANCY_WEITAGE_CALCULATION);
                            isMatched = true;
                            break;
                        }
                    }

                    if (!isMatched)
                    {
                        //suffix checking
                        foreach (var sufffix in ProductSearch.sufffix)
                        {
                            // Reverse case: the term itself ends in a suffix, and its trimmed form
                            // equals a word of the link name.
                            if (splittedText.EndsWith(sufffix, StringComparison.OrdinalIgnoreCase) &&
                                linkNameLower.WordSplitEquals(splittedText.TrimEnd(sufffix), StringComparison.OrdinalIgnoreCase))
                            {
                                weitage.Add($"{splittedText}{sufffix}", 0, searchTextStatus: "Equals",
                                    weightAgeCalculation: ProductSearch.RELEVANCY_WEITAGE_CALCULATION);
                                isMatched = true;
                                break;
                            }
                        }
                    }

                    if (!isMatched)
                    {
                        List<string> synonymsList = null;

                        // Synonyms come from the dictionary first and otherwise from
                        // GetSynonymsListByRemovingSuffix. Matches found through a synonym are
                        // recorded with RELEVANCY_WEITAGE_CALCULATION_BY_HALF instead of the full
                        // calculation.
                        ProductSearch.synonymsDict.TryGetValue(splittedText, out synonymsList);

                        //Noun Phrases handling
                        if (synonymsList == null)
                        {
                            synonymsList = ProductSearch.GetSynonymsListByRemovingSuffix(splittedText);
                        }

                        if (synonymsList != null)
                        {
                            //perfect syn checking
                            foreach (var synonym in synonymsList)
                            {
                                if (linkNameLower.WordSplitEquals(synonym, StringComparison.OrdinalIgnoreCase))
                                {
                                    weitage.Add(synonym, 0, searchTextStatus: "Equals",
                                        weightAgeCalculation: ProductSearch.RELEVANCY_WEITAGE_CALCULATION_BY_HALF);
                                    isMatched = true;
                                    break;
                                }
                            }

                            if (!isMatched)
                            {
                                //Syn suffix checking
                                foreach (var synonym in synonymsList)
                                {
                                    foreach (var sufffix in ProductSearch.sufffix)
                                    {
                                        if (linkNameLower.WordSplitEquals($"{synonym}{sufffix}", StringComparison.OrdinalIgnoreCase))
                                        {
                                            weitage.Add($"{synonym}{sufffix}", 0, searchTextStatus: "Equals",
                                                weightAgeCalculation: ProductSearch.RELEVANCY_WEITAGE_CALCULATION_BY_HALF);
                                            isMatched = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            //Noun Phrases handling
            if (!isMatched && splittedSearchTexts.Count > 1 && splittedSearchTexts[splittedSearchTexts.Count - 1].Length > 2)
            {
                // Runs only when the last term found no match, there are at least two terms, and
                // the last term has three or more characters. It treats the last term as a partial
                // word, so a query ending in rep can match a link word report. Any stops at the
                // first such word, so at most one StartsWith entry is added.
                linkNameLower.Split().Any(item =>
                {
                    if (item.StartsWith(splittedSearchTexts[splittedSearchTexts.Count - 1], StringComparison.OrdinalIgnoreCase))
                    {
                        weitage.Add(item, 0, searchTextStatus: "StartsWith", weightAgeCalculation: ProductSearch.RELEVANCY_WEITAGE_CALCULATION);
                        return true;
                    }

                    return false;
                });
            }

            // UpdateRelevancyWeitage receives the lowered link name after all word matches are
            // recorded, and the resulting weitage.weitage decides whether the looser Contains pass
            // below runs.
            weitage.UpdateRelevancyWeitage(linkNameLower);

            if (weitage.weitage == 0) //If no matches is found
            {
                // Fallback substring pass worth 1 per hit. The first term found anywhere in the
                // link name ends the whole pass, while a synonym hit ends only that term's synonym
                // loop, so the next term is still checked.
                foreach (var splittedText in splittedSearchTexts)
                {
                    // Contains Checking
                    if (linkNameLower.Contains(splittedText, StringComparison.OrdinalIgnoreCase))
                    {
                        weitage.Add(splittedText, 1, searchTextStatus: "Contains");
                        break;
                    }
                    else
                    {
                        List<string> synonymsList = null;

                        ProductSearch.synonymsDict.TryGetValue(splittedText, out synonymsList);

                        //Noun Phrases handling
                        if (synonymsList == null)
                        {
                            synonymsList = ProductSearch.GetSynonymsListByRemovingSuffix(splittedText);
                        }

                        if (synonymsList != null)
                        {
                            //Syn Contains Check
                            foreach (var s in synonymsList)
                            {
                                if (linkNameLower.Contains(s, StringComparison.OrdinalIgnoreCase))
                                {
                                    // The entry records the search term, not the synonym that
                                    // matched.
                                    weitage.Add(splittedText, 1, searchTextStatus: "Contains");
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            return weitage;
        }



        public PSLinkWeitage GetWeitageByMatchingFullLinkName(string searchTextFull)
        {
            if (linkName == null || linkName.ToString().IsNullOrEmpty())
            {
                return new PSLinkWeitage();
            }

            string linkNameLower = linkName.ToLower();
            var weitage = new PSLinkWeitage();

            // Only an exact, case-insensitive match of the whole search text against the whole
            // link name scores, with the fixed weight 100.
            if (linkNameLower.Equals(searchTextFull, StringComparison.OrdinalIgnoreCase))
            {
                weitage.Add(searchTextFull, 100, searchTextStatus: "Equals");
            }

            return weitage;
        }

        public PSLinkWeitage GetWeitageByMatchingLabel(string searchTextFull, List<string> splittedSearchTexts)
        {
            var weitage = new PSLinkWeitage();

            // Each label is scored on its own and its weights add up. The whole search text scores
            // 5 when it equals the label, or else 4 when it equals one camel-case word of it. Then
            // a term scores 3 when it equals the label, else 2 when it equals a label word, else
            // each term scores 2 or 1 when the label or a label word equals that term plus a
            // suffix. Finally, each term whose synonym equals the label adds 1.
            foreach (var labelName in labels)
            {
                // For example, if CamelCaseToSpaceSeparated turns the label SalesReport into the
                // words Sales and Report, then the single-term search report scores 4 for the full
                // text plus 2 for the term, 6 in total.
                string[] splittedLabelName = StringUtil.CamelCaseToSpaceSeparated(labelName).Split();
                var labelNameLower = labelName.ToLower();

                //Perfect label match checking
                if (labelNameLower.Equals(searchTextFull, StringComparison.OrdinalIgnoreCase))
                {
                    weitage.Add(labelName, 5, searchTextStatus: "Equals");
                }
                else if (splittedLabelName.Any(val => val.Equals(searchTextFull, StringComparison.OrdinalIgnoreCase)))
                {
                    weitage.Add(labelName, 4, searchTextStatus: "Equals");
                }

                //Perfect label match for splitted search text checking
                if (splittedSearchTexts.Any(item => item.Equals(labelNameLower, StringComparison.OrdinalIgnoreCase)))
                {
                    weitage.Add(labelName, 3, searchTextStatus: "Equals");
                }
                else if (splittedSearchTexts.Any(item => splittedLabelName.Any(val => val.Equals(item, StringComparison.OrdinalIgnoreCase))))
                {
                    weitage.Add(labelName, 2, searchTextStatus: "Equals");
                }
                else
                {
                    //Perfect label match with suffix
                    foreach (var splittedText in splittedSearchTexts)
                    {
                        // Unlike the checks above, this loop can add weight once for each matching
                        // term.
                        if (ProductSearch.sufffix.Any(prefixTxt => labelNameLower.Equals($"{splittedText}{prefixTxt}", StringComparison.OrdinalIgnoreCase)))
                        {
                            weitage.Add(labelName, 2, searchTextStatus: "Equals");
                        }
                        else if (ProductSearch.sufffix.Any(prefixTxt =>
                                     splittedLabelName.Any(val => val.Equals($"{splittedText}{prefixTxt}", StringComparison.OrdinalIgnoreCase))))
                        {
                            weitage.Add(labelName, 1, searchTextStatus: "Equals");
                        }
                    }
                }

                //Perfect synonym checking
                foreach (var searchTerm in splittedSearchTexts)
                {
                    List<string> synonymsList = null;

                    ProductSearch.synonymsDict.TryGetValue(searchTerm, out synonymsList);

                    //Noun Phrases handling
                    if (synonymsList == null)
                    {
                        synonymsList = ProductSearch.GetSynonymsListByRemovingSuffix(searchTerm);
                    }

                    if (synonymsList != null)
                    {
                        foreach (string adeptSyn in synonymsList)
                        {
                            if (labelNameLower.Equals(adeptSyn, StringComparison.OrdinalIgnoreCase))
                            {
                                weitage.Add(adeptSyn, 1, searchTextStatus: "Equals");
                                break;
                            }
                        }
                    }
                }
            }

            return weitage;
        }
        public PSLinkWeitage GetWeitageByMatchingKeywords(string searchTextFull, List<string> splittedSearchTexts)
        {
            var weitage = new PSLinkWeitage();

            foreach (var searchTerm in splittedSearchTexts)
            {
                // A null keyword map leaves the result empty; because the check sits inside the
                // loop, it is never reached when there are no search terms, and the empty result
                // is returned anyway.
                if (keywords == null || keywords.ToString().IsNullOrEmpty())
                {
                    return weitage;
                }

                // Each term is compared with every keyword, so one keyword can be added once per
                // matching term, or once per matching synonym. The weight added is the keyword's
                // own value from the map, and the status records how it matched.
                foreach(var keyWord in keywords.Keys)
                {
                    if (keyWord.Equals(searchTerm, StringComparison.OrdinalIgnoreCase))
                    {
                        weitage.Add(keyWord, keywords[keyWord], searchTextStatus: "Equals");
                    }
                    else
                    {
                        //Suffix equals check
                        if (ProductSearch.sufffix.Any(prefixTxt => keyWord.Equals($"{searchTerm}{prefixTxt}", StringComparison.OrdinalIgnoreCase)))
                        {
                            weitage.Add(keyWord, keywords[keyWord], searchTextStatus: "SuffixEquals");
                            continue;
                        }

                        List<string> synonymsList = null;

                        ProductSearch.synonymsDict.TryGetValue(searchTerm, out synonymsList);

                        //Noun Phrases handling
                        if (synonymsList == null)
                        {
                            synonymsList = ProductSearch.GetSynonymsListByRemovingSuffix(searchTerm);
                        }

                        if (synonymsList != null)
                        {
                            foreach (string synonym in synonymsList)
                            {
                                if (keyWord.Equals(synonym, StringComparison.OrdinalIgnoreCase))
                                {
                                    weitage.Add(keyWord, keywords[keyWord], searchTextStatus: "SynonymsEquals");
                                }
                            }
                        }
                    }
                }
            }

            return weitage;
        }

        public PSLinkWeitage GetIdWeightAge(string searchTextFull, bool isDevMode)
        {
            var weitage = new PSLinkWeitage();
            // Takes the text after the last slash, or the whole string when there is no slash,
            // because LastIndexOf then returns -1; for example, reports/42 yields 42.
            string UniqueString = uniqueString.Substring(uniqueString.LastIndexOf('/') + 1);

            // The link scores 100 only in dev mode, and only when both the search text and that
            // tail parse as integers with equal values; searching 042 therefore also matches 42.
            if (int.TryParse(searchTextFull, out int searchInt) && int.TryParse(UniqueString, out int uniqueInt) && isDevMode)
            {
                if (uniqueInt == searchInt)
                {
                    weitage.Add(searchTextFull, 100, searchTextStatus: "Equals");
                }
            }

            return weitage;
        }

        public bool IsFeatureNameMatched(string name)
        {
            // The comparison ignores case; a null featureName gives false, while a null name
            // throws.
            if (name.Equals(featureName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }
    }

    public class FeatureName
    {
        /// <summary>
        /// Maps a FeatureType value to its display name; any value outside the four listed cases
        /// falls back to Dashboards, the same name the Dashboard value gets.
        /// </summary>
        public static string GetFeatureName(int value)
        {
            switch (value)
            {
                case (int)Zalmevan.Configurations.Enums.FeatureType.Report:
                    return "Reports";
                case (int)Zalmevan.Configurations.Enums.FeatureType.Dashboard:
                    return "Dashboards";
                case (int)Zalmevan.Configurations.Enums.FeatureType.ManagementActions:
                    return "ManagementActions";
                case (int)Zalmevan.Configurations.Enums.FeatureType.Explorer:
                    return "Explorer";
            }

            return "Dashboards";
        }
    }
}
