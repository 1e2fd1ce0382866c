/*
 * Measures and logs resource usage: whole-machine CPU and committed memory through Windows
 * performance counters, plus CPU and working-set memory for the current process and for named
 * processes. The two counters are created lazily, recreated after a failure, and released by
 * Dispose. The Print methods read config flags to decide what to measure, log warnings when usage
 * reaches 90% or more, and log status lines once enough seconds have passed since a timestamp the
 * caller supplies. Process CPU sampling blocks the calling thread for about 100 ms per process.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.HeadlessChrome;
using System;
using System.Diagnostics;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Performance
{
    public class SystemResourceChecker : IDisposable
    {
        /// <summary>
        /// Either both counters are set or both are null: a failure while creating one disposes
        /// both.
        /// </summary>
        private PerformanceCounter cpuCounter;
        private PerformanceCounter ramCounter;
        private bool disposed = false;

        public SystemResourceChecker()
        {
            InitializeCounters();
        }

        /// <summary>
        /// Each counter is created only if it is null, so calling this again after a partial
        /// failure retries without leaking the one that exists.
        /// </summary>
        private void InitializeCounters()
        {
            try
            {
                if (cpuCounter == null)
                {
                    cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                    // First call always returns 0, so we call it once to warm up
                    cpuCounter.NextValue();
                }
                if (ramCounter == null)
                {
                    ramCounter = new PerformanceCounter("Memory", "% Committed Bytes In Use");
                    ramCounter.NextValue();
                }
            }
            catch (Exception ex)
            {
                // This can happen if the performance counter is not available on the system.
                Logger.Util.Error("Failed to initialize PerformanceCounters: " + ex.Message);
                // Leaves both counters null, so GetCpuAndRamUsage will retry creating them on its
                // next call.
                DisposeCounters(); // Clean up if initialization failed
            }
        }

        /// <summary>
        /// Returns whole percentages, with -1 for any value that could not be read, for example
        /// 37.6% rounds to 38. If the RAM read throws after the CPU read succeeded, CPU is still
        /// returned and RAM stays -1.
        /// </summary>
        public (int CpuUsagePercent, int RamUsagePercent) GetCpuAndRamUsage()
        {
            // Only this method checks the disposed flag; the process-based methods keep working
            // after Dispose.
            if (disposed) throw new ObjectDisposedException(nameof(SystemResourceChecker));

            int cpuUsage = -1;
            int ramUsage = -1;

            try
            {
                if (cpuCounter == null || ramCounter == null)
                {
                    InitializeCounters(); // Retry initialization
                }

                if (cpuCounter != null)
                {
                    cpuUsage = (int)Math.Round(cpuCounter.NextValue());
                }

                if (ramCounter != null)
                {
                    ramUsage = (int)Math.Round(ramCounter.NextValue());
                }
            }
            catch (Exception ex)
            {
                Logger.Util.Error("Error reading PerformanceCounters: " + ex.Message);
                // Dropping the counters here means the next call builds fresh ones instead of
                // reusing ones that failed.
                DisposeCounters(); // Dispose and re-initialize on error
            }
            return (cpuUsage, ramUsage);
        }

        /// <summary>
        /// Returns (cpu, ram) in that order, though the flags are given RAM first. Anything not
        /// asked for is returned as 0. RAM is the working set in MB: 524,288,000 bytes / 1,048,576
        /// = 500.
        /// </summary>
        public  (double cpu, double ram) GetCurrentProcessUsage(bool cpRAMusage,bool cpCPUusage)
        {
            var current = Process.GetCurrentProcess();

            double ramMB = 0;
            // 1024.0 forces floating-point division, so fractions of a MB are kept.
            if (cpRAMusage) ramMB = current.WorkingSet64/ (1024.0 * 1024);

            double cpuPercent = 0;
            if (cpCPUusage) cpuPercent = GetProcessCpuUsage(current);
            return (cpuPercent, ramMB);
        }

        /// <summary>
        /// Returns null when no process has the given name. Otherwise it returns the summed CPU
        /// percent and working-set MB of every matching process. The name is arbitrary: callers
        /// pass both "postgres" and the Chrome engine's name.
        /// </summary>
        public   (double cpu, double ram)? GetPostgresProcessesUsage(bool dbRAMusage, bool dbCPUusage,string processName)
        {
            var postgresProcesses = Process.GetProcessesByName(processName);
            if (postgresProcesses == null || postgresProcesses.Length == 0)
                return null;

            double totalCpuPercent = 0;
            double totalRamMB = 0;
            foreach (var proc in postgresProcesses)
            {
                if(dbRAMusage) totalRamMB += proc.WorkingSet64 / (1024.0 * 1024);

                // Each process is sampled one after another, so ten matches block for about one
                // second when CPU is requested.
                if (dbCPUusage)  totalCpuPercent += GetProcessCpuUsage(proc);
            }
            return (totalCpuPercent, totalRamMB);
        }
        /// <summary>
        /// Samples the process's total processor time 100 ms apart and divides it by the elapsed
        /// time across all cores. With 8 cores, 200 ms of CPU in 100 ms gives 200 / (8 * 100) =
        /// 0.25, which is 25%. The result is rounded to two decimals, or -1 if reading the process
        /// fails.
        /// </summary>
        private double GetProcessCpuUsage(Process process)
        {
            try
            {
                DateTime startTime = DateTime.UtcNow;
                TimeSpan startCpuUsage = process.TotalProcessorTime;

                System.Threading.Thread.Sleep(100); // Wait a bit to measure delta

                DateTime endTime = DateTime.UtcNow;
                TimeSpan endCpuUsage = process.TotalProcessorTime;

                var cpuUsedMs = (endCpuUsage - startCpuUsage).TotalMilliseconds;
                var totalMsPassed = (endTime - startTime).TotalMilliseconds;
                // Dividing by ProcessorCount gives a share of the whole machine, so a single busy
                // core out of 8 shows as about 12.5%, not 100%.
                var cpuUsageTotal = cpuUsedMs / (Environment.ProcessorCount * totalMsPassed);
                double t = cpuUsageTotal * 100;
                return Math.Round(t, 2);
            }
            catch
            {
                return -1; // Access denied or process might have exited
            }
        }
        

        /// <summary>
        /// Disposes of the performance counters.
        /// </summary>
        private void DisposeCounters()
        {
            cpuCounter?.Dispose();
            ramCounter?.Dispose();
            cpuCounter = null;
            ramCounter = null;

        }

        /// <summary>
        /// Implements the IDisposable pattern to release unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // The flag makes Dispose safe to call more than once.
            if (!disposed)
            {
                DisposeCounters();
                disposed = true;
                GC.SuppressFinalize(this);
            }
        }


        /// <summary>
        /// Logs machine-wide CPU and RAM warnings with a second, higher level at 95%, then an info
        /// line for the Chrome engine's processes. Nothing here depends on elapsed time, so every
        /// call that finds data logs the engine line. Exceptions are logged and swallowed, and
        /// every path ends at return false.
        /// </summary>
        public bool PrintChromeEngineMetrics()
        {
            try
            {
                bool cpRAM = AppConfig.ReadConfig("SystemResourceUsage", true);
                if (cpRAM)
                {
                    var (cpu, ram) = GetCpuAndRamUsage();
                    var ramRaw= WindowsUtil.SystemRAMSizeInGB;
                    // The RAM percentage is turned into an amount of the machine's RAM: 16 GB at
                    // 50% gives 8 GB, which is 8192 MB. When the reading is -1 these values are
                    // negative, but they are logged only after the check below.
                    var elapsedRam = ramRaw*(ram/100f);
                    var ramMB=(int)Math.Round(elapsedRam*1024);
                    var ramGB = (float)Math.Round(elapsedRam,2);

                    // A -1 from either counter means the read failed, so no thresholds are
                    // checked.
                    if (cpu >= 0 && ram >= 0)
                    {

                        if (cpu >= 95)
                            Logger.Util.Warn($"⚠ Metrics System C very high: {cpu}%");
                        else if (cpu >= 90)
                            Logger.Util.Warn($"⚠ Metrics System C high usage: {cpu}%");

                        if (ram >= 95)
                            Logger.Util.Warn($"⚠ Metrics System R very high : {ram}% and  R  GB:{ramGB} ({ramMB} MB)");
                        else if (ram >= 90)
                            Logger.Util.Warn($"⚠ Metrics System R high: {ram}% and  R  GB:{ramGB} ({ramMB} MB)");
                    }
                    else
                    {
                        Logger.Util.Warn("Could not retrieve system resource usage metrics.");
                    }
                }


                bool cpChromeExportEngineRAM = AppConfig.ReadConfig("ChromeExportEngineRAMUsage", true);
                bool cpChromeExportEngineCPU = AppConfig.ReadConfig("ChromeExportEngineCPUUsage", false);
                if(cpChromeExportEngineRAM|| cpChromeExportEngineCPU)
                {
                    // The process-summing helper is reused here by passing the engine's process
                    // name.
                    var totalUsage = GetPostgresProcessesUsage(cpChromeExportEngineRAM, cpChromeExportEngineCPU, ChromeEngine.ApplicationName);
                    if(totalUsage.HasValue)
                    {
                        var (cpu, ram) = totalUsage.Value;
                        // Display results
                        string message = "Metrics  -"+ChromeEngine.ApplicationName;
                        if(cpChromeExportEngineRAM)
                        {
                            // ram is in MB, so dividing by 1024 gives GB: 2048 MB logs as 2 GB.
                            message+=$" R:{(float)Math.Round(ram / 1024, 2)} GB ({ram} MB)"; 
                        }
                        if (cpChromeExportEngineCPU)
                        {
                            message += $"C: {cpu}%"; 
                        }
                        Logger.Util.Info(message);

                    }


                }


            }catch (Exception ex) { Log.Exception(ex); }

                return false;
        }

        /// <summary>
        /// Returns true when at least one info status line was written because its interval had
        /// passed since lastStatusLogTime, so the caller can move its timestamp forward.
        /// lastStatusLogTime is compared with DateTime.UtcNow, so it must be a UTC time. The 90%
        /// warnings are not throttled and log on every call.
        /// </summary>
        public bool PrintMetrics( DateTime lastStatusLogTime)
        {
            try
            {
                // Shared by all three sections, so it is true once any section has logged a status
                // part.
                bool isMarkedAsDone = false;
                // Log System CPU and RAM 
                bool cpRAM = AppConfig.ReadConfig("SystemResourceUsage", true);
                if (cpRAM)
                {
                    var (cpu, ram) = GetCpuAndRamUsage();

                    var ramRaw = WindowsUtil.SystemRAMSizeInGB;
                    var elapsedRam = ramRaw * (ram / 100f);
                    var ramMB = (int)Math.Round(elapsedRam * 1024);
                    var ramGB = (float)Math.Round(elapsedRam, 2);
                    if (cpu >= 0 && ram >= 0)
                    {
                        if (cpu >= 90)
                            Logger.Util.Warn($"⚠ Metrics System CPU high usage: {cpu}%");

                        if (ram >= 90)
                            Logger.Util.Warn($"⚠ Metrics System RAM high usage: {ram}%");

                        // The interval is read from config each time, in seconds, and defaults to
                        // 120.
                        if ((DateTime.UtcNow - lastStatusLogTime).TotalSeconds >= AppConfig.ReadConfig("SystemResourcePrintForEvery", 120))
                        {
                            Logger.Util.Info($" Metrics System status - CPU: {cpu}%, RAM: {ram}% and RAM Used GB:{ramGB} ({ramMB} MB)");
                            isMarkedAsDone = true;
                        }
                    }
                    else
                    {
                        Logger.Util.Warn("Could not retrieve system resource usage metrics.");
                    }
                }


                //current process
                bool cpCurrentProcessRAM = AppConfig.ReadConfig("SystemCurrentProcessRAMUsage", true);
                bool cpCurrentProcessCPU = AppConfig.ReadConfig("SystemCurrentProcessCPUUsage", false);
                if(cpCurrentProcessRAM|| cpCurrentProcessCPU)
                {
                    var (cpu, ram) = GetCurrentProcessUsage(cpCurrentProcessRAM,cpCurrentProcessCPU);
                    string message = "Metrics w3wp -";
                    // The prefix refers to the IIS worker process, but the numbers come from
                    // whatever process is running this code.
                    if(cpCurrentProcessRAM&&(DateTime.UtcNow - lastStatusLogTime).TotalSeconds >= AppConfig.ReadConfig("SystemCurrentProcessRAMUsagePrintForEvery", 120))
                    {
                        message+=$" RAM:{(float)Math.Round(ram / 1024, 2)} GB ({ram} MB)"; isMarkedAsDone = true;
                    }
                    if(cpCurrentProcessCPU && (DateTime.UtcNow - lastStatusLogTime).TotalSeconds >= AppConfig.ReadConfig("SystemCurrentProcessCPUUsagePrintForEvery", 120))
                    {
                        message+=$"CPU: {cpu}%";isMarkedAsDone = true;
                    }
                    // Because isMarkedAsDone carries over from the system section, this line also
                    // logs when only that section was due, and then the message holds just the
                    // prefix.
                    if(isMarkedAsDone)Logger.Util.Info(message);

                }

                bool cpPostgresqlRAM = AppConfig.ReadConfig("SystemPostgreSqlRAMUsage", true);
                bool cpPostgresqlCPU = AppConfig.ReadConfig("SystemPostgreSqlCPUUsage", false);
                if(cpPostgresqlRAM|| cpPostgresqlCPU)
                {
                    // Sums every process named "postgres", since PostgreSQL runs one process per
                    // backend.
                    var totalUsage = GetPostgresProcessesUsage(cpPostgresqlRAM,cpPostgresqlCPU,"postgres");
                    if(totalUsage.HasValue)
                    {
                        // The explicit cast unwraps the nullable, which is safe only because
                        // HasValue was checked just above.
                        var (cpu, ram)= ((double cpu, double ram))totalUsage;
                        string message = "Metrics postgresql -";

                        // Display results
                        if (cpPostgresqlRAM && (DateTime.UtcNow - lastStatusLogTime).TotalSeconds >= AppConfig.ReadConfig("SystemPostgreSqlRAMUsagePrintForEvery", 120))
                        {
                            message += $" R:{(float)Math.Round(ram / 1024, 2)} GB ({ram} MB)";isMarkedAsDone = true;
                        }
                        if (cpPostgresqlCPU && (DateTime.UtcNow - lastStatusLogTime).TotalSeconds >= AppConfig.ReadConfig("SystemPostgreSqlCPUUsagePrintForEvery", 120))
                        {
                            message += $"C: {cpu}%"; isMarkedAsDone = true;
                        }
                        if(isMarkedAsDone)Logger.Util.Info(message);

                    }

                }
                // Every exception is caught below and logged, so a failure reports false and no
                // status line, just as if nothing was due.
                return isMarkedAsDone;
            }
            catch (Exception ex) {  Log.Exception(ex); }
            return false;
        }
        
    }
}
