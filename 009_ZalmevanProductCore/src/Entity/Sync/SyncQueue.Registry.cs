/*
 * Keeps a process-wide map from sync id to a live SyncQueue<T> so code holding only a Guid can
 * reach it. CreateAndEnumerate registers a new queue for the duration of its reading loop; the
 * other static helpers look the queue up, rebuild SyncQueue<T> from its runtime generic argument
 * and call a non-public instance method of that name by reflection. They return null or false, or
 * do nothing, when the id is not registered. GetNeighbourSyncId and
 * RequestCancellationIfIsCurrentlySyncing start from an entity instead and go through the
 * database.
 */
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Restrictions = NHibernate.Criterion.Restrictions;

namespace Zalmevan.ProductCore.Entity.Sync
{
    using Zalmevan.Common.Utils;
    using Zalmevan.ProductCore.Entity.Tracking;
    using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
    using Zalmevan.ProductCore.Essentials.Reporting.Util;

    public class SyncQueue
    {
        /// <summary>
        /// Values are SyncQueue&lt;T&gt; for differing T, stored as object; T is recovered through
        /// GenericTypeArguments.
        /// </summary>
        static ConcurrentDictionary<Guid, object> _syncQueueCache = new ConcurrentDictionary<Guid, object>();

        /// <summary>
        /// Iterator method: creation, InitialSync and registration happen only when the caller
        /// starts enumerating, and the entry is removed after the loop over Read() ends.
        /// </summary>
        public static IEnumerable<T> CreateAndEnumerate<T>(ICriterion criterion, bool isInitialSync) where T : class, ISyncQueueEntity
        {
            SyncQueue<T> syncQueue = new SyncQueue<T>(criterion);

            if (isInitialSync)
                syncQueue.InitialSync();

            // Registration comes before reading, so during the loop other code can reach this
            // queue by its SyncId.
            _syncQueueCache[syncQueue.SyncId] = syncQueue;

            // Enumerating here implicitly calls syncQueue.Read() internally
            foreach (T entity in syncQueue.Read())
                yield return entity;

            object valueWhichIsRemoved = null;
            _syncQueueCache.Remove(syncQueue.SyncId, out valueWhichIsRemoved);
        }

        public static Type GetMonitoringEntityType(Guid syncId)
        {
            if (Has(syncId))
                return _syncQueueCache[syncId].GetType().GenericTypeArguments[0];

            return null;
        }        

        public static bool Has(Guid syncId)
        {
            return _syncQueueCache.ContainsKey(syncId);
        }

        public static object GetObjectsAsCompactItems(Guid syncId)
        {
            if (Has(syncId))
            {
                dynamic syncQueue = _syncQueueCache[syncId];

                Type entityType = syncQueue.GetType().GenericTypeArguments[0];
                // Rebuilt from the runtime argument because the stored value is typed only as
                // object; the helpers below repeat this pattern.
                Type syncQueueType = typeof(SyncQueue<>).MakeGenericType(entityType);

                // Looked up by name among non-public instance methods; the string must match the
                // method name on SyncQueue<T>.
                MethodInfo getQueueObjects = syncQueueType.GetMethod("GetQueueObjectsAsCompactItems", BindingFlags.NonPublic | BindingFlags.Instance);

                return getQueueObjects.Invoke(syncQueue, null);
            }
            return null;            
        }

        public static object GetObjects(Guid syncId)
        {
            if (Has(syncId))
            {
                dynamic syncQueue = _syncQueueCache[syncId];

                Type entityType = syncQueue.GetType().GenericTypeArguments[0];
                Type syncQueueType = typeof(SyncQueue<>).MakeGenericType(entityType);

                MethodInfo getQueueObjects = syncQueueType.GetMethod("GetObjectsFromQueue", BindingFlags.NonPublic | BindingFlags.Instance);

                return getQueueObjects.Invoke(syncQueue, new object[] { });
            }

            return null;
        }

        public static object GetObjectsId(Guid syncId)
        {
            if (Has(syncId))
            {
                dynamic syncQueue = _syncQueueCache[syncId];

                Type entityType = syncQueue.GetType().GenericTypeArguments[0];
                Type syncQueueType = typeof(SyncQueue<>).MakeGenericType(entityType);

                MethodInfo getQueueObjectsId = syncQueueType.GetMethod("GetObjectsIdFromQueue", BindingFlags.NonPublic | BindingFlags.Instance);

                return getQueueObjectsId.Invoke(syncQueue, new object[] { });
            }
            return null;
        }

