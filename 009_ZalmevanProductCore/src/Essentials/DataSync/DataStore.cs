using System;

namespace Zalmevan.ProductCore.Essentials.DataSync
{
    /// <summary>
    /// A named data sync store: Initialize creates the store in DataSyncManager, and the instance
    /// pushes objects to it and deletes them from it for the current tenant.
    /// </summary>
    public class DataStore
    {
        public int id { get; }
        public string name { get; }

        private DataStore(int id, string name)
        {
            this.id = id;
            this.name = name;
        }

        /// <summary>
        /// A maxSize of zero or less gives a store without a size limit. An id that already has a
        /// store keeps that store.
        /// </summary>
        public static DataStore Initialize(int storeId, string name = null, int maxSize = 0)
        {
            DataSyncManager.createStore(storeId, maxSize);
            return new DataStore(storeId, name);
        }

        /// <summary>
        /// The enum's number is the store id.
        /// </summary>
        public static DataStore Initialize(Enum storeType, string name = null, int maxSize = 0)
        {
            return Initialize(Convert.ToInt32(storeType), name, maxSize);
        }

        /// <summary>
        /// Returns the new version id, or -1 when the update failed.
        /// </summary>
        public long Push(IDataSyncObject value, bool isInitialization = false)
        {
            return DataSyncHub.Push(id, value, isInitialization);
        }

        public bool Delete(string objectId)
        {
            return DataSyncHub.Delete(id, objectId);
        }
    }
}
