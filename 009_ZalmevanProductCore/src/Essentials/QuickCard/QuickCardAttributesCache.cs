/*
 * Builds the layout of a report's quick card by choosing attribute columns, filtering them, and
 * placing the chosen attributes into numbered priority levels of cardObj entries.
 * getCardAttributes drives the flow. It fills selectedColumns from an explicit id list, from
 * persistent groups, or from the user's profiled report columns, and can pass them through
 * filterSelectedColumns. arrangeSelectedColumns then places a primary attribute, the columns and
 * the report's easy filters into cardResult. createCardObj may fold an attribute into an
 * association of several attributes, chosen by getAssociationForReport and getPriorityAssociation
 * from the order of selectedColumns. All steps share instance fields, so calls on one instance
 * affect each other; excludedGroups and attributeIdsFilteredByGroupName are reset only by the
 * constructor and reinitCache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Newtonsoft.Json.Linq;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.ReportChart.Util;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.QuickCard.Configuration;

namespace Zalmevan.ProductCore.Essentials.QuickCard {
    public class QuickCardAttributesCache {

        /// <summary>
        /// Options for one quick-card request. A non-null attributeIds takes precedence over
        /// considerPersistentGrouping, and the flags below switch the filtering, primary-photo and
        /// association steps in getCardAttributes, arrangeSelectedColumns and createCardObj.
        /// </summary>
        public class QuickViewParams {
            public ReportDetails reportDetails { get; set; }

            public List<int> attributeIds { get; set; }

            public bool isAllColumnsMandatory { get; set; }

            public bool doIntelligentHandling { get; set; }

            public bool includeProfilePhoto { get; set; }

            public bool includeAssociationAttributes { get; set; }

            public bool considerPersistentGrouping { get; set; }

            public Dictionary<string, JArray> peristentGroupSettings { get; set; }

            public string cardName { get; set; }

            public QvModes mode { get; set; }

            /// <summary>
            /// The three feature flags start true and attributeIds starts null, meaning no explicit
            /// list. peristentGroupSettings is pre-seeded with empty "attributeIds" and
            /// "groupNames" arrays, so the grouping path finds both keys. The constructor is
            /// private, so code outside this class cannot create instances with new.
            /// </summary>
            private QuickViewParams() {
                attributeIds = null;
                doIntelligentHandling = true;
                includeProfilePhoto = true;
                includeAssociationAttributes = true;
                peristentGroupSettings = new Dictionary<string, JArray>() {
                    {"attributeIds",new JArray()},
                    {"groupNames", new JArray()}
                };
            }
        }

        /// <summary>
        /// One card entry. For a single attribute, attributeId, attributeDisplayName and attrObj
        /// are set. For an association card only groupedAttrs and priority are set, and attributeId
        /// stays 0. priority is the key of the cardResult level that holds the card.
        /// </summary>
        public class cardObj {
            public string attributeDisplayName { get; set; }

            public int attributeId { get; set; }
            
            public int priority  { get; set; }
            public string customAttributeName { get; set; }
            public Attributes attrObj { get; set; }

            /// <summary>
            /// Initialized here so groupedAttrs is not null on single-attribute cards either.
            /// </summary>
            public AssociationObj groupedAttrs { get; set; } = new AssociationObj();

            public cardObj()
            { }
        }

        /// <summary>
        /// Number of cards placed on one priority level before arrangeSelectedColumns moves to the
        /// next level. Because this is a public mutable static, a change applies to every instance.
        /// </summary>
        public static int MAX_PRIORITY_PARTITION_COUNT = 2;
        public static int MIN_PRIORITY_PARTITION_COUNT = 3;

        /// <summary>
        /// Ids already turned into cards, including every member of an association.
        /// arrangeSelectedColumns uses it to skip duplicates, and getCardAttributes clears it at
        /// the start of each call.
        /// </summary>
        public List<long> selectedAttrIds { get; set; }

        /// <summary>
        /// Column descriptors keyed by "attributeId", "width" and "priority", and optionally
        /// "customAttributeName". Their order drives card order, the choice of association and the
        /// sort of association members.
        /// </summary>
        public List<Dictionary<string, object>> selectedColumns { get; set; }

        /// <summary>
        /// Result of the last getCardAttributes call: cards grouped by priority level, filled
        /// through AddCardDetails.
        /// </summary>
        public Dictionary<int, List<cardObj>> cardResult { get; set; }

        /// <summary>
        /// filterSelectedColumns drops attributes whose data type is one of these.
        /// </summary>
        private static string[] excludedDataTypesInQuickView = { "KeyValuePairs", "MultiObject" };

        /// <summary>
        /// A filtering step is kept only if more than this many columns remain, i.e. at least
        /// three.
        /// </summary>
        private static int MINIMUM_COLUMNS_COUNT = 2;

        /// <summary>
        /// Ids removed because of a mandatory filter's property or entity group. These ids also
        /// block the profile photo and easy filters in arrangeSelectedColumns, and the list grows
        /// across calls until reinitCache.
        /// </summary>
        private List<long> attributeIdsFilteredByGroupName { get; set; }
        /// <summary>
        /// Group names already expanded, per classification. A group listed here is not expanded
        /// again, including in later calls, until reinitCache.
        /// </summary>
        private Dictionary<GroupClassificationType, List<string>> excludedGroups { get; set; }

        public QuickCardAttributesCache() {
            selectedAttrIds = new List<long>();
            selectedColumns = new List<Dictionary<string, object>>();
            cardResult = new Dictionary<int, List<cardObj>>();
            attributeIdsFilteredByGroupName = new List<long>();
            excludedGroups = new Dictionary<GroupClassificationType, List<string>>();
        }

        /// <summary>
        /// Resets all five state collections, including excludedGroups and
        /// attributeIdsFilteredByGroupName, which getCardAttributes leaves in place.
        /// </summary>
        public void reinitCache() {
            selectedColumns = new List<Dictionary<string, object>>();
            cardResult = new Dictionary<int, List<cardObj>>();
            attributeIdsFilteredByGroupName = new List<long>();
            excludedGroups = new Dictionary<GroupClassificationType, List<string>>();
            selectedAttrIds = new List<long>();
        }

        /// <summary>
        /// Returns the cards for a report, or a new empty dictionary if any step throws. The
        /// returned object is the cardResult field, which is replaced on each call, so a dictionary
        /// returned earlier is not refilled by a later call.
        /// </summary>
        public Dictionary<int, List<cardObj>> getCardAttributes(int reportId, QuickViewParams quickViewParams) {
            try {
                ReportConfig reportInfo = ReportConfigCache.Get(reportId, 0);
                long loggedInUserId = AppAuthenticator.GetLoggedInUserId();
                selectedAttrIds = new List<long>();
                // An explicit id list wins. Each id's position in the list sets its column
                // priority.
                if (quickViewParams.attributeIds != null) {
                    selectedColumns = prepareColumnListForAttributes(reportInfo.reportId, quickViewParams.attributeIds);
                } else if (quickViewParams.considerPersistentGrouping) {
                    var allGroupNames = new HashSet<string>();
                    var groupNamesWithReportId = new Dictionary<string, int>();
                    if (quickViewParams.peristentGroupSettings != null) {
                        if (quickViewParams.peristentGroupSettings.ContainsKey("attributeIds")) {
                            foreach (var attrId in quickViewParams.peristentGroupSettings["attributeIds"]) {
                                // An attribute without a PersistentGroup entry yields an empty
                                // name and is skipped.
                                var groupName = (AttributesCache.GetAttributeInfo(reportId, Convert.ToInt32(attrId)).groupName.ContainsKey(GroupClassificationType.PersistentGroup)) ? AttributesCache.GetAttributeInfo(reportId, Convert.ToInt32(attrId)).groupName[GroupClassificationType.PersistentGroup] : "";
                                if (!groupName.IsNullOrEmpty()) {
                                    allGroupNames.Add(groupName);
                                    var groupSettings = AttributesCache.GetAttributeGroupSettings(GroupClassificationType.PersistentGroup, groupName);
                                    // Only groups whose settings hold a "reportId" are tied to a
                                    // report. The first reportId seen for a group is kept.
                                    if (groupSettings != null && groupSettings.ContainsKey("reportId")) {
                                        if (groupNamesWithReportId.NotContainsKey(groupName)) {
                                            groupNamesWithReportId[groupName] = Convert.ToInt32(groupSettings["reportId"]);
                                        }
                                    }
                                }
                            }
                        }
                        if (quickViewParams.peristentGroupSettings.ContainsKey("groupNames")) {
                            foreach (var name in quickViewParams.peristentGroupSettings["groupNames"]) {
                                if (!name.IsNullOrEmpty()) {
                                    allGroupNames.Add(Convert.ToString(name));
                                }
                            }
                        }
                    }
                    // A set, so an attribute that belongs to several groups or also appears in a
                    // report profile is listed once. The set's order becomes the priority order.
                    var uniqueSelectedColumns = new HashSet<int>();
                    foreach (var groupName in allGroupNames) {
                        var selectedColumnInGroup = AttributesCache.GetPropGroupAttributeIdList(GroupClassificationType.PersistentGroup, reportInfo.persistentModel, groupName);
                        if (groupNamesWithReportId.ContainsKey(groupName)) {
                            var reportDetails = new ReportDetails();
                            reportDetails.reportId = groupNamesWithReportId[groupName];
                            try {
                                // For a group tied to a report, the user's profiled columns of
                                // that report that belong to the group are added. A failure here
                                // is logged, and the group's own attribute list is still used.
                                var attrbSettings = ProfiledReportAttributesCache.GetProfiledAttributesProcessed(loggedInUserId, 1, groupNamesWithReportId[groupName], reportDetails);
                                foreach (var attrSettings in attrbSettings) {
                                    if (selectedColumnInGroup.Contains(Convert.ToInt32(attrSettings["attributeId"])))
                                    uniqueSelectedColumns.Add(Convert.ToInt32(attrSettings["attributeId"]));
                                }
                            } catch (Exception ex) {
                                Log.Exception(ex, $"Error while fetching columns for the reportId {groupNamesWithReportId[groupName]} for persistent group {groupName}");
                            }
                        } 
                        
                        // Every attribute of the group is added, whether or not the report profile
                        // includes it.
                        uniqueSelectedColumns.UnionWith(selectedColumnInGroup);
                    }
                    // Widths are resolved against the requested reportId.
                    selectedColumns = prepareColumnListForAttributes(reportId, uniqueSelectedColumns.ToList());
                }

                // Falls back to the logged-in user's profiled columns, as a deep copy rather than
                // the list returned by the cache. selectedColumns is replaced above only on the
                // two explicit paths. With neither option set it keeps the value from the
                // constructor, reinitCache or an earlier call, and this fallback runs only if that
                // value is empty.
                if (selectedColumns.Count == 0) {
                    selectedColumns = ProfiledReportAttributesCache.GetProfiledAttributesProcessed(loggedInUserId, 1, reportInfo.reportId, quickViewParams.reportDetails).DeepCopy<List<Dictionary<string, object>>>();
                }
                
                Log.Enabled("Attributes filterd because of prop group in quick view..." + attributeIdsFilteredByGroupName.ToJsonString());
                
                // Replaced before arranging, because AddCardDetails writes into this field.
                cardResult = new Dictionary<int, List<cardObj>>();
                // If filterSelectedColumns throws, it returns an empty list.
                // arrangeSelectedColumns then throws on selectedColumns[0], and the result stays
                // empty.
                if (quickViewParams.doIntelligentHandling) {
                    selectedColumns = filterSelectedColumns(selectedColumns, reportInfo, quickViewParams.reportDetails);
                }
                // Cards reach cardResult only through AddCardDetails calls made during this step.
                arrangeSelectedColumns(selectedColumns, reportId, quickViewParams);
                return cardResult;
            } catch (Exception x) {
                Log.Exception(x);
            }
            return new Dictionary<int, List<cardObj>>();
        }

        /// <summary>
        /// Builds one descriptor per id, in list order, with priorities 1, 2, 3 and so on. For
        /// example, ids [40, 7] give 40 priority 1 and 7 priority 2. If a lookup throws, the
        /// descriptors built so far are returned.
        /// </summary>
        public List<Dictionary<string, object>> prepareColumnListForAttributes(int reportId, List<int> attributeIds) {
            var list = new List<Dictionary<string, object>>();
            try {
                for (int i = 0; i < attributeIds.Count; i++) {
                    var attr = AttributesCache.GetAttributeInfo(reportId, attributeIds[i]);
                    var dict = new Dictionary<string, object>();
                    Log.Enabled("Quoick view attr id" + attr.ToJsonString());
                    dict.Add("attributeId", attr.attributeId);
                    // A zero attribute width is replaced by the report's stored width, but only
                    // when a non-zero report id is given.
                    if(reportId != 0 && attr.width == 0)
                        dict.Add("width", ReportsAttributesCache.GetReportsWidth(reportId, attr.attributeId));
                    else
                        dict.Add("width", attr.width);
                    dict.Add("priority", i + 1);
                    list.Add(dict);
                }
            } catch (Exception x) {
                Log.Exception(x);
            }
            return list;
        }

        /// <summary>
        /// Filters in two stages on a deep copy of the columns. Stage one drops the excluded data
        /// types; if two or fewer columns would remain, the input list is returned unchanged. Stage
        /// two runs only when reportDetails carries mandatory filter rules and drops attributes
        /// tied to those filters. Any exception yields an empty list.
        /// </summary>
        private List<Dictionary<string, object>> filterSelectedColumns(List<Dictionary<string, object>> selectedColumns, ReportConfig reportInfo, ReportDetails reportDetails) {
            try {
                var persistentModel = getPersistentModelName(reportInfo, reportDetails);

                var alteredSelectedColumnList = selectedColumns.DeepCopy<List<Dictionary<string, object>>>();
                // Iterates over a snapshot, so rows can be removed from the copy inside the loop.
                foreach (Dictionary<string, object> colDetails in alteredSelectedColumnList.ToList()) {
                    // For grouped reports with the aggregation customization feature licensed, the
                    // model is resolved again for every column. It is the merged model if present
                    // and the report passes access verification, else the intermediate view name,
                    // else null.
                    if (LicenseManagement.CheckIsFeatureAllowed(FeatureNames.AggrReportCustomize) && reportInfo.groupBy != null) {
                        persistentModel = (IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.ContainsKey(reportInfo.reportId) && ReportAccessVerifier.Verify(reportInfo.reportId)) ? IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports[reportInfo.reportId] : IntermediateViewTrackerCache.intermediateViewNames.ContainsKey(reportInfo.reportId) ? IntermediateViewTrackerCache.intermediateViewNames[reportInfo.reportId] : null;

                        // A missing model, or a verified report with no merged model, leads to
                        // generating an intermediate persistent model. This runs under a lock
                        // keyed by the report id, so concurrent requests for the same report wait
                        // on each other.
                        if (persistentModel.IsNullOrEmpty() || (ReportAccessVerifier.Verify(reportInfo.reportId) && IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.NotContainsKey(reportInfo.reportId))) {
                            lock (LockUtil.GetLockObject(reportInfo.reportId.ToString())) {
                                persistentModel = (IntermediateViewGenerator.GenerateIntermediatePersistentModel(new List<int> { reportInfo.reportId }, usageInfo: "default"));
                            }
                        }
                    }

                    // A column id missing from the model's map throws here, which ends the whole
                    // filter with an empty list.
                    var allAttrDict = AttributesCache.GetAttributesesByIdMap(persistentModel);
                    var attr = allAttrDict[Convert.ToInt64(colDetails["attributeId"])];
                    if (excludedDataTypesInQuickView.Contains(attr.dataType)) {
                        alteredSelectedColumnList.Remove(colDetails);
                    }
                }

                // For example, five columns with one "KeyValuePairs" attribute leave four, so the
                // drop is kept. Three columns with two excluded would leave one, so the original
                // three are returned.
                if (alteredSelectedColumnList.Count() > MINIMUM_COLUMNS_COUNT) {
                    selectedColumns = alteredSelectedColumnList.ToList();
                    if (reportDetails.mandatoryFilterRule != null && reportDetails.mandatoryFilterRule.Any()) {
                        if (excludedGroups.NotContainsKey(GroupClassificationType.PropGroup)) {
                            excludedGroups[GroupClassificationType.PropGroup] = new List<string>();
                        }
                        if (excludedGroups.NotContainsKey(GroupClassificationType.EntityGroup)) {
                            excludedGroups[GroupClassificationType.EntityGroup] = new List<string>();
                        }

                        // notSuitableAttributes is reassigned only when a rule brings in a group
                        // not handled before. A rule whose groups were already handled reuses the
                        // ids from the previous rule.
                        var notSuitableAttributes = new List<long>();
                        foreach (var filterRule in reportDetails.mandatoryFilterRule) {
                            var attrInfo = AttributesCache.GetAttributeInfo(persistentModel, filterRule.id);
                            // A property group or an entity group is acted on only the first time
                            // it is seen.
                            if ((attrInfo.groupName.ContainsKey(GroupClassificationType.PropGroup) && !excludedGroups[GroupClassificationType.PropGroup].Contains(attrInfo.groupName[GroupClassificationType.PropGroup]))
                                || (attrInfo.groupName.ContainsKey(GroupClassificationType.EntityGroup) && !excludedGroups[GroupClassificationType.EntityGroup].Contains(attrInfo.groupName[GroupClassificationType.EntityGroup]))) {

                                // Group member ids are read from the report's own persistentModel,
                                // while attribute details come from the resolved model.
                                var allFilteredColIdForPropGroup = new List<int>();
                                var allFilteredColIdForEntityGroup = new List<int>();
                                if (attrInfo.groupName.ContainsKey(GroupClassificationType.PropGroup)) {
                                    excludedGroups[GroupClassificationType.PropGroup].Add(attrInfo.groupName[GroupClassificationType.PropGroup]);
                                    allFilteredColIdForPropGroup = AttributesCache.GetPropGroupAttributeIdList(GroupClassificationType.PropGroup, reportInfo.persistentModel, attrInfo.groupName[GroupClassificationType.PropGroup]);
                                }
                                if (attrInfo.groupName.ContainsKey(GroupClassificationType.EntityGroup)) {
                                    excludedGroups[GroupClassificationType.EntityGroup].Add(attrInfo.groupName[GroupClassificationType.EntityGroup]);
                                    allFilteredColIdForEntityGroup = AttributesCache.GetPropGroupAttributeIdList(GroupClassificationType.EntityGroup, reportInfo.persistentModel, attrInfo.groupName[GroupClassificationType.EntityGroup]);
                                }
                                var allFilteredColIdsList = allFilteredColIdForPropGroup.Union(allFilteredColIdForEntityGroup).ToList();
                                // Keeps the group members for which IsUniqueAttribute is false;
                                // these are the ones treated as unsuitable.
                                var uniqueAttrIds = allFilteredColIdsList.FindAll(attributeId => !AttributeDetailUtil.IsUniqueAttribute(AttributesCache.GetAttributeInfo(persistentModel, attributeId).attributeDetailFlag));
                                notSuitableAttributes = uniqueAttrIds.ConvertAll(id => (long)id);
                                
                            }
                            // The filtered attribute stays when its input type is number, storage
                            // or duration and the condition is not Contains. Otherwise a column is
                            // removed if it is in the unsuitable set, or if it is the filtered
                            // attribute and is neither unique nor date-time.
                            foreach (Dictionary<string, object> columnDetails in alteredSelectedColumnList.ToList()) {
                                if ((Convert.ToInt64(columnDetails["attributeId"]) == filterRule.id) && ((attrInfo.inputType.EqualsAnyOf("number-input", "storage-input", "time-duration")) && (filterRule.condition != (int)Zalmevan.Common.Constants.ComparisonOperator.Contains))) {
                                } else if  (notSuitableAttributes.Contains(Convert.ToInt64(columnDetails["attributeId"])) || ((Convert.ToInt64(columnDetails["attributeId"]) == filterRule.id) && !AttributeDetailUtil.IsUniqueAttribute(attrInfo.attributeDetailFlag) && !IsDateTimeDataType(attrInfo.dataType))) {
                                    // Each removed id is also recorded as unsuitable, so it is
                                    // reported as filtered by group.
                                    alteredSelectedColumnList.Remove(columnDetails);
                                    if (!notSuitableAttributes.Contains(Convert.ToInt64(columnDetails["attributeId"]))) {
                                        notSuitableAttributes.Add(Convert.ToInt64(columnDetails["attributeId"]));
                                    }
                                }
                            }

                            // A rule is committed only if more than MINIMUM_COLUMNS_COUNT columns
                            // remain. For example, with four columns a rule removing one leaves
                            // three and is kept. A following rule removing one more would leave
                            // two, so it is discarded and the loop stops.
                            if (alteredSelectedColumnList.Count() > MINIMUM_COLUMNS_COUNT) {
                                selectedColumns = alteredSelectedColumnList.ToList();
                                attributeIdsFilteredByGroupName.AddRange(notSuitableAttributes);
                            } else {
                                break;
                            }
                        }
                    }
                }
                
                return selectedColumns;
            } catch (Exception x) {
                Log.Exception(x);
            }
            return new List<Dictionary<string, object>>();
        }

        /// <summary>
        /// Places cards into cardResult in this order: an optional primary attribute at priority 1,
        /// then each selected column not yet covered, two per level, then any remaining easy
        /// filters at the last level. An exception, such as empty selectedColumns or a missing
        /// model entry, is logged and leaves cardResult with the cards added so far.
        /// </summary>
        public Dictionary<int, List<cardObj>> arrangeSelectedColumns(List<Dictionary<string, object>> selectedColumns, int reportId, QuickViewParams qvParams) {
            try {
                int previousCount = 0;
                int priority = 1;
                bool isReportAttributeConstraintExist = false;
                
                cardObj cardDetails = new cardObj();
                ReportConfig reportInfo = ReportConfigCache.Get(reportId, 0);
                var persistentModel = getPersistentModelName(reportInfo, qvParams.reportDetails);
                List<string> easyfilters = new List<string>();
                if (reportInfo.easyFilterConfigIds != null && reportInfo.easyFilterConfigIds.Any()) {
                    easyfilters = new List<string>(reportInfo.easyFilterConfigIds);
                }
                Dictionary<int, List<cardObj>> result = new Dictionary<int, List<cardObj>>();
                Attributes primaryAttribute = new Attributes();

                // For grouped reports the model comes from the merged model or the intermediate
                // view name, with no access check here. A report id missing from
                // intermediateViewNames throws and ends arrangement.
                if (ReportConfigCache.Get(reportId, 0).groupBy != null) persistentModel = IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports.ContainsKey(reportId) ? IntermediateViewTrackerCache.mergedPersistentModelsForGroupyReports[reportId] : IntermediateViewTrackerCache.intermediateViewNames[reportId];

                var allagg = AttributesCache.GetAttributesesByIdMap(persistentModel);

                //calculate and add priority conditionally
                if (qvParams.doIntelligentHandling || qvParams.includeProfilePhoto) {
                    // Profile photo candidates are all attributes with data type "photo".
                    var profilePhotoAttr = allagg.Where(dict => dict.Value.dataType == "photo").ToList();
                    // A date-time first column becomes the primary attribute. Otherwise a photo is
                    // used, preferring input type "stamp-size" over "thumbnail".
                    if (IsDateTimeDataType(allagg[Convert.ToInt64(selectedColumns[0]["attributeId"])].dataType)) {
                        primaryAttribute = allagg[Convert.ToInt64(selectedColumns[0]["attributeId"])];
                    } else if (profilePhotoAttr.Any()) {
                        var img = profilePhotoAttr.Find(img => img.Value.inputType.ToLower() == "stamp-size");
                        // Find on a list of key/value pairs returns a default pair with a null
                        // Value when nothing matches.
                        if (img.Value == null) {
                            img = profilePhotoAttr.Find(img => img.Value.inputType.ToLower() == "thumbnail");
                        }
                        // If no photo matched, img.Value is null, so primaryAttribute becomes
                        // null. A photo removed by a mandatory filter's group leaves the
                        // Attributes object created above in place.
                        if (!attributeIdsFilteredByGroupName.Contains(img.Key)) {
                            primaryAttribute = img.Value;
                        }
                    }

                    // The constraint cache is consulted only when a primary attribute is present.
                    if (ReportAttributesConstraintCache.items.ContainsKey(reportId) && primaryAttribute != null) {
                        var attrList = ReportAttributesConstraintCache.items[reportId];
                        // With toInclude set, attrIds is an allow list, and the constraint applies
                        // when the primary is missing from it. Otherwise attrIds is a block list,
                        // and the constraint applies when the primary is in it.
                        isReportAttributeConstraintExist = (attrList.toInclude) ? !attrList.attrIds.Contains(primaryAttribute.attributeId) : attrList.attrIds.Contains(primaryAttribute.attributeId);
                    }

                    // A null primary, a primary without attributeName, or a constrained primary is
                    // not placed. A placed primary goes to priority 1 and counts as the first card
                    // of that level.
                    if (primaryAttribute != null && primaryAttribute.attributeName != null && !isReportAttributeConstraintExist) {
                        cardDetails = createCardObj(primaryAttribute, reportInfo.persistentModel, priority, qvParams);

                        AddCardDetails(cardDetails);

                        ++previousCount;
                    }
                }

                foreach (Dictionary<string, object> colDetails in selectedColumns) {
                    // Columns already covered, such as the primary or members of an earlier
                    // association card, are skipped and do not count towards the level.
                    if (!selectedAttrIds.Contains(Convert.ToInt64(colDetails["attributeId"]))) {
                        Attributes attr = allagg[Convert.ToInt64(colDetails["attributeId"])];

                        // An easy filter column met after priority exceeds 3 is placed one level
                        // lower.
                        if (easyfilters != null && easyfilters.Contains(attr.attributeName) && priority > 3) cardDetails = createCardObj(attr, reportInfo.persistentModel, priority - 1, qvParams);
                        else cardDetails = createCardObj(attr, reportInfo.persistentModel, priority, qvParams);
                        
                        if (colDetails.ContainsKey("customAttributeName") && colDetails["customAttributeName"] != null)
                            cardDetails.customAttributeName = (string)colDetails["customAttributeName"];
                        AddCardDetails(cardDetails);

                        ++previousCount;

                        // For example, a primary at priority 1 sets previousCount to 1; the first
                        // column fills level 1 and priority moves to 2; the next two columns fill
                        // level 2. The level advances only if cardResult holds cards at the
                        // current priority. So if both columns counted at level 4 were easy
                        // filters moved to 3, priority stays at 4.
                        if (previousCount == MAX_PRIORITY_PARTITION_COUNT) {
                            if (cardResult.ContainsKey(priority) && cardResult[priority].Any()) {
                                priority++;
                            }
                            previousCount = 0;
                        }
                    }
                }
                // With intelligent handling, each easy filter not yet shown is added at the
                // current priority, unless it is constrained or was filtered by group.
                if (qvParams.doIntelligentHandling) {
                    foreach (string easyfilter in easyfilters) {
                        isReportAttributeConstraintExist = false;
                        Attributes easyfiltAttr = AttributesCache.GetAttributeInfo(persistentModel, easyfilter, false);
                        if (ReportAttributesConstraintCache.items.ContainsKey(reportId)) {
                            var attrList = ReportAttributesConstraintCache.items[reportId];
                            isReportAttributeConstraintExist = (attrList.toInclude) ? !attrList.attrIds.Contains(easyfiltAttr.attributeId) : attrList.attrIds.Contains(easyfiltAttr.attributeId);
                        }

                        if (!selectedAttrIds.Contains(easyfiltAttr.attributeId) && !isReportAttributeConstraintExist && !attributeIdsFilteredByGroupName.Contains(easyfiltAttr.attributeId)) {
                            cardDetails = createCardObj(easyfiltAttr, reportInfo.persistentModel, priority, qvParams);
                            AddCardDetails(cardDetails);
                        }
                    }
                }
                return result;
            } catch (Exception x) {
                Log.Exception(x, x.Message);
            }
            return new Dictionary<int, List<cardObj>>();
        }

        /// <summary>
        /// Adds the card to the list for its priority, creating that list on first use. Cards
        /// within a level keep insertion order.
        /// </summary>
        private void AddCardDetails(cardObj cardDetails) {
            try {
                if (!cardResult.ContainsKey(cardDetails.priority)) {
                    cardResult[cardDetails.priority] = new List<cardObj>();
                }
                cardResult[cardDetails.priority].Add(cardDetails);
            } catch (Exception x) {
                Log.Exception(x);
            }
        }

        /// <summary>
        /// Comparison for List.Sort. Ids found in selectedColumns are ordered by their "priority"
        /// value, ascending; ids not found go after them, and two missing ids compare equal. For
        /// example, with 5 at priority 2 and 9 at priority 1, [5, 8, 9] sorts to [9, 5, 8]. Any
        /// exception, such as a descriptor without "priority", makes the pair compare as equal.
        /// </summary>
        private int SortArrayOnSelectedColumnOrder(long x, long y) {
            try {
                var xDict = selectedColumns.Find(col => col.TryGetValue("attributeId", out var xtemp) && Convert.ToInt64(xtemp) == x);
                var yDict = selectedColumns.Find(col => col.TryGetValue("attributeId", out var ytemp) && Convert.ToInt64(ytemp) == y);
                if (xDict == null) {
                    if (yDict == null) {
                        return 0;
                    }
                    return 1;
                }
                if (yDict == null) {
                    if (xDict == null) {
                        return 0;
                    }
                    return -1;
                }
                var priority1 = Convert.ToInt64(xDict["priority"]);
                var priority2 = Convert.ToInt64(yDict["priority"]);
                if (priority1 > priority2) {
                    return 1;
                }
                if (priority1 < priority2) {
                    return -1;
                }
            } catch (Exception ex) {
                Log.Exception(ex);
            }
            return 0;

        }

        /// <summary>
        /// Builds one card at the given priority and records its ids in selectedAttrIds. objectType
        /// is the model name used for association lookups. On an exception it returns a blank card
        /// whose priority is 0.
        /// </summary>
        public cardObj createCardObj(Attributes attributeInfo, string objectType, int priority, QuickViewParams qvParams) {
            try {
                cardObj cardDetails = new cardObj();
                // An association is considered only when association attributes are included and
                // the attribute lists associations. An empty string means a plain single-attribute
                // card.
                var association = (qvParams.includeAssociationAttributes && attributeInfo.propAssoc.Count > 0) ? getAssociationForReport(attributeInfo.propAssoc, objectType) : "";
                if (!association.IsNullOrEmpty()) {
                    var associationObj = AttributesCache.GetAssociationObject(association);
                    var associationIds = AttributesCache.GetAssociationAttributeIds(objectType, (string)associationObj["type"], (string)associationObj["name"]);
                    // Orders association members as they appear in selectedColumns, with
                    // unselected members last.
                    associationIds.Sort(SortArrayOnSelectedColumnOrder);
                    var groupedObj = AttributesCache.ArrangeAssociationObject(objectType, (string)associationObj["type"], (string)associationObj["name"], associationIds);
                    cardDetails.groupedAttrs = groupedObj;
                    // Records every member id, so arrangeSelectedColumns does not place the
                    // members again as separate cards.
                    selectedAttrIds.AddRange(associationIds);
                } else {
                    cardDetails.attributeId = attributeInfo.attributeId;
                    cardDetails.attributeDisplayName = attributeInfo.attributeDisplayName;
                    cardDetails.attrObj = attributeInfo;
                    selectedAttrIds.Add(attributeInfo.attributeId);
                }
                cardDetails.priority = priority;
                return cardDetails;
            } catch (Exception x) {
                Log.Exception(x, "Error occcured while creating Quick card object");
            }
            return new cardObj();
        }

        /// <summary>
        /// Maps each of the attribute's association strings to its member ids, then lets
        /// getPriorityAssociation choose one. Returns "" on failure.
        /// </summary>
        public string getAssociationForReport(List<string> associations, string objectType) {
            try {
                // Dictionary to store the association details (key : association, value : list of attribute Ids.
                Dictionary<string, List<long>> associationDict = new Dictionary<string, List<long>>();
                bool allAttributeIdFound = false;
                Dictionary<string, object> associationObj = new Dictionary<string, object>();

                foreach (string ass in associations) {
                    associationObj = AttributesCache.GetAssociationObject(ass);
                    var objectTypeDict = AttributesCache.attributesPropAssociation;
                    // When the object type's ComparativeProps contains this association name, only
                    // the ComparativeProps variant is kept, and same-named associations of other
                    // types are skipped.
                    if (objectTypeDict.ContainsKey(objectType) && objectTypeDict[objectType].ContainsKey("ComparativeProps") && objectTypeDict[objectType]["ComparativeProps"].ContainsKey((string)associationObj["name"])) {
                        if ((string)associationObj["type"] != "ComparativeProps")
                            continue;
                    }

                    var associationIds = AttributesCache.GetAssociationAttributeIds(objectType, (string)associationObj["type"], (string)associationObj["name"]);
                    foreach (int id in associationIds) {
                        allAttributeIdFound = selectedColumns.Any(y => Convert.ToInt64(y["attributeId"]) == id);
                    }
                    Log.Enabled($"is all attribute in selected column...{allAttributeIdFound}");
                    associationDict[ass] = associationIds;

                }
                var allAssociations = getPriorityAssociation(associationDict);
                return allAssociations;
            } catch (Exception x) {
                Log.Exception(x);
            }
            return "";
        }

        /// <summary>
        /// Chooses the association that best matches the column order. Walking selectedColumns in
        /// order, each association containing the column's id is appended, and each one not
        /// containing it loses one occurrence. The walk stops as soon as exactly one entry remains,
        /// and the first entry is returned. For example, with A={10,11} and B={10,12}, a first
        /// column 11 leaves [A], so A is chosen at once; a first column 10 gives [A,B], and the
        /// walk continues.
        /// </summary>
        public string getPriorityAssociation(Dictionary<string, List<long>> associations) {
            try {
                // creating a list of possible associations
                List<string> filteredAssociations = new List<string>();
                foreach (Dictionary<string, object> column in selectedColumns) {
                    foreach (var item in associations) {
                        if (item.Value.Contains(Convert.ToInt32(column["attributeId"]))) {
                            // appending the secification name where the association is present.
                            filteredAssociations.Add(item.Key);
                        } else {
                            // List.Remove drops only the first occurrence, so an association
                            // appended twice needs two misses to disappear.
                            if (filteredAssociations.Contains(item.Key)) {
                                filteredAssociations.Remove(item.Key);
                            }
                        }
                    }
                    if (filteredAssociations.Count == 1) {
                        Log.Enabled("ONLY ONE ASSOCIATION IS FILTERED AND FOUND...." + associations.ToJsonString());
                        break;
                    }
                }
                Log.Enabled("Filtered association.." + associations.ToJsonString());
                if (filteredAssociations.Count > 1) {
                    Log.Warn("More than one association is occured");
                }
                // When no entry is left, indexing throws and the catch returns "", which
                // createCardObj treats as no association.
                return filteredAssociations[0];
            } catch (Exception x) {
                Log.Exception(x);
            }
            return "";
        }

        /// <summary>
        /// True only for "datetime" and "datetime-local"; any other string, including null, gives
        /// false.
        /// </summary>
        public bool IsDateTimeDataType(string dataType) {
            if (dataType == "datetime" || dataType == "datetime-local")
                return true;
            else
                return false;
        }

        /// <summary>
        /// Resolves the model in this order: the temporary model in reportDetails, then the saved
        /// filter's model when filterId is positive, then the report's own persistentModel. An
        /// exception, for instance from a null reportDetails, is logged, and the report's model is
        /// used.
        /// </summary>
        private string getPersistentModelName(ReportConfig reportInfo, ReportDetails reportDetails) {
            var persistentModel = "";
            try {
                if (!reportDetails.tempPeristentModel.IsNullOrEmpty()) {
                    persistentModel = reportDetails.tempPeristentModel;
                } else if (reportDetails.filterId > 0) {
                    persistentModel = ReportHelper.GetFilter(reportDetails.filterId)?.persistentModel;
                }
                
            } catch (Exception ex) {
                Log.Exception(ex);
            }
            return persistentModel.IsNullOrEmpty() ? reportInfo.persistentModel : persistentModel;
        }

    }
}
