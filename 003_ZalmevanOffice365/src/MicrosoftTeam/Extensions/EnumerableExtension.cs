/*
 * Splits any sequence into consecutive lists of a fixed size and passes each list to a callback,
 * logging progress after each one. ForEachWithBatch drives a single enumerator through repeated
 * GetBatch calls, so each call picks up where the previous one stopped.
 */
using System;
using System.Collections.Generic;

using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Office365.MicrosoftTeam.Extensions
{
    public static class EnumerableExtension
    {

        /// <summary>
        /// Returns how many non-empty batches were passed to body. For example, 7 items with
        /// batchSize 3 give batches of 3, 3 and 1, and a result of 3. start only appears in the log
        /// and grows by batchSize for each batch.
        /// </summary>
        public static int ForEachWithBatch<T>(this IEnumerable<T> source, int start, int batchSize, Action<List<T>> body, string logText = "")
        {
            int batchCount = 0;
            List<T> batch;
            var enumerator = source.GetEnumerator();
            int collected = 0;
            do
            {
                batch = GetBatch(enumerator, batchSize);
                if (batch.Count == 0)
                {
                    break;
                }
                body(batch);
                start += batchSize;
                collected += batch.Count;
                batchCount++;
                Log.Info("BATCHING: " + logText + " start = {0} and batch-size = {1} / Collected :{2} ".FormatWith(start, batchSize, collected));
            } while (batch.Count > 0);
            return batchCount;
        }

        public static List<T> GetBatch<T>(IEnumerator<T> enumerator, int batchSize)
        {

            var batch = new List<T>();
            // batchSize is tested first so that MoveNext never consumes an item that would not
            // fit, and no item is lost between batches. A batchSize of zero or less returns an
            // empty list.
            while (batchSize > 0 && enumerator.MoveNext())
            {
                batchSize--;
                batch.Add(enumerator.Current);
            }

            return batch;
        }

    }
}
