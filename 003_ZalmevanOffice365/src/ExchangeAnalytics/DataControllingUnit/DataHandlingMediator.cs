/*
 * Buffers data collected per mailbox in one static map from mailbox UPN to a concurrent FIFO queue
 * of (batch ID, data) pairs. Every instance shares that map, and the static helpers work without
 * an instance. Producers call Enqueue; consumers read the head with Peek and then discard it with
 * Dequeue. The count helpers report queue length or the number of distinct batches.
 */
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;
using Zalmevan.Office365.ExchangeAnalytics.StatsPersistentObjects;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.ExchangeAnalytics.DataControllingUnit
{
    /// <summary>
    /// To queue the data collected from Cmdlets per mailbox
    /// </summary>
    public class DataHandlingMediator
    {
        public DataHandlingMediator()
        {

        }
        /// <summary>
        /// Registers an empty queue for the mailbox unless one exists; an existing queue keeps its
        /// items.
        /// </summary>
        public DataHandlingMediator(string mailboxUpn) // Ctor
        {
            Queue.GetOrAdd(mailboxUpn, new ConcurrentQueue<KeyValuePair<string, object>>());
        }
        /// <summary>
        /// To enqueue the object for the mailbox
        /// </summary>
        /// <param name="uniquebatchId"></param>
        /// <param name="Data"></param>
        /// <returns></returns>
        public bool Enqueue(string mailboxUpn, string uniquebatchId, object Data)
        {
            // GetOrAdd creates the mailbox's queue on first use, so Enqueue works without the
            // constructor having run; it always returns true.
            ConcurrentQueue<KeyValuePair<string, object>> temp = Queue.GetOrAdd(mailboxUpn, new ConcurrentQueue<KeyValuePair<string, object>>());
            temp.Enqueue(new KeyValuePair<string, object>(uniquebatchId, Data));
            return true;
        }

        /// <summary>
        /// Static, so all instances and threads share it; each key is a mailbox UPN and each item
        /// pairs a batch ID with its data.
        /// </summary>
        static ConcurrentDictionary<string, ConcurrentQueue<KeyValuePair<string, object>>> Queue = new ConcurrentDictionary<string, ConcurrentQueue<KeyValuePair<string, object>>>();

        /// <summary>
        /// To view the object at the head of the queue without removing it
        /// </summary>
        /// <param name="mailboxUpn"></param>
        /// <returns></returns>
        public bool Peek(string mailboxUpn, out KeyValuePair<string, object> result)
        {
            // Result stays default when the mailbox has no queue or its queue is empty, and both
            // cases return false.
            result = default(KeyValuePair<string, object>);
            ConcurrentQueue<KeyValuePair<string, object>> temp;
            if (Queue.TryGetValue(mailboxUpn, out temp))
                return temp.TryPeek(out result);

            return false;
        }

        /// <summary>
        /// To Dequeue the data
        /// </summary>
        /// <param name="mailboxUpn"></param>
        /// <returns></returns>
        public bool Dequeue(string mailboxUpn)
        {
            ConcurrentQueue<KeyValuePair<string, object>> temp;
            if (Queue.TryGetValue(mailboxUpn, out temp))
            {
                KeyValuePair<string, object> item;
                // The removed item is discarded, so callers read it with Peek first; returns false
                // when there is no queue or no item.
                return temp.TryDequeue(out item);
            }
            return false;
        }

        public static void clearQueueData(string mailboxUpn)
        {
            ConcurrentQueue<KeyValuePair<string, object>> temp;
            // Empties the queue but keeps the mailbox key, so queueCount then returns 0 rather
            // than -1.
            if (Queue.TryGetValue(mailboxUpn, out temp))
                temp.Clear();
        }

        public static void clearQueue()
        {
            Queue?.Clear();
        }

        public static int queueCount(string mailboxUpn)
        {
            if (Queue?.Keys == null)
            {
                return -1;
            }
            else
            {
                ConcurrentQueue<KeyValuePair<string, object>> temp;
                if (!Queue.TryGetValue(mailboxUpn, out temp)) return 0;
                return temp.Count;
            }
        }

        /// <summary>
        ///     Evaluates distinct queue item between the ID field
        /// </summary>
        /// <param name="mailboxUpn"></param>
        /// <returns></returns>
        public static int queueLevelCount(string mailboxUpn)
        {
            if (Queue?.Keys == null)
            {
                return -1;
            }
            else
            {
                ConcurrentQueue<KeyValuePair<string, object>> temp;
                if (!Queue.TryGetValue(mailboxUpn, out temp)) return 0;
                // Counts batch IDs, not entries: items (A,x), (A,y), (B,z) give 2 here while
                // queueCount gives 3.
                return temp.Select(item => item.Key).Distinct().Count();
            }
        }
    }
}
