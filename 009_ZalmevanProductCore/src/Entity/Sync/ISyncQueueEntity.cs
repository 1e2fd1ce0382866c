/*
 * SyncStatus orders the queue states from None, which is 0, to Finished; ISyncQueueEntity keeps
 * that state as an int together with a sync id, sync times and a priority, and has methods to sync
 * now, prepare a full sync and check whether syncing may continue.
 */
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Entity.Sync;
using System;

namespace Zalmevan.ProductCore.Entity.Sync;

public enum SyncStatus
{
    None = 0,
    InQueue,
    OnProgress,
    Finished
}
public interface ISyncQueueEntity : IEntity, Persistence.Extensions.DynamicUpdate.IDynamicUpdatable
{
    int SyncStatus { get; set; } // must backed by internal enum
    Guid SyncId { get; set; }
    System.DateTime LastSyncTime { get; set; }
    System.DateTime LastSuccessfulSyncTime { get; set; }
    int SyncPriority { get; set; }
    (bool, string) SyncNow();
    bool BeforeFullSync();
    string GetEntitySyncingMessageFormat(string persistentModelInfoSingular);
    bool CanContinueSync();
}
