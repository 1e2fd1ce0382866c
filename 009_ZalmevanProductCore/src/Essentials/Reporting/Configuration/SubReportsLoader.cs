/*
 * Loads sub-report definitions from an Excel sheet, where each row that names a base report
 * becomes a copy of that cached base report with its own id, facets and segments. Each such row is
 * registered as a product search link, in the easy-filter and group-by constraint caches, and in
 * the M365 property-update list where that applies. It is then put into ReportConfigCache with a
 * link back to its base. Rows without a base report id are skipped, and a row that fails is logged
 * without stopping the rest of the sheet.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.ProductSearch;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    public class SubReportsLoader
    {
        public static void Load(string reportsFilePath, string sheetName, string productName, int workloadType)
        {            
            ExcelLoader.LoadExcelSheet1<ReportConfig>(reportsFilePath, sheetName, null, (reportConfig, metaProps) =>
               { 
                   // An exception in one row, such as a non-numeric base id or a base report
                   // missing from the cache, is caught and logged, and that row is not put into
                   // the cache.
                   try
                   {
                        if (metaProps.ContainsKey("baseReportId")) //SubReport Identifying
                        {
                            reportConfig.isSubReport = true;

                            // The base report must already be in ReportConfigCache, so base
                            // reports have to be loaded before this sheet.
                            int baseReportId = int.Parse(metaProps["baseReportId"].ToString());
                            var baseReportClone = ReportConfigCache.Get(baseReportId).Clone();
                           
                            // This value is captured before the base properties are copied and
                            // restored afterwards. The sub-report therefore keeps its own segments
                            // or, when none are given, a map that holds only its reportId.
                            var dynamicSegments = reportConfig.dynamicSegments ?? new Dictionary<String, object> {{"reportId", reportConfig.reportId}}; //Sub report -Keep ReportId in the dynamicSegments for Url Mapping

                            UpdateFacets(productName, reportConfig, workloadType);                            
                            baseReportClone.CopyPropertiesIfDefault(reportConfig);

                            reportConfig.dynamicSegments = dynamicSegments;                                            
                            // UpdateFacets rebuilt the facets, so only the type facet is inherited
                            // from the base. A base report without a type facet makes the row
                            // fail.
                            reportConfig.facets["type"] = baseReportClone.facets["type"];
                            
                            // For product X and report 42 the link path is X/Reports/42.
                            ProductLink productLink = new ProductLink(ProductSearchSettings.ProductLinksUsage, $"{productName}/Reports/{reportConfig.reportId}", reportConfig.reportName, 
                                1, "", reportConfig.dynamicSegments, null, "", reportConfig.facets, reportConfig.keywords, reportConfig.labels); // Registering ProductLink
                            ProductSearch.ProductSearch.AddProductLink(productLink);                            
                            
                            ReportConfigCache.UpdateEasyFilterConfig(reportConfig);

                            if (reportConfig.groupBy != null) // When sub-report added inside AO query group, saves report to AO Cache
                            {
                                // Removing any existing entry first lets a reloaded report replace
                                // its old constraints instead of keeping them.
                                if (ReportAttributesConstraintCache.items.ContainsKey(reportConfig.reportId))
                                {
                                    ReportAttributesConstraintCache.items.TryRemove(reportConfig.reportId, out _);
                                }
                                ReportConfigCache.AddAttributesConstraintForGroupByReports(reportConfig);
                            }
                            
                            var puName = Zalmevan.ProductCore.Essentials.PropertyUpdateRules.PuRule.CheckIsPuRulePersitentModel(reportConfig.persistentModel);
                            if (puName != null && reportConfig.groupBy != null && reportConfig.groupBy.Count > 0)
                            {
                                // The report id is added only when an M365 list already exists;
                                // otherwise nothing is recorded.
                                if (PropertyUpdateRules.PuRulesCache.interlinkUpdateReportConfigs.ContainsKey(AuditDataModule.M365))
                                {
                                    PropertyUpdateRules.PuRulesCache.interlinkUpdateReportConfigs[AuditDataModule.M365].Add(reportConfig.reportId);
                                }
                            }
                            
                            ReportConfigCache.Put(reportConfig);
                            ReportConfigCache.AddSubReportId(baseReportId, reportConfig.reportId);
                       }
                   }
                   catch (Exception e)
                   {
                       Log.Exception(e, $"Exception while load {reportConfig.reportId} subReport");
                   }

                   return true; 
               });
        }

        public static void UpdateFacets(string productName, ReportConfig reportConfig,int workloadType)
        {
            try
            {
                // This replaces any facets the row had with three new ones. A workloadType that is
                // not defined in WorkloadType gives a null searchType entry, because Enum.GetName
                // returns null for such a value.
                reportConfig.facets = new Dictionary<string, List<string>>();
                reportConfig.facets.Add("productName", new List<string> { productName });
                reportConfig.facets.Add("category", new List<string> { "Reports", productName });
                reportConfig.facets.Add("searchType", new List<string>() { Enum.GetName(typeof(WorkloadType), workloadType) });
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
    }

}
