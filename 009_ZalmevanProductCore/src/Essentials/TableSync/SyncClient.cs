/*
 * Collects rows from each table the sync settings enable, posts them as JSON to a remote sync
 * endpoint, and then acts on the result for each table. Sync loads the settings and closes
 * GetDataList<T> over each table's type by reflection, so every table's rows go into one
 * key-to-JSON dictionary that is posted once. For each key the server marks true, rows can be
 * deleted by the same criterion through DeleteUpdatedData<T>, and the table's synced time is
 * cached. The settings are unloaded after the try/catch, whether or not an exception was caught.
 */
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Collections.Generic;
using System.Reflection;
using Zalmevan.Common.Utils;
using Newtonsoft.Json;
using NHibernate.Criterion;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.TableSync.Config;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.Configurations;

namespace Zalmevan.ProductCore.Essentials.TableSync
{
    public class SyncClient
    {
        private static readonly string tableSyncEndpoint = WebSiteLink.licenseHost + "api/productSearch/update/v1/sync";
        /// <summary>
        /// Handles to the generic method definitions, which InvokeGenericMethod closes over a table
        /// type at run time. The lookup asks for public static methods, so making either method
        /// non-public or an instance method leaves its field null.
        /// </summary>
        public static readonly MethodInfo GetDataListMethodInfo = typeof(SyncClient).GetMethod(nameof(GetDataList), BindingFlags.Static | BindingFlags.Public);
        public static readonly MethodInfo DeleteUpdatedDataMethodInfo = typeof(SyncClient).GetMethod(nameof(DeleteUpdatedData), BindingFlags.Static | BindingFlags.Public);

        public static void Sync()
        {
            // Returns before the settings are loaded, so this path needs no unload.
            if (AppConfig.IsDevMode)
            {
                Log.Error("As product is in dev mode Table Sync Will not happen. You need to comment this check.");
                return;
            }
            Log.Info("Table Sync Started...");
            Config.TableSyncSettings.LoadSyncConfiguration();
            try
            {
                string[] keys = Config.TableSyncSettings.GetSyncTablesKeys();
                // Holds the SyncedTime read while the data is collected, keyed by table name; this
                // value is cached later, not the time of the post. Add throws if two enabled keys
                // share a table name, and the outer catch then ends the whole run.
                Dictionary<string, DateTime> syncTableInfo = new Dictionary<string, DateTime>();
                Dictionary<string, string> updateToResult = new Dictionary<string, string>();
                for (int i = 0; i < keys.Length; i++)
                {
                    TableSyncConfiguration config = Config.TableSyncSettings.GetTableSyncConfig(keys[i]);
                    if (config.SyncNow)
                    {
                        // The method is static, hence the null target. The callee fills the
                        // dictionary, and a key appears only when its query returned rows.
                        GenericUtil.InvokeGenericMethod(GetDataListMethodInfo, config.TableType, null, new object[] { keys[i], config.Criterion, updateToResult });
                        syncTableInfo.Add(config.TableName, config.SyncedTime);
                    }
                }
                // Zero means no table was enabled, or each enabled one returned no rows or failed
                // to load, so nothing is posted.
                if (updateToResult.Count != 0)
                {
                    Log.Info($"{updateToResult.Count} tables are ready to sync...");
                    string response = HttpUtil.Post(tableSyncEndpoint, postData: updateToResult);
                    if (response != null)
                    {
                        Log.Info("TableSync Response: " + response + ".");
                        Zalmevan.Configurations.Entities.ApiResponse webResponse = response.DeserializeFromJson<Zalmevan.Configurations.Entities.ApiResponse>();
                        // Only statusCode 1 counts as success; any other value logs the returned
                        // data and changes nothing locally.
                        if (webResponse.statusCode == 1)
                        {
                            // data is serialized and parsed again to get a key-to-bool map, e.g.
                            // {"key1": true, "key2": false}.
                            Dictionary<string, bool> syncResultTables = JsonConvert.DeserializeObject<Dictionary<string, bool>>(webResponse.data.ToJsonString());
                            for (int i = 0; i < keys.Length; i++)
                            {
                                TableSyncConfiguration config = Config.TableSyncSettings.GetTableSyncConfig(keys[i]);
                                // Tables missing from the reply or marked false keep their rows
                                // and their old cached time.
                                if (syncResultTables.ContainsKey(keys[i]) && syncResultTables[keys[i]])
                                {
                                    if (config.DeleteAfterSync)
                                    {
                                        GenericUtil.InvokeGenericMethod(DeleteUpdatedDataMethodInfo, config.TableType, null, new object[] { config.Criterion });
                                    }
                                    if (syncTableInfo.ContainsKey(config.TableName))
                                    {
                                        // The cache key is the prefix plus the table name, so
                                        // table X is stored under "LastAnalyticsSyncedTime-X".
                                        CacheManager.Put("LastAnalyticsSyncedTime-" + config.TableName, syncTableInfo[config.TableName], true);
                                        Log.Info($"Updated last synced time for {keys[i]} and lastSyncedTime is {syncTableInfo[config.TableName]}.");
                                    }
                                }
                            }
                            Log.Info("Table Sync work done.");
                        }
                        else
                        {
                            Log.Error("Error occurred on updating analytics sync, Response: " + webResponse.data.ToJsonString() + ".");
                        }
                    }
                    else
                    {
                        Log.Error($"Network is not there to sync tables.");
                    }
                }
                else
                {
                    Log.Info($"No data availble to sync...");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            Config.TableSyncSettings.UnLoadSyncConfig();
            Log.Info("Table Sync finished.");
        }

        /// <summary>
        /// Reads the T rows matching the criterion and, when there are any, adds their JSON under
        /// keyName. Errors are logged and swallowed so one table cannot stop the others; a
        /// duplicate keyName makes Add throw, and that table is skipped the same way.
        /// </summary>
        public static void GetDataList<T>(string keyName, ICriterion criterion, Dictionary<string, string> updateToResult) where T : class
        {
            try
            {
                Log.Info($"Getting the data for {typeof(T).Name} by criterion:{criterion}");
                var list = DBService.FetchDatabaseItems<T>(criterion, null, 1000).ToList();
                if (list != null && list.Count != 0)
                {
                    updateToResult.Add(keyName, list.ToJsonString());
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error occur while getting the data list.");
            }
        }

        /// <summary>
        /// Deletes every T row matching the criterion through a criteria query. Failures are logged
        /// and swallowed, so Sync still goes on to cache the table's synced time.
        /// </summary>
        public static void DeleteUpdatedData<T>(ICriterion criterion) where T : class
        {
            try
            {
                var session = DBService.GetSession(false).CreateCriteria<T>().Add(criterion);
                int deletedCount = session.Delete();
                Log.Info($"Deleted the synced data for {typeof(T).Name}, DataCount:{deletedCount}.");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error occur while deleting the updated data.");
            }
        }
    }
}
