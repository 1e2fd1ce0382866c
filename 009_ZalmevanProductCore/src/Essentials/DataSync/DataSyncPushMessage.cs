/*
 * Envelope passed from DataSyncHub.Push through the router to the push worker, carrying the
 * one-object diff plus the store and object id that pick that object out.
 */
using Akka.Actor;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.DataSync
{
    public class DataSyncPushMessage
    {
        public int StoreType { get; }
        public Dictionary<long, Dictionary<string, SyncObject>> Diff { get; }
        public bool IsInitialization { get; }
        /// <summary>
        /// Null unless a sender is passed; Push passes none.
        /// </summary>
        public IActorRef Sender { get; }
        public string Id { get;}

        public DataSyncPushMessage(int storeType, Dictionary<long, Dictionary<string, SyncObject>> diff, bool isInitialization, string id, IActorRef sender = null)
        {
            StoreType = storeType;
            Diff = diff;
            IsInitialization = isInitialization;
            Sender = sender;
            Id = id;
        }
    }
}
