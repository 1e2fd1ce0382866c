/*
 * Builds chart data for a report. PrepareChartData merges the caller's chart rules into the report
 * details, computes the intermediate view and sends the request to the geo or the general chart
 * builder, releasing any monitor lock that the computation took. GetCombinedColoumns orders the
 * candidate attributes as easy-filter, then profile-selected, then country, and drops those
 * excluded from default charts, collapsing property groups and adding geo attributes when country
 * survives. GetSummaryTypeCharts pairs the first attribute with each of the others and builds
 * donut charts from rows that GetAggregatedRawData fetches by reflection. GetInterLinkAttributes
 * and PrepareSummaryDataWithInterLink build the payload that links to another report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.ReportChart.Util;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.ReportChart
{
    public partial class ReportChartHelper
    {
        /// <summary>
        /// Any exception is logged and ends in (null, false); the chart builders' own results are
        /// returned unchanged.
        /// </summary>
        public static (List<Dictionary<string, object>>, bool) PrepareChartData(ChartRequestParams chartRequestParams, int reportId, string unSavedFilterId = "", string usId = "", string reportDetailsId = "")
        {
            // Both are declared outside the try blocks so the finally can see them; the
            // intermediate-view computation sets them through out parameters.
            bool isLockTaken = false;
            object lockObject = null;
            try
            {
                try
                {
                    var reportDetails = chartRequestParams.reportDetails;
                    var customChart = chartRequestParams.customChart;
                    var attributesArryPra = customChart.attributes;
                    var chartTypePara = customChart.chartType;
                    var limitPara = customChart.limit;
                    var chartPreparationDateRange = chartRequestParams.chartPreparationDateRange;
                    var dataConditionRulesPara = chartRequestParams.dataConditionRules;

                    // A null details object is replaced so that the filter update and rule merge
                    // below have something to change.
                    reportDetails = reportDetails ?? new ReportDetails();
                    reportDetails.UpdateNotSavedFilter(unSavedFilterId, usId);
                    // This may enter a monitor on lockObject and report it through isLockTaken.
                    // The lock is held through the chart query below and released only in the
                    // finally.
                    IntermediateViewGenerator.CommonComputationPartForIntermediatePersistentModel(reportId, reportDetails, out isLockTaken, out lockObject, true, null, null, 0);
                    var reportInfo = ReportConfigCache.GetByReportDetails(reportDetails, reportId);

                    var profileId = AppAuthenticator.GetLoggedInUserId();
                    // The chart's data condition rules are appended to the unsaved filter rules,
                    // so they narrow the data every chart builder reads.
                    if (reportDetails.unSavedFilterRules == null) reportDetails.unSavedFilterRules = new List<ReportRule>();
                    reportDetails.unSavedFilterRules.AddRange(dataConditionRulesPara);
                    try
                    {

                        // The geo map drills one level below the deepest place the rules already
                        // filter on. No country or state rule gives Country, a country rule gives
                        // State, and a state rule gives City even without a country rule, because
                        // the state check runs second.
                        if (chartTypePara == ChartType.GeoMap)
                        {
                            var geoAttributesList = AttributesCache.GetGeoAttributes(reportInfo.persistentModel);
                            var mapLevel = MapLevel.Country;
                            if (dataConditionRulesPara.Exists(condition => condition.id == geoAttributesList.FirstOrDefault(x => x.Value == "Country").Key)) mapLevel = MapLevel.State;
                            if (dataConditionRulesPara.Exists(condition => condition.id == geoAttributesList.FirstOrDefault(x => x.Value == "State").Key)) mapLevel = MapLevel.City;
                            return GetGeoChartData(reportInfo, geoAttributesList, mapLevel, reportDetails, attributesArryPra, out _, out _, limitPara, chartPreparationDateRange);
                        }
                        else return GetChartData(reportId, reportInfo, reportDetails, attributesArryPra, out _, out _, out _, out _, limitPara, chartPreparationDateRange);
                    }
                    catch (Exception e)
                    {
                        // Logged and swallowed, so control falls through to the finally and then
                        // to the failed result.
                        Log.Exception(e);
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
            finally
            {
                // Monitor.IsEntered is true only while the current thread holds the lock, so the
                // loop undoes every reentrant entry this thread made before returning.
                if (isLockTaken && lockObject != null)
                {
                    while (Monitor.IsEntered(lockObject)) Monitor.Exit(lockObject);
                }
            }
            // Reached only after an exception, because both builder branches return.
            return (null, false);
        }

        /// <summary>
        /// Returns the attributes to chart in priority order. If an exception occurs, it returns
        /// the merged list as built so far, without exclusion filtering.
        /// </summary>
        private static List<Attributes> GetCombinedColoumns(ReportConfig reportInfo, ReportDetails reportDetails, long profileId = -1)
        {
            List<Attributes> AttributesArray = new List<Attributes>();
            List<Attributes> easyFilterAttributes = new List<Attributes>();
            List<Attributes> selectedColoumnsAttributesArray = new List<Attributes>();
            try
            {
                string persistentModel = reportInfo.persistentModel;
                List<string> selectedEasyFilterAttrIds = reportInfo.easyFilterConfigIds;

                List<Dictionary<string, object>> attrDetails = new List<Dictionary<string, object>>();

                // Columns for profile 0 form the base selection. Their first entry also serves as
                // the date attribute, and the whole list is the reference for exclusion checks.
                attrDetails = ProfiledReportAttributesCache.GetProfiledAttributesProcessed(0L, 1, reportInfo.reportId, reportDetails);

                if (selectedEasyFilterAttrIds != null && selectedEasyFilterAttrIds.Count > 0)
                {
                    string dateAttrName = "";
                    // When the first easy filter is not a date-time attribute, the first base
                    // column is put in front as the date attribute. If the base list is empty,
                    // First throws, and the catch returns the still empty merge list.
                    if (!AttributesCache.GetAttributeInfo(persistentModel, selectedEasyFilterAttrIds[0]).inputType.IsDateTimeInputType())
                    {
                        Attributes dateAttribute = AttributesCache.GetAttributeInfo(persistentModel, Convert.ToInt32(attrDetails.First()["attributeId"]));

                        easyFilterAttributes.Add(dateAttribute);
                        dateAttrName = dateAttribute.attributeName;
                    }
                    foreach (string easyFilterAttr in selectedEasyFilterAttrIds)
                    {
                        // Entries equal to dateAttrName are skipped so that the prepended
                        // attribute is not added twice.
                        if (easyFilterAttr != dateAttrName) easyFilterAttributes.Add(AttributesCache.GetAttributeInfo(persistentModel, easyFilterAttr));
                    }
                }
                // The base columns are taken in ascending priority.
                var tempSelAttrDetails = attrDetails.OrderBy(x => x["priority"]).ToList();
                foreach (Dictionary<string, object> attr in tempSelAttrDetails) selectedColoumnsAttributesArray.Add(AttributesCache.GetAttributeInfo(persistentModel, Convert.ToInt32(attr["attributeId"])));

                // The columns of the given profile are then appended in priority order, skipping
                // any already present by Attributes equality.
                tempSelAttrDetails = ProfiledReportAttributesCache.GetProfiledAttributesProcessed(profileId, 1, reportInfo.reportId, reportDetails).OrderBy(x => x["priority"]).ToList();
                foreach (Dictionary<string, object> attr in tempSelAttrDetails)
                {
                    Attributes tempAttr = AttributesCache.GetAttributeInfo(persistentModel, Convert.ToInt32(attr["attributeId"]));
                    if (!selectedColoumnsAttributesArray.Contains(tempAttr)) selectedColoumnsAttributesArray.Add(tempAttr);
                }
                // Stays -1 when the model has no geo attribute named "Country".
                int countryAttrId = -1;
                var geoAttributes = AttributesCache.GetGeoAttributes(persistentModel);
                if (geoAttributes != null)
                {
                    foreach (KeyValuePair<int, string> attr in geoAttributes)
                    {
                        if (attr.Value == "Country")
                        {
                            countryAttrId = attr.Key;
                            break;
                        }
                    }
                    if (countryAttrId != -1)
                    {
                        var countryAttribute = AttributesCache.GetAttributeInfo(persistentModel, countryAttrId);
                        if (!selectedColoumnsAttributesArray.Contains(countryAttribute)) selectedColoumnsAttributesArray.Add(countryAttribute);
                    }
                }

                // Easy-filter attributes that are also selected columns come first, in easy-filter
                // order. The remaining easy filters follow, then the remaining selected columns.
                // Example: easy filters [A, B] with selected [C, A, D] gives [A, B, C, D].
                List<Attributes> HighPriorityList = new List<Attributes>(easyFilterAttributes);
                List<Attributes> LowPriorityList = new List<Attributes>(selectedColoumnsAttributesArray);
                easyFilterAttributes.ForEach(HighPriorityElem =>
                {
                    if (selectedColoumnsAttributesArray.Contains(HighPriorityElem))
                    {
                        AttributesArray.Add(HighPriorityElem);
                        HighPriorityList.Remove(HighPriorityElem);
                        LowPriorityList.Remove(HighPriorityElem);
                    }
                });

                HighPriorityList.ForEach(Elem => AttributesArray.Add(Elem));
                LowPriorityList.ForEach(Elem => AttributesArray.Add(Elem));

                // Attributes outside a property group pass straight through.
                List<Attributes> finalAttributesToConnsider = new List<Attributes>();
                foreach (Attributes dt in AttributesArray)
                {
                    if (!IsAttributeExcludedInDefaulChart(reportInfo, dt, attrDetails, isStrictCheck: false))
                    {
                        if (!dt.groupName.ContainsKey(GroupClassificationType.PropGroup))
                        {
                            finalAttributesToConnsider.Add(dt);
                            continue;
                        }
                        // For a grouped attribute, the cache picks the group's chart
                        // representative. That representative is used once if it is among the
                        // candidates; otherwise the attribute itself is kept only if nothing from
                        // the representative's group is already in the list.
                        Attributes tempAttr = AttributesCache.GetAttributeOfSelectionForPropGroup(GroupClassificationType.PropGroup, persistentModel, dt.groupName[GroupClassificationType.PropGroup], "chart");
                        if (AttributesArray.Contains(tempAttr))
                        {
                            if (!finalAttributesToConnsider.Exists(item => item.attributeId == tempAttr.attributeId)) finalAttributesToConnsider.Add(tempAttr);
                        }
                        else if (!finalAttributesToConnsider.Exists(item => item.groupName.ContainsKey(GroupClassificationType.PropGroup) && tempAttr.groupName.ContainsKey(GroupClassificationType.PropGroup) && item.groupName[GroupClassificationType.PropGroup] == tempAttr.groupName[GroupClassificationType.PropGroup])) finalAttributesToConnsider.Add(dt);
                    }
                }
                // When country survives filtering, the model's other geo attributes that are not
                // yet listed and not excluded are appended after all other attributes.
                if (countryAttrId != -1 && finalAttributesToConnsider.Exists(attr => attr.attributeId == countryAttrId))
                {
                    List<Attributes> geoAttributesList = new List<Attributes>();
                    foreach (KeyValuePair<int, string> attr in geoAttributes)
                    {
                        int attrId = attr.Key;
                        if (!finalAttributesToConnsider.Exists(temp => temp.attributeId == attrId))
                        {
                            Attributes geoAttr = AttributesCache.GetAttributeInfo(persistentModel, attrId);
                            if (!IsAttributeExcludedInDefaulChart(reportInfo, geoAttr, attrDetails, isStrictCheck: false)) geoAttributesList.Add(geoAttr);
                        }
                    }
                    if (!(geoAttributesList.Count < 1)) finalAttributesToConnsider.AddRange(geoAttributesList);
                }
                return finalAttributesToConnsider;
            }
            catch (Exception e)
            {
                // The fallback below returns the unfiltered merge, which may include excluded
                // attributes.
                Log.Exception(e, e.Message);
            }
            return AttributesArray.ToList();
        }
        /// <summary>
        /// Returns true when the attribute must be left out of the default chart. An exception
        /// counts as not excluded.
        /// </summary>
        private static bool IsAttributeExcludedInDefaulChart(ReportConfig reportConfig, Attributes attribute, List<Dictionary<string, object>> selectedColumnList, bool isStrictCheck = false)
        {
            try
            {
                int attributeId = attribute.attributeId;
                int reportId = (int)reportConfig.reportId;

                // An input type that default charts cannot show is excluded before any other
                // check.
                if (!AttributesUtil.IsDefaultChartSupportedInputType(attribute.inputType)) return true;
                // An attribute qualifies if showOrder is above zero in a non-strict check, or if
                // it appears in selectedColumnList. A qualifying attribute is still excluded when
                // either the attribute-level or the report-level detail flag eliminates it, or
                // when either cache marks it excluded from charts. A non-qualifying attribute is
                // excluded outright.
                if ((!isStrictCheck && !(attribute.showOrder <= 0)) || (selectedColumnList.Exists(attr => Convert.ToInt32(attr["attributeId"]) == attributeId)))
                {
                    if (AttributeDetailUtil.IsEliminatedInDefaultChart(attribute.attributeDetailFlag) ||
                        AttributeDetailUtil.IsEliminatedInDefaultChart(ReportsAttributesCache.GetAttributeDetailFlagOfAttributeForReport(10, reportId, attributeId)) ||
                        AttributesCache.IsAttributeExcluededInChart(reportConfig.persistentModel, attributeId) ||
                        ReportsAttributesCache.IsAttributeExcluededInChart(10, reportId, attributeId)
                        ) return true;
                }
                else return true;
                // An exclusion constraint on the report (toInclude false) removes listed attribute
                // ids, but only for attributes of the report's own persistent model.
                if (ReportAttributesConstraintCache.items.ContainsKey(reportId))
                {
                    var reportAttrConstraint = ReportAttributesConstraintCache.items[reportId];
                    if (!reportAttrConstraint.toInclude && attribute.persistentModel.Equals(ReportConfigCache.Get(reportConfig.reportId).persistentModel) && reportAttrConstraint.attrIds.Contains(attributeId)) return true;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            // Reached when no rule above excluded the attribute.
            return false;
        }
        /// <summary>
        /// Index 0 is the key attribute, and each later attribute becomes the value of one donut
        /// chart. With fewer than two attributes, the loop does not run and the list is empty.
        /// </summary>
        private static (List<GeneralChartDataModel>, bool) GetSummaryTypeCharts(int reportId, ReportConfig reportInfo, ReportDetails reportDetails, List<Attributes> allAttributesArray, out List<string> includedAttributesNameList)
        {
            List<GeneralChartDataModel> chartDataModelList = new List<GeneralChartDataModel>();
            includedAttributesNameList = new List<string>();

            // Customisation is allowed by the license feature, or when the details carry no
            // temporary persistent model.
            bool isReportCustomizable = LicenseManagement.CheckIsFeatureAllowed(FeatureNames.AggrReportCustomize, "") || (reportDetails != null && reportDetails.tempPeristentModel.IsNullOrEmpty());

            try
            {
                for (int i = 1; i < allAttributesArray.Count; i++)
                {
                    string attributeHeaderToCalcMinMax = "";
                    bool withInterLink = false;
                    // Only marks the chart. The rows below are built with an empty mapping, so
                    // they carry no inter-link data.
                    if (allAttributesArray[i].interLinks != null) withInterLink = true;
                    var attributesArray = new List<Attributes> { allAttributesArray[0], allAttributesArray[i] };
                    var dynamicOrder = SortOrder.Desc;
                    ProjectionList projection = GetProjectionList(reportInfo, attributesArray.Concat(new List<Attributes> { } ).ToList(), out Dictionary<string, string> minMaxColumnDetailsList, isReportCustomizable);
                    // A date-time value projected as a max or min aggregate sorts by that
                    // direction: "max" casts 1, and any other key casts -1. Other attributes keep
                    // descending order.
                    if (allAttributesArray[i].inputType.IsDateTimeInputType() && minMaxColumnDetailsList.TryGetValue(allAttributesArray[i].attributeName, out string minMaxKey))
                        dynamicOrder = (SortOrder)(minMaxKey == "max" ? 1 : -1);
                    List<ChartAttribute> attrListToShowInGraph = new List<ChartAttribute> { new ChartAttribute("select", allAttributesArray[0].attributeName), new ChartAttribute("select", allAttributesArray[i].attributeName, dynamicOrder) };
                    Dictionary<string, int> sortingOrderList = new Dictionary<string, int> { { allAttributesArray[i].attributeName, (int)dynamicOrder } };
                    // Each chart fetches at most 20 rows, starting at row 0, sorted on the value
                    // attribute.
                    var (aggregatedRawData, isBad) = GetAggregatedRawData(projection, reportInfo, reportDetails, sortingOrderList, 0, 20);
                    // A bad result from any pair discards the charts built so far and reports
                    // failure for the whole call.
                    if (isBad) return (new List<GeneralChartDataModel>(), true);
                    List<Dictionary<string, object>> transformedRawData = PrepareSummaryDataWithInterLink(aggregatedRawData, new List<Attributes> { }, 0);
                    // Pairs whose data is not a valid chart, or whose values are all the same, are
                    // skipped and their attribute is not recorded. The second argument is true
                    // only for non-date attributes.
                    if (!ChartUtil.IsValidChart(transformedRawData, !(allAttributesArray[i].inputType.IsDateTimeInputType())) || ChartUtil.IsAllValuesAreSame(transformedRawData)) continue;
                    // Collects the names of the attributes that produce a chart, returned through
                    // the out parameter.
                    includedAttributesNameList.Add(allAttributesArray[i].attributeName);
                    transformedRawData = TransformAggregatedRawData(reportId, transformedRawData, out Dictionary<string, Dictionary<string, object>> headerMinMaxDetails, ref attributeHeaderToCalcMinMax, keyAttributeInfo: allAttributesArray[0], valueAttributeInfo: allAttributesArray[i], valueAttribute: attrListToShowInGraph[1], reportDetails: reportDetails);
                    chartDataModelList.Add(new GeneralChartDataModel(reportId, ChartType.DonutChart, attrListToShowInGraph, transformedRawData, headerMinMaxDetails, attributesArray, attributeHeaderToCalcMinMax, reportInfo, reportDetails, interLink: withInterLink));
                }
                return (chartDataModelList, false);
            }
            catch(Exception e)
            {
                Log.Exception(e, e.Message);
                // Exceptions keep the charts built before the failure and report success.
                return (chartDataModelList, false);
            }
        }

        /// <summary>
        /// Turns each row into a dictionary with "Key" from column 0 and "Value" from column 1.
        /// With a mapping, columns from index 2 are paired with the mapping attributes in order.
        /// Example: mapping ids [5, 9] and row [k, v, x, y] give values {5: x, 9: y} under the
        /// given report id.
        /// </summary>
        private static List<Dictionary<string, object>> PrepareSummaryDataWithInterLink(IList<object[]> aggregatedData, List<Attributes> attributeMapping, int gotoReportId)
        {
            var chartData = new List<Dictionary<string, object>>();
            foreach (object[] aggregatedDataRow in aggregatedData)
            {
                var dataRow = new Dictionary<string, object>
                        {
                            { "Key", aggregatedDataRow[0] },
                            { "Value", aggregatedDataRow[1] }
                        };
                // Each row needs 2 plus the mapping count columns. A duplicate attribute id in the
                // mapping makes Dictionary.Add throw.
                if (attributeMapping.Count > 0)
                {
                    int index = 0;
                    var interLinkData = new Dictionary<int, object>();
                    foreach (Attributes attribute in attributeMapping)
                    {
                        interLinkData.Add(attribute.attributeId, aggregatedDataRow[2 + index]); //Array Index started in 2 as we have to give intrrlwink data after Key and Value index in 0 and 1
                        index++;
                    }
                    dataRow.Add("InterLinkData", new Dictionary<string, object>
                    {
                        { "reportId", gotoReportId },
                        { "values", interLinkData }
                    });
                }
                chartData.Add(dataRow);
            }
            return chartData;
        }

        /// <summary>
        /// Returns the source attributes and, through mappingAttributes, the target report's
        /// attributes in the same order, so index n of one list matches index n of the other.
        /// </summary>
        public static List<Attributes> GetInterLinkAttributes(ReportConfig reportInfo, Attributes attribute, out List<Attributes> mappingAttributes, out int gotoReportId)
        {
            var persistentModel = reportInfo.persistentModel;
            List<Attributes> matchingAttributes = new List<Attributes>();
            mappingAttributes = new List<Attributes>();
            gotoReportId = -1;
            if (attribute.interLinks != null)
            {
                Dictionary<string, object> mappingAttributesList = null;
                foreach (var interLink in attribute.interLinks)
                {
                    var firstItem = interLink.First();

                    // The first link whose first key parses as an integer supplies the target
                    // report. Each failed TryParse sets gotoReportId to 0, so -1 remains only when
                    // interLinks is empty.
                    if (int.TryParse(firstItem.Key, out gotoReportId))
                    {
                        // The value is round-tripped through JSON to get a dictionary that maps
                        // target attribute ids to source ids or names.
                        mappingAttributesList = firstItem.Value.ToJsonString(false).DeserializeFromJson<Dictionary<string, object>>(true, false);
                        break;
                    }
                }

                if (mappingAttributesList != null && mappingAttributesList.Count > 0)
                {
                    var soucePersistentModel = persistentModel;
                    var targetPersistentModel = ReportConfigCache.Get(gotoReportId).persistentModel;

                    foreach (var mapping in mappingAttributesList)
                    {
                        // Keys that are not integers are skipped silently.
                        if (int.TryParse(mapping.Key, out int targetAttributeId))
                        {
                            bool isTargetIdParsed = int.TryParse(mapping.Value.ToString(), out int sourceAttributeId);
                            if (!isTargetIdParsed) // If attribute Id is not integer, get its global id
                            {
                                // Non-numeric source values are lower-cased names looked up in the
                                // global reference of the source model. An unknown name throws
                                // here, and this method does not catch it.
                                sourceAttributeId = GlobalAttributeReference.persistentModelToGlobalId[soucePersistentModel][mapping.Value.ToString().ToLower()];
                            }

                            var sourceAttribute = AttributesCache.GetAttributeInfo(soucePersistentModel, sourceAttributeId);
                            var tragetAttribute = AttributesCache.GetAttributeInfo(targetPersistentModel, Convert.ToInt32(targetAttributeId));
                            bool containAll = sourceAttribute != null;
                            // A pair is added only when both attributes resolve, which keeps the
                            // two lists aligned. Otherwise the log names the missing id and its
                            // model.
                            if (containAll && tragetAttribute != null)
                            {
                                matchingAttributes.Add(sourceAttribute);
                                mappingAttributes.Add(tragetAttribute);
                            }
                            else Log.Error($"The attribute id '{(containAll ? $"{mapping.Key}" : $"{mapping.Value}")}' is not available in the persistent model '{(containAll ? soucePersistentModel : targetPersistentModel)}' to add the inter link data");
                        }
                    }
                }
            }
            return matchingAttributes;
        }
        /// <summary>
        /// Calls the generic aggregation for the report's class type and returns its rows and bad
        /// flag. On an exception it returns null rows with false, so the caller cannot tell a
        /// failure from a good result.
        /// </summary>
        public static (IList<object[]>, bool) GetAggregatedRawData(ProjectionList projection, ReportConfig reportInfo, ReportDetails reportDetails = null, Dictionary<string, int> sortOptions = null, int startingNumber = 0, int resCount = -1, ReportRule auditChartPreparationDateFilter = null)
        {
            try
            {
                // The stored generic method definition is closed over reportInfo.classType at run
                // time, because the entity type is known only from the report config.
                MethodInfo methodInfo = GetAggregatedRawDataMethodInfo.MakeGenericMethod(reportInfo.classType);
                // The arguments must follow the parameter order of the generic method, since
                // Invoke matches them by position.
                object[] methodParameters = new object[] { projection, reportInfo, reportDetails, sortOptions, startingNumber, resCount, auditChartPreparationDateFilter };
                var returnedValue = methodInfo.Invoke(null, methodParameters);

                // The boxed result is cast back to the same tuple shape the generic method
                // returns.
                var (aggregatedRawData, isBad) = ((IList<object[]>, bool))returnedValue;
                return (aggregatedRawData, isBad);
            }
            catch (Exception e)
            {
                Log.Exception(e, e.Message);
                return (null, false);
            }
        }
    }
}
