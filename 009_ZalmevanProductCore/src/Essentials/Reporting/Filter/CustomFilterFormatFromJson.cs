namespace Zalmevan.ProductCore.Essentials.Reporting.Filter;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using AppEnvironment;
using AppEnvironment.Plugins;
using AutomatedDataCollection;
using Common.Extensions;
using Common.Utils;
using ExcelToTable;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Persistence;
using Microsoft.AspNetCore.Mvc;
using Essentials.Reporting.Configuration;
using NHibernate.Criterion;
using NHibernate;
using QueryBuilder;

public class CustomFilterFormatFromJson
{
    public string filterName { get; set; }
    public string description { get; set; }
    public List<ReportRule> filters { get; set; }
    public long addedBy { get; set; }
    public int defaultFilterUniqueId { get; set; }
    public int reportId { get; set; }
    public string objectClass { get; set; }
    public bool saveToOtherReports { get; set; }
    public QueryRule queryRuleFilters { get; set; }
    public bool hideInClient { get; set; }


    /// <summary>
    /// Method to save the default report configuration to the database.
    /// </summary>
    public static bool SaveDefaultFilters()
    {
        try
        {
            // The core reports filter spreadsheet sits in the Office365 plugin's config directory.
            String defaultFiltersOfProductCoreFile =
                Plugin.Office365.configDirectory + @"/reportsFilter.xls";

            /*Load report filter from plugins*/
            return LoadDeafultFilters(defaultFiltersOfProductCoreFile);
        }
        catch (Exception e)
        {
            Log.Exception(e);
            // An exception is logged but still reported as success, so callers carry on as if the
            // filters had loaded.
            return true;
        }
    }

    public static bool SaveDefaultFiltersFromPlugins(string path)
    {
        try
        {
            /*Load report filter from plugins*/
            return LoadDeafultFilters(path);
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return true;
        }
    }

    /**this method is for deleting object class filters from ProductCore*/
    private static void DeleteObjectClassFilters()
    {
        Log.Info("Deleting Default Filters...");
        using (ISession session = DBService.GetSession())
        {
            /*filters associated with report are filterIds from reportFilters table. filter not associated with a report are the ones strictly in ObjectClassToFilter table*/
            string cQuery = $"select filterId from ReportsFilter";
            // The first list holds every filter id saved in ReportsFilter, the second every id in
            // ObjectClassToFilter.
            List<int> filterIds = session.CreateQuery(cQuery).List<int>() as List<int>;
            filterIds.AddRange(session.CreateQuery($"select filterId from ObjectClassToFilter").List<int>() as
                List<int>);
            /*search and remove the filter that does not exist in neither of the above two tables*/
            var filterIdSet = filterIds.GroupBy(s => s)
                .Where(g => g.Count() == 1)
                .Select(g => g.Key).ToList();
            // An empty set skips the delete, so no query with an empty "in ()" list is built.
            if (filterIdSet.Any())
            {
                string filtersToDelete = string.Join(",", filterIdSet);
                // The ids are joined as "4,9" straight into the HQL text; they come from int
                // columns, so only digits and commas appear.
                cQuery = $"delete from {nameof(ObjectClassToFilter)} where filter_id in ({filtersToDelete.ToString()})";
                IQuery query = session.CreateQuery(cQuery);
                var resultCount = query.ExecuteUpdate();
                Log.Info($"resultCount:{resultCount}");
            }
        }
    }

    private static bool IsAnyReportFilterChanged()
    {
        try
        {
            bool result = false;
            foreach (var pluginEntry in Plugin.GetPlugin)
            {
                String defaultFiltersOfPluginFile =
                    pluginEntry.Value.configDirectory + @"/reportsFilter.xls";
                // Only an existing file that has changed counts; the first match is enough, so the
                // loop stops there.
                if (ExcelLoader.FileExists(defaultFiltersOfPluginFile) &&
                    LocalUtil.hasFileChanged(defaultFiltersOfPluginFile))
                {
                    result = true;
                    break;
                }
            }

            return result;
        }
        catch (Exception e)
        {
            Log.Exception(e);
            // Failing to check is treated as no change, so nothing is deleted.
            return false;
        }
    }

