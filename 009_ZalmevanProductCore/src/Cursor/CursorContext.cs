using System;
using System.Threading;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Cursor.Interface;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore
{
    /// <summary>
    /// The cursor scope of one report request or export: while it is set, report pages are read
    /// through a server-side cursor (PagingExtension.GetResultFromCursor). A browser tab keeps its
    /// open cursor in BrowserTabCache under its report details id, so the next page request of that
    /// tab goes on reading the same cursor. The class also counts the cursors open in the process.
    /// </summary>
    public class CursorContext : DroidCallContext<CursorContext>
    {
        /// <summary>
        /// Name of the server-side cursor. Cursor names are per connection, and every cursor has a
        /// session (connection) of its own.
        /// </summary>
        public static string cursorName = "report_cursor";

        /// <summary>
        /// Seconds the cursor declaration may run; 0 means no limit.
        /// </summary>
        public static int cursorTimeout = 600;

        /// <summary>
        /// Each open cursor holds a pooled connection until it is closed, so the open cursors are kept
        /// well under the connection pool size.
        /// </summary>
        public static int maximumActiveCursorCount = 20;

        /// <summary>
        /// Share of maximumActiveCursorCount at which new exports stop asking for a cursor.
        /// </summary>
        public static int warningPercentage = 80;

        private static int activeCursorCount;

        public Guid reportDetailsId;
        public ICursor Cursor;

        public CursorContext()
        {
        }

        public static CursorContext GetContext() => LogicalGetData();

        /// <summary>
        /// Sets a new, empty cursor scope for the current call.
        /// </summary>
        public static void SetContext() => SetContext(new CursorContext());

        public static void SetContext(CursorContext context)
        {
            context.IsSet = true;
            LogicalSetData(context);
        }

        public static ICursor GetCurrentCursor() => GetContext()?.Cursor;

        /// <summary>
        /// Keeps the cursor in the current scope and, for a browser tab, in its tab cache, where the
        /// next page request of the tab finds it.
        /// </summary>
        public static void setCurrentCursor(ICursor cursor)
        {
            var context = GetContext();
            if (context == null) return;
            context.Cursor = cursor;
            if (context.reportDetailsId != Guid.Empty)
                BrowserTabCache.Put(context.reportDetailsId, BrowserTabCache.CURSOR, cursor);
        }

        /// <summary>
        /// Ends the cursor scope; the tab keeps its cursor entry, now empty.
        /// </summary>
        public static void clearContext()
        {
            var context = GetContext();
            if (context != null && context.reportDetailsId != Guid.Empty)
                BrowserTabCache.Put(context.reportDetailsId, BrowserTabCache.CURSOR, null);
            LogicalSetData(null);
        }

        public static bool isReachedMaximumActiveCursorCount(bool logIfReached = false)
        {
            bool reached = Volatile.Read(ref activeCursorCount) >= maximumActiveCursorCount;
            if (reached && logIfReached)
                Log.Info($"Maximum active cursor count {maximumActiveCursorCount} reached");
            return reached;
        }

        public static bool isWarningPercentageReached()
        {
            return Volatile.Read(ref activeCursorCount) * 100 >= maximumActiveCursorCount * warningPercentage;
        }

        internal static void AddActiveCursorCount() => Interlocked.Increment(ref activeCursorCount);

        public static void SubstractActiveCursorCount()
        {
            // A count never goes below zero, even if a close is reported twice.
            int current;
            do
            {
                current = Volatile.Read(ref activeCursorCount);
                if (current <= 0) return;
            } while (Interlocked.CompareExchange(ref activeCursorCount, current - 1, current) != current);
        }

        /// <summary>
        /// Cancels the statement running on the backend process pid, from a session of its own.
        /// </summary>
        public static void cancelCursorQuery(int pid)
        {
            if (pid == 0) return;
            try
            {
                using (var session = DBService.GetSession(true))
                {
                    session.CreateSQLQuery("select pg_cancel_backend(:pid)").SetInt32("pid", pid).List();
                }
                Log.Info($"Cursor query of process {pid} cancelled");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
    }
}
