/*
 * Caches merged-header definitions read from Excel sheets, grouped by application name and keyed
 * by columnId. Load registers an application and sets the static AppName, which the row callback
 * and most lookups use; IsAttributeExist is the only lookup that searches every application.
 * PrepareSubHeaders sets each column's type from mergeType and turns its mergeDetail ids into
 * references to the cached columns themselves.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration;

public class MergeColumns
{
    internal MergeColumns mergeDetails;

    public virtual long columnId { get; set; }

    public virtual string persistentModelName { get; set; }

    public virtual string name { get; set; }

    internal virtual string mergeType { get; set; }

    public virtual Enum type { get; set; }

    public Dictionary<int, dynamic> mergeDetail { get; set; }

    public virtual List<int> orderBy { get; set; }
}
public class MergedHeadersCache {
    public static readonly Dictionary<string, Dictionary<long, MergeColumns>> MergedHeadersList = [];
    public static string AppName;
    public static void Load(string location, string sheetName, string appName)
    {
        try
        {
            AppName = appName;
            // Add throws for an app name that is already present; the catch logs it and the sheet
            // is not read.
            MergedHeadersList.Add(appName, []);
            Log.Info("Initializing the " + sheetName);
            ExcelLoader.LoadExcelSheet1<MergeColumns>(location, sheetName, PrepareMergedColumnsList);
        }
        catch (Exception ex)
        {
            Log.Exception(ex,"Error While Initializing " + sheetName + " in DynamicColumns xls");
        }
    }

    private static bool PrepareMergedColumnsList(MergeColumns mergeColumn)
    {
        try
        {
            if (mergeColumn is not null)
            {
                // Indexer assignment means a later row with the same columnId replaces the earlier
                // one.
                MergedHeadersList[AppName][mergeColumn.columnId] = mergeColumn;
            }

            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
        return false;
    }

    public static MergeColumns GetMergedColumn(long attributeId)
    {
        // Looks only in the current AppName; MergedHeadersList[AppName] throws if Load has not run
        // for that app.
        if (MergedHeadersList[AppName].ContainsKey(attributeId))
        {
            return MergedHeadersList[AppName][attributeId];
        }
        Log.Error($"Not able to find the MergedHeadersList {attributeId}");
        return null;
    }

    public static List<MergeColumns> GetDynamicColumnsList()
    {
        // Sub-headers are prepared for one fixed product name constant, while the values returned
        // come from AppName.
        PrepareSubHeaders(ProductNameConstants.ProductNameOffice365);
        return [.. MergedHeadersList[AppName].Values];
    }

    public static bool IsAttributeExist(long attributeId)
    {
        foreach (var DynamicColumnsEntry in MergedHeadersList.Keys)
        {
            if (MergedHeadersList[DynamicColumnsEntry].ContainsKey(attributeId))
                return true;
        }
        return false;
    }
    public static List<MergeColumns> GetMergedColumnsByReportId(int reportId)
	{
        return GetMergedColumnsByObjectType(ReportConfigCache.GetPersistentModel(reportId));		
	}
    public static List<MergeColumns> GetMergedColumnsByObjectType(string objectType)
    {
        List<MergeColumns> filteredMergedHeaders = [];
        Dictionary<long, MergeColumns> mergeColumns = MergedHeadersList[AppName];
        foreach (var mergedHeaderId in MergedHeadersList[AppName].Keys)
        {
            
            // This is an exact, case-sensitive match on persistentModelName.
            if (mergeColumns[mergedHeaderId].persistentModelName == objectType)
            {
                filteredMergedHeaders.Add(mergeColumns[mergedHeaderId]);
            }
        }
       
        return filteredMergedHeaders;
    }

    public static List<MergeColumns> PrepareSubHeaders(string appName)
    {
        // Holds the cached objects themselves, which are changed in place, so the changes are also
        // seen through MergedHeadersList.
        List<MergeColumns> clonedMergedColumns = new();

        if (MergedHeadersList.ContainsKey(appName))
        {
            List<MergeColumns> mergedColumns = [.. MergedHeadersList[appName].Values];
            for (int i = 0; i < mergedColumns.Count; i++)
            {
                // Only the exact text "MultipleColumn" gives MergeType.MultipleColumn; anything
                // else, including null, gives SingleColumn.
                mergedColumns[i].type = mergedColumns[i].mergeType == "MultipleColumn" ?
                        MergeType.MultipleColumn : MergeType.SingleColumn;
                // A null mergeDetail throws here, and nothing in this method catches it.
                Dictionary<int, dynamic> mergedDetailKeys = mergedColumns[i].mergeDetail;
                IEnumerable<int> mergedIds = mergedDetailKeys.Keys;
                Dictionary<int, dynamic> clonedMergedDetails = [];
                foreach (var mergedId in mergedIds)
                {
                    // Example: mergeDetail keys [11, 12] with only 11 cached give {11: column 11}.
                    // If neither key is cached, the original mergeDetail stays.
                    if (MergedHeadersList[appName].ContainsKey(mergedId))
                    {
                        clonedMergedDetails[mergedId] = MergedHeadersList[appName][mergedId];
                    }
                }
                if (clonedMergedDetails.Count > 0)
                    mergedColumns[i].mergeDetail = clonedMergedDetails;
                
                clonedMergedColumns.Add(mergedColumns[i]);
            }
        }
        return clonedMergedColumns;
    }
}
