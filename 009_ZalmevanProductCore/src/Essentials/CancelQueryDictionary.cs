using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.Essentials
{
    /// <summary>
    /// Sessions opened under a query id (DatabaseQueryIdContext), and the ids whose cancellation
    /// was asked for. A session checks its access here before it reads.
    /// </summary>
    public static class CancelQueryDictionary
    {
        private static readonly ConcurrentDictionary<Guid, List<ISession>> sessions = new ConcurrentDictionary<Guid, List<ISession>>();
        private static readonly ConcurrentDictionary<Guid, DateTime> cancelledIds = new ConcurrentDictionary<Guid, DateTime>();

        public static void Put(Guid queryId, ISession session)
        {
            var list = sessions.GetOrAdd(queryId, _ => new List<ISession>());
            lock (list)
            {
                list.Add(session);
            }
        }

        /// <summary>
        /// Marks the id as cancelled: its sessions refuse further reads.
        /// </summary>
        public static void setFlag(Guid queryId)
        {
            cancelledIds[queryId] = DateTime.UtcNow;
        }

        /// <summary>
        /// A copy of the sessions opened under the id; empty when there are none.
        /// </summary>
        public static List<ISession> GetSessionList(Guid queryId)
        {
            if (!sessions.TryGetValue(queryId, out var list))
                return new List<ISession>();
            lock (list)
            {
                return list.ToList();
            }
        }

        /// <summary>
        /// False when the id (with a null id, the current context's id) was cancelled.
        /// </summary>
        public static bool checkAccess(string id)
        {
            Guid queryId;
            if (id == null)
            {
                var contextId = DatabaseQueryIdContext.getCurrentContextId();
                if (contextId == null) return true;
                queryId = (Guid)contextId;
            }
            else if (!Guid.TryParse(id, out queryId))
            {
                return true;
            }

            return !cancelledIds.ContainsKey(queryId);
        }

        /// <summary>
        /// The request of the current context has ended: its sessions and flag are dropped.
        /// </summary>
        public static void RemoveDataBaseQueryIdFromDictionaryFromCurrentContext()
        {
            var contextId = DatabaseQueryIdContext.getCurrentContextId();
            if (contextId == null) return;
            Guid queryId = (Guid)contextId;
            sessions.TryRemove(queryId, out _);
            cancelledIds.TryRemove(queryId, out _);
        }

        /// <summary>
        /// Drops closed sessions, ids that have no open session left, and cancel flags older than
        /// a day.
        /// </summary>
        public static void CleanUp()
        {
            try
            {
                foreach (var entry in sessions)
                {
                    lock (entry.Value)
                    {
                        entry.Value.RemoveAll(session => session == null || !session.IsOpen || (session is CustomISessionImpl custom && custom.isDisposed));
                        if (entry.Value.Count == 0)
                            sessions.TryRemove(entry.Key, out _);
                    }
                }

                foreach (var entry in cancelledIds.Where(x => x.Value < DateTime.UtcNow.AddDays(-1)).ToList())
                    cancelledIds.TryRemove(entry.Key, out _);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
    }
}
