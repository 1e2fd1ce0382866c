namespace Zalmevan.ProductCore.Essentials.License;

using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.ExcelToTable;

public class ModuleItems
{
    public static bool isInitialized = false;
    public static Dictionary<string, ModuleItem> AllModuleItems = new Dictionary<string, ModuleItem>();

    public ModuleItems()
    {
        ;
    }

    /// <summary>
    /// Initializes the addiitional features by loading all module items from an xls file.
    /// </summary>
    public static void initialize()
    {
        Log.Info("addfeatures preparation started");
        LoadAdditionalFeatureFromxls();
        // Set after loading returns, even when some module sheets failed and were only logged.
        isInitialized = true;
    }

    /// <summary>
    /// loads module items from the xls file and adds them to AllModuleItems
    /// </summary>
    public static void LoadAdditionalFeatureFromxls()
    {
        // Items are collected into a local dictionary and assigned only after the whole sheet is
        // read, so readers of AllModuleItems see either the old set or the complete new one.
        Dictionary<string, ModuleItem> allModuleItems = new Dictionary<string, ModuleItem>();

        string fileLocation = Plugin.Essentials.configDirectory + "/moduleItemConfig.xls";
        ExcelLoader.LoadExcelSheet1<ModuleItem>(fileLocation, "moduleItems", null, (entry, props) =>
        {
            // Child sheets are loaded before the item is added; errors inside are caught and
            // logged, so one bad child sheet does not stop the top-level load.
            addModuleItem(entry, fileLocation);
            // Add throws on a duplicate name; because it sits inside the loader callback, how a
            // repeated name is handled depends on ExcelLoader.
            allModuleItems.Add(entry.name, entry);
            return true;
        });

        AllModuleItems = allModuleItems;
    }

    /// <summary>
    /// Adds a module item to the list of all module items.
    /// </summary>
    /// <param name="moduleItem">The module item to add.</param>
    /// <param name="fileLocation">The file location of the module item.</param>
    public static void addModuleItem(ModuleItem moduleItem, string fileLocation)
    {
        try
        {
            LoadModules(moduleItem, fileLocation);

        }
        catch (Exception e)
        {
            Log.Info($"Error occured during loading additonalFeatures{e}");

        }

    }


    /// <summary>
    /// Loads modules from an Excel file and adds them to the specified module item.
    /// </summary>
    /// <param name="moduleItem">The module item to load modules into.</param>
    /// <param name="fileLocation">The file location of the Excel file.</param>
    public static void LoadModules(ModuleItem moduleItem, string fileLocation)
    {
        Log.Info("preparation check staterd for module" + moduleItem.name);


        // Only items flagged hasModules read a sheet named after the item; each row in it may
        // itself have modules, so the load recurses through the sheets.
        if (moduleItem.hasModules)
        {
            Log.Info("preparation staterd for module" + moduleItem.name);
            if (moduleItem.modules == null)
            {
                Log.Info("modules is null");
            }

            try
            {
                ExcelLoader.LoadExcelSheet1<ModuleItem>(fileLocation, moduleItem.name, null, (entry, props) =>
                {
                    try
                    {
                        // Rows are keyed by id and the first row with a given id wins; later
                        // duplicates are skipped. A null modules dictionary throws here and is
                        // logged per row, after the earlier null check only logged.
                        if (!moduleItem.modules.ContainsKey(entry.id))
                        {
                            // The child's own subtree is loaded before it is attached; a sheet
                            // that refers back to an ancestor would recurse without end.
                            LoadModules(entry, fileLocation);
                            moduleItem.modules.Add(entry.id, entry);
                        }
                    }
                    catch (Exception)
                    {

                        Log.Info($"Error in sheet '{moduleItem.name}' for module ID '{entry?.id}'");
                    }

                    return true;
                });
            }
            catch (Exception e)
            {
                Log.Info($"Error occured during loading additonalFeatures{e}");
            }
        }

    }

    /// <summary>
    /// Returns a dictionary of all module items.
    /// </summary>
    /// <returns>A dictionary of all module items, where the key is the module name and the value is the ModuleItem object.</returns>
    public static Dictionary<string, ModuleItem> getAllModuleItems()
    {
        return AllModuleItems;
    }

}




/// <summary>
/// Represents a module item.
/// </summary>
public class ModuleItem
{
    /// <summary>
    /// Gets or sets the name of the module item.
    /// </summary>
    public string name { get; set; }

    /// <summary>
    /// Gets or sets the ID of the module item.
    /// </summary>
    public string id { get; set; }

    /// <summary>
    /// Gets or sets the dictionary of modules associated with the module item.
    /// </summary>
    public Dictionary<string, ModuleItem> modules { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the module item has modules.
    /// </summary>
    public bool hasModules { get; set; }

    /// <summary>
    /// Gets or sets the display name of the module item.
    /// </summary>
    public string displayName { get; set; }

    /// <summary>
    /// Initializes a new instance of the ModuleItem class.
    /// </summary>
    public ModuleItem()
    {
        modules = new Dictionary<string, ModuleItem>();
    }

}
