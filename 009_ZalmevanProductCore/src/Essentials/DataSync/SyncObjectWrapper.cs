/*
 * Holds one container's sync state: objects by sync id, a changeLog mapping each version to the id
 * written at it, the ids each profile wrote, and for limited-size stores the ids in ascending
 * order.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Zalmevan.Common.CustomDataStructures;

namespace Zalmevan.ProductCore.Essentials.DataSync
{
    internal class SyncObjectWrapper
    {
        public ConcurrentDictionary<string, SyncObject> syncObjects;
        public ConcurrentDictionary<long, string> changeLog;
        public ConcurrentDictionary<long, ConcurrentHashSet<string>> syncObjIdsByProfileId;
        /// <summary>
        /// A plain List; StoreManager changes it inside the container lock.
        /// </summary>
        public List<string> seqId;

        public SyncObjectWrapper()
        {
            this.syncObjects = new ConcurrentDictionary<string, SyncObject>();
            this.changeLog = new ConcurrentDictionary<long, string>();
            this.seqId = new List<string>();
            this.syncObjIdsByProfileId = new ConcurrentDictionary<long, ConcurrentHashSet<string>>();
        }
    }
}
