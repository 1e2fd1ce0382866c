/*
 * Keeps the property display names and AI descriptions stored in PropertyConfiguration rows in
 * step with the XLS configuration workbooks. UpdateDescription edits one row and, when a new name
 * is given, writes that name into the model's sheet. PrepareList and BulkUpdateDescription select
 * verified rows that have an AI description and no XLS entry yet, and group them by model. They
 * resolve each model to a workbook and a sheet through GetPersistentModelName, GetXlsPath and
 * AttributesCache.sheetAlias, write the descriptions, and then set isXlsEntryMade on the rows
 * whose sheet did not fail. UpdateDescription, GenerateDescription and XlsUpdate act on the
 * modelId and propertyId fields, while Get returns null and Execute returns true without doing
 * anything else.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using System.Data;

namespace Zalmevan.ProductCore.AI.MgmtActions;
public class AttributeManagement : IManagementFunction<PropertyConfiguration>
{
    /// <summary>
    /// Used both as PropertyConfiguration.modelId and as the TableConfiguration id, so this one
    /// value ties a property to its table.
    /// </summary>
    public int modelId;
    public long propertyId;

    public AttributeManagement(int modelId, long propertyId)
    {
        this.modelId = modelId;
        this.propertyId = propertyId;
    }

    /// <summary>
    /// Leaves modelId and propertyId at 0, so instance methods called afterwards query for model 0
    /// and property 0.
    /// </summary>
    public AttributeManagement() { }

    public PropertyConfiguration objectToUpdate { get; set; }
    public PropertyConfiguration targetObject { get; set; }
    public bool isObjectToBeAdded { get; set; }
    public Dictionary<string, object> propertiesToBeUpdated { get; set; }

    public PropertyConfiguration Get()
    {
        return null;
    }

    public bool Execute()
    {
        return true;
    }

    /// <summary>
    /// Applies only the keys present in toUpdate to the single row for modelId and propertyId, then
    /// saves it; a new name is also written into the model's sheet in the XLS workbook.
    /// </summary>
    public void UpdateDescription(Dictionary<string, object> toUpdate)
    {
        using (ISession session = DBService.GetSession())
        {
            var criteria = session.CreateCriteria<PropertyConfiguration>();
            criteria.Add(Restrictions.Eq("modelId", modelId));
            criteria.Add(Restrictions.Eq("propertyId", propertyId));
            // NHibernate's UniqueResult returns null when nothing matches, which skips every
            // change below, and throws when more than one row matches.
            PropertyConfiguration propertyDto = criteria.UniqueResult<PropertyConfiguration>();
            if (propertyDto != null)
            {
                if (toUpdate.ContainsKey("droid.propertyconfiguration:descriptionfromai"))
                {
                    propertyDto.descriptionFromAI = toUpdate["droid.propertyconfiguration:descriptionfromai"].ToString();
                }
                // PrepareList and BulkUpdateDescription pick only rows with isXlsEntryMade false,
                // so clearing it makes the next export write this property again.
                propertyDto.isXlsEntryMade = false;//rollback xls entry mark if we are editing prop config detail
                if (toUpdate.ContainsKey("droid.propertyconfiguration:isverified"))
                {
                    // Convert.ToBoolean accepts a bool or a string such as "True"; other strings
                    // throw FormatException.
                    propertyDto.isVerified = Convert.ToBoolean(toUpdate["droid.propertyconfiguration:isverified"]);
                }
                if (toUpdate.ContainsKey("droid.propertyconfiguration:name"))
                {
                    propertyDto.name = toUpdate["droid.propertyconfiguration:name"].ToString();
                    // A name change needs the allowoverwrite key as well, because the dictionary
                    // indexer throws KeyNotFoundException when that key is absent.
                    object value = toUpdate["droid.propertyconfiguration:allowoverwrite"];
                    // overWrite is true only when the value's text parses as a bool true: true or
                    // "True" give true, while null, "yes" or "1" give false.
                    bool overWrite = value != null && bool.TryParse(value.ToString(), out bool res) ? res : false;

                    string persistentModelInfo = GetPersistentModelName(propertyDto.modelId);
                    string xlsPath = GetXlsPath(persistentModelInfo);
                    // The workbook path is built from the logged-in user's DRCODE variable, e.g.
                    // DRCODE D:\code and file a.xlsx give D:\code\resources\config\a.xlsx.
                    string eConfig = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "\\resources\\config\\" + xlsPath;

                    var updateData = new Dictionary<string, List<RowColumnData>>();
                    var sheetReference = AttributesCache.sheetAlias;
                    List<string> failedSheets;
                    // This is the same alias lookup GetXlsPath does, so the model class name
                    // selects the sheet that holds this model's attributes.
                    string sheetName = sheetReference[persistentModelInfo];

                    // One entry pairs the attributeId column with propertyId and the displayName
                    // column with the new name.
                    updateData[sheetName] = new List<RowColumnData>() {
                         new RowColumnData("attributeId", propertyDto.propertyId, "displayName", propertyDto.name,overWrite)
                    };

                    // Sheets reported as failed are only logged, and the database update below
                    // still runs.
                    failedSheets = ExcelUtil.XlsUpdate(eConfig, updateData);

                    if (failedSheets.Count > 0)
                    {
                        string failedSheetsString = string.Join(",", failedSheets);
                        Log.Error("XLS file update failed " + eConfig + ". Failed sheets: " + failedSheetsString);
                    }
                }
                // Runs whenever the row exists, even when no key matched, so the cleared
                // isXlsEntryMade flag is always saved.
                DBService.Update(propertyDto);
            }
        }
    }

    /// <summary>
    /// Asks AIConfigComposer for the description of this one property of the table whose id is
    /// modelId; any exception is logged and not rethrown.
    /// </summary>
    public void GenerateDescription()
    {
        using (ISession session = DBService.GetSession())
        {
            try
            {
                var tableDto = DBService.FetchDatabaseFirstItem<TableConfiguration>(Restrictions.Eq("id", modelId));
                AIConfigComposer.GetPropertyDescription(tableDto, true, true, false, propertyId);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }

    /// <summary>
    /// Exports only this property, and only if it passes PrepareList's filter: verified, not yet
    /// exported, and with an AI description.
    /// </summary>
    public void XlsUpdate(bool allowOverWrite)
    {
        PrepareList(modelId, propertyId, allowOverWrite);
    }

    /// <summary>
    /// Prepares a list of PropertyDto entities to be updated in the XLS file.
    /// This method fetches PropertyDto entities from the database that match the specified modelId, 
    /// have IsVerified set to true, are not yet updated in the XLS file, and have a non-null DescriptionFromAi.
    /// It then calls the BulkUpdateDescription method with the fetched list to update the XLS file.
    /// </summary>
    public static void PrepareList(int modelId, long? propertyId = null, bool overWrite = false)
    {
        using (ISession session = DBService.GetSession())
        {
            var criteria = session.CreateCriteria<PropertyConfiguration>()
                                  .Add(Restrictions.Eq("modelId", modelId))
                                  .Add(Restrictions.Eq("isVerified", true))
                                  .Add(Restrictions.Eq("isXlsEntryMade", false))
                                  .Add(Restrictions.IsNotNull("descriptionFromAI"));

            // Without propertyId, every eligible property of the model is taken.
            if (propertyId != null)
            {
                criteria.Add(Restrictions.Eq("propertyId", propertyId));
            }

            List<PropertyConfiguration> data = criteria.List<PropertyConfiguration>().ToList();

            if (data != null)
            {
                // ToList never yields null, so even an empty result is passed on as a list;
                // BulkUpdateDescription then skips its own query across all models and returns an
                // empty list.
                List<string> failedFiles = BulkUpdateDescription(data, overWrite);

                if (failedFiles.Count > 0)
                {
                    string failedFileString = string.Join(",", failedFiles);
                    Log.Error("XLS file update failed. Failed files: " + failedFileString);
                }
            }
            else
            {
                Log.Info("No eligible PropertyConfiguration found for XLS update.");
            }
        }
    }

    /// <summary>
    /// Projects only className of the TableConfiguration whose id is modelId, and returns null when
    /// no row matches.
    /// </summary>
    public static string GetPersistentModelName(int modelId)
    {
        using (ISession session = DBService.GetSession())
        {
            ICriteria tableCriteria = session.CreateCriteria<TableConfiguration>();
            tableCriteria.Add(Restrictions.Eq("id", modelId));
            tableCriteria.SetProjection(Projections.Property("className"));
            return tableCriteria.UniqueResult<string>();
        }
    }

    /// <summary>
    /// Maps a model class name to its sheet alias, then returns the file name of the first
    /// dataReference entry whose values contain that alias, or an empty string when no entry does.
    /// </summary>
    public static string GetXlsPath(string persistentModel)
    {
        string xlsFile = "";
        string aliasSheetName = AttributesCache.sheetAlias[persistentModel];
        foreach (var kvp in AttributesCache.dataReference.Where(kvp => kvp.Value.Any(obj => obj.Equals(aliasSheetName))))
        {
            // Keeps the text after the last backslash: a key C:\cfg\attrs.xlsx gives attrs.xlsx,
            // and a key with no backslash is returned whole.
            var filePath = kvp.Key.Split(@"\");
            xlsFile = filePath[filePath.Length - 1];
            break;
        }
        return xlsFile;
    }

    /// <summary>
    /// Writes AI descriptions into the XLS workbooks with one write per workbook and returns one
    /// entry per failed workbook; when data is null it exports every verified, unexported property
    /// that has an AI description.
    /// </summary>
    public static List<string> BulkUpdateDescription(List<PropertyConfiguration> data = null, bool overWrite = false)
    {
        List<PropertyConfiguration> propertyDtoList = [];
        List<string> failedFiles = [];
        if (data == null)
        {
            using (ISession session = DBService.GetSession())
            {
                ICriteria propCriteria = session.CreateCriteria<PropertyConfiguration>();
                propCriteria.Add(Restrictions.Eq("isXlsEntryMade", false));
                propCriteria.Add(Restrictions.Eq("isVerified", true));
                propCriteria.Add(Restrictions.IsNotNull("descriptionFromAI"));
                propertyDtoList = propCriteria.List<PropertyConfiguration>().ToList();
            }
        }
        else
        {
            propertyDtoList = data;
        }

        // Groups the rows by modelId, because each model maps to one sheet; these groups are used
        // again later to find a model's properties.
        var groupedProperties = propertyDtoList.GroupBy(p => p.modelId).Select(g => new { ModelId = g.Key, Properties = g.ToList() }).ToList();
        // Keyed by workbook file name, so models whose sheets share a workbook are written in a
        // single XlsUpdate call.
        var fileToUpdate = new Dictionary<string, List<(int ModelId, string PersistedModel)>>();
        foreach (var model in groupedProperties)
        {
            string persistentModel = GetPersistentModelName(model.ModelId);
            string xlsPath = GetXlsPath(persistentModel);
            // Models with no table class name or no workbook are dropped here: nothing is written
            // for them and their rows stay unflagged.
            if (!string.IsNullOrEmpty(persistentModel) && !string.IsNullOrEmpty(xlsPath))
            {
                if (!fileToUpdate.ContainsKey(xlsPath))
                {
                    fileToUpdate[xlsPath] = []; // Create list in one line
                }
                fileToUpdate[xlsPath].Add((model.ModelId, persistentModel));
            }
        }

        foreach (var kvp in fileToUpdate)
        {
            try
            {
                var updateDataInOneXls = new Dictionary<string, List<RowColumnData>>();
                var sheeetColumnReference = AttributesCache.sheetAlias;
                foreach (var model in kvp.Value)
                {
                    var matchingModel = groupedProperties.FirstOrDefault(g => g.ModelId == model.ModelId);

                    if (matchingModel != null)
                    {
                        var updateData = new List<RowColumnData>();
                        foreach (var prop in matchingModel.Properties)
                        {
                            string descriptionFromAI = prop.descriptionFromAI;
                            // Properties without an AI description add no row, but if their sheet
                            // succeeds they are still flagged below.
                            if (descriptionFromAI != null)
                            {
                                updateData.Add(new RowColumnData("attributeId", prop.propertyId, "attributeDescription", descriptionFromAI, overWrite));
                            }
                        }
                        // Keyed by sheet name, so if two models map to the same sheet, the later
                        // list replaces the earlier one.
                        updateDataInOneXls[sheeetColumnReference[model.PersistedModel]] = updateData;
                    }
                }
                string filePath = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "\\resources\\config\\" + kvp.Key;
                var failedSheets = ExcelUtil.XlsUpdate(filePath, updateDataInOneXls);

                // Update IsXlsEntry flag
                foreach (var item in updateDataInOneXls)
                {
                    string persistentModel = item.Key;
                    if (!failedSheets.Contains(persistentModel))
                    {
                        // item.Key is a sheet name; this finds the first model in any workbook
                        // whose alias is that sheet, or 0 if there is none.
                        int modelId = fileToUpdate.SelectMany(kvp => kvp.Value).Where(item => sheeetColumnReference[item.PersistedModel] == persistentModel).Select(item => item.ModelId).FirstOrDefault();
                        var matchingModel = groupedProperties.FirstOrDefault(g => g.ModelId == modelId);

                        if (matchingModel != null)
                        {
                            foreach (var prop in matchingModel.Properties)
                            {
                                // Flags are set only for sheets absent from the failed list, so
                                // properties on a failed sheet are picked up again by the next
                                // export.
                                prop.isXlsEntryMade = true; //since no exception is savve to update
                                DBService.Update(prop);
                            }
                        }
                    }
                }

                if (failedSheets.Any())
                {
                    string mesg = string.Join(", ", failedSheets);
                    // Recorded as file(sheets): for example, a.xlsx with sheets X and Y failing
                    // gives a.xlsx(X, Y).
                    failedFiles.Add(kvp.Key + "(" + mesg + ")");
                }

            }
            catch (IOException ex)
            {
                Log.Exception(ex);
                // An IOException adds the bare file name to the result, while other exceptions are
                // only logged and leave no entry for that workbook.
                failedFiles.Add(kvp.Key);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        return failedFiles;
    }
}
