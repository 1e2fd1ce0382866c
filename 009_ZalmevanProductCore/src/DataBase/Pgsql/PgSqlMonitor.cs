/*
 * Watches the local PostgreSQL server and runs maintenance on it. Start launches one background
 * loop that, on a 10-second timer, restarts the server whenever its postmaster.pid file is missing
 * and logs resource metrics through SystemResourceChecker. Stop cancels that loop through the
 * shared token source and resets the start guard so Start can run again. GetFreeSpacePercent and
 * VacuumDB are standalone checks that report through the log and Tracker. CurrentProgressTracker
 * is a static slot that the upgrade code fills with its backup manager while a dump is running.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using System.Threading.Tasks;
using Zalmevan.ProductCore.DataBase.Pgsql.Backup;
using Zalmevan.ProductCore.DataBase.Pgsql.Performance;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using ISession = NHibernate.ISession;

namespace Zalmevan.ProductCore.DataBase.Pgsql
{
    public class PgSqlMonitor
    {
        /// <summary>
        /// Set by Start and cleared by Stop, so repeated Start calls launch no second loop until
        /// Stop has run.
        /// </summary>
        private static bool isInitialized;
        private static CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Assigned elsewhere, for example by PgsqlUpdateManager during the pre-upgrade dump, and
        /// never read or cleared in this class.
        /// </summary>
        public static PgsqlProgressTracker CurrentProgressTracker { get; set; }

        /// <summary>
        /// Starts the query monitor service and the watch loop only on the first call after Start
        /// or Stop; later calls do nothing.
        /// </summary>
        public static void Start(string dataDir)
        {
            if (!isInitialized)
            {
                PgQueryMonitorService.Start();
                cancellationTokenSource = new CancellationTokenSource();
                // The loop is not awaited, so its exceptions surface only through its own logging;
                // it ends when Stop cancels this token.
                Task.Run(() => RunMonitorAsync(dataDir, cancellationTokenSource.Token));
                isInitialized = true;
            }
        }

        private static async Task RunMonitorAsync(string dataDir, CancellationToken cancellationToken)
        {
            // The server writes postmaster.pid into its data directory while it runs, so a missing
            // file is taken as the server being down.
            var filePath = Path.Combine(dataDir, "postmaster.pid");

            var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(10000));
            try
            {
                Log.Info("Pgsql monitor is starting...");

                using var checker = new SystemResourceChecker();

                var lastStatusLogTime = DateTime.UtcNow;
                
                try
                {
                    // Each pass consumes two ticks, so the pid check runs about every 20 seconds
                    // and the metrics step runs about 10 seconds after each check.
                    while (await timer.WaitForNextTickAsync(cancellationToken))
                    {
                        // Exceptions thrown while restarting are outside the inner try, so they
                        // reach the outer catch and end the loop.
                        if (!File.Exists(filePath))
                        {
                            Log.Error("Pgsql is not running...");
                            Plugin.Database.CreateInitFile("autoRestart.info", null, true);
                            Log.Info("Restarting Pgsql Server");
                            PgsqlManager.Start(false, false);
                        }

                        try
                        {
                            await timer.WaitForNextTickAsync(cancellationToken);
                            // lastStatusLogTime moves forward only when PrintMetrics returns true,
                            // so the checker is always given the time of the last logged status.
                            if (checker.PrintMetrics(lastStatusLogTime))
                            {
                                lastStatusLogTime = DateTime.UtcNow;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Exception(ex);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    Log.Info("Pgsql monitor cancelled.");
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
                
                Log.Info("Pgsql monitor has been terminated");
            }
            finally
            {
                timer?.Dispose();
            }
        }

        /// <summary>
        /// PgQueryMonitorService.Stop runs on every call; the token is cancelled and disposed only
        /// if Start ran and Stop has not been called since.
        /// </summary>
        public static void Stop()
        {
            PgQueryMonitorService.Stop();

            if (cancellationTokenSource != null && isInitialized)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                cancellationTokenSource = null;
                isInitialized = false;
            }
        }

        /// <summary>
        /// Returns free drive space as a percentage of the database folder's size, not of the
        /// drive's capacity, raising LowDiskSpaceAlert below 20; returns -1 when a measurement
        /// fails.
        /// </summary>
        public static double GetFreeSpacePercent()
        {
            int FreeSpaceLimit = 20; //Percentage
            try
            {
                var totalFolderSize = DirectoryUtil.GetDirectorySize(PgsqlManager.dbDataDirectory);
                var totalFreeSpace = WindowsUtil.GetDriveFreeSpace(PgsqlManager.dbDataDirectory);
                // Free space equal to the folder size gives 100, so this value can exceed 100
                // whenever free space is larger than the folder.
                var totalFreeSpacePercent = (totalFreeSpace / totalFolderSize) * 100;

                var folderSizeAsString = FileUtil.GetFileSystemSizeAsString(totalFolderSize);
                var freeSpaceAsString = FileUtil.GetFileSystemSizeAsString(totalFreeSpace);
                Log.Info($"DBFolderSize: {totalFolderSize}({folderSizeAsString}) -- TotalFreeSpace: {totalFreeSpace}({freeSpaceAsString}) -- FreeSpacePercent: {totalFreeSpacePercent}%");
                Tracker.UpdateAppEvent("DBFreeSpace", $"DBFolderSize: {totalFolderSize}({folderSizeAsString}) -- TotalFreeSpace: {totalFreeSpace}({freeSpaceAsString}) -- FreeSpacePercent: {totalFreeSpacePercent}%");
                if (totalFreeSpacePercent < FreeSpaceLimit)
                {
                    Tracker.Notify("LowDiskSpaceAlert", $"DBFolderSize: {totalFolderSize}({folderSizeAsString}) -- TotalFreeSpace: {totalFreeSpace}({freeSpaceAsString}) -- FreeSpacePercent: {totalFreeSpacePercent}%");
                }
                return totalFreeSpacePercent;
             }
            catch (Exception e)
            {
                Log.Exception(e);
                Tracker.UpdateAppEvent("DiskSpaceCheckError", "Unable to determine disk space: " + e.Message);
                return -1;
            }
        }
        
        /// <summary>
        /// Execute VACUUM query if isFull is False, else VACUUM FULL
        /// </summary>
        /// <param name="isFull">Adds FULL keyword to the query</param>
        public static bool VacuumDB(bool isFull = false, string? tableName = null)
        {
            var cmd = "VACUUM";
            // The name is checked before it is appended to the SQL text, because it is
            // concatenated into the command and not passed as a parameter.
            if (tableName is not null && !RegExUtil.isValidDatabaseTableName(tableName))
            {
                Log.Error("Invalid table name is entered.");
                return false;
            }
            if (isFull)
            {
                cmd += " FULL";
            }
            // An empty or whitespace table name adds nothing, so the command vacuums the whole
            // database.
            if (tableName is not null && tableName.Trim().Length > 0)
            {
                cmd += " " + tableName;
            }

            Log.Info($"Starting Vacuum with isFull: {isFull}, tableName: {tableName ?? "-"}. Exact query: {cmd}");
            try
            {
                // Only VACUUM FULL pauses plugin jobs, since it holds exclusive locks while it
                // rewrites tables.
                if(isFull) PluginManager.PauseAllJobs("The job has been paused as database tune-up is in progress");
                using (ISession session = DBService.GetSession(false))
                {
                    var query = session.CreateSQLQuery(cmd);
                    // A timeout of 0 is passed to the command, which ADO.NET providers treat as no
                    // time limit, so a long vacuum is not cut off.
                    var result = query.SetTimeout(0).ExecuteUpdate();
                    Log.Info($"Vacuum Result for query: {cmd}; is: {result}");
                    Tracker.UpdateAppEvent("VacuumSuccess", "Query: " + cmd);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                var eventType = "VacuumError";
                Tracker.UpdateAppEvent(eventType, $"Query: {cmd} -- Error: {e}");
                return false;
            }
            finally
            {
                // Jobs resume in finally, so a failed VACUUM FULL still releases the paused jobs.
                if(isFull) PluginManager.ResumeAllJobs();
            }
        }
    }
}
