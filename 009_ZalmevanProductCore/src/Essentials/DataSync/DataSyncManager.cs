/*
 * Holds in-memory sync stores keyed by store id, each a StoreManager with per-container data, next
 * to ContainerVersionManager, which keeps each store's latest version per container. update writes
 * an object through the store's StoreManager and records the version it returns. getDiff and
 * syncStore read those versions to answer client pulls, with either the objects changed since the
 * client's versions or every object. Both filter each object through its InvokeCanPush check for a
 * profile. A store must be registered with createStore before update, get or remove can reach it.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.CustomDataStructures;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Delegation;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.DataSync
{
    public class DataSyncManager
    {
        /// <summary>
        /// Shared by all callers; createStore and removeStore keep it in step with storeConfig.
        /// </summary>
        private static Dictionary<int,StoreManager> stores = new Dictionary<int, StoreManager>();
        public static Dictionary<int, StoreConfiguration> storeConfig = new Dictionary<int, StoreConfiguration>();

        /// <summary>
        /// Object id of the marker entry getDiff returns when a store's version moved but no
        /// visible object changed.
        /// </summary>
        private static string VERSION_UPDATE_ID = "9000000009532725631";
        
        /// <summary>
        /// Returns false and changes nothing when the id is already registered. maxSize goes into
        /// the store's StoreConfiguration.
        /// </summary>
        public static bool createStore(int storeId, int maxSize)
        {
            if (stores.ContainsKey(storeId))
            {
                return false;
            }
            StoreManager CacheStore = new StoreManager();
            storeConfig.Add(storeId, new StoreConfiguration(maxSize));
            stores.Add(storeId, CacheStore);
            return true;
        }
        public static bool removeStore(int storeId)
        {
            if (stores.ContainsKey(storeId))
            {
                storeConfig.Remove(storeId);
                stores.Remove(storeId);
                return true;
            }
            return false;
        }

        public static Dictionary<int, StoreConfiguration> getStoreConfigs() {
            return storeConfig;
        }
        /// <summary>
        /// For each store the client names, returns the objects changed after the client's version
        /// up to the server's, keyed by object id. Stores the server lacks, or whose versions are
        /// equal, are left out. Visibility is checked against the impersonated account when
        /// impersonation is set, otherwise against the current user. An exception is logged and
        /// whatever was gathered so far is returned.
        /// </summary>
        public static Dictionary<int, Dictionary<string, object>> getDiff(string containerId,
            Dictionary<int, long> clientVersionIds) {
            Dictionary<int, Dictionary<string, object>> diff = new Dictionary<int, Dictionary<string, object>>();
            Dictionary<int, long> serverVersionIds = ContainerVersionManager.get(containerId);
            
            try {
                DelegationContext delegationContext = DelegationContext.GetCurrentContext();
                long profileId = delegationContext.impersonation.isSet
                    ? delegationContext.impersonation.accountId
                    : delegationContext.userId;
                
                foreach (var storeType in clientVersionIds.Keys) {
                    long clientVersionId = clientVersionIds[storeType];
                    if (serverVersionIds.ContainsKey(storeType)) {
                        long serverVersionId = serverVersionIds[storeType];
                        if (clientVersionId == serverVersionId) {
                            continue;
                        }
                        if (stores.ContainsKey(storeType)) {
                            diff.Add(storeType, new Dictionary<string, object>());
                            SyncObjectWrapper storeData = stores[storeType].get(containerId);
                            // Client 5, server 8: versions 6, 7 and 8 are scanned. Client -5,
                            // server 8: the start is clamped to 0. Client 10, server 8: the start
                            // is 9, the loop does nothing, and only the marker below is returned.
                            long firstVersionId = clientVersionId < serverVersionId
                                ? System.Math.Max(clientVersionId + 1, 0L)
                                : serverVersionId + 1;
                            for (long i = firstVersionId; i <= serverVersionId; i++) {
                                // changeLog maps a version to the object changed at it; versions
                                // with no entry are skipped.
                                if (storeData.changeLog.ContainsKey(i)) {
                                    string objectId = storeData.changeLog[i];
                                    if (storeData.syncObjects[objectId].InvokeCanPush(profileId))
                                        diff[storeType].Add(objectId, storeData.syncObjects[objectId]);
                                }
                            }

                            // When nothing visible changed, a marker carrying the server version
                            // and no data is still returned, so the client can move its version
                            // forward.
                            if (diff[storeType].Count == 0) {
                                var newObj = new SyncObject(null, serverVersionId, false);
                                diff[storeType].Add(VERSION_UPDATE_ID, newObj);
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex) {
                Log.Exception(ex, $"{containerId} {JsonConvert.SerializeObject(clientVersionIds)}");
            }
            
            return diff;
        }

        /// <summary>
        /// Used only for full sync
        /// </summary>
        public static Dictionary<long, Dictionary<string, SyncObject>> syncStore(string containerId, Dictionary<int, long> clientVersionIds) {
            
            // Returns every object the caller may see in each store that both the client names and
            // the server has. Only the keys of clientVersionIds are used here, not the version
            // values.
            Dictionary<int, long> serverVersionIds = ContainerVersionManager.get(containerId);
            Dictionary<long, Dictionary<string, SyncObject>> diff = new Dictionary<long, Dictionary<string, SyncObject>>();
            

            try {
                DelegationContext delegationContext = DelegationContext.GetCurrentContext();
                long profileId = delegationContext.userId;
                long fetchActStoreProfile = delegationContext.impersonation.isSet
                    ? delegationContext.impersonation.accountId
                    : profileId;
                
                foreach (int storeType in new List<int>(clientVersionIds.Keys)) {
                    
                    if (!serverVersionIds.ContainsKey(storeType)) continue;
                    
                    long serverVersionId = serverVersionIds[storeType];
                    if (!stores.ContainsKey(storeType)) continue;
                    
                    diff.Add(storeType, new Dictionary<string, SyncObject>());
                    SyncObjectWrapper storeData = stores[storeType].get(containerId);
                    
                    
                    // Store 6 is read only through its per-profile index: objects filed under
                    // profile 0 and under the effective profile (the impersonated account if set),
                    // each checked against that effective profile. Other stores return all their
                    // objects, checked against the logged-in user id rather than the impersonated
                    // account.
                    if (storeType == 6)
                    {
                        // The set drops the duplicate when the effective profile is itself 0.
                        HashSet<long> profileIds = new HashSet<long>() { 0, fetchActStoreProfile };

                        foreach (long id in profileIds)
                        {
                            if (storeData.syncObjIdsByProfileId.TryGetValue(id, out var applicableObjectIds))
                            {
                                ProcessApplicableObjects(diff, applicableObjectIds, storeData, fetchActStoreProfile, storeType);
                            }
                        }

                    } else {
                        ProcessApplicableObjects(diff, storeData.syncObjects.Keys, storeData, profileId, storeType);
                    }
                    
                }
            }
            catch (System.Exception ex) {
                Log.Exception(ex, $"containerId={containerId} clientVersionId={JsonConvert.SerializeObject(clientVersionIds)}");
            }
            return diff;
        }
        
        /// <summary>
        /// Adds each listed id that has an object and passes InvokeCanPush for profileId. An id
        /// with no object is skipped, and an exception on one object is logged without stopping the
        /// rest.
        /// </summary>
        private static void ProcessApplicableObjects(Dictionary<long, Dictionary<string, SyncObject>> diff, IEnumerable<string> applicableObjectIds, SyncObjectWrapper clientData, long profileId, int storeType)
        {
            foreach (var objectId in applicableObjectIds)
            {
                try
                {
                    if (clientData.syncObjects.TryGetValue(objectId, out var syncObject) && syncObject.InvokeCanPush(profileId))
                    {
                        diff[storeType].Add(objectId, syncObject);
                    }
                }
                catch (System.Exception ex)
                {
                    Log.Exception(ex, $"Error processing objectId: {objectId} for storeType: {storeType} and profileId: {profileId}");
                }
            }
        }

        /// <summary>
        /// Method to perform data store update
        /// </summary>
        public static long update(string containerId, int storeId, IDataSyncObject value, bool isInitialization, long profileId) {
            // Returns the new version from the store's StoreManager, which starts from the
            // container's current version, or 0 when there is none. The container version is
            // advanced only when that result is not -1. An unknown store id or an exception
            // returns -1.
            try {
                
                Dictionary<int, long> containerVersionIds = ContainerVersionManager.get(containerId);
                if (stores.ContainsKey(storeId))
                {
                    long currentVersion = containerVersionIds.ContainsKey(storeId) ? containerVersionIds[storeId] : 0L;
                    currentVersion = stores[storeId].update(containerId, storeId, currentVersion, value, isInitialization, profileId);
                    if (currentVersion != -1L)
                    {
                        ContainerVersionManager.update(containerId, storeId, currentVersion);
                    }

                    return currentVersion;
                }
            } catch (System.Exception ex) {
                Log.Exception(ex, $"{containerId} {storeId} {value.ToJsonString()}");
            } finally {
                // In troubleshoot mode, every call, successful or not, logs the total store size
                // and the written object.
                if (AppConfig.IsTroubleshootMode) {
                    Log.Info($"Storage Used: {stores.CalculateDictionarySize()}");
                    Log.Info($"{containerId} {storeId} {value.ToJsonString()}");
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns 0 when the container has no version for the store yet.
        /// </summary>
        public static long getVersionId(string containerId, int storeId) {
            return ContainerVersionManager.get(containerId).ContainsKey(storeId) ? ContainerVersionManager.get(containerId)[storeId] : 0L;
        }

        /// <summary>
        /// An unregistered storeId makes the dictionary lookup throw KeyNotFoundException to the
        /// caller.
        /// </summary>
        public static SyncObject get(string containerId, int storeId, string objectId) {
            return stores[storeId].get(containerId, storeId, objectId);
        }

        /// <summary>
        /// Unlike get, an unregistered store or any other failure is logged and reported as false.
        /// </summary>
        public static bool remove(string containerId, int storeId, string objectId) {
            try
            {
                return stores[storeId].remove(containerId, storeId, objectId);
            }
            catch (System.Exception ex) {
                Log.Exception(ex, $"ContainerId:{containerId}, StoreId:{storeId}, ObjId:{objectId}");
                return false;
            }
        }

        public static void Print() {
            
        }
    }
}
