/*
 * Quartz job that runs the product's daily housekeeping: log and temp cleanup, license refresh and
 * usage checks, PostgreSQL configuration tuning, disk space checks, and then each loaded plugin's
 * DailyMaintenance. Initialize schedules it once through SchedulerUtil with a daily trigger and
 * keeps the scheduler so GetNextFireTime can query it. Execute hands the work to a background
 * task, so ExecuteJob runs outside Quartz's own tracking of the run.
 */
using Quartz;
using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZalmeVan.Essentials.Core;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.Essentials.ProductAutoUpdate;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.Common.Extensions;
using Zalmevan.Configurations;
using System.IO;
using Zalmevan.ProductCore.DataBase.Pgsql.Performance;

namespace Zalmevan.ProductCore.Essentials.Maintenance
{
    public class MaintenanceJob : IJob
    {
        private static string scheduleJobName = "Zalmevan.ProductCore.Essentials.Maintenance.MaintanenceJob.Job";
        private static string groupName = "Zalmevan.ProductCore.Essentials.Maintenance.MaintanenceJob.ScheduleGroup";

        /// <summary>
        /// Set only by Initialize; GetNextFireTime reads it, so calling that before Initialize
        /// passes null to QuartzUtil.
        /// </summary>
        private static IScheduler scheduler;

        public static bool isPaused;
        public static bool isRunning;

        public static void Initialize()
        {
            try
            {
                Log.Info("ProductMaintenance MaintanenceJob Job Initializing...");
                ITrigger trigger = SchedulerUtil.PrepareTrigger("Zalmevan.ProductCore.Essentials.Maintenance.MaintanenceJob.DailyTrigger",
               null, PeriodType.Daily, 2, 0, -1, -1, 24, 0, null, null);
                scheduler = SchedulerUtil.ScheduleJob<MaintenanceJob>(scheduleJobName, groupName, null, trigger);
                Log.Enabled("Next Fire Time: " + GetNextFireTime().ToLocalTime().ToString());
            }
            catch (Exception ex)
            {
                // Scheduling failures are logged and not rethrown, so startup goes on without the
                // job scheduled.
                Log.Exception(ex, writeStackFrame: true);
            }
        }

        public static DateTime GetNextFireTime()
        {
            return QuartzUtil.GetNextFireTime(scheduler, scheduleJobName, groupName);
        }

        public Task Execute(IJobExecutionContext context)
        {
            // The task is not awaited: Quartz sees the job finish at once, and exceptions escaping
            // ExecuteJob are not reported to Quartz.
            Task.Run(() => ExecuteJob());
            return Task.CompletedTask;
        }

        public static void ExecuteJob()
        {
            Log.Info("Executing Product Maintenance Job...");

            // CleanupLogs, CleanupTempFiles and LicenseRefresh catch their own errors; if any
            // other call in this list throws, the later steps and the plugin loop are skipped for
            // this run.
            CleanupLogs();
            CleanupTempFiles();
            LatestLicenseVersionHandler.RefreshLicensingInfo();
            LicenseRefresh();
            ComputedLicenseDetails.LicenseActiveUsageUsageCheck();
            PgsqlPerformanceManager.UpdatePgSqlConfForPerformance();
            DiskWatcher.VerifyFreeSpace();
            DiskWatcher.EvaluateInstalledDiskUsageAndManageSync();

            foreach (KeyValuePair<string, PluginStateController> plugin in PluginManager.LoadedPlugins())
            {
                // Each plugin has its own try, so one failing plugin is logged and the rest still
                // run.
                try
                {
                    plugin.Value.DailyMaintenance();
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "Error while invoking maintenance job for plugin '" + plugin.Key + "'");
                }
            }
        }

        public static bool CleanupLogs()
        {
            try
            {
                // Days of logs to keep come from the logCleanupDays config value, else 14; zero or
                // negative turns cleanup off. With 14, files in ProductFolder.logRoot are handed
                // to DeleteOldFiles with a 14-day age.
                int logCleanupDays = AppConfig.HasConfig("logCleanupDays") ? AppConfig.ReadConfig<int>("logCleanupDays") : 14;
                if (logCleanupDays > 0)
                {
                    Log.Info("Cleaning up log files...");
                    DirectoryUtil.DeleteOldFiles(ProductFolder.logRoot, TimeSpan.FromDays(logCleanupDays));
                }
                else Log.Info($"Log files not cleaned as cleanupDays was given {logCleanupDays}");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                // Returns false on any exception and true otherwise, including when cleanup was
                // turned off.
                return false;
            }
            return true;
        }

        public static bool CleanupTempFiles()
        {
            try
            {
                // Temp files default to one day; a zero or negative value skips both deletion
                // steps.
                int tempCleanupDays = AppConfig.HasConfig("tempCleanupDays") ? AppConfig.ReadConfig<int>("tempCleanupDays") : 1;
                if (tempCleanupDays > 0)
                {
                    Log.Info("Cleaning up temp files...");
                    DirectoryUtil.DeleteOldFiles(ProductFolder.tempRoot, TimeSpan.FromDays(tempCleanupDays));
                    // Runs after the file deletion, so folders that it emptied are removed in the
                    // same pass.
                    DirectoryUtil.DeleteEmptySubFolders(ProductFolder.tempRoot);
                }
                else Log.Info($"Temp files not cleaned as cleanupDays was given {tempCleanupDays}");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
            return true;
        }

        public static bool CleanUpPowerShellTempFiles()
        {
            Log.Info("Clearing PowerShell temp files.");
            try
            {
                // %windir%\TEMP\ ends with a backslash, so the file patterns below are appended
                // directly.
                string otherWinTemp = Environment.GetEnvironmentVariable("windir") + "\\TEMP\\";

                string osSysDir = @"{0}\system32".FormatWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows));

                if (Directory.Exists(otherWinTemp))
                {
                    // del /S /Q removes matching files in the folder and its subfolders without
                    // prompting, one call per extension; each returned value is only logged and
                    // does not change the method's result.
                    var returnData = ProcessUtil.ExecuteProcess(osSysDir, "cmd.exe", "/C \"del /S /Q " + otherWinTemp + "tmp_*.ps1xml\"");
                    Log.Info($"Error level deleting ps1xml: {returnData}");

                    returnData = ProcessUtil.ExecuteProcess(osSysDir, "cmd.exe", "/C \"del /S /Q " + otherWinTemp + "tmp_*.psd1\"");
                    Log.Info($"Error level deleting psd1: {returnData}");

                    returnData = ProcessUtil.ExecuteProcess(osSysDir, "cmd.exe", "/C \"del /S /Q " + otherWinTemp + "tmp_*.psm1\"");
                    Log.Info($"Error level deleting psm1: {returnData}");
                }
                else
                {
                    Log.Info("Windows temp location isn't found. Not cleaning any temp files.");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Exception when clearing PowerShell temp files.");
                return false;
            }
            return true;
        }

        public static bool LicenseRefresh()
        {
            try
            {
                // Exceptions from the refresh are logged and reported as false instead of stopping
                // ExecuteJob.
                ComputedLicenseDetails.FetchAndCompute(false);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
            return true;
        }

    }
}
