/*
 * Keeps in-memory sync state per container as a SyncObjectWrapper and serializes writes per
 * container with a lock object created on first use. update gives each written object the next
 * version, keeps one changeLog entry per object at its latest version, records the writing profile
 * and, for limited-size stores, keeps ids ascending and evicts the oldest when full. remove and
 * eviction share removeInternal, which clears an object from every index. Reads take no lock and
 * rely on the concurrent dictionaries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.CustomDataStructures;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Delegation;

namespace Zalmevan.ProductCore.Essentials.DataSync
{
    internal class StoreManager
    {
        private readonly ConcurrentDictionary<string, SyncObjectWrapper> syncObjectWrapper = new ConcurrentDictionary<string, SyncObjectWrapper>();
        /// <summary>
        /// GetOrAdd makes concurrent callers for the same container share one lock object.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> tenantLocks = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// A missing container yields a new empty wrapper that is not stored; only update's put
        /// keeps a wrapper.
        /// </summary>
        public SyncObjectWrapper get(string tenantId)
        {
            SyncObjectWrapper value;
            if (this.syncObjectWrapper.TryGetValue(tenantId, out value))
            {
                return value;
            }

            return new SyncObjectWrapper();
        }

        private void put(string containerId, SyncObjectWrapper data)
        {
            this.syncObjectWrapper[containerId] = data;
        }

        /// <summary>
        /// Returns currentVersionId + 1, or -1 when a limited-size store rejects the id or an
        /// exception occurs. A currentVersionId of 0 or less starts a new wrapper that replaces
        /// anything stored for the container. Writing "x" at version 41 stores it as version 42,
        /// sets changeLog[42] to "x" and returns 42.
        /// </summary>
        public long update(string containerId, int storeId, long currentVersionId, IDataSyncObject value, bool isInitialization, long profileId)
        {
            string syncId = value.id;

            try
            {
                object lockObject = this.tenantLocks.GetOrAdd(containerId, _ => new object());
                lock (lockObject)
                {
                    SyncObjectWrapper clientData;

                    // data exist in store
                    if (currentVersionId > 0)
                    {
                        clientData = get(containerId);
                        if (clientData.syncObjects.ContainsKey(syncId)) //removing existing object from changeLog, assign new version and push it into changeLog
                        {
                            SyncObject existingSyncObject = clientData.syncObjects[syncId];
                            clientData.changeLog.TryRemove(existingSyncObject.version, out _);
                        }
                        else
                        {
                            // New ids must sort after the last seqId entry by string.CompareTo;
                            // with seqId ["a", "c"], "b" compares at or before "c" and is rejected
                            // with -1 before anything changes.
                            if (DataSyncManager.storeConfig[storeId].isLimitedSize)
                            {
                                if (clientData.seqId.Count > 0 && clientData.seqId[^1].CompareTo(syncId) >= 0)
                                {
                                    return -1;
                                }

                                // At maxSize the oldest id, seqId[0], is removed from every index
                                // before the new one is appended, keeping the count at maxSize.
                                if (clientData.seqId.Count == DataSyncManager.storeConfig[storeId].maxSize)
                                {
                                    string firstObj = clientData.seqId.First();
                                    clientData.seqId.RemoveAt(0);

                                    removeInternal(containerId, storeId, firstObj, clientData);
                                }

                                clientData.seqId.Add(syncId);
                            }
                        }
                    }
                    else
                    {
                        clientData = new SyncObjectWrapper();

                        // The first id of a new limited-size wrapper skips the ordering check.
                        if (DataSyncManager.storeConfig[storeId].isLimitedSize)
                        {
                            clientData.seqId.Add(syncId);
                        }
                    }

                    // The prefix increment makes the object's version, its changeLog key and the
                    // return value the same number.
                    SyncObject newSyncObj = new SyncObject(value, ++currentVersionId, isInitialization);
                    //append to changelog or create new change log
                    clientData.changeLog[currentVersionId] = syncId;
                    //Replacing the existing client object
                    clientData.syncObjects[syncId] = newSyncObj;

                    // A profileId of -1 skips recording which profile wrote the object.
                    if (profileId != -1)
                    {
                        clientData.syncObjIdsByProfileId.GetOrAdd(profileId, _ => new ConcurrentHashSet<string>()).Add(syncId);
                    }

                    put(containerId, clientData);
                    return currentVersionId;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, $"containerId={containerId} currentVerId={currentVersionId} objectId={syncId} storeId={storeId} ");
                return -1;
            }
        }

        /// <summary>
        /// Returns false when the object is absent, including when the container has no state,
        /// since get then returns an empty wrapper.
        /// </summary>
        public bool remove(string containerId, int storeId, string objectId)
        {
            try
            {
                object lockObject = this.tenantLocks.GetOrAdd(containerId, _ => new object());
                lock (lockObject)
                {
                    SyncObjectWrapper clientData = get(containerId);
                    return removeInternal(containerId, storeId, objectId, clientData);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, $"containerId={containerId} storeId={storeId} objectId={objectId}");
                return false;
            }
        }

        /// <summary>
        /// Callers hold the container lock. Removes the changeLog entry, the object, its id from
        /// every profile set and, for limited-size stores, from seqId; returns false if the id is
        /// absent or a step throws.
        /// </summary>
        private bool removeInternal(string containerId, int storeId, string objectId, SyncObjectWrapper clientData)
        {
            try
            {
                if (clientData.syncObjects.ContainsKey(objectId)) //removing existing object from changeLog and store
                {
                    SyncObject syncObject = clientData.syncObjects[objectId];
                    clientData.changeLog.TryRemove(syncObject.version, out _);
                    clientData.syncObjects.TryRemove(objectId, out _);

                    foreach (ConcurrentHashSet<string> objIdsByProfileId in clientData.syncObjIdsByProfileId.Values)
                        objIdsByProfileId.Remove(objectId);

                    if (DataSyncManager.storeConfig[storeId].isLimitedSize)
                    {
                        clientData.seqId.Remove(objectId);
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, $"containerId={containerId} storeId={storeId} objectId={objectId}");
            }

            return false;
        }

        /// <summary>
        /// Reads without the container lock; storeId only appears in the log message. Returns null
        /// when the container or object is missing.
        /// </summary>
        public SyncObject get(string containerId, int storeId, string objectId)
        {
            try
            {
                SyncObjectWrapper clientData = get(containerId);

                if (clientData.syncObjects.ContainsKey(objectId))
                {
                    return clientData.syncObjects[objectId];
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, $"containerId={containerId} storeId={storeId} objectId={objectId}");
            }

            return null;
        }
    }
}
