/*
 * Loads the quick-card layout from an Excel workbook into static lookup tables. Initialize first
 * reads the "Meta" sheet into AttributesMetaInfo, keyed by sheet name. It then loads every other
 * sheet and passes each row to prepare. The static sheetName tells prepare which sheet the current
 * row came from, so the sheets must load one after another. prepare indexes each row by mode,
 * attribute name and priority, and also by position, and it records non-optional positions; rows
 * from sheets that Meta does not list only cause a warning.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using NPOI.HSSF.UserModel;


namespace Zalmevan.ProductCore.Essentials.QuickCard.Configuration;

public static class QuickCardConfigCache
{
    /// <summary>
    /// Mode, then attribute name, then priority, then the configs at that priority in load order.
    /// </summary>
    public static Dictionary<QvModes, Dictionary<string, Dictionary<int, List<QuickCardConfig>>>> quickViewCard = new();
    /// <summary>
    /// Attribute name mapped to position and its single config.
    /// </summary>
    public static Dictionary<string, Dictionary<int, QuickCardConfig>> quickViewCardByPosition = new();
    /// <summary>
    /// Positions of rows that are not optional, per attribute, in load order.
    /// </summary>
    public static Dictionary<string, List<int>> cardsNonOptionalPositionalPositions = new();

    /// <summary>
    /// Keyed by each Meta row's SheetName.
    /// </summary>
    public static Dictionary<string, QvCardMeta> AttributesMetaInfo = new();
    
    /// <summary>
    /// Holds the sheet being loaded; prepare reads it, so it must be set before each sheet's rows
    /// arrive.
    /// </summary>
    public static string sheetName = "";

    public static void Initialize(string fileLocation)
    {
        try
        {
            ExcelUtil excelUtil = new ExcelUtil(fileLocation);
            HSSFWorkbook workBook = excelUtil.getExcelWorkBook();

            ExcelLoader.LoadExcelSheet1<QvCardMeta>(fileLocation, "Meta", attributeMetaInfo =>
            {
                // When Meta has repeated rows for a sheet name, the first one wins.
                if (AttributesMetaInfo.NotContainsKey(attributeMetaInfo.SheetName)) AttributesMetaInfo.Add(attributeMetaInfo.SheetName, attributeMetaInfo);
                return true;
            });

            for (int fCount = 0; fCount < workBook.NumberOfSheets; fCount++)
            {
                sheetName = workBook.GetSheetAt(fCount)?.SheetName;
                if (sheetName == "Meta") continue;
                
                // Meta is skipped here because it was already loaded with a different row shape.
                ExcelLoader.LoadExcelSheet1<QuickCardConfig>(fileLocation, sheetName, prepare);

            }
        }
        catch (Exception ex)
        {
            // An exception stops the remaining sheets from loading; whatever was already indexed
            // stays.
            Log.Exception(ex);
        }
    }

    private static bool prepare(QuickCardConfig cardConfig)
    {
        try
        {
            var attrName = sheetName;
            if (AttributesMetaInfo.ContainsKey(sheetName))
            {
                // Tables are keyed by FullName when it is set: a sheet "Emp" with FullName
                // "Employee" is stored under "Employee".
                attrName = AttributesMetaInfo[sheetName].FullName ?? sheetName;
                // When no modes are listed, the row goes under List only.
                var modes = AttributesMetaInfo[sheetName].Modes != null ? AttributesMetaInfo[sheetName].Modes : new List<QvModes> { QvModes.List };
                foreach (var mode in modes)
                {
                    if (quickViewCard.NotContainsKey(mode))
                    {
                        quickViewCard.Add(mode, new Dictionary<string, Dictionary<int, List<QuickCardConfig>>>());
                    }

                    if (quickViewCard[mode].ContainsKey(attrName))
                    {
                        if (quickViewCard[mode][attrName].ContainsKey(cardConfig.priority))
                        {
                            quickViewCard[mode][attrName][cardConfig.priority].Add(cardConfig);
                        }
                        else
                        {
                            quickViewCard[mode][attrName].Add(cardConfig.priority, new List<QuickCardConfig> { cardConfig });
                        }
                    }
                    else
                    {
                        quickViewCard[mode].Add(attrName, new Dictionary<int, List<QuickCardConfig>> { { cardConfig.priority, new List<QuickCardConfig> { cardConfig } } });
                    }

                    if (quickViewCardByPosition.NotContainsKey(attrName))
                    {
                        quickViewCardByPosition.Add(attrName, new Dictionary<int, QuickCardConfig>());
                    }

                    if (cardsNonOptionalPositionalPositions.NotContainsKey(attrName))
                    {
                        cardsNonOptionalPositionalPositions.Add(attrName, new List<int>());
                    }

                    // Dictionary.Add throws on a repeated position; this runs once per mode, so
                    // a row already indexed by position under an earlier mode is skipped here.
                    if (quickViewCardByPosition[attrName].TryGetValue(cardConfig.position, out var indexedConfig) && ReferenceEquals(indexedConfig, cardConfig)) continue;
                    // If a different row already holds this position, Add throws; the catch below
                    // logs it with the sheet name and returns false.
                    quickViewCardByPosition[attrName].Add(cardConfig.position, cardConfig);

                    // This is reached once per row, since the check above skips later modes, so
                    // each position is listed only once.
                    if (!cardConfig.isOptional)
                    {
                        cardsNonOptionalPositionalPositions[attrName].Add(cardConfig.position);
                    }

                    // With no allowed types, associations are always denied, and photos are also
                    // denied above priority 1: a priority-2 row ends with deniedType
                    // ["association", "photo"].
                    if (!cardConfig.allowedType.Any())
                    {
                        cardConfig.deniedType.Add("association");
                        if (cardConfig.priority > 1)
                        {
                            cardConfig.deniedType.Add("photo");
                        }
                    }
                }
            }
            else
            {
                // Rows from a sheet that Meta does not list are not indexed at all.
                Log.Warn("QuickCardConfig: Sheet '" + sheetName + "' not found in meta sheet.");
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex, "Sheet name : " + sheetName.ToJsonString());
        }
        
        // False is returned only after an exception; rows that are skipped or indexed both return
        // true.
        return false;
    }
    
    
}
