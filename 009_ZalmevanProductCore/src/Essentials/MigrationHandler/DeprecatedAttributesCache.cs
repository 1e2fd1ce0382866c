/*
 * Loads a workbook describing deprecated attributes into static lookups shared by the whole
 * process. A Meta sheet maps sheet names to persistent model names, and each other sheet lists the
 * deprecated attributes of one model. Load walks the sheets in order and hands their rows to
 * AddMetaConfig and AddAttributes through ExcelLoader. The instance field currentPersistentModel
 * tells AddAttributes which model the rows belong to. Results are read through the static
 * dictionaries and GetDeprecatedAttributeInfo.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using System.Linq;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.AutomatedDataCollection;
using NPOI.HSSF.UserModel;
using NPOI.POIFS.FileSystem;
using NPOI.SS.UserModel;
using Zalmevan.ProductCore.AppEnvironment.Plugins;

namespace Zalmevan.ProductCore.Essentials.MigrationHandler;

public class DeprecatedAttributesCache
{
    /// <summary>
    /// Keyed by attribute id across all models; when two attributes share an id, the first one
    /// loaded is kept.
    /// </summary>
    public static Dictionary<long, Attributes> deprecatedAttributes = new();
    public static Dictionary<string, string> sheetName_TO_PersistentModelName = new();
    public string currentPersistentModel;

    /// <summary>
    /// Maps model name to attribute name to attribute, rebuilt for each sheet.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, Attributes>>
        attributeInfoByName = new();


    public static void Intialize(string fileLocation)
    {
        // An instance is needed because AddAttributes reads the instance field
        // currentPersistentModel.
        var cache = new DeprecatedAttributesCache();
        cache.Load(fileLocation);
    }

    public void Load(string fileLocation)
    {
        try
        {
            Log.Info("Loading DeprecatedAttributesCache cache from " + fileLocation);
            if (deprecatedAttributes == null)
                deprecatedAttributes = new Dictionary<long, Attributes>();
            var excelUtil = new ExcelUtil(fileLocation);
            var excelWorkBook = excelUtil.getExcelWorkBook();
            for (var s = 0; s < excelWorkBook.NumberOfSheets; s++)
            {
                var sheet = excelWorkBook.GetSheetAt(s);
                var sheetName = sheet.SheetName.Trim();
                if (sheetName == "Meta")
                {
                    ExcelLoader.LoadExcelSheet1<MetaConfig>(fileLocation, sheetName, AddMetaConfig);
                }
                else
                {
                    // The Meta sheet must come before any attribute sheet. An unmapped sheet name
                    // throws KeyNotFoundException, the catch below logs it, and no later sheets
                    // are loaded.
                    currentPersistentModel = sheetName_TO_PersistentModelName[sheetName];
                    // A fresh map replaces any earlier one for the same model, so two sheets
                    // mapped to one model keep only the second sheet's names.
                    attributeInfoByName[currentPersistentModel] = new Dictionary<string, Attributes>();


                    ExcelLoader.LoadExcelSheet1<Attributes>(fileLocation, sheetName, null,
                        AddAttributes);
                }
            }

            Log.Info("Loading DeprecatedAttributesCache completed with {0} attributes".FormatWith(deprecatedAttributes.Count));
        }
        catch (Exception ex)
        {
            Log.Error("Error while intialzing DeprecatedAttributesCache");
            Log.Exception(ex);
        }
    }


    public bool AddMetaConfig(MetaConfig metaConfig)
    {
        // Sheet names map to fully qualified names, e.g. model "Foo" becomes
        // AutomatedDataCollection.Constants.DynamicClassesNamespace + ".Foo".
        sheetName_TO_PersistentModelName[metaConfig.sheetName] = AutomatedDataCollection.Constants.DynamicClassesNamespace + "." + metaConfig.persistentModelName;
        // Returning true lets ExcelLoader go on to the next Meta row.
        return true;
    }

    public bool AddAttributes(Attributes attribute, Dictionary<string, object> metaProps)
    {
        attribute.persistentModel = currentPersistentModel;
        if (metaProps.ContainsKey("atttributeId") && metaProps["atttributeId"] != null)
        {
            // A non-null atttributeId column overrides the id already bound onto the object.
            attribute.attributeId = int.Parse(metaProps["atttributeId"].ToString());
        }

        attribute.attributeName = attribute.attributeName.Trim();
        if (metaProps.ContainsKey("globalReferenceId") && metaProps["globalReferenceId"] != null
                                                        && !metaProps["globalReferenceId"].ToString()
                                                            .IsNullOrEmpty())
        {
            // For example, "A, b" becomes ["a", "b"] after the lowercase and trim below.
            attribute.globalIdentifier =
                metaProps["globalReferenceId"].ToString().Split(',').ToList();
        }

        if (attribute.globalIdentifier != null)
        {
            attribute.globalIdentifier = attribute.globalIdentifier.ConvertAll(d => d.ToLower().Trim());
        }

        // The cast to long matches the dictionary's key type, and an id already present is not
        // overwritten.
        if (!deprecatedAttributes.ContainsKey((long)attribute.attributeId))
        {
            deprecatedAttributes[attribute.attributeId] = attribute;
        }

        // Dictionary.Add throws ArgumentException for a name already loaded for this model.
        attributeInfoByName[currentPersistentModel].Add(attribute.attributeName, attribute);
        return true;
    }

    public static Attributes GetDeprecatedAttributeInfo(string objectTypeName,
        string attributeName)
    {
        try
        {
            // An unknown model returns null; an unknown attribute name throws inside the try and
            // the catch also returns null.
            if (attributeInfoByName.ContainsKey(objectTypeName))
                return attributeInfoByName[objectTypeName][attributeName];
            return null;
        }
        catch
        {
            return null;
        }
    }

    public class MetaConfig
    {
        public string persistentModelName { get; set; }
        public string sheetName { get; set; }
    }
}
