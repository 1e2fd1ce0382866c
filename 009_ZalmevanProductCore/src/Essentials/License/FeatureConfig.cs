/*
 * Loads feature definitions from one Excel workbook per product into static lookup tables, and
 * writes feature definitions back to a workbook. Callers register a file per product id with
 * RegisterFeatureConfigFileLocation and then call Initialize, which reads each workbook's
 * "AllFeatures" sheet; each feature with hasSubFeatures pulls its children from a sheet named
 * after its own packName, recursively. Top-level features are kept both per product and in one
 * name-keyed table shared by all products, and product 0's features are merged into each product's
 * lookup. The write side mirrors that layout: updateFeatureConfig writes a feature to a sheet and
 * its sub-features to the sheet named by the parent's packName.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using NPOI.HSSF.UserModel;
using NPOI.POIFS.Properties;

namespace Zalmevan.ProductCore.Essentials.License;
public class FeatureConfig
{
    /// <summary>
    /// Product id to that product's top-level features keyed by packName; filled by Initialize with
    /// one entry per registered product.
    /// </summary>
    private static Dictionary<int, Dictionary<string, FeatureConfig>> featuresConfigByProduct = new();
    /// <summary>
    /// Top-level features of all products keyed by packName; sub-features are reachable only
    /// through their parent's subFeatures and subFeaturesByName.
    /// </summary>
    private static Dictionary<string, FeatureConfig> featuresConfigByName = new();

    public string packName { get; set; } = string.Empty;

    public string packDisplayName { get; set; } = string.Empty;

    public string description { get; set; } = string.Empty;

    public int featureId { get; set; }

    public int bitMaskId { get; set; }

    /// <summary>
    /// Sub-features keyed by featureId; subFeaturesByName holds the same objects keyed by packName,
    /// and LoadSubFeatures fills both together.
    /// </summary>
    public Dictionary<int, FeatureConfig> subFeatures { get; set; } = new Dictionary<int, FeatureConfig>();

    public Dictionary<string, FeatureConfig> subFeaturesByName { get; set; } = new Dictionary<string, FeatureConfig>();

    public List<int> productSettings { get; set; } = new List<int>();

    /// <summary>
    /// When true, loading reads a sheet whose name equals this feature's packName to get its
    /// children.
    /// </summary>
    public bool hasSubFeatures { get; set; }

    /// <summary>
    /// Product id to workbook path; only the first path registered for a product id is kept.
    /// </summary>
    public static Dictionary<int, string> FeatureConfigFileLocations = new();

    public static void Initialize()
    {
        try
        {
            // With nothing registered there is no workbook to read, so the tables stay empty.
            if (FeatureConfigFileLocations.Count <= 0)
                return;
            foreach (var fileLocation in FeatureConfigFileLocations)
            {
                var featuresConfig = new Dictionary<string, FeatureConfig>();
                // Each FeatureConfig the loader hands to the callback goes through AddFeature,
                // which fills featuresConfig for this product.
                ExcelLoader.LoadExcelSheet1<FeatureConfig>(fileLocation.Value, 
                    "AllFeatures", 
                    featureConfig => AddFeature(featureConfig, fileLocation.Value, featuresConfig));
                // A product id already present keeps its earlier table, so a later Initialize does
                // not replace it.
                if (!featuresConfigByProduct.ContainsKey(fileLocation.Key))
                {
                    featuresConfigByProduct.Add(fileLocation.Key, featuresConfig);
                }
            }
        }
        catch (Exception ex) { Log.Exception(ex, "Error occured while Loading feature config from XL"); }
    }

    public static void RegisterFeatureConfigFileLocation(string FileLocation, int ProductId = 0)
    {
        try
        {
            if (!FeatureConfigFileLocations.ContainsKey(ProductId))
            {
                FeatureConfigFileLocations.Add(ProductId, FileLocation);
            }
        }
        catch (Exception ex) { Log.Exception(ex, $"Error occured while storing FeatureConfig Info for product:{ProductId}--:{FileLocation}"); }
    }

    /// <summary>
    /// Accepts a feature only if its packName is new within this product's table. Sub-features are
    /// loaded first, so the object is complete when it enters both tables. A duplicate is logged
    /// and rejected by returning false.
    /// </summary>
    private static bool AddFeature(FeatureConfig featureConfig, string fileLocation, Dictionary<string, FeatureConfig> featuresConfig)
    {
        if (featuresConfig.NotContainsKey(featureConfig.packName))
        {
            LoadSubFeatures(featureConfig, fileLocation);
            featuresConfig.Add(featureConfig.packName, featureConfig);
            featuresConfigByName.Add(featureConfig.packName, featureConfig);
            return true;
        }
        Log.Error($"Duplicate feature id found, Id:{featureConfig.featureId}");
        return false; 
    }

    private static void LoadSubFeatures(FeatureConfig featureConfig, string fileLocation)
    {
        if (featureConfig.hasSubFeatures)
        {
            // Children come from the sheet whose name equals the parent's packName; each child is
            // registered in both parent dictionaries and then loads its own children the same way,
            // so nesting depth follows the workbook.
            ExcelLoader.LoadExcelSheet1<FeatureConfig>(fileLocation, featureConfig.packName, subFeatureConfig =>
            {
                featureConfig.subFeatures.Add(subFeatureConfig.featureId, subFeatureConfig);
                featureConfig.subFeaturesByName.Add(subFeatureConfig.packName, subFeatureConfig);
                LoadSubFeatures(subFeatureConfig, fileLocation);
                return true;
            });
        }
    }

    /// <summary>
    /// Looks up a top-level feature by packName across all products; sub-feature names are not
    /// found here, and a miss is logged and returns null.
    /// </summary>
    public static FeatureConfig GetFeatureConfig(string name)
    {
        if (featuresConfigByName.ContainsKey(name))
            return featuresConfigByName[name];
        Log.Error("Feature not found, featureName:" + name);
        return null;
    }

    /// <summary>
    /// Returns the shared static dictionary itself, so changes made by a caller affect every later
    /// lookup.
    /// </summary>
    public static Dictionary<string, FeatureConfig> GetAllFeatureConfig()
    {
        return featuresConfigByName;
    }

    /// <summary>
    /// Builds one product's feature set: its own features plus each product 0 feature whose
    /// packName it does not already define, so product-specific definitions win. Example: product 5
    /// holding A and B, product 0 holding B and C, gives A, B from product 5, and C. An
    /// unregistered product gets only product 0's features.
    /// </summary>
    public static Dictionary<string, FeatureConfig> GetAllFeatureConfigByProduct(int serviceId)
    {
        Dictionary<string, FeatureConfig> featuresConfigByFeatureName = new();
        try
        {
            int accountExplorerSvcId = 0;

            if (featuresConfigByProduct.ContainsKey(serviceId))
            {
                // This is the stored dictionary, not a copy, so the product 0 entries added below
                // stay in this product's stored table afterwards.
                featuresConfigByFeatureName = featuresConfigByProduct[serviceId];
            }
            if (featuresConfigByProduct.ContainsKey(accountExplorerSvcId) && featuresConfigByProduct[accountExplorerSvcId].Count > 0)
            {
                foreach (FeatureConfig featureConfig in featuresConfigByProduct[accountExplorerSvcId].Values)
                {
                    if (!featuresConfigByFeatureName.ContainsKey(featureConfig.packName))
                    {
                        featuresConfigByFeatureName.Add(featureConfig.packName, featureConfig);
                    }
                }
            }
            return featuresConfigByFeatureName;
        }
        catch (Exception ex) { Log.Exception(ex); }
        return featuresConfigByFeatureName;
    }

    /// <summary>
    /// Writes a feature's current values over its existing row: each public instance property not
    /// named in ignoreColumnList becomes one cell update keyed by the featureId column, entries
    /// whose updateColumnValue is null are left out, and ExcelUtil.XlsUpdate applies the batch.
    /// Returns true only when XlsUpdate reports no errors.
    /// </summary>
    public static bool updateExistingFeature(string fileLocation, string sheetName, FeatureConfig featureObj, List<string> ignoreColumnList, HSSFWorkbook workbook)
    {
        Dictionary<string, List<RowColumnData>>? allColumns = new Dictionary<string, List<RowColumnData>>();
        allColumns[sheetName] = new List<RowColumnData>();
        List<string> errorList = new List<string>();
        try
        {
            PropertyInfo[]? props = typeof(FeatureConfig).GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo item in props)
            {
                string name = item.Name;
                if (!ignoreColumnList.Contains(name))
                {
                    RowColumnData pkColumnAndValue = new RowColumnData("featureId", featureObj.featureId, item.Name, item.GetValue(featureObj), true);
                    if (pkColumnAndValue.updateColumnValue != null)
                    {
                        allColumns[sheetName].Add(pkColumnAndValue);
                    }
                }
            }
            errorList = ExcelUtil.XlsUpdate(fileLocation, allColumns, workbook);
        }
        catch (Exception e)
        {
            Log.Info(e + " error occured while updating xls for Features config");
        }
        // Equivalent to errorList.Count == 0.
        return ((errorList.Count > 0) ? 0 : 1) != 0;
    }

    /// <summary>
    /// Saves a feature and, recursively, its sub-features into the workbook. If the sheet exists,
    /// the feature's row is updated in place, and when that update reports errors the feature is
    /// written through WriteDataInSheet instead; a missing sheet is first created with headers
    /// taken from FeatureConfig's properties minus IgnoreColumnsList.
    /// </summary>
    public static bool updateFeatureConfig(string fileLocation, HSSFWorkbook workbook, string sheetName, FeatureConfig featureObj, List<string> IgnoreColumnsList)
    {
        try
        {
            PuRuleApiController puRuleApiController = new PuRuleApiController();
            if (PuRuleApiController.isSheetExist(sheetName, workbook))
            {
                bool isSuccess = updateExistingFeature(fileLocation, sheetName, featureObj, IgnoreColumnsList, workbook);
                if (!isSuccess)
                {
                    PuRuleApiController.WriteDataInSheet<FeatureConfig>(workbook, sheetName, featureObj, IgnoreColumnsList);
                }
            }
            else
            {
                PuRuleApiController.createSheetWithHeaders(typeof(FeatureConfig), workbook, IgnoreColumnsList, sheetName);
                PuRuleApiController.WriteDataInSheet<FeatureConfig>(workbook, sheetName, featureObj, IgnoreColumnsList);
            }
            // Sub-features go to the sheet named after this feature's packName, the same sheet
            // LoadSubFeatures reads them from.
            if (featureObj.subFeaturesByName.Count > 0)
            {
                foreach (FeatureConfig subFeature in featureObj.subFeaturesByName.Values)
                {
                    updateFeatureConfig(fileLocation, workbook, featureObj.packName, subFeature, IgnoreColumnsList);
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex, "Error occured during the Feature config updation");
        }
        return false;
    }

    /// <summary>
    /// Deletes sheetNameToDelete and then, for each sub-feature, the sheet named after that
    /// sub-feature's packName, recursively. A feature without sub-features has no child sheet, so
    /// nothing is deleted for it.
    /// </summary>
    public static bool DeleteAllSubFeature(HSSFWorkbook workbook, string sheetNameToDelete, FeatureConfig featureObj)
    {
        try
        {
            // The check runs against the top-level table of all products with a starting count of
            // 0.
            if (featureObj.subFeaturesByName.Count > 0 && isSheetDeletionNeeded(FeatureConfig.GetAllFeatureConfig(), sheetNameToDelete, 0))
            {
                PuRuleApiController.DeleteSheet(workbook, sheetNameToDelete);
                foreach (FeatureConfig subFeature in featureObj.subFeaturesByName.Values)
                {
                    DeleteAllSubFeature(workbook, subFeature.packName, subFeature);
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex, "Error occured during the Feature config subFeatures deletion");
        }
        return false;
    }
    
    /// <summary>
    /// Counts how often sheetName appears as a key along each chain of nested feature dictionaries
    /// starting at featureObj, and returns false once a chain holds it at two levels. The count is
    /// an int passed by value, so matches in sibling branches are not added together. Example: the
    /// name present at top level and again in a child's subFeaturesByName gives 1 then 2, so false;
    /// present only at top level gives true.
    /// </summary>
    public static bool isSheetDeletionNeeded(Dictionary<string, FeatureConfig> featureObj,string sheetName, int sheetUsedCount) 
    {
        if(sheetUsedCount > 1)
        {
            return false;
        }
        else
        {
            if(featureObj.ContainsKey(sheetName))
            {
                sheetUsedCount = sheetUsedCount + 1;
                if(sheetUsedCount > 1)
                {
                    return false; 
                }
            }

            foreach (var subFeatureList in featureObj.Values) 
            {
                if(subFeatureList.subFeaturesByName.Count > 0)
                {
                    var flag = isSheetDeletionNeeded(subFeatureList.subFeaturesByName, sheetName, sheetUsedCount);
                    if (!flag)
                    {
                        return false;
                    }

                }
            }
            return true;
        }
    }
}
