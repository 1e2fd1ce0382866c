/*
 * Keeps the edition pack list aligned across a cache entry, a database table and a source, which
 * is either the registered spreadsheet files or a web endpoint. Initialize drives the flow:
 * UpdateEditionPacks asks GetEditionPacks for the list and then upserts each pack into the table
 * by uniqueId. GetEditionPacks uses the cached copy when it holds packs, otherwise calls
 * LoadEditionPacks to read the source, and writes the result back to the cache. File locations
 * must be registered before a non-cloud load, because LoadEditionPacks reads only what
 * DefaultEditionPackFileLocations holds at that moment.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zalmevan.ProductCore.Essentials.License
{
    public class GlobalEditionPacks
    {
        private static string GlobalEditionPacksCacheKey = "global-edition-packs";

        /// <summary>
        /// Set once Initialize has run; later calls without forcefulInit return at once.
        /// </summary>
        public static bool IsInitialized = false;
        /// <summary>
        /// Holds the instance last taken from or stored into the cache by GetEditionPacks.
        /// </summary>
        private static GlobalEditionPacks _this = null;

        public List<EditionPacks> EditionPacks { get; set; }

        /// <summary>
        /// Shared by all callers and read in order by LoadEditionPacks on every non-cloud load.
        /// </summary>
        public static List<string> DefaultEditionPackFileLocations = new List<string>();
        private GlobalEditionPacks()
        {
            EditionPacks = new List<EditionPacks>();
        }

        public static void RegisterDefaultEditionPackFileLocations(string FileLocation)
        {
            // Null and already registered locations are ignored, so a path registered twice is
            // read once; the log line below still runs for them.
            if(FileLocation != null && !DefaultEditionPackFileLocations.Contains(FileLocation))
            {
                DefaultEditionPackFileLocations.Add(FileLocation); ;
            }
            Log.Info("FileLocation registered : " + FileLocation);
        }
        public static void Initialize(bool forcefulInit = false,bool FromCloudDB = false)
        {
            if (IsInitialized && !forcefulInit)
            {
                return;
            }
            Log.Info("Started");
            UpdateEditionPacks(FromCloudDB);
            // The flag is set after the table update but before the default props and migration
            // steps, so a call back into Initialize from those steps without forcefulInit returns
            // at once.
            IsInitialized = true;
            LicenseManagement.LoadDefaultProps();
            Log.Info("Finished");
            LicenseMigrationHandler.Initialize(forcefulInit);
        }

        public static void UpdateEditionPacks(bool FromCloudDB = false)
        {
            try
            {
                
                // Existing rows are read here only to choose between a bulk insert and a per-pack
                // upsert.
                List<EditionPacks> packsFromTable = DBService.FetchDatabaseItems<EditionPacks>(null).ToList();
                List<EditionPacks> newEditionPacks = GetEditionPacks(FromCloudDB);

                // With an empty table, every pack is inserted without a lookup.
                if (packsFromTable.Count() == 0)
                {

                    foreach (EditionPacks obj in newEditionPacks)
                    {
                        DBService.Insert(obj);
                    }
                    Log.Info($"Edition packs inserted Successfully -> {newEditionPacks.Count()} packs inserted!");
                }
                else
                {
                    // Otherwise each pack is looked up by uniqueId and then updated or inserted,
                    // and stored rows whose uniqueId is absent from the new list are kept.
                    // Example: 3 stored rows and 5 packs, 2 of them new, give 3 updates and 2
                    // inserts.
                    foreach (EditionPacks packObj in newEditionPacks)
                    {
                        var restriction = Restrictions.Eq("uniqueId", packObj.uniqueId);
                        EditionPacks packItem = DBService.FetchDatabaseFirstItem<EditionPacks>(restriction);
                        if (packItem != null)
                        {

                            DBService.Update(packObj, true);
                        }
                        else
                        {
                            DBService.Insert(packObj);
                        }
                    }
                    Log.Info($"Edition packs insertd & updated -> ({newEditionPacks.Count()} : {packsFromTable.Count()}) packs loaded!");
                }

                Log.Info($"Edition packs loaded & updated Successfully -> {newEditionPacks.Count()} packs loaded!");
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so Initialize still marks itself initialized
                // after a failed update.
                Log.Exception(ex, "Error while loading editionPacks");
            }
        }

        public static List<EditionPacks> GetEditionPacks(bool FromCloudDB = false)
        {
            List<EditionPacks> editionPacks = new List<EditionPacks>();
            try
            {
                if (!CacheManager.GetInitializationStatus())
                {
                    // When the cache isn't initialized, nothing is loaded and the list stays
                    // empty.
                    Log.Error("CacheManager is not yet initialized");
                }
                else
                {
                    object cachedEdition = CacheManager.Get(GlobalEditionPacksCacheKey);
                    if (cachedEdition != null)
                    {
                        _this = (GlobalEditionPacks)cachedEdition;
                    }
                    else
                    {
                        _this = new GlobalEditionPacks();
                    }
                    // A cached instance that holds packs wins over the source, while an empty or
                    // missing one causes a fresh load. Changes in the files are therefore seen
                    // only after the cache entry is removed, as ClearAndReloadPacks does.
                    if (_this.EditionPacks.Count() > 0)
                    {
                        editionPacks = _this.EditionPacks;
                    }
                    else
                    {
                        editionPacks = LoadEditionPacks(FromCloudDB);
                    }
                }
                // Written back even when taken from the cache, which refreshes the entry with the
                // same list.
                _this.EditionPacks = editionPacks;
                SetCache(_this);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error while getting Edition packs");
            }
            return editionPacks;
        }
        public static List<EditionPacks> LoadEditionPacks(bool FromCloudDB = false)
        {
            List<EditionPacks> packsList = new List<EditionPacks>();
            try
            {
                Log.Info($"registered locations : {DefaultEditionPackFileLocations.ToJsonString()} - cloudDb : {FromCloudDB}");
                // Cloud mode posts to the license host's edition pack endpoint and deserializes
                // the reply as a JSON list of packs; an empty reply leaves the list empty.
                if (FromCloudDB)
                {
                    string EditionResultJsonPosted = HttpUtil.Post(WebSiteLink.licenseHost + "api/license/website/v3/getEditionPacks");
                    if (!EditionResultJsonPosted.IsNullOrEmpty())
                    {
                        packsList = EditionResultJsonPosted.DeserializeFromJson<List<EditionPacks>>();
                    }
                }
                else
                {
                    // File mode appends packs from every registered location into one list in
                    // registration order; with no locations registered, the list stays empty.
                    if (DefaultEditionPackFileLocations.Count > 0)
                    {
                        foreach (string FileLocation in DefaultEditionPackFileLocations)
                        {
                            LoadEditionPacksFromExcel(FileLocation, packsList);
                        }
                    }
                }
                Log.Info("Load License Edition in xls and store cache and table Done!");
            }
            catch (Exception ex)
            {
                // An exception stops the load, but packs already appended are still returned.
                Log.Exception(ex, "Error while getting Edition packs");
            }
            return packsList;
        }

        public static void SetCache(GlobalEditionPacks editionPacks)
        {
            try
            {
                CacheManager.Put(GlobalEditionPacksCacheKey, editionPacks);
                Log.Info("EditionPacks Cache updated!");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error while updating ediionPacks Cache!");
            }
        }

        public static void LoadEditionPacksFromExcel(string FileLocation, List<EditionPacks> packsList)
        {
            Log.Info("LoadEditionPacksFromExcel started... ");
            Log.Info("EditionPack Excel Path:" + FileLocation);
            // Rows come from the sheet named "defaultEditionPacks" and are appended to the
            // caller's list, so several files accumulate into one list.
            ExcelLoader.LoadExcelSheet1<EditionPacks>(FileLocation, "defaultEditionPacks", null, (packs, props) => 
            {
                try
                {
                    packsList.Add(packs);
                }
                catch (Exception e)
                {
                    // A failing add is logged, and the remaining rows are still processed.
                    Log.Exception(e);
                }
                return false;
            });
            Log.Info("Load License Edition in xls is Done!");
        }

        /// <summary>
        /// Order matters: the table and the cache entry are both cleared before a forced
        /// Initialize, so GetEditionPacks finds no cached packs, reloads from the source, and
        /// UpdateEditionPacks takes the bulk-insert path. Returns false only if one of these calls
        /// throws; errors that the update steps log themselves don't reach here.
        /// </summary>
        public static bool ClearAndReloadPacks(bool fromCloudDB)
        {
            try
            {

                DBService.TruncateTable("license_edition_packs");
                // Same key as GlobalEditionPacksCacheKey.
                CacheManager.Delete("global-edition-packs");
                Initialize(true, fromCloudDB);
                Log.Info("License-edition-packs table and cache cleared reloaded.");
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Builds one update set for the "defaultEditionPacks" sheet from every public instance
        /// property of packObj and passes it, with a file path, to ExcelUtil.XlsUpdate.
        /// </summary>
        public static bool updateEditionPacksToXL(EditionPacks packObj,bool isExistingPack)
        {
            Dictionary<string, List<RowColumnData>> dataCollection = new Dictionary<string, List<RowColumnData>>();
            dataCollection["defaultEditionPacks"] = new List<RowColumnData>();
            List<string> updatedRowColumns = new List<string>();
            try
            {
                PropertyInfo[] propArray = typeof(EditionPacks).GetProperties(BindingFlags.Instance | BindingFlags.Public);
                //loop through the properties 
                foreach (PropertyInfo prop in propArray)
                {
                    string propName = prop.Name;
                    // Each entry pairs the packId column and its value with one property name and
                    // that property's current value.
                    RowColumnData columnData = new RowColumnData("packId", packObj.packId, prop.Name, prop.GetValue(packObj), true);
                    // Properties whose update value is null are left out of the set.
                    if (columnData.updateColumnValue != null)
                    {
                        dataCollection["defaultEditionPacks"].Add(columnData);
                    }
                }
                string fileLocation = "E:\\product-one\\productone\\resources\\config\\essentials/licenseEditionPacks.xls";
                updatedRowColumns = ExcelUtil.XlsUpdate(fileLocation, dataCollection);
            }
            catch(Exception e)
            {
                // Errors are logged, and updatedRowColumns stays empty.
                Log.Info($"{e} error occured while updating xls for editions");
            }
            if (updatedRowColumns.Count > 0)
            {
                return false;
            }
            return true;
            
        }
    }
}
