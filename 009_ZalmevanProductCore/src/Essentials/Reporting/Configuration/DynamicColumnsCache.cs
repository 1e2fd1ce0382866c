/*
 * Caches report column definitions read from Excel sheets, grouped by application name and keyed
 * by columnId. Load registers an application and sets the static AppName that Prepare uses to file
 * each row, so sheets must be loaded one after another. Lookups by id search every application.
 * The object-type query keeps only columns whose required global identifiers are all primary-key
 * identifiers of that object type.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.QueryBuilder;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration;
/// <summary>
/// One row of a dynamic-columns sheet, filled in by ExcelLoader.
/// </summary>
public class DynamicColumns
{
    public virtual long columnId { get; set; }

    public virtual string name { get; set; }

    public virtual int reportId { get; set; }

    public virtual List<string> attributesNames { get; set; }

    public virtual Dictionary<string, string> aggregateColumns { get; set; }

    public virtual List<string> groupBy { get; set; }

    public virtual List<string> labels { get; set; }

    public virtual List<string> requiredGlobalIdentifier { get; set; }

    public virtual int filterId { get; set; }

    public virtual Dictionary<string, int> sortBy { get; set; }

    public virtual QueryRule queryRule { get; set; }

    public virtual Dictionary<string, object> chartConfig { get; set; }

    public virtual string componentType { get; set; }

    public virtual bool excludeDefaultFilters { get; set; }

    public virtual int width { get; set; }

    public virtual Dictionary<string, List<object>> prefilterCondition { get; set; }
}

public class DynamicColumnsCache
{
    public static readonly Dictionary<string, Dictionary<long, DynamicColumns>> dynamicColumnsList = [];
    /// <summary>
    /// Column ids that GetDynamicColumnsByObjectType never returns.
    /// </summary>
    private static readonly long[] excludeIds = [2000100117L, 2000100115L];
    private static string AppName;
    public static void Load(string filePath, string sheetName, string appName)
    {
        try
        {
            AppName = appName;
            // Add throws if this app name is already registered; the catch logs it and the sheet
            // is not read again.
            dynamicColumnsList.Add(appName, []);
            Log.Info("DynamicColumnsCache is Initializing for " + sheetName + "...");
            ExcelLoader.LoadExcelSheet1<DynamicColumns>(filePath, sheetName, Prepare);
        }
        catch (Exception ex)
        {
            Log.Exception(ex, "ERROR while initializing DynamicColumnsCache");
        }
    }

    public static bool IsAttributeExist(long attributeId)
    {
        foreach (var DynamicColumnsEntry in dynamicColumnsList.Keys)
        {
            if (dynamicColumnsList[DynamicColumnsEntry].ContainsKey(attributeId))
                return true;
        }
        return false;
    }

    public static DynamicColumns GetDynamicColumn(long attributeId)
    {

        // Applications are searched in the dictionary's enumeration order, and the first one
        // holding the id wins. Null is returned, after logging, when no application has it.
        foreach (var DynamicColumnsEntry in dynamicColumnsList.Keys)
        {
            if (dynamicColumnsList[DynamicColumnsEntry].ContainsKey(attributeId))
            {
                return dynamicColumnsList[DynamicColumnsEntry][attributeId];
            }
        }
        Log.Error($"Not able to find the DynamicAttribute {attributeId}");
        return null;
    }
    public static List<DynamicColumns> GetDynamicColumnsList(string appName)
    {
        if (dynamicColumnsList.ContainsKey(appName))
        {
            // Returns a new list holding the cached objects; an unknown app gives null, not an
            // empty list.
            return [.. dynamicColumnsList[appName].Values];
        }
        else
            return null;
    }
    public static List<DynamicColumns> GetDynamicColumnsByObjectType(string objectTypeName)
    {
        List<int> primaryColumnsList = AttributesCache.GetPrimaryKeyAttributeIds(objectTypeName);
        Dictionary<string, int> dynamicKeys = GlobalAttributeReference.GetAll(objectTypeName);
        // Example: primary ids [5] and references {"a":5,"b":6} give ["a"]. A column requiring
        // ["a"] is kept, one requiring ["a","b"] is dropped, and one with an empty list is kept
        // because All is true when there are no items.
        List<string> primaryGlobalIdentifiers = dynamicKeys.Where(kvp => primaryColumnsList.Contains(kvp.Value)).Select(kvp => kvp.Key).ToList();
        List<DynamicColumns> filteredDynamicColumns = [];

        foreach (var appName in dynamicColumnsList.Keys)
        {
            var currentDynamicColumns = dynamicColumnsList[appName];
            foreach (var dynamicColumnId in dynamicColumnsList[appName].Keys)
            {
                List<string> requiredGlobalIdentifiers = currentDynamicColumns[dynamicColumnId].requiredGlobalIdentifier;
                // Every cached row has a list here, because Prepare throws on a null list and
                // skips that row.
                if (requiredGlobalIdentifiers.All(attrId => primaryGlobalIdentifiers.Contains(attrId)) && !excludeIds.Contains(dynamicColumnId))
                {
                    filteredDynamicColumns.Add(currentDynamicColumns[dynamicColumnId]);
                }
            }
        }

        // Results from all applications are merged and then sorted by name.
        List<DynamicColumns> sortedDynamicColumns = filteredDynamicColumns.OrderBy(dc => dc.name).ToList();

        return sortedDynamicColumns;
    }

    public static List<DynamicColumns> GetDynamicColumnsByReportId(int reportId)
    {
        return GetDynamicColumnsByObjectType(ReportConfigCache.GetPersistentModel(reportId));
    }

    private static bool Prepare(DynamicColumns dynamicColumns)
    {
        try
        {
            // The first row for a columnId is kept; later rows with the same id are ignored.
            if (dynamicColumns is not null && (dynamicColumnsList[AppName].NotContainsKey(dynamicColumns.columnId)))
            {
                // Required identifiers are stored lowercased.
                dynamicColumns.requiredGlobalIdentifier = dynamicColumns.requiredGlobalIdentifier = dynamicColumns.requiredGlobalIdentifier.Select(item => item.ToLower()).ToList();
                dynamicColumnsList[AppName].Add(dynamicColumns.columnId, dynamicColumns);
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
        return false;
    }

}
