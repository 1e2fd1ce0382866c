/*
 * Rewrites attribute ids in several Excel configuration workbooks so they point at replacement
 * attributes instead of deprecated ones, then saves the edited workbooks into a destination
 * folder. Each Migrate method opens a workbook from the Office365 config directory and hands its
 * rows one at a time to a Prepare callback through ExcelUtil.ReadSheet. The callback edits cells
 * in place through the row it receives, and afterwards the workbook fetched at the start is
 * written out. Replacement ids come from AttributeMigrater, and interlink JSON is re-patched
 * through TestReportConfigXls.CheckinterLink. The instance fields carry state between a Migrate
 * method and its callbacks, so calls on one instance must not overlap.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using NPOI.POIFS.FileSystem;
using System.Net.NetworkInformation;

namespace Zalmevan.ProductCore.Essentials.MigrationHandler;

public class AttributeMigraterInExcels
{
    /// <summary>
    /// Full type name of the persistent model whose attribute sheet is being read. It is set for
    /// each Meta row in MigrateAttributeXls and passed on to interlink patching.
    /// </summary>
    public string currentPersistentModel;
    /// <summary>
    /// Reset to false for each workbook in MigrateAttributeXls and set by PrepareAttributeItem when
    /// an interlink changes; only workbooks that end with true are written.
    /// </summary>
    public bool isAttributeFileModified = false;
    /// <summary>
    /// Persistent models with at least one replaced id, collected across all sheets for the closing
    /// log line. The sets are never cleared, so a second run on the same instance reports models
    /// from both runs.
    /// </summary>
    HashSet<string> migratedPersistentModelsInReportAttributeConfig = new HashSet<string>();
    HashSet<string> migratedPersistentModelsInReportAttributeConstraint = new HashSet<string>();
    /// <summary>
    /// Maps header text to column index for the sheet being read; an empty map tells
    /// PrepareAttributeItem that the next row is the header.
    /// </summary>
    public Dictionary<string, int> columnMetaInfo = new Dictionary<string, int>();

    public void MigrateDetailedViewConfig(string destFolder)
    {
        var excelUtil = new ExcelUtil(Plugin.Office365.configDirectory + "/detailedViewConfig.xls");
        var excelWorkBook = excelUtil.getExcelWorkBook();
        // Only the BoardItem sheet is processed; every other sheet is written back unchanged.
        excelUtil.ReadSheet("BoardItem", PrepareBoardItem);

        // Create truncates an existing target file, so no old trailing bytes stay in the file.
        using (FileStream dataStream = new FileStream(destFolder + "/detailedViewConfig.xls", FileMode.Create, FileAccess.Write))
        {
            excelWorkBook.Write(dataStream);
        }

        Log.Info("Migrated pm in detailedViewConfig :");
    }
    public void MigrateReportAttributesConfig(string destFolder)
    {
        var excelUtil = new ExcelUtil(Plugin.Office365.configDirectory + "/reportAttributesConfig.xls");
        var excelWorkBook = excelUtil.getExcelWorkBook();
        // Every sheet goes through Prepare, which decides from the marker in column 0 rather than
        // from the sheet name.
        for (var s = 0; s < excelWorkBook.Count; s++)
        {
            var sheet = excelWorkBook.GetSheetAt(s);
            excelUtil.ReadSheet(sheet.SheetName, Prepare);
        }
        using (FileStream dataStream = new FileStream(destFolder + "/reportAttributesConfig.xls", FileMode.Create, FileAccess.Write))
        {
            excelWorkBook.Write(dataStream);
        }

        Log.Info("Migrated pm in reportAttributesConfig :" + migratedPersistentModelsInReportAttributeConfig.ToJsonString());
    }

    public bool PrepareBoardItem(IRow row)
    {
        // Column 0 holds the board id, and the board tells which persistent model the attribute id
        // in column 3 belongs to.
        var reportBoardId = (int)row.GetCell(0).NumericCellValue;
        var board = ReportBoardHelper.GetReportBoard(reportBoardId);
        // Only boards whose title equals a persistent model name from the deprecated cache's Meta
        // mapping are migrated, and the title itself is used as the model name.
        if (DeprecatedAttributesCache.sheetName_TO_PersistentModelName.ContainsValue(board.title))
        {
            var pm = board.title;
            var attributeId = (int)row.GetCell(3).NumericCellValue;
            AttributeMigrater attributeMigrater = new AttributeMigrater();
            var result = attributeMigrater.FindReplacemenetAttribute(pm, attributeId);
            if (result.isErrorOccured)
            {
                // An id that cannot be resolved is replaced by -1 here, whereas the report sheets
                // only log the error and keep the old id.
                row.GetCell(3).SetCellValue(-1);
            }
            else if (result.isReplacementNeeded)
            {
                row.GetCell(3).SetCellValue(result.attributeId);
            }

        }
        return true; //continue to the next row
    }

    public bool Prepare(IRow row)
    {
        AttributeMigrater attributeMigrater = new AttributeMigrater();
        // A row with no cell in column 0 gets one set to 10, so the check below treats it as an
        // attribute row.
        if (row.GetCell(0) == null)
        {
            var cell01 = row.CreateCell(0);
            cell01.SetCellType(CellType.Numeric);
            cell01.SetCellValue(10);
        }

        // Only rows marked 10 are treated as holding a report id in column 1 and an attribute id
        // in column 2; other rows pass through untouched.
        if ((int)row.GetCell(0).NumericCellValue == 10)
        {
            var reportId = (int)row.GetCell(1).NumericCellValue;
            var attributeId = (int)row.GetCell(2).NumericCellValue;
            // The report's persistent model decides where the replacement attribute is searched.
            var pm = ReportConfigCache.GetPersistentModel(reportId);
            var result = attributeMigrater.FindReplacemenetAttribute(pm, attributeId);
            if (result.isErrorOccured)
            {
                Log.Error("manually resolve this reportId: " + reportId.ToString() + " attributeId " + attributeId.ToString());
            }
            else if (result.isReplacementNeeded)
            {
                row.GetCell(2).SetCellValue(result.attributeId);
                if (!migratedPersistentModelsInReportAttributeConfig.Contains(pm))
                {
                    migratedPersistentModelsInReportAttributeConfig.Add(pm);
                }
            }

            // Column 10 may hold interlink JSON; a missing cell gives null and is skipped, and the
            // JSON is rewritten only when CheckinterLink reports a change.
            var interLinkJson = row.GetCell(10)?.StringCellValue;
            if (!interLinkJson.IsNullOrEmpty())
            {
                Dictionary<string, object> interLink = interLinkJson.DeserializeFromJson<Dictionary<string, object>>();
                // Passes the real report id and an empty model name, whereas PrepareAttributeItem
                // passes -1 and the current model name.
                var interLinkReturnValue = TestReportConfigXls.CheckinterLink("interlinkPatching", interLink, ReportConfigCache.GetAllReports(0), reportId, "", attributeId);
                if (interLinkReturnValue.isValueModified)
                {
                    row.GetCell(10).SetCellValue(interLinkReturnValue.interLinks.ToJsonString());
                }
            }
        }
        return true;
    }

    public void MigrateReportAttributesConstraint(string destFolder)
    {
        var excelUtil = new ExcelUtil(Plugin.Office365.configDirectory + "/reportAttributesConstraint.xls");
        var excelWorkBook = excelUtil.getExcelWorkBook();
        for (var s = 0; s < excelWorkBook.Count; s++)
        {
            var sheet = excelWorkBook.GetSheetAt(s);
            excelUtil.ReadSheet(sheet.SheetName, PrepareReportConstraint);
        }
        using (FileStream dataStream = new FileStream(destFolder + "/reportAttributesConstraint.xls", FileMode.Create, FileAccess.Write))
        {
            excelWorkBook.Write(dataStream);
        }

        Log.Info("Migrated pm in reportAttributesConstraint :" + migratedPersistentModelsInReportAttributeConstraint.ToJsonString());
    }

    public bool PrepareReportConstraint(IRow row)
    {
        AttributeMigrater attributeMigrater = new AttributeMigrater();

        // Constraint rows have no type marker: column 0 is the report id and column 1 the
        // attribute id. Convert.ToInt32 rounds the double to the nearest integer, where the casts
        // in the other callbacks truncate.
        var reportId = System.Convert.ToInt32(row.GetCell(0).NumericCellValue);
        var attributeId = System.Convert.ToInt32(row.GetCell(1).NumericCellValue);
        var pm = ReportConfigCache.GetPersistentModel(reportId);
        var result = attributeMigrater.FindReplacemenetAttribute(pm, attributeId);
        if (result.isErrorOccured)
        {
            Log.Error("manually resolve this reportId: " + reportId.ToString() + " attributeId " + attributeId.ToString());
        }
        else if (result.isReplacementNeeded)
        {
            row.GetCell(1).SetCellValue(result.attributeId);
            if (!migratedPersistentModelsInReportAttributeConstraint.Contains(pm))
            {
                migratedPersistentModelsInReportAttributeConstraint.Add(pm);
            }
        }
        return true;
    }

    public void MigrateAllAttributes(string destFolder)
    {
        // Maps persistent model to old attribute id to new id, with -1 wherever no replacement is
        // reported. For example, if attribute 5 of model M is replaced by 12 and attribute 7 is
        // not, the file holds {M: {5: 12, 7: -1}}.
        var migratedAttribute = new Dictionary<string, Dictionary<int, int>>();
        AttributeMigrater attributeMigrater = new AttributeMigrater();
        // Reads the static cache filled by DeprecatedAttributesCache.Load, so that must run first
        // or the file holds an empty object.
        foreach (var attributeName in DeprecatedAttributesCache.deprecatedAttributes.Values)
        { 
            if (!migratedAttribute.ContainsKey(attributeName.persistentModel))
            {
                migratedAttribute[attributeName.persistentModel] = new Dictionary<int, int>();
            }
            var attributeId = -1;
            var result = attributeMigrater.FindReplacemenetAttributeForConfigPrep(attributeName.persistentModel, attributeName.attributeId);
            
            if (result.isReplacementNeeded)
            {
                attributeId = result.attributeId;
            }
            migratedAttribute[attributeName.persistentModel][attributeName.attributeId] = attributeId;
        }
        File.WriteAllText(destFolder + "/migratedAttributes.txt", migratedAttribute.ToJsonString());
    }


    public bool MigrateAttributeXls(string destFolder)
    {
        List<string> excelList = new List<string>()
            {
                "directoryObjects.xls", "RwsReportObjects.xls", "msolDirectoryObjects.xls",
                "spoReportObjects.xls", "spodPermissionReportObjects.xls",
                "auditRecords.xls", "exoReportObjects.xls", "usageReportObjects.xls", "settingsObjects.xls",
                "TeamsReportObjects.xls","TeamsAdvancedReportObject.xls", "intuneReportObjects.xls",
                "monitoringEntityObjects.xls", "emailAnalyticsReportObject.xls","statObjects.xls"
            };
        foreach (var excel in excelList)
        {
            isAttributeFileModified = false;
            var configName = Plugin.Office365.configDirectory + "/" + excel;

            var excelUtil = new ExcelUtil(configName);
            var excelWorkBook = excelUtil.getExcelWorkBook();
            currentPersistentModel = "";

            // Each Meta row names one attribute sheet and its persistent type. Clearing the header
            // map makes the sheet's first row be read as its header, and the type's full name
            // becomes the model used for interlink patching.
            ExcelLoader.LoadExcelSheet1<PersistentModelInfo>(configName, "Meta", attributeMetaInfo =>
            {
                columnMetaInfo = new Dictionary<string, int>();
                currentPersistentModel =
                    attributeMetaInfo.PersistentTypeAsType.FullName;
                    excelUtil.ReadSheet(attributeMetaInfo.name, PrepareAttributeItem, 0);
                return true;
            });
            // Unchanged workbooks are not written, so the destination folder only receives files
            // whose interlinks were patched.
            if (isAttributeFileModified)
            {
                using (FileStream dataStream = new FileStream((destFolder + "/" + excel), FileMode.Create,
                           FileAccess.Write))
                {
                    excelWorkBook.Write(dataStream);
                }
            }

        }
        var result = true;
        // Always returns true.
        return result;
    }

    public bool PrepareAttributeItem(IRow row)
    {

        // The first row seen after columnMetaInfo is cleared is the header. Each non-blank cell's
        // trimmed text maps to its column, and a repeated header keeps its first column.
        if (columnMetaInfo.Count == 0)
        {
            foreach (var cell in row.Cells.Where(item => !string.IsNullOrWhiteSpace(item?.ToString())))
            {

                if (columnMetaInfo.ContainsKey(cell.StringCellValue.Trim()))
                {
                    continue;
                }

                columnMetaInfo.Add(cell.StringCellValue.Trim(), cell.ColumnIndex);
            }
        }
        else
        {
            // Sheets without an interLinks column are only scanned, never changed.
            if (columnMetaInfo.ContainsKey("interLinks"))
            {
                var interLinkJson = row.GetCell(columnMetaInfo["interLinks"])?.StringCellValue;
                var attributeId = -1;
                // Both spellings of the id column are checked. When a sheet has both, the later
                // one, atttributeId, wins, and with neither the id stays -1.
                if (columnMetaInfo.ContainsKey("attributeId"))
                {
                    attributeId = (int)row.GetCell(columnMetaInfo["attributeId"]).NumericCellValue;
                }
                if (columnMetaInfo.ContainsKey("atttributeId"))
                {
                    attributeId = (int)row.GetCell(columnMetaInfo["atttributeId"]).NumericCellValue;
                }
                if (!interLinkJson.IsNullOrEmpty())
                {
                    Dictionary<string, object> interLink = interLinkJson.DeserializeFromJson<Dictionary<string, object>>();
                    var interLinkReturnValue = TestReportConfigXls.CheckinterLink("interlinkPatching", interLink, ReportConfigCache.GetAllReports(0), -1, currentPersistentModel, attributeId);
                    if (interLinkReturnValue.isValueModified)
                    {
                        isAttributeFileModified = true;
                        row.GetCell(columnMetaInfo["interLinks"]).SetCellValue(interLinkReturnValue.interLinks.ToJsonString());
                    }
                }
            }
        }
        return true;
    }
}
