/*
 * Serves HTTP endpoints that read stored PuRule definitions with their sub-rules and table
 * attributes, list enum names for client choices, and save a combined rule. Saving a rule whose id
 * is already cached first tears down the old version: its cache entries, its attribute and
 * sub-rule rows, any plugin assemblies named after its table, and the dynamic table itself. The
 * rule is then reinserted and registered through PuRuleApi.AddPuRule with the previous table name.
 * Once stored, the request is also appended as rows to an XLS workbook in the config directory,
 * with property values laid out by reflection. Static helpers inspect or change workbook sheets
 * and log queue and cache sizes.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.PuRuleApi;
using Zalmevan.ProductCore.Essentials.QueryBuilder;
using Zalmevan.ProductCore.Persistence;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Criterion;
using Npgsql;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using NPOI.HSSF.UserModel;
using System.Data;
using System.IO;
using System.Reflection;
using NPOI.SS.UserModel;
using NHibernate.Persister.Entity;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
/// <summary>
/// Action routes combine with this prefix, so the endpoints are PuRuleApi/Get,
/// PuRuleApi/GetPuRuleEnum and PuRuleApi/Add.
/// </summary>
[Route("PuRuleApi")]
[ApiController]
public class PuRuleApiController : ControllerBase
{
[AcceptVerbs("GET")]
[Route("Get")]
public object Get()
{

// Each of the three lists is loaded in full with no restriction, so the response grows with every
// stored rule.
var puRules = DBService.GetSession().CreateCriteria<PuRule>().List<PuRule>();
var puRuleAttributes = DBService.GetSession().CreateCriteria<PuRuleTableAttributes>().List<PuRuleTableAttributes>();
var subPuRules = DBService.GetSession().CreateCriteria<SubPuRule>().List<SubPuRule>();
Log.PuruleInfo($"subpurules...{subPuRules}....s{subPuRules.ToJsonString()}");
// The anonymous property names become the response keys purules, PuRuleTableAttributes and
// subPuRules.
var data = new { purules = puRules, PuRuleTableAttributes = puRuleAttributes, subPuRules = subPuRules };
return data;
}

[AcceptVerbs("GET")]
[Route("GetPuRuleEnum")]
public object GetPuRuleEnum()
{
    // Each key maps to the member names of one enum, so the client receives names rather than
    // numeric values.
    Dictionary<string, string[]> puRuleEnum = new Dictionary<string, string[]>();
    puRuleEnum["dataSource"] = Enum.GetNames(typeof(AuditDataSource));
    puRuleEnum["module"] = Enum.GetNames(typeof(AuditDataModule));
    puRuleEnum["subModule"] = Enum.GetNames(typeof(AuditDataSubModule));
    puRuleEnum["dataRecordingTypes"] = Enum.GetNames(typeof(PURecordingTypes));
    puRuleEnum["aggregations"] = Enum.GetNames(typeof(AggregationOperation));
    puRuleEnum["PeriodType"] = Enum.GetNames(typeof(Zalmevan.Common.Constants.PeriodType));
    return puRuleEnum;
}

[AcceptVerbs("POST")]
[Route("Add")]
public bool Add(CombinedPuRule data)
{

// Any exception, including one during teardown of an old rule, is logged and reported as false;
// steps already done are not rolled back.
try
{
// Stays null for a new rule; for an edit it keeps the table name of the cached version, which
// AddPuRule receives.
string previousTableName = null;

var puRule = data.PuRule;
var subPuRule = data.subPuRule;
var puRuleTableAttributes = data.PuRuleTableAttributes;

// An id already in the cache marks an edit, so the old rule's cached state, rows and table are
// removed before the new version is inserted.
if(PuRulesCache.puRules.ContainsKey(puRule.id))
{
Log.PuruleInfo($"Edit started for PuRule{puRule}");
previousTableName = PuRulesCache.puRules[puRule.id].puRuleTableName;
editPuRule(puRule);


}
if (puRule.matchingConditions != null && puRule.matchingConditions.Count > 0)
{
// Only the first condition is converted: its expression arrives as JSON and is reparsed from its
// string form into a List<QueryRule>.
puRule.matchingConditions[0].expression = puRule.matchingConditions[0].expression.ToString().DeserializeFromJsonUsingType(typeof(List<QueryRule>));
}
if (puRule.externalConditions != null && puRule.externalConditions.Count > 0)
{
puRule.externalConditions[0].expression = puRule.externalConditions[0].expression.ToString().DeserializeFromJsonUsingType(typeof(List<QueryRule>));
}
Log.PuruleInfo("Received PuRule "+data?.ToJsonString(true));
// The parent rule is stored before its sub-rules and attributes, and derived attributes are
// generated only after all three are stored.
PuRuleCrud.InsertPuRuleAlone(new List<PuRule>{puRule});
if (subPuRule != null && subPuRule.Count > 0)
{
foreach (var item in subPuRule)
{
if (item.matchingConditions != null && item.matchingConditions.Count > 0)
{
item.matchingConditions[0].expression = item.matchingConditions[0].expression.ToString().DeserializeFromJsonUsingType(typeof(List<QueryRule>));
}
SubPuRule.Add(item);
}
SubPuRule.Insert(subPuRule);
}
if (puRuleTableAttributes != null && puRuleTableAttributes.Count > 0)
{
foreach (var item in puRuleTableAttributes)
{
PuRuleTableAttributes.InsertPuRuleAttributesToTable(item);
}
}

PuRuleCrud.InsertDerivedAttributesFromPuRule(puRule, new Dictionary<string, int>());
PuRuleApi.PuRuleApi.AddPuRule(puRule,previousTableName);

// The workbook is written after the database steps, so a failure here returns false even though
// the rule is already stored.
WriteCombinedPuRuleToExcel(data);
return true;
}
catch (Exception ex)
{
Log.Exception(ex);
return false;
}

}

#region edit purules

/// <summary>
/// Every teardown step uses previousRule, the cached old version, for the table name, data source
/// and identifier, because the incoming rule may name a different table.
/// </summary>
public void editPuRule(PuRule puRule)
{
PuRule previousRule = PuRulesCache.puRules[puRule.id];
PuRulesCache.puRules.Remove(puRule.id);

// Requires an entry for this id in puRuleIdByRuleTableAttribute; the indexer throws otherwise,
// which makes Add return false.
var tableAttributes = PuRulesCache.puRuleIdByRuleTableAttribute[puRule.id].Values.ToList();
DBService.BulkDelete<PuRuleTableAttributes>(tableAttributes);
var subPuRules = DBService.FetchDatabaseItems<SubPuRule>(Restrictions.Eq("parentPuRuleId", puRule.id)).ToList();
DBService.BulkDelete<SubPuRule>(subPuRules);

PuRulesCache.puRuleIdByRuleTableAttribute.Remove(puRule.id);

//Trend periodic
PuRulesCache.trendPeriodicColumnDetailsCache.Remove(previousRule.puRuleTableName);

tableAttributes.ForEach(item =>
{
var attr = AttributesCache.GetAttributeInfo(previousRule.puRuleTableName, item.attributeName, false);

PuRuleTableCreator.columns[previousRule.puRuleTableName].Remove(attr.attributeName);
});
// The old rule is located in classified by its data source and its first source identifier, then
// removed from that list.
var rule = PuRulesCache.classified[previousRule.dataSource][previousRule.sourceDataModelIdentifier[0]].FirstOrDefault(item => puRule.id == item.id);

PuRulesCache.classified[previousRule.dataSource][previousRule.sourceDataModelIdentifier[0]].Remove(rule);

//Primary attributes

var puRuleTableConfig = PuRulesCache.puRuleTableConfigs[previousRule.puRuleTableName];
// Identifier columns of the old table leave primaryColumns only when present there, and their
// attribute ids leave AttributesCache in every case.
puRuleTableConfig.identifiers.ForEach(item =>
{
var attr = AttributesCache.GetAttributeInfo(previousRule.puRuleTableName, item, false);
if (PuRuleTableCreator.primaryColumns[previousRule.puRuleTableName].ContainsKey(attr.attributeName))
{
PuRuleTableCreator.primaryColumns[previousRule.puRuleTableName].Remove(attr.attributeName);
}
AttributesCache.RemoveAttributesFromCache(attr.attributeId);
});
tableAttributes.ForEach(item =>
{
var attr = PuRuleTableCreator.columns[previousRule.puRuleTableName][item.attributeName];
if (attr != null)
{
PuRuleTableCreator.columns[previousRule.puRuleTableName].Remove(attr.attributeName);
AttributesCache.RemoveAttributesFromCache(attr.attributeId);
}
});

AttributesCache.RemoveAttributesFromCache(0, previousRule.puRuleTableName);

AttributesCache.RemoveCachesForDynamicPersistentModel(previousRule.puRuleTableName);
// Assemblies match on the part of their name before the first "__", e.g. an assembly named T1__abc
// matches table T1.
var dlls = PluginManager.LoadedAssemblies.Where(assembly => assembly.GetName().Name.Split(new[] { "__" }, StringSplitOptions.None)[0] == previousRule.puRuleTableName).ToList();
dlls.ForEach(assembly => PluginManager.LoadedAssemblies.Remove(assembly));

#region table deleted in purule
Log.PuruleInfo("Before Table Delete for PuRule");

var session = DBService.GetSession();

// Drop failures are logged and not rethrown, so the edit goes on; the session is closed either
// way.
try
{
// The physical table name is the DPM prefix plus the rule table name; the name is concatenated
// into SQL, so the drop runs only when it holds just letters, digits and underscores, and
// otherwise is only logged.
var dropTableName = DynamicPersistentModelManager.DPM_TABLE_NAME_PREFIX + previousRule.puRuleTableName;
if (Regex.IsMatch(dropTableName, "^[A-Za-z0-9_]+$"))
{
session.CreateSQLQuery("DROP TABLE IF EXISTS " + dropTableName + " CASCADE").ExecuteUpdate();
}
else
{
Log.PuruleInfo($"invalid table name {dropTableName}");
}
}
catch (Exception ex)
{

Log.PuruleInfo($"error occured while delete table {ex}");
}
finally
{
session.Close();
}

#endregion


}

#endregion


#region Create XLS
/// <summary>
/// FileMode.Create replaces any existing file with three sheets named after the types, each holding
/// only a header row.
/// </summary>
public void createXls()
{
IWorkbook workbook = new HSSFWorkbook();

// Create sheets and headers for each class
createSheetWithHeaders(typeof(PuRule), workbook, ruleNotRequiredAttr);
createSheetWithHeaders(typeof(SubPuRule), workbook, ruleNotRequiredAttr);
createSheetWithHeaders(typeof(PuRuleTableAttributes), workbook, attributeNotReqCol);

// Save the workbook to a file
string excelFilePath = Plugin.Essentials.configDirectory + "/PuRuleModification.xls";
using (FileStream fileStream = new FileStream(excelFilePath, FileMode.Create))
{
workbook.Write(fileStream);
}
Log.PuruleInfo("PuRuleModification.xls Created");
}

/// <summary>
/// Skipped properties leave no gap, so headers are packed: properties A, identifiersString, B put A
/// in column 0 and B in column 1. WriteDataToSheet applies the same skip rule over the order
/// GetProperties returns, which keeps values under their headers.
/// </summary>
public static void createSheetWithHeaders(Type sheetType, IWorkbook workbook, List<string> notRequiredAttr, string sheetName = null)
{
PropertyInfo[] properties = sheetType.GetProperties();
string[] headers = properties.Select(p => p.Name).ToArray();
if (sheetName == null)
{
sheetName = sheetType.Name;
}
ISheet sheet = workbook.CreateSheet(sheetName);
IRow headerRow = sheet.CreateRow(0);
int j = 0;
for (int i = 0; i < headers.Length; i++)
{
if (!notRequiredAttr.Contains(headers[i]))
{
headerRow.CreateCell(j).SetCellValue(headers[i]);
j++;
}
}
}

#endregion

#region HandleEditRule
/// <summary>
/// The file is created on first use, then read, appended to and rewritten whole; sub-rule and
/// attribute rows are written before the rule row, each to its own sheet.
/// </summary>
public void WriteCombinedPuRuleToExcel(CombinedPuRule combinedPuRule)
{
var excelFilePath = Plugin.Essentials.configDirectory + "/PuRuleModification.xls";
if (!System.IO.File.Exists(excelFilePath))
{
createXls();
}
ExcelUtil excelUtil = new ExcelUtil(excelFilePath);
var excelWorkBook = excelUtil.getExcelWorkBook();
if (combinedPuRule.subPuRule != null && combinedPuRule.subPuRule.Count > 0)
{
WriteSheetData(excelWorkBook, "SubPuRule", combinedPuRule.subPuRule, ruleNotRequiredAttr);
}
if (combinedPuRule.PuRuleTableAttributes != null && combinedPuRule.PuRuleTableAttributes.Count > 0)
{
WriteSheetData(excelWorkBook, "PuRuleTableAttributes", combinedPuRule.PuRuleTableAttributes, attributeNotReqCol);
}
var purule = new List<PuRule> { combinedPuRule.PuRule };
WriteSheetData(excelWorkBook, "PuRule", purule, ruleNotRequiredAttr);

using (FileStream outputStream = new FileStream(excelFilePath, FileMode.Create, FileAccess.Write))
{
excelWorkBook.Write(outputStream);
}

}

/// <summary>
/// Rows start after LastRowNum, so new data lands below existing rows; a missing sheet makes
/// GetSheet return null and the exception is only logged.
/// </summary>
public void WriteSheetData<T>(HSSFWorkbook excelWorkBook, string sheetName, List<T> dataList, List<string> notRequired)
{
try
{
ISheet sheet = excelWorkBook.GetSheet(sheetName);
int i = sheet.LastRowNum + 1;
PropertyInfo[] properties = typeof(T).GetProperties();
foreach (var item in dataList)
{
IRow row = sheet.CreateRow(i);
WriteDataToSheet(row, properties, item, notRequired);
i++;
}
}
catch (Exception ex)
{

Log.Exception(ex);
}
}
/// <summary>
/// Strings are written as they are, string and PURecordingTypes lists are comma-joined, e.g.
/// ["a","b"] gives "a,b", and every other type is serialized to JSON; a null value becomes an empty
/// cell.
/// </summary>
private void WriteDataToSheet<T>(IRow row, PropertyInfo[] properties, T data, List<string> notRequired)
{
try
{
int i = 0;
foreach (var property in properties)
{
var propType = property.PropertyType;
if (notRequired.Contains(property.Name))
{
continue;
}
var value = property.GetValue(data);
if (propType == typeof(string))
{
if (value != null) value = Convert.ChangeType(value.ToString(), propType);
}
else if (propType == typeof(List<string>))
{
List<string> stringValue = (List<string>)value;
string concatenatedString = string.Join(",", stringValue);
value = concatenatedString;
}
else if (propType == typeof(List<PURecordingTypes>))
{
List<PURecordingTypes> listEnum = (List<PURecordingTypes>)value;
List<string> listString = listEnum.ConvertAll(x => x.ToString());
value = (string.Join(",", listString));
}

else if (propType == typeof(List<QueryRule>))
{
string serializeObject = value.ToJsonString();
value = serializeObject;
}

else
{
value = value.ToJsonString();
}
ICell cell = row.CreateCell(i);
if (value == null)
{
value = "";
}
cell.SetCellValue(value.ToString());
i++;
}
}
catch (Exception ex)
{

Log.Exception(ex);
}

}

#endregion

#region PuRuleStatus


/// <summary>
/// Property names left out of both headers and rows on the PuRule and SubPuRule sheets.
/// </summary>
private List<string> ruleNotRequiredAttr = new List<string>
{
"identifiersString","trackingSince","destinationTableName","puRuleTableName"
};
private List<string> attributeNotReqCol = new List<string> { "puRuleTableName" };
/// <summary>
/// Only logs sizes read from the shared queues and caches; nothing is changed.
/// </summary>
public static void PuRuleExecuteStatus()
{
try
{
Log.PuruleInfo($"PuRule Queue Count in memory : {PuRuleOrganizer.GetQueue(false).Count} " );
Log.PuruleInfo($"File Count to be Processed : {PuRuleOrganizer.puRuleQueueFileTracker.Keys.Count}  \n each contains 5000 params");
// Multiplies the tracked file count by 5000, e.g. 3 files give 15000.
Log.PuruleInfo($"Total params in file : {PuRuleOrganizer.puRuleQueueFileTracker.Keys.Count*5000}");



// Step 2: Count objects in the addToCache queue
var addToCacheCount = PuRulesCache.addToCacheQueue.Count;
Log.PuruleInfo($"PuRules addToCache Count : {addToCacheCount}");
// Sums list lengths across two dictionary levels; unlike the counts below, it runs outside
// LockUtil.
var trendRetentionCount = PuRulesCache.processed.SelectMany(outer => outer.Value.Values).Sum(list => list.Count);
Log.PuruleInfo($"PuRulesCache Objects Cache count for Aggregation : {trendRetentionCount}");
//trend retention
LockUtil.LockStatements(()=>
{
    var trendRetentionCountt = PuRulesCache.trendData.SelectMany(outer => outer.Value.Values).Sum(list => list.Count);
Log.PuruleInfo($"PuRulesCache Objects Cache count for trend : {trendRetentionCountt}");

},"processed");
LockUtil.LockStatements(()=>
{
    var trendRetentionCountTrendEntity = PuRulesCache.trendEntityLevelData.SelectMany(outer => outer.Value.Values).Sum(list => list.Count);
Log.PuruleInfo($"PuRulesCache Objects Cache count for TrendEntity : {trendRetentionCountTrendEntity}");

},"processed");
LockUtil.LockStatements(()=>
{
    // changeTrackData is nested one level deeper, so it needs two SelectMany steps before summing.
    var trendRetentionCountTrendEntity = PuRulesCache.changeTrackData.SelectMany(outer => outer.Value.Values).SelectMany(middle => middle.Values).Sum(inner => inner.Count);
Log.PuruleInfo($"PuRulesCache Objects Cache count for TrendEntity : {trendRetentionCountTrendEntity}");
},"changeTrackData");
//UA aggregation
var UA = PuRulesCache.UAData.SelectMany(outer => outer.Value.Values).Sum(list => list.Count);
Log.PuruleInfo($"PuRulesCache Objects Cache count for UA : {UA}");

}
catch (Exception ex)
{
Log.Exception(ex);
}
}

/// <summary>
/// With no workbook but a path, the workbook is loaded from that file; with neither, the null
/// access is caught and false returned.
/// </summary>
public static bool isSheetExist(String sheetName, IWorkbook workbook = null, String fileLocation = null)
{
try
{
if (workbook == null && fileLocation != null)
{
using (var fs = new FileStream(fileLocation, FileMode.Open, FileAccess.Read))
{
  workbook = new HSSFWorkbook(fs);
}
}
return (workbook.GetSheet(sheetName) != null);
}
catch (Exception ex)
{
Log.Exception(ex, "Error occured during sheet existing check:" + sheetName);
return false;
}
}

/// <summary>
/// Any failure, including an unknown sheet name, is logged and reported as false.
/// </summary>
public static bool DeleteSheet(IWorkbook workbook, string sheetName)
{
try
{
int sheetIndex = workbook.GetSheetIndex(sheetName);
workbook.RemoveSheetAt(sheetIndex);
return true;
}
catch (Exception ex)
{
Log.Exception(ex, "Error occured during sheet deletion:" + sheetName);
return false;
}
}
/// <summary>
/// Fewer than two physical rows means the sheet holds at most a header; a missing sheet also
/// returns false.
/// </summary>
public static bool isSheetEmpty(IWorkbook workbook, string sheetName)
{
try
{
ISheet sheet = workbook.GetSheet(sheetName);
if (sheet != null)
{
    return sheet.PhysicalNumberOfRows < 2;
}
}
catch (Exception ex)
{
Log.Exception(ex, "Error occured during isSheetEmpty check sheet----" + sheetName);
}
return false;
}
/// <summary>
/// Columns are matched by header text rather than property order: for each header cell in row 0
/// with a same-named property, that property's value goes into the same column of a new last row.
/// </summary>
public static bool WriteDataInSheet<T>(HSSFWorkbook excelWorkBook, string sheetName, T data, List<string> notRequired)
{

try
{
ISheet sheet = excelWorkBook.GetSheet(sheetName);
int i = sheet.LastRowNum + 1;

PropertyInfo[] properties = typeof(T).GetProperties();
IRow headeRow = sheet.CreateRow(i);
IRow row = sheet.GetRow(0);
for (int j = 0; j < row.LastCellNum; j++)
{
ICell headerCell = row.GetCell(j);
if (headerCell == null)
{
continue;
}
PropertyInfo property = Array.Find(properties, p => p.Name.Equals(headerCell.StringCellValue));
if (property != null)
{
int targetColumn = ExcelUtil.GetColumnIndex(sheet, property.Name);
if (targetColumn == -1)
{
continue;
}

var columnValue = property.GetValue(data);
var cell = headeRow.GetCell(j);
if (cell == null)
{
cell = headeRow.CreateCell(j);
}
ExcelUtil.SetCellValue(cell, columnValue);
}
}
return true;
}
catch (Exception ex)
{
Log.Exception(ex);
return false;
}
}

/// <summary>
/// The row is found by header name and cell value; an earlier row is overwritten by shifting all
/// later rows up one, while the last row is simply removed. Returns true even when no row matched,
/// and false only on an exception.
/// </summary>
public static bool DeleteRowInSheet(ISheet sheet, string targetColumnName, object targetColumnValue)
{
try
{
int targetColumn = ExcelUtil.GetColumnIndex(sheet, targetColumnName);
int targetRow = ExcelUtil.GetRowIndex(sheet, targetColumn, targetColumnValue);

IRow rowToRemove = sheet.GetRow(targetRow);
int lastRowNum = sheet.LastRowNum;
if (rowToRemove != null)
{
if (targetRow < lastRowNum)
{
sheet.ShiftRows(targetRow + 1, lastRowNum, -1);
}
else
{
sheet.RemoveRow(rowToRemove);
}

}

return true;
}
catch (Exception)
{
return false;
}
}
#endregion
/// <summary>
/// Request body of Add: one rule with its optional sub-rules and table attributes.
/// </summary>
public class CombinedPuRule
{
public PuRule PuRule { get; set; }
public List<SubPuRule> subPuRule { get; set; }
public List<PuRuleTableAttributes> PuRuleTableAttributes { get; set; }
}
}
}
