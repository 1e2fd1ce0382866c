/*
 * Schedules the client side of table syncing. Initialize builds a local, repeating
 * System.Timers.Timer whose Elapsed handler calls SyncClient.Sync once a day. Each call to
 * Initialize adds another timer, so it is meant to run once.
 */
using Zalmevan.Common.Utils;
using System;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Zalmevan.ProductCore.Essentials.TableSync
{
    public class TableSyncJob
    {
        #region default
        public static void Initialize()
        {
            try
            {
                // Syncs once at startup, then every interval; a failure of this first sync is
                // logged and the timer is still set up.
                try
                {
                    SyncClient.Sync();
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }

                int intervalInDays = 1;
                Log.Info($"Table sync job initialized. Interval:{intervalInDays} day");

                Timer timer = new Timer();
                // One day in milliseconds: 1 × 24 × 60 × 60 × 1000 = 86,400,000. This is computed
                // in int and fits well within its range.
                timer.Interval = intervalInDays * 24 * 60 * 60 * 1000;
                timer.Enabled = true;
                // AutoReset defaults to true, so the handler keeps firing every interval rather
                // than once.
                timer.Elapsed += new ElapsedEventHandler(ExecuteTableSync);
                timer.Start();
            }
            catch(Exception e)
            {
                Log.Exception(e);
            }
        }
        #endregion

        #region Execute
        private static void ExecuteTableSync(object sender, ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread at each tick and calls SyncClient.Sync with no
            // exception handling of its own.
            SyncClient.Sync();
        }
        #endregion
    }
}