        /// <summary>
        /// Recreate and AddToQueue do nothing when the sync id is not registered.
        /// </summary>
        public static void Recreate(Guid syncId, object mEntityList)
        {
            if (Has(syncId))
            {
                dynamic syncQueue = _syncQueueCache[syncId];

                Type entityType = syncQueue.GetType().GenericTypeArguments[0];
                Type syncQueueType = typeof(SyncQueue<>).MakeGenericType(entityType);

                MethodInfo recreateQueue = syncQueueType.GetMethod("RecreateQueue", BindingFlags.NonPublic | BindingFlags.Instance);

                recreateQueue.Invoke(syncQueue, new object[] { mEntityList });
            }
        }

        public static void AddToQueue(Guid syncId, object mEntity)
        {
            if (Has(syncId))
            {                
                dynamic syncQueue = _syncQueueCache[syncId];

                Type entityType = syncQueue.GetType().GenericTypeArguments[0];
                Type syncQueueType = typeof(SyncQueue<>).MakeGenericType(entityType);

                MethodInfo enqueue = syncQueueType.GetMethod("Enqueue", BindingFlags.NonPublic | BindingFlags.Instance);

                enqueue.Invoke(syncQueue, new object[] { mEntity });
            }
        }

        public static bool Contains(Guid syncId, object entity)
        {
            if (Has(syncId))
            {
                dynamic syncQueue = _syncQueueCache[syncId];

                Type entityType = syncQueue.GetType().GenericTypeArguments[0];
                Type syncQueueType = typeof(SyncQueue<>).MakeGenericType(entityType);

                MethodInfo contains = syncQueueType.GetMethod("Contains", BindingFlags.NonPublic | BindingFlags.Instance);

                // The reflected Contains returns a boxed bool, hence the cast.
                return (bool)contains.Invoke(syncQueue, new object[] { entity });
            }
            return false;
        }

        /// <summary>
        /// Returns the SyncId of any one row of the entity's runtime type still InQueue, within its
        /// partition and the optional extra criterion; with no ordering, which queued row supplies
        /// it is unspecified. Guid.Empty means no queued row was found.
        /// </summary>
        public static Guid GetNeighbourSyncId<T> (T entity, ICriterion criterion = null) where T : class, ISyncQueueEntity
        {
            Type eType = entity.GetType();

            using (ISession session = DBService.GetSession(false))
            {
                ICriteria crit = session.CreateCriteria(eType)
                                    .Add(Restrictions.Eq(nameof(ISyncQueueEntity.SyncStatus), (int)SyncStatus.InQueue))
                                    .SetProjection(Projections.ProjectionList().Add(Projections.Property(nameof(ISyncQueueEntity.SyncId))))
                                    .SetMaxResults(1);
                PartitionRecordManager.UpdatePartitionIdInCriteria<T>(crit);
                if (criterion != null)
                    crit.Add(criterion);

                IList<Guid> result = crit.List<Guid>();
                return result.Count > 0 ? result[0] : Guid.Empty;
            }
        }

        public static void RequestCancellationIfIsCurrentlySyncing <T>(T entity, string cancellationReason) where T : class, ISyncQueueEntity
        {
            try
            {
                // Fetched through EntityHelper.Fetch so the check uses the returned instance's
                // SyncId; a null result means nothing is cancelled.
                T mEntity = EntityHelper.Fetch<T>(entity);
                if (mEntity != null)
                {
                    /**
                     * Fetch the sync queue using syncId from the entity,
                     * 
                     * Invoke RequestCancellationIfIsCurrentlySyncing(entity, cancellationReason) of the SyncQueue
                     */
                    if (mEntity.SyncId != Guid.Empty && _syncQueueCache.ContainsKey(mEntity.SyncId))
                    {
                        // The queue type is built from the entity's runtime type, which must equal
                        // the T of the queue registered under that SyncId for the reflected call
                        // to succeed.
                        Type type = entity.GetType();
                        Type syncQueueType = typeof(SyncQueue<>).MakeGenericType(type);

                        MethodInfo methodInfo = syncQueueType.GetMethod("RequestCancellationIfIsCurrentlySyncing", BindingFlags.NonPublic | BindingFlags.Instance);

                        methodInfo.Invoke(_syncQueueCache[mEntity.SyncId], new object[] { mEntity, cancellationReason });
                    }
                }
            } catch (Exception e)
            {
                // Failures are logged and not rethrown, so callers continue even when cancellation
                // could not be requested.
                Log.Exception(e);
            }
        }

    }
}