    /// <summary>
    /// Method to delete all existing default report configurations to the database.
    /// </summary>
    public static bool DeleteDefaultFilters()
    {
        Log.Info("Deleting Default Filters...");
        try
        {            
            if (IsAnyReportFilterChanged())
            {
                /*rules of the filter to exclude*/
                Log.Enabled("ReportsFilter File Changed");
                // Only filters with a nonzero defaultFilterUniqueId came from the spreadsheets;
                // user filters keep zero and are left alone.
                AbstractCriterion exclusionCriteria = Restrictions.Not(Restrictions.Eq("defaultFilterUniqueId", 0));
                List<ReportsFilter> automaticallyCreatedReportFilters =
                    DBService.FetchDatabaseItems<ReportsFilter>(exclusionCriteria).ToList();
                if (automaticallyCreatedReportFilters.Count > 0)
                {
                    foreach (var reportsFilter in automaticallyCreatedReportFilters)
                    {
                        //find out if the filter is associated with any report
                        string objectClass = "";
                        int reportId = 0;
                        bool isfilterAssociatedWithAnyReport = false;
                        // A filter shared with other reports is first looked up by object class;
                        // when a link exists, reportId stays 0.
                        if (reportsFilter.saveToOtherReports)
                        {
                            var objectToFIlter = DBService.FetchDatabaseFirstItem<ObjectClassToFilter>(
                                Restrictions.Eq("filterId", reportsFilter.filterId));
                            if (objectToFIlter != null)
                            {
                                isfilterAssociatedWithAnyReport = true;
                                objectClass = objectToFIlter.objectClass;
                            }
                        }

                        // With no object class link, the filter's report link decides: a shared
                        // filter takes the report's persistent model, a private one keeps the
                        // report id.
                        if (!isfilterAssociatedWithAnyReport)
                        {
                            var reportFilter = DBService.FetchDatabaseFirstItem<ReportsToFilter>(
                                Restrictions.Eq("filterId", reportsFilter.filterId));
                            if (reportFilter != null)
                            {
                                if (reportsFilter.saveToOtherReports)
                                {
                                    objectClass = ReportConfigCache
                                        .Get(reportFilter.reportId).persistentModel;
                                }
                                else
                                {
                                    reportId = reportFilter.reportId;
                                }
                            }
                        }

                        // When neither link is found, the delete gets reportId 0 and an empty
                        // object class.
                        ReportHelper.deleteReportFilter(reportsFilter.filterId, reportId, objectClass);
                    }
                }

                // File times are reset after the deletes so that LoadDeafultFilters next sees
                // every plugin file as changed and reloads it.
                foreach (var pluginEntry in Plugin.GetPlugin)
                {
                    String filePath = pluginEntry.Value.configDirectory + @"/reportsFilter.xls";
                    if (ExcelLoader.FileExists(filePath))
                    {
                        LocalUtil.HardResetFileModifiedTime(filePath);
                    }
                }
            }

            return true;
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return false;
        }
    }

    public static bool LoadDeafultFilters(string path)
    {
        // When the file is unchanged nothing is parsed, but the cache is still rebuilt so filters
        // created by other plugins get in.
        if (!LocalUtil.hasFileChanged(path))
        {
            /*Desc: here default filter from plugin are created before updateFilter cache. else a situation arises where filters of a plugin is created after 
            default filter were cached eg a new customer is uploaded after app is started. so update default filter after each inog*/

            ReportConfigCache.UpdateDefaultFilterCache();
            return true;
        }

        try
        {
            Log.Info("Updating Default Filters...");

            List<CustomFilterFormatFromJson> defaultReportFilters = new List<CustomFilterFormatFromJson>();
            ExcelLoader.LoadExcelSheet1<CustomFilterFormatFromJson>(path, "DefaultFilters",
                filterConfig =>
                {
                    try
                    {
                        // A sheet row without rules gets an empty list, so ToJsonString below
                        // never gets null.
                        if (filterConfig.filters == null)
                        {
                            filterConfig.filters = new List<ReportRule>();
                        }

                        defaultReportFilters.Add(filterConfig);
                        return true;
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                        return false;
                    }
                });
            foreach (var filter in defaultReportFilters)
            {
                /*Saving report filter to the database.*/
                ReportHelper.createReportFilter(filter.filterName,
                    filter.description,
                    filter.filters.ToJsonString(),
                    1,
                    filter.reportId,
                    filter.objectClass,
                    filter.saveToOtherReports,
                    0,
                    filter.defaultFilterUniqueId,
                    "",
                    "",filter.hideInClient);                
            }

            //Desc: filters not tied to any plugin was created from product core. thes are deleted as thes are created from plugins
            DeleteObjectClassFilters();
            /*Desc: here default filter from plugin are created before updateFilter cache. else a situation arises where filters of 
            a plugin is created after  default filter were cached eg a new customer is uploaded after app is started. so update default filter after each inog*/
            ReportConfigCache.UpdateDefaultFilterCache();
            Log.Info(
                $"SaveDefault filters completed. created customFilter:{defaultReportFilters.Count()} deleted objectClass Filters and updated default filter cache.");
        }
        catch (Exception e)
        {
            Log.Exception(e);
            // On failure the file time is not updated, so the next call tries the file again.
            return false;
        }
        //update file date. This prevents file reload
        LocalUtil.updateFileModifiedTime(path);

        return true;
    }
}
