/*
 * Receives serialized table data keyed by sync name and writes it to the database. Sync walks the
 * configured keys and skips any that are missing from the input. For each remaining key it starts
 * a task that uses reflection to call the public static method named by the config's SyncMethod,
 * closed over the config's table type, with that key's JSON. Immediate-sync tasks are awaited and
 * their results reported, while async tasks are reported true as soon as they start.
 * AddOrUpdateData groups rows by product, feature and date and, for each group under a per-type
 * lock, merges matching stored rows and inserts the rest; AddData inserts everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Essentials.TableSync.Config;
using Zalmevan.ProductCore.Persistence;
using System.Threading.Tasks;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Essentials.FeatureAnalytics;
using Microsoft.AspNetCore.SignalR;

namespace Zalmevan.ProductCore.Essentials.TableSync
{
    public class SyncServer
    {
        #region Sync
        public static ApiResponse Sync(Dictionary<string, string> allData)
        {
            // Input keys that are not configured are never visited, so their data is ignored.
            var syncKeys = Config.TableSyncSettings.GetSyncTablesKeys();
            var resultResponse = new Dictionary<string, bool>();
            var immediateTaskList = new Dictionary<string, Task<bool>>();
            try
            {
                foreach (var keyName in syncKeys)
                {
                    if (!allData.ContainsKey(keyName))
                    {
                        continue;
                    }

                    var syncConfig = Config.TableSyncSettings.GetTableSyncConfig(keyName);
                    if(syncConfig.SyncType == SyncType.ImmediateSync)
                    {
                        // The method is found by the enum value's name, so each SyncMethod member
                        // must match a public static generic method of this class that takes one
                        // string and returns bool. The lambda captures per-iteration variables, so
                        // each task sees its own key and config.
                        var t = Task.Factory.StartNew(() => (bool)GenericUtil.InvokeGenericMethod(typeof(SyncServer).GetMethod($"{syncConfig.SyncMethod}", BindingFlags.Public | BindingFlags.Static), syncConfig.TableType, null, allData[keyName]));
                        immediateTaskList.Add(keyName, t);
                    }
                    else if(syncConfig.SyncType == SyncType.Async)
                    {
                        Task.Factory.StartNew(() =>
                        {
                            GenericUtil.InvokeGenericMethod(typeof(SyncServer).GetMethod($"{syncConfig.SyncMethod}", BindingFlags.Public | BindingFlags.Static), syncConfig.TableType, null, allData[keyName]);
                        });
                        // Reported true once the task starts. Its actual result and any exception
                        // it throws never reach this method.
                        resultResponse[keyName] = true;
                    }
                }

                if(immediateTaskList.Count > 0)
                {
                    var taskArray = immediateTaskList.Values.ToArray();
                    Log.Info($"Waiting for immediate sync to complete, ImmediateTask count:{taskArray.Count()}");
                    // If any immediate task faults, WaitAll throws AggregateException. The catch
                    // then returns an error response carrying whatever results were already
                    // recorded, such as the async keys.
                    Task.WaitAll(taskArray);
                    foreach (var taskKey in immediateTaskList.Keys)
                        resultResponse[taskKey] = immediateTaskList[taskKey].Result;
                    Log.Info("Immediate sync completed, Response:" + immediateTaskList.Values.ToJsonString(true));
                }
                
                Log.Info("Tables successfully synced...");
                return ApiResponse.Success("Successfully synced ", resultResponse);
            }
            catch (Exception e)
            {
                Log.Exception(e, "Error occur while syncing local table to cloud.");
                // Even on failure, the partial per-key results are returned to the caller.
                return ApiResponse.Error("Failed to sync", resultResponse);
            }
        }
        #endregion


        #region AddOrUpdateData

        // Dictionary to hold a lock object for each type of object
        private static readonly Dictionary<Type, object> lockObjectsForTypes = new Dictionary<Type, object>();

        // Method to get or create a lock object for a specific type
        private static object GetLockObject<T>() where T : class
        {
            object lockObjectForType = null;

            // The dictionary itself is the lock while entries are created, so concurrent callers
            // asking for the same type always get the same lock object.
            lock (lockObjectsForTypes)
            {
                if (!lockObjectsForTypes.TryGetValue(typeof(T), out lockObjectForType))
                {
                    lockObjectForType = new object();
                    lockObjectsForTypes[typeof(T)] = lockObjectForType;
                }
            }

            return lockObjectForType;
        }

        public static bool AddOrUpdateData<T>(string json) where T : class
        {
            try
            {
                // Rows are handled as ISyncTable, so T must implement it. Otherwise the cast gives
                // null, the property access throws, and the method returns false.
                var syncTableObjects = json.DeserializeFromJson<List<T>>();
                // Group the list of T by productname, feature, date of syncobject combination
                var groupedItems = new Dictionary<string, List<ISyncTable>>();

                foreach (var item in syncTableObjects)
                {
                    var syncObj = item as ISyncTable;

                    // The key joins product name, feature name and the date's string form with no
                    // separator. For example, two rows with product P, feature F and the same date
                    // fall into one group, and that group is queried once.
                    if (groupedItems.TryGetValue($"{syncObj.productName}{syncObj.featureName}{syncObj.date.ToString()}", out var group))
                    {
                        group.Add(syncObj);
                    }
                    else
                    {
                        group = new List<ISyncTable>();
                        group.Add(syncObj);
                        groupedItems.Add($"{syncObj.productName}{syncObj.featureName}{syncObj.date.ToString()}", group);
                    }
                }

                // A single session is used for every group in this call.
                using (var session = DBService.GetSession())
                {
                    foreach (var item in groupedItems.Keys)
                    {
                        var groupedData = groupedItems[item];
                        // The first row supplies the product, feature and date for the query;
                        // every row in the group shares these values.
                        var syncobj= groupedData.First();

                        // Get the lock object for the specified type
                        var lockObjectForType = GetLockObject<T>();

                        // Lock the shared resource for the specific type only in this critical section
                        lock (lockObjectForType)
                        {
                            // Inside the per-type lock, the lookup and the writes for the same T
                            // do not interleave across concurrent syncs in this process. As a
                            // result, two calls cannot both miss a row and insert it twice.
                            var mapperResults = session.CreateCriteria<T>()
                            .Add(Restrictions.Eq("productName", syncobj.productName))
                            .Add(Restrictions.Eq("featureName", syncobj.featureName))
                            .Add(Restrictions.Eq("date", syncobj.date))
                            .List<T>();

                            if (mapperResults != null && mapperResults.Count > 0)
                            {
                                var updateRows = new List<ISyncTable>();
                                var insertRows = new List<ISyncTable>();

                                foreach (var syncTableObject in groupedData)
                                {
                                    // Finds the stored row matching this incoming row. If one
                                    // exists, it is merged in place and written back as an update.
                                    var mapper = syncTableObject.IsExistsInTable<T>(syncTableObject, mapperResults);
                                    if (mapper != null)
                                    {
                                        mapper.Merge(syncTableObject);
                                        updateRows.Add(mapper);
                                        Log.Info($"{typeof(T).Name} Update " + mapper.ToJsonString());
                                    }
                                    else
                                    {
                                        insertRows.Add(syncTableObject);
                                        Log.Info($"{typeof(T).Name} Insert " + syncTableObject.ToJsonString());
                                    }
                                }

                                if (insertRows.Count > 0)
                                {
                                    // Inserts and updates are sent as separate bulk calls, and
                                    // only the update call passes true.
                                    DBService.BulkInsertOrUpdate(insertRows);
                                }
                                if (updateRows.Count > 0) 
                                { 
                                    DBService.BulkInsertOrUpdate(updateRows, true); 
                                }
                            }
                            else
                            {
                                Log.Info($"{typeof(T).Name} bulkInsertion " + groupedData.ToJsonString());
                                // With no stored rows for this product, feature and date, the
                                // whole group is inserted as it is.
                                DBService.BulkInsertOrUpdate(groupedData);
                            }
                        }
                    }
                }
            }
            catch (Exception e) 
            {
                Log.Exception(e);
                // An exception in any group stops processing of the groups that remain and reports
                // false.
                return false;
            }

            return true;
        }
        #endregion

        #region AddData
        public static bool AddData<T>(string data) where T: class
        {
            try
            {
                // AddData does no grouping or lookup: every deserialized row is bulk-inserted and
                // the count is logged.
                var mapperObjects = data.DeserializeFromJson<List<T>>();

                DBService.BulkInsert(mapperObjects);

                Log.Info($"Data synced from local to cloud for {typeof(T).Name}, Synced Data Count:{mapperObjects.Count}");
                return true;
            }
            catch(Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
        #endregion
    }
}
