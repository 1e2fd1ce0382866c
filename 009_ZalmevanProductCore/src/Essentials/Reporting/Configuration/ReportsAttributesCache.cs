/*
 * Builds in-memory attribute (column) settings for each report from an Excel sheet and serves them
 * to callers. Load, called directly or through the on-demand Initialize hook, passes each sheet
 * row to Prepare once, then again for each sub-report id in ReportConfigCache.subReportIdCache.
 * Prepare normalizes the row and spreads its data across the static maps, each keyed first by
 * configType and then by configTypeId. Prepare reads AttributesCache and ReportConfigCache, so
 * those must be filled before Load runs. All fields are static, so every instance and every static
 * getter or Add helper shares one state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
	public class ReportsAttributesCache : ProductCore.Essentials.OnDemandAction.IOnDemandInitializer, ProductCore.MicroserviceManagement.Data.IMicroserviceEnabledOnDemandInitializer
	{
		/// <summary>
		/// Every prepared row, in load order, keyed by configType and then configTypeId;
		/// GetReportsWidth and GetSelectedColumnList read from here.
		/// </summary>
		public static readonly Dictionary<int, Dictionary<int, List<ReportsAttributes>>> reportsAttributesRaw;
		/// <summary>
		/// Column lists ordered by priority; GetSelectedColumnList fills an entry the first time it
		/// is asked for it, and setReportsColumns replaces entries under configType 10.
		/// </summary>
		public static readonly Dictionary<int, Dictionary<int, SortedList<int, Dictionary<string, string>>>> reportsAttributes;
		/// <summary>
		/// For each attribute, a two-item list: index 0 is the display name and index 1 the
		/// description, with an empty string for whichever is absent.
		/// </summary>
		public static readonly Dictionary<int, Dictionary<int, Dictionary<int, List<string>>>> reportsAttributesDisplayNames;
		/// <summary>
		/// Attribute ids flagged "excludedinchart" in a row's attributeDetails, listed per report.
		/// </summary>
		public static readonly Dictionary<int, Dictionary<int, List<int>>> chartExcludedAttributesIdByReportId;
		/// <summary>
		/// Chart aggregation text per attribute, taken from the "chartaggregation:" entries in
		/// attributeDetails.
		/// </summary>
		public static readonly Dictionary<int, Dictionary<int, Dictionary<int, string>>> chartAggregationForAttributesIdByReportId;
		/// <summary>
		/// Sum of the AttributeDetail enum values parsed for an attribute; only sums above zero are
		/// stored.
		/// </summary>
		public static readonly Dictionary<int, Dictionary<int, Dictionary<int, int>>> attributeDetailFlagForAttributesIdByReportId;
		/// <summary>
		/// Attribute ids whose global showOrder in AttributesCache is -1, recorded for each report
		/// that lists them.
		/// </summary>
		public static readonly Dictionary<int, Dictionary<int, List<int>>> includedFromDefaultColumns;
		/// <summary>
		/// Free-form settings per attribute (clientTransformer, attributeDisplayName,
		/// attributeDescription, interLinks), written only through AddReportBasedAttributesConfig.
		/// </summary>
		public static readonly Dictionary<int, Dictionary<int, Dictionary<int, Dictionary<string, object>>>> reportBasedAttributesConfig;

		private static Dictionary<string, long> moduleBasedLoad = new Dictionary<string, long>();

		private static long totalTimeToLoad = 0;

		/// <summary>
		/// Creates every map up front, so later code can index the outer dictionaries without a
		/// null check.
		/// </summary>
		static ReportsAttributesCache() {
			try {
				reportsAttributesRaw = new Dictionary<int, Dictionary<int, List<ReportsAttributes>>>();

				reportsAttributes = new Dictionary<int, Dictionary<int, SortedList<int, Dictionary<string, string>>>>();

				reportsAttributesDisplayNames = new Dictionary<int, Dictionary<int, Dictionary<int, List<string>>>>();

				chartExcludedAttributesIdByReportId = new Dictionary<int, Dictionary<int, List<int>>>();

				chartAggregationForAttributesIdByReportId = new Dictionary<int, Dictionary<int, Dictionary<int, string>>>();

				attributeDetailFlagForAttributesIdByReportId = new Dictionary<int, Dictionary<int, Dictionary<int, int>>>();

				includedFromDefaultColumns = new Dictionary<int, Dictionary<int, List<int>>>();

				reportBasedAttributesConfig = new Dictionary<int, Dictionary<int, Dictionary<int, Dictionary<string, object>>>>();
			} catch (Exception ex) {
				Log.Exception(ex);
			}
		}

		void ProductCore.Essentials.OnDemandAction.IOnDemandInitializer.StaticInitializer() {
		}

		void ProductCore.Essentials.OnDemandAction.IOnDemandInitializer.Initialize(ProductCore.Essentials.OnDemandAction.OnDemandInitializerContextProfile context) {
			// context.data must be an object array holding the file path at index 0 and the sheet
			// name at index 1; a different shape makes the cast throw here.
			var data = (object[])context.data;
			Load((string)data[0], (string)data[1]);
		}


		public static void Load(string file, string sheetName) {
			Log.Info("ReportsAttributesCache is Initializing for " + sheetName + "... ");
			// The callback runs once per sheet row with the typed row and a dictionary of that
			// row's extra columns.
			ProductCore.Essentials.ExcelToTable.ExcelLoader.LoadExcelSheet1<ReportsAttributes>(file, sheetName, null, (reportsAttributes, metaProps) => {
				try {
					// This first pass stores the row under its own configTypeId, or under a mapped
					// or overridden id if Prepare changes it.
					Prepare(reportsAttributes, metaProps);
					// The lookup uses configTypeId as Prepare left it, so a row that Prepare
					// remapped looks up sub-reports under the new id.
					List<int> subIds = ReportConfigCache.subReportIdCache.ContainsKey(reportsAttributes.configTypeId) ? ReportConfigCache.subReportIdCache[reportsAttributes.configTypeId] : new List<int>();
					if (subIds.Count != 0) {
						foreach (var id in subIds) {
							// Setting "reportId" makes Prepare overwrite configTypeId, so the same
							// row object is added again under each sub-report. Every list it joins
							// holds that one object, and its configTypeId ends up as the last id
							// written.
							metaProps["reportId"] = id;
							Prepare(reportsAttributes, metaProps);
						}
					}
					// Prepare handles its own exceptions, so this catch only sees failures in the
					// sub-report lookup or the loop around it.
					return true;
				} catch (Exception ex) {
					Log.Exception(ex);
					return false;
				}
			});
		}

		private static bool Prepare(ReportsAttributes reportsAttribute, Dictionary<string, object> metaProps = null) {
			try {
				ProductCore.Essentials.Configurations.Attributes.Attributes attributes = new ProductCore.Essentials.Configurations.Attributes.Attributes();

				// Zero means the sheet left configType empty; it becomes 10, the same type that
				// GetReportsWidth and setReportsColumns use by default.
				if (reportsAttribute.configType == 0) 
				{
					reportsAttribute.configType = 10;
				}

				if (reportsAttribute.configType == 20)
				{
					// Rows of type 20 are stored under the filterId of their default filter, or
					// under 0 when that entry is null. A configTypeId missing from
					// defaultFilterCache throws KeyNotFoundException, which the handler at the end
					// logs before returning false.
					reportsAttribute.configTypeId = ReportConfigCache.defaultFilterCache[reportsAttribute.configTypeId]?.filterId ?? 0;
				}

				if (metaProps != null && metaProps.ContainsKey("reportId"))
				{
					// This override runs after the type-20 mapping, so a "reportId" in metaProps
					// always decides the final configTypeId.
					reportsAttribute.configTypeId = Convert.ToInt32(metaProps["reportId"].ToString());
				}

				// Width counts as unset when it equals the default value of its own type. It is
				// then copied from the global attribute, or set to 0 if the attribute id is
				// unknown to AttributesCache.
				if (reportsAttribute.width.Equals(reportsAttribute.width.GetType().GetDefaultValue())) {
					ProductCore.Essentials.Configurations.Attributes.Attributes attr = ProductCore.Essentials.Configurations.Attributes.AttributesCache.GetAttributeObj(reportsAttribute.attributeId);
					if (attr != null)
						reportsAttribute.width = attr.width;
					else
						reportsAttribute.width = 0;
				}
				reportsAttribute.attributes = ProductCore.Essentials.Configurations.Attributes.AttributesCache.GetAttributeObj(reportsAttribute.attributeId);

				var profiledConfigType = (ProfiledAttributesConfigTypes)reportsAttribute.configType;

				// Keeps the row's clientTransformer as a per-report setting unless the attribute
				// is a dynamic column.
				if (!reportsAttribute.clientTransformer.IsNullOrEmpty() && reportsAttribute.attributes.dataTransformationType!= ProductCore.Essentials.Constants.DataTransformationType.DynamicColumn)
				{
					AddReportBasedAttributesConfig(reportsAttribute.configType, reportsAttribute.configTypeId, reportsAttribute.attributeId,
					"clientTransformer", reportsAttribute.clientTransformer);
				}

				if (reportsAttribute.attributes == null) Log.Enabled($"Hey Dev, You Have to Initialize Attributes Cache Before Initializing ReportsAttributesCache: AttributeId {reportsAttribute.attributeId} specified in configTypeId {reportsAttribute.configTypeId} does not exist in AttributesCache");

				// Also registers the row in ProfiledReportAttributesCache under its final
				// configType.
				ProfiledReportAttributes profile = new ProfiledReportAttributes(0, 1, (ProfiledAttributesConfigTypes)reportsAttribute.configType, reportsAttribute);
				ProfiledReportAttributesCache.Put(profile);

				// The null-conditional makes an attribute missing from AttributesCache skip this
				// block instead of throwing.
				if (ProductCore.Essentials.Configurations.Attributes.AttributesCache.GetAttributeByAttributeId(reportsAttribute.attributeId)?.showOrder == -1) {
					int reportOrderId = reportsAttribute.configTypeId;
					if (includedFromDefaultColumns.NotContainsKey(reportsAttribute.configType)) {
						includedFromDefaultColumns.Add(reportsAttribute.configType, new Dictionary<int, List<int>>());
					}
					if (includedFromDefaultColumns[reportsAttribute.configType].ContainsKey(reportsAttribute.configTypeId))
						includedFromDefaultColumns[reportsAttribute.configType][reportsAttribute.configTypeId].Add(reportsAttribute.attributeId);
					else includedFromDefaultColumns[reportsAttribute.configType].Add(reportsAttribute.configTypeId, new List<int>() { reportsAttribute.attributeId });
				}

				// The outer and inner entries are created on demand before the row is appended at
				// the end of its report's list.
				if (reportsAttributesRaw.NotContainsKey(reportsAttribute.configType)) {
					reportsAttributesRaw[reportsAttribute.configType] = new Dictionary<int, List<ReportsAttributes>>();
				}
				if (!reportsAttributesRaw[reportsAttribute.configType].ContainsKey(reportsAttribute.configTypeId)) reportsAttributesRaw[reportsAttribute.configType][reportsAttribute.configTypeId] = new List<ReportsAttributes>();
				List<ReportsAttributes> attributeList = reportsAttributesRaw[reportsAttribute.configType][reportsAttribute.configTypeId];
				// A ReportConfig is looked up only for type 10, which is what lets the first check
				// below recognize sub-reports.
				ReportConfig config = reportsAttribute.configType == 10 ? ReportConfigCache.Get(reportsAttribute.configTypeId, 0) : null;
				// Checks the new row against rows already stored for the same report; the checks
				// only log, and the row is appended below either way. In a sub-report, a repeated
				// attributeId counts as an intended override. Elsewhere, a repeated non-zero
				// priority or a repeated attributeId is logged as an error.
				foreach (ReportsAttributes attribute in attributeList) {
					if (config != null && config.isSubReport && attribute.attributeId==reportsAttribute.attributeId) {
						Log.Info($"Attribute:{reportsAttribute.attributeId}: This attribute got overridden in this subreport Id: {reportsAttribute.configTypeId} - {config.reportName}");
					}
					else if (attribute.priority == reportsAttribute.priority && reportsAttribute.priority != 0) {
						Log.Error($"Attribute:{reportsAttribute.attributeId}: FIX this issue and Its mandatory. Reports priority value {attribute.priority} is duplicated for this configTypeId {reportsAttribute.configTypeId} - {config?.reportName}");
					}
					else if (attribute.attributeId == reportsAttribute.attributeId) {
						Log.Error($"Attribute:{reportsAttribute.attributeId}: FIX this issue and Its mandatory. Reports attributeId {attribute.attributeId} is duplicated for this configTypeId {reportsAttribute.configTypeId} - {config?.reportName}");
					}
				}
				reportsAttributesRaw[reportsAttribute.configType][reportsAttribute.configTypeId].Add(reportsAttribute);

				if (metaProps != null) {
					// A key counts as present only if it exists, is not null and turns into a
					// non-empty string.
					bool isColumnNamePresent = metaProps.ContainsKey("columnName") && metaProps["columnName"] != null && !metaProps["columnName"].ToString().IsNullOrEmpty();
					bool isAttributeDescriptionPresent = metaProps.ContainsKey("attributeDescription") && metaProps["attributeDescription"] != null && !metaProps["attributeDescription"].ToString().IsNullOrEmpty();
					// Display-name data is stored only when at least one of the two values is
					// present. The missing one is stored as an empty string, so index 0 and index
					// 1 of the list keep fixed meanings.
					if (isColumnNamePresent || isAttributeDescriptionPresent) {
						string attributeDisplayName = "";
						string attributeDescription = "";
						Dictionary<int, List<string>> dict = new Dictionary<int, List<string>>();
						dict[reportsAttribute.attributeId] = new List<string>();
						if (reportsAttributesDisplayNames.NotContainsKey(reportsAttribute.configType)) {
							reportsAttributesDisplayNames.Add(reportsAttribute.configType, new Dictionary<int, Dictionary<int, List<string>>>());
						}
						if (reportsAttributesDisplayNames[reportsAttribute.configType].NotContainsKey(reportsAttribute.configTypeId)) {
							reportsAttributesDisplayNames[reportsAttribute.configType].Add(reportsAttribute.configTypeId, new Dictionary<int, List<string>>());
						}
						if (isColumnNamePresent) {
							AddReportBasedAttributesConfig(reportsAttribute.configType, reportsAttribute.configTypeId, reportsAttribute.attributeId,
							 "attributeDisplayName", metaProps["columnName"].ToString());
							attributeDisplayName = metaProps["columnName"].ToString();
						}
						dict[reportsAttribute.attributeId].Add(attributeDisplayName);
						if (isAttributeDescriptionPresent) {
							AddReportBasedAttributesConfig(reportsAttribute.configType, reportsAttribute.configTypeId, reportsAttribute.attributeId,
							 "attributeDescription", metaProps["attributeDescription"].ToString());
							attributeDescription = metaProps["attributeDescription"].ToString();
						}
						dict[reportsAttribute.attributeId].Add(attributeDescription);
						// Assigning by index means a later Prepare of the same attribute for the
						// same report replaces the earlier pair.
						reportsAttributesDisplayNames[reportsAttribute.configType][reportsAttribute.configTypeId][reportsAttribute.attributeId] = dict[reportsAttribute.attributeId];
					}
					// attributeDetails is a comma-separated list of key or key:value entries,
					// matched without regard to case. For example, "ChartAggregation:Sum,
					// ExcludedInChart" stores "sum" as the aggregation and marks the attribute as
					// excluded from charts.
					string attributesDetailStr = metaProps.ContainsKey("attributeDetails") && metaProps["attributeDetails"] != null ? metaProps["attributeDetails"].ToString() : null;
					if (!attributesDetailStr.IsNullOrEmpty()) {
						int attrDetailFlag = 0;
						foreach (var attribute_detail_column in attributesDetailStr.ToLower().Split(',')) {
							var attribute_detail = attribute_detail_column.Split(':');
							string attribute_detail_key = attribute_detail[0].Trim();
							if (attribute_detail_key.Equals("chartaggregation"))
							{
								// A chartaggregation or attributedetail entry with no colon throws
								// an index error here; the outer catch logs it and Prepare returns
								// false.
								string attribute_detail_value = attribute_detail[1].Trim();
								if (!attribute_detail_value.IsNullOrEmpty())
									AddChartAggregationDetailForAttribute(reportsAttribute.configType, reportsAttribute.configTypeId, reportsAttribute.attributeId, attribute_detail_value);
							}
							else if (attribute_detail_key.Equals("excludedinchart"))
							{
								AddAttributeIdInChartExcludedList(reportsAttribute.configType, reportsAttribute.configTypeId, reportsAttribute.attributeId);
							}
							else if (attribute_detail_key.Equals("attributedetail"))
							{
								string attributeDetailType = attribute_detail[1].Trim();
								// The value is already lowercased before TryParse, so it parses
								// only when it matches an enum name in that form; values that do
								// not parse are logged and skipped.
								if (Enum.TryParse(attributeDetailType, out Essentials.Configurations.Attributes.AttributeDetail attributeDetail))
								{
									// Parsed values are added together, so two entries whose enum
									// values are 2 and 4 give a flag of 6.
									attrDetailFlag += (int)attributeDetail;
								}
								else
								{
									Log.Enabled(string.Format("Unexpected attribute detail Key '{0}' is present in the attributeInfo column for attribute '{1}'!", attributeDetailType, reportsAttribute.attributeId));
								}
							}
							else {
								Log.Info($"Hey Dev! A unknown key '{attribute_detail_key}' is present in the attribute details of report {reportsAttribute.configTypeId}");
							}
						}
						if (attrDetailFlag > 0) {
							AddAttributeDetailFlagForAttribute(reportsAttribute.configType, reportsAttribute.configTypeId, reportsAttribute.attributeId, attrDetailFlag);
						}
					}

					string attrInterLinks = metaProps.ContainsKey("interLinks") && metaProps["interLinks"] != null ? metaProps["interLinks"].ToString() : null;
					if (!attrInterLinks.IsNullOrEmpty()) {
						// interLinks holds JSON for a list of objects. It is stored in
						// deserialized form, so callers get back a list of dictionaries, not the
						// raw text.
						var links = attrInterLinks?.DeserializeFromJson<List<Dictionary<string, object>>>();
						AddReportBasedAttributesConfig(reportsAttribute.configType, reportsAttribute.configTypeId, reportsAttribute.attributeId,
						 "interLinks", links);
					}
				}

				return true;
			} catch (KeyNotFoundException) {
				Log.Error("KeyNotFoundException ", "Error " + reportsAttribute?.ToJsonString() + " , " + metaProps?.ToJsonString());
				return false;
			} catch (Exception ex) {
				Log.Exception(ex);
				return false;
			}
		}
		/// <summary>
		/// Lets other code feed a single row through the same path as Load. It returns true no
		/// matter what Prepare reports.
		/// </summary>
		public static bool PrepareFromOutside(ReportsAttributes reportsAttribute, Dictionary<string, object> metaProps = null)
		{
			Prepare(reportsAttribute, metaProps);
			return true;
		}

		public static void LoadTableViews()
		{
			try
			{
			} catch (Exception ex) {
				Log.Exception(ex);
			}
		}

		/// <summary>
		/// Gets the width of the reports columns.
		/// </summary>
		/// <returns>The reports columns width.</returns>
		/// <param name="reportId">Report identifier.</param>
		/// <param name="attributeId">Attribute identifier.</param>
		public static int GetReportsWidth(int reportId, int attributeId, int configType=10, int configTypeId= -1) {
			// If the requested configType and configTypeId pair has no rows, the lookup falls back
			// to configType 10 under reportId. For example, with the default configTypeId of -1,
			// the rows for report reportId are searched.
			if (!reportsAttributesRaw.ContainsKey(configType) || !reportsAttributesRaw[configType].ContainsKey(configTypeId)) {
				configType = 10;
				configTypeId=reportId;
            }
			IEnumerable<int> width = null;
			if (reportsAttributesRaw.ContainsKey(configType) && reportsAttributesRaw[configType].ContainsKey(configTypeId))
			{
				width = reportsAttributesRaw[configType][configTypeId].Where(report => report.attributeId == attributeId).Select(report => Convert.ToInt32(report.width));
			}

			// Order of preference: the first matching row's width, then a dynamic column's width,
			// then 0 for a merged header, then the global attribute's width. An attribute unknown
			// to all of these makes the last branch throw.
			if (width != null && width.Count() != 0)
			{
				return width.First();
			}
			else if (DynamicColumnsCache.IsAttributeExist(attributeId))
			{
				return DynamicColumnsCache.GetDynamicColumn(attributeId).width;
			}
			else if (MergedHeadersCache.IsAttributeExist(attributeId)) {
				return 0;
			}
			else
			{
				return ProductCore.Essentials.Configurations.Attributes.AttributesCache.GetAttributeObj(attributeId).width;
			}
		}

		/// <summary>
		/// Gets the selected reports columns.
		/// </summary>
		/// <returns>The selected reports columns.</returns>
		/// <param name="configType">Config type.</param>
		/// <param name="configTypeId">Config type id.</param>
		public SortedList<int, Dictionary<string, string>> GetSelectedColumnList(int configType, int configTypeId) {
			SortedList<int, Dictionary<string, string>> attributes = null;
			try {
				// If configType has no entry in reportsAttributes yet, the list is built below.
				if (reportsAttributes.ContainsKey(configType))
					reportsAttributes[configType].TryGetValue(configTypeId, out attributes);
				if (attributes == null) {

					attributes = new SortedList<int, Dictionary<string, string>>();
					// If raw rows for this report are missing, this throws. The catch then returns
					// an empty list and caches nothing.
					foreach (ReportsAttributes report in reportsAttributesRaw[configType][configTypeId]) {
						Dictionary<string, string> attribute = new Dictionary<string, string>();

						// The shared row object may carry the configTypeId of a later sub-report
						// pass, so only rows whose current configTypeId matches are kept.
						if (report.configTypeId == configTypeId) {
								attribute.Add("attributeId", report.attributeId.ToString());
								attribute.Add("attributeName", report.attributes.attributeName);
								attribute.Add("attributeDisplayName", report.attributes.attributeDisplayName);
								attribute.Add("priority", report.priority.ToString());
								attribute.Add("sortBy", report.sortby.ToString() ?? "");
								// The list is keyed by priority, so two rows with the same
								// priority throw here. The catch then returns the partly built
								// list, which is not cached.
								attributes.Add(report.priority, attribute);
						}
					}
					if (reportsAttributes.NotContainsKey(configType)) {
						reportsAttributes[configType] = new Dictionary<int, SortedList<int, Dictionary<string, string>>>();
					}
					// Caches the list so later calls skip the rebuild.
					reportsAttributes[configType].Add(configTypeId, attributes);
				}
			} catch (Exception ex) {
				Log.Exception(ex);
			}
			return attributes;
		}
		/// <summary>
		/// Sets the selected reports columns.
		/// </summary>
		/// <returns>The reports columns.</returns>
		/// <param name="reportId">Report identifier.</param>
		/// <param name="selectedReportColumns">Report columns.</param>
		public string setReportsColumns(int reportId, SortedList<int, Dictionary<string, string>> selectedReportColumns) {
			string response = "Success";
			try {
				if (reportsAttributes.NotContainsKey(10)) {
					reportsAttributes[10] = new Dictionary<int, SortedList<int, Dictionary<string, string>>>();
				}
				// Remove followed by Add overwrites any existing list for reportId, including one
				// GetSelectedColumnList built earlier.
				reportsAttributes[10].Remove(reportId);
				reportsAttributes[10].Add(reportId, selectedReportColumns);
			} catch (Exception ex) {
				Log.Exception(ex);
				response = "setReportsColumns Failed";
			}
			return response;
		}

		/// <summary>
		/// Creates the nested entries on demand. The list accepts repeats, so an attribute flagged
		/// twice appears twice.
		/// </summary>
		public static void AddAttributeIdInChartExcludedList(int configType, int configTypeId, int attributeId) {
			try {
				if (chartExcludedAttributesIdByReportId.NotContainsKey(configType)) {
					chartExcludedAttributesIdByReportId.Add(configType, new Dictionary<int, List<int>>());
				}
				if (chartExcludedAttributesIdByReportId[configType].ContainsKey(configTypeId)) {
					chartExcludedAttributesIdByReportId[configType][configTypeId].Add(attributeId);
				} else {
					chartExcludedAttributesIdByReportId[configType].Add(configTypeId, new List<int>() { attributeId });
				}
			} catch (Exception ex) {
				Log.Exception(ex);
			}
		}

		/// <summary>
		/// Dictionary.Add throws for an attribute that already has an aggregation. The catch logs
		/// it, and the first value stays.
		/// </summary>
		public static void AddChartAggregationDetailForAttribute(int configType, int configTypeId, int attributeId, string aggregationType) {
			try {
				if (chartAggregationForAttributesIdByReportId.NotContainsKey(configType)) {
					chartAggregationForAttributesIdByReportId.Add(configType, new Dictionary<int, Dictionary<int, string>>());
				}
				if (chartAggregationForAttributesIdByReportId[configType].ContainsKey(configTypeId)) {
					chartAggregationForAttributesIdByReportId[configType][configTypeId].Add(attributeId, aggregationType);
				} else {
					chartAggregationForAttributesIdByReportId[configType].Add(configTypeId, new Dictionary<int, string>() { { attributeId, aggregationType } });
				}
			} catch (Exception ex) {
				Log.Exception(ex);
			}
		}

		/// <summary>
		/// As with the aggregation map, a second flag for the same attribute and report is logged
		/// and dropped, not merged.
		/// </summary>
		public static void AddAttributeDetailFlagForAttribute(int configType, int configTypeId, int attributeId, int attrDetailFalg) {
			try {
				if (attributeDetailFlagForAttributesIdByReportId.NotContainsKey(configType)) {
					attributeDetailFlagForAttributesIdByReportId.Add(configType, new Dictionary<int, Dictionary<int, int>>());
				}
				if (attributeDetailFlagForAttributesIdByReportId[configType].ContainsKey(configTypeId)) {
					attributeDetailFlagForAttributesIdByReportId[configType][configTypeId].Add(attributeId, attrDetailFalg);
				} else {
					attributeDetailFlagForAttributesIdByReportId[configType].Add(configTypeId, new Dictionary<int, int>() { { attributeId, attrDetailFalg } });
				}
			} catch (Exception ex) {
				Log.Exception(ex);
			}
		}

		/// <summary>
		/// Returns the whole attribute-id-to-aggregation map for the report, or null when the
		/// report has none.
		/// </summary>
		public static Dictionary<int, string> GetAttributeChartAggregationForReport(int configType, int configTypeId, int attributeId) {
			try {
				if (chartAggregationForAttributesIdByReportId.ContainsKey(configType) && chartAggregationForAttributesIdByReportId[configType].ContainsKey(configTypeId)) {
					return chartAggregationForAttributesIdByReportId[configType][configTypeId];
				}
			} catch (Exception ex) {
				Log.Exception(ex);
			}
			return null;
		}

		/// <summary>
		/// Returns 0 when no flag was stored, which is the same value as having no AttributeDetail
		/// set.
		/// </summary>
		public static int GetAttributeDetailFlagOfAttributeForReport(int configType, int configTypeId, int attributeId) {
			try {
				if (attributeDetailFlagForAttributesIdByReportId.ContainsKey(configType) && attributeDetailFlagForAttributesIdByReportId[configType].ContainsKey(configTypeId) && attributeDetailFlagForAttributesIdByReportId[configType][configTypeId].ContainsKey(attributeId)) {
					return attributeDetailFlagForAttributesIdByReportId[configType][configTypeId][attributeId];
				}
			} catch (Exception ex) {
				Log.Exception(ex);
			}
			return 0;
		}

		/// <summary>
		/// Returns the stored list itself, so changes a caller makes show up in later lookups;
		/// returns null when nothing is excluded.
		/// </summary>
		public static List<int> GetReportLevelChartExcludedAttributesId(int configType, int configTypeId) {
			try {
				if (chartExcludedAttributesIdByReportId.ContainsKey(configType) && chartExcludedAttributesIdByReportId[configType].ContainsKey(configTypeId)) {
					return chartExcludedAttributesIdByReportId[configType][configTypeId];
				}
			} catch (Exception ex) {
				Log.Exception(ex);
			}
			return null;
		}

		public static Dictionary<int, string> GetReportAttributesDisplayNames(int configType, int configTypeId) {
			try {
				Dictionary<int, string> displayNameDictionary = new Dictionary<int, string>();
				// A missing configType or configTypeId throws here, and the catch returns null
				// without logging. Index 0 is the display name, which may be an empty string when
				// only a description was given.
				foreach (var display_names in reportsAttributesDisplayNames[configType][configTypeId]) {
					displayNameDictionary[display_names.Key] = display_names.Value[0];
				}
				return displayNameDictionary;
			} catch (Exception) {
				return null;
			}
		}
		public static bool IsAttributeExcluededInChart(int configType, int configTypeId, int attributeId) {
			try {
				if (chartExcludedAttributesIdByReportId.ContainsKey(configType) && chartExcludedAttributesIdByReportId[configType].ContainsKey(configTypeId) && chartExcludedAttributesIdByReportId[configType][configTypeId].Contains(attributeId))
					return true;
			} catch (Exception ex) {
				Log.Exception(ex);
			}
			return false;
		}

		public static Dictionary<string, object> GetReportBasedAttributeConfig(int configType, int configTypeId, int attributeId)
		{
			// Returns the live settings dictionary for the attribute, or null when any level of
			// the key path is missing.
			if (reportBasedAttributesConfig.ContainsKey(configType) && reportBasedAttributesConfig[configType].ContainsKey(configTypeId) && reportBasedAttributesConfig[configType][configTypeId].ContainsKey(attributeId)) {
				return reportBasedAttributesConfig[configType][configTypeId][attributeId];
			}
			else return null;
		}



		/// <summary>
		/// Builds any missing levels. An existing key keeps its first value unless forceChange is
		/// true; Prepare never passes forceChange, so the first row to set a key wins.
		/// </summary>
		public static void AddReportBasedAttributesConfig(int configType, int configTypeId, int attributeId, string attributeKey, object attributeValue, bool forceChange = false) {
			try {
				if (reportBasedAttributesConfig.NotContainsKey(configType)) {
					reportBasedAttributesConfig.Add(configType, new Dictionary<int, Dictionary<int, Dictionary<string, object>>>());
				}
				if (reportBasedAttributesConfig[configType].NotContainsKey(configTypeId)) {
					reportBasedAttributesConfig[configType][configTypeId] = new Dictionary<int, Dictionary<string, object>>();
				}

				if (reportBasedAttributesConfig[configType][configTypeId].NotContainsKey(attributeId)) {
					reportBasedAttributesConfig[configType][configTypeId][attributeId] = new Dictionary<string, object>();
				}

				if (reportBasedAttributesConfig[configType][configTypeId][attributeId].NotContainsKey(attributeKey)) {
					reportBasedAttributesConfig[configType][configTypeId][attributeId].Add(attributeKey, attributeValue);
				}
				else if (forceChange) {
					reportBasedAttributesConfig[configType][configTypeId][attributeId][attributeKey] = attributeValue;
				}
			} catch (Exception ex) {
				Log.Exception(ex, $"Exception occured for configType : {configType}, configTypeId : {configTypeId},  attributeId : {attributeId}, attributeKey : {attributeKey}");
			}
		}
	}
}
