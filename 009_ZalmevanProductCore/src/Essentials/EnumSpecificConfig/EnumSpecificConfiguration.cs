/*
 * Loads display settings for enums from spreadsheet sheets into two static dictionaries.
 * InitializeStyles must run first. It fills the "enumStyles" and "flagStyles" maps by id, and
 * LoadEnumSepcificConfig indexes those maps directly. InitializeCommonEnums and
 * InitializeO365Enums each read the "MasterSheet" of their file and store one EnumSpecificConfig
 * per row name, under the "common" or "o365Enums" group. Failures on single rows are logged and do
 * not stop the load.
 */
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.Common.Utils;
namespace Zalmevan.ProductCore.Essentials.EnumSpecificConfig
{
    public class EnumSpecificConfiguration
    {
        /// <summary>
        /// Style objects keyed first by "enumStyles" or "flagStyles", then by style id; values are
        /// stored as object and cast back on lookup.
        /// </summary>
        public static Dictionary<string, Dictionary<int, object>> styleConfigCache = new Dictionary<string, Dictionary<int, object>>();
        /// <summary>
        /// Enum configs keyed first by group ("common" or "o365Enums"), then by the trimmed row
        /// name.
        /// </summary>
        public static Dictionary<string, Dictionary<string, EnumSpecificConfig>> enumSepcificConfigCache = new Dictionary<string, Dictionary<string, EnumSpecificConfig>>();

        public static void InitializeStyles(string fileLocation)
        {
            try
            { 
                // Both style maps are replaced on every call, so reloading drops styles from the
                // previous load.
                styleConfigCache["enumStyles"] = new Dictionary<int, object>();
                styleConfigCache["flagStyles"] = new Dictionary<int, object>();
                ExcelLoader.LoadExcelSheet1(fileLocation, "enumStyles", (EnumStyles styleConfig) =>
                {
                    try
                    {
                        // The indexer is used, so a repeated id replaces the earlier row instead
                        // of failing.
                        styleConfigCache["enumStyles"][styleConfig.id] = styleConfig;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                        return false;
                    }
                });
                ExcelLoader.LoadExcelSheet1(fileLocation, "flagStyles", (FlagStyles styleConfig) =>
                {
                    try
                    {
                        styleConfigCache["flagStyles"][styleConfig.id] = styleConfig;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                        return false;
                    }
                });
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        public static void InitializeCommonEnums(string fileLocation)
        {
            try
            {
                ExcelLoader.LoadExcelSheet1(fileLocation, "MasterSheet", (Config commonEnumConfig) =>
                {
                    try
                    {
                        // The group is created on first use and never reset, so a second call
                        // keeps the earlier entries.
                        if (!enumSepcificConfigCache.ContainsKey("common"))
                        {
                            enumSepcificConfigCache["common"] = new Dictionary<string, EnumSpecificConfig>();
                        }
                        EnumSpecificConfig enumSpecConfig = LoadEnumSepcificConfig(commonEnumConfig);
                        // Add throws on a name already in the group, for example a second row
                        // "Status " that trims to "Status"; the catch logs it and the first entry
                        // is kept.
                        enumSepcificConfigCache["common"].Add(commonEnumConfig.name.Trim(), enumSpecConfig);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                        return false;
                    }
                });
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        public static void InitializeO365Enums(string fileLocation)
        {
            try
            {
                // Same flow as InitializeCommonEnums, but it fills the "o365Enums" group.
                ExcelLoader.LoadExcelSheet1(fileLocation, "MasterSheet", (Config o365EnumsConfig) =>
                {
                    try
                    {
                        if (!enumSepcificConfigCache.ContainsKey("o365Enums"))
                        {
                            enumSepcificConfigCache["o365Enums"] = new Dictionary<string, EnumSpecificConfig>();
                        }
                        EnumSpecificConfig enumSpecConfig = LoadEnumSepcificConfig(o365EnumsConfig);
                        enumSepcificConfigCache["o365Enums"].Add(o365EnumsConfig.name.Trim(), enumSpecConfig);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                        return false;
                    }
                });
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        /// <summary>
        /// Builds one config by looking up both style ids and copying the icon. If InitializeStyles
        /// has not run, the style-map lookup throws, and the catch returns an empty config with
        /// null styles.
        /// </summary>
        public static EnumSpecificConfig LoadEnumSepcificConfig(Config config)
        {
            try
            {
                EnumSpecificConfig enumSpecConfig = new EnumSpecificConfig();
                // A missing id leaves enumStyleConfig null.
                if(styleConfigCache["enumStyles"].ContainsKey(config.enumStyleId))
                {
                    enumSpecConfig.enumStyleConfig = (EnumStyles)styleConfigCache["enumStyles"][config.enumStyleId];
                }
                else if (config.enumStyleId > 0)
                {
                    Log.Error($"Style Id {config.enumStyleId} is not present in enumStyles styleConfig cache." 
                        + $"Check for styleId {config.enumStyleId} in enumStyles sheet of enumStyleConfig.xls.");
                }
                // Same rule as for enum styles: a missing id leaves flagStyleConfig null, and only
                // positive ids are logged.
                if (styleConfigCache["flagStyles"].ContainsKey(config.flagStyleId))
                {
                    enumSpecConfig.flagStyleConfig = (FlagStyles)styleConfigCache["flagStyles"][config.flagStyleId];
                }
                else if (config.flagStyleId > 0)
                {
                    Log.Error($"Style Id {config.flagStyleId} is not present in flagStyles of styleConfig cache."
                        + $"Check for styleId {config.flagStyleId} in flagStyles sheet of enumStyleConfig.xls.");
                }
                enumSpecConfig.icon = config.icon;
                return enumSpecConfig; // returning enum configuration object.
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            // Reached only after an exception, so callers always get an object, never null.
            return new EnumSpecificConfig();
        }
    }
    /// <summary>
    /// Display settings for one enum name: the matched enum and flag style rows, or null for either
    /// when not found, plus the icon from its row.
    /// </summary>
    public class EnumSpecificConfig
    {
        public EnumStyles enumStyleConfig { get; set; }
        public FlagStyles flagStyleConfig { get; set; }
        public string icon { get; set; }
    }
    public class EnumStyles
    {
        public int id { get; set; }
        public bool iconEnabled { get; set; }
        public bool nameEnabled { get; set; }
        public bool coloredIcon { get; set; }
        public bool coloredName { get; set; }
        public bool backgroundEnabled { get; set; }
        public bool borderEnabled { get; set; }
        public string customClass { get; set; }
    }
    public class FlagStyles
    {
        public int id { get; set; }
        public bool showEnabled { get; set; }
        public bool showDisabled { get; set; }
    }
    /// <summary>
    /// One row of "MasterSheet"; the style ids refer to the id columns of the style sheets.
    /// </summary>
    public class Config
    {
        public string name { get; set; }
        public int enumStyleId { get; set; }
        public int flagStyleId { get; set; }
        public string icon { get; set; }
    }
}
