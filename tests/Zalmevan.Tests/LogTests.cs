using System;
using System.IO;
using Xunit;
using Zalmevan.Common.Utils;

namespace Zalmevan.Tests
{
    public class LogTests
    {
        // The product's own log folder: the loggers keep the folder they were first used with, and
        // other tests (the start) may use them first.
        private static readonly string logFolder = Logger.LogFolder;

        // Before any test of the assembly logs: the tests run in parallel and Logger opens each log once.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void UseTestLogFolder()
        {
            Log.RegisterLoggingService(new Log());
        }

        private static string MainLog() => File.ReadAllText(Path.Combine(logFolder, "webapp", "ZalmevanLog.txt"));

        [Fact]
        public void EntriesReachTheLogFileByLevelAndMode()
        {
            var id = Guid.NewGuid().ToString("N");
            Log.IsDevEnabled = false;
            Log.IsDebugEnabled = false;

            Log.Info("info " + id);
            Log.Error("error " + id);
            Log.Dev("dev-off " + id);
            Log.Troubleshoot("troubleshoot-off " + id);
            Log.Exception(new InvalidOperationException("boom " + id), "failed " + id);

            var text = MainLog();
            Assert.Contains("INFO  - LogTests.EntriesReachTheLogFileByLevelAndMode info " + id, text);
            Assert.Contains("ERROR - LogTests.EntriesReachTheLogFileByLevelAndMode error " + id, text);
            Assert.Contains("failed " + id, text);
            Assert.Contains("boom " + id, text);
            Assert.DoesNotContain("dev-off " + id, text);
            Assert.DoesNotContain("troubleshoot-off " + id, text);

            Log.IsDebugEnabled = true;
            Log.Troubleshoot("troubleshoot-on " + id);
            Log.Dev("dev-still-off " + id);
            Log.IsDevEnabled = true;
            Log.Dev("dev-on " + id);
            Log.IsDevEnabled = false;
            Log.IsDebugEnabled = false;

            text = MainLog();
            Assert.Contains("troubleshoot-on " + id, text);
            Assert.DoesNotContain("dev-still-off " + id, text);
            Assert.Contains("dev-on " + id, text);
        }

        [Fact]
        public void LogContextSendsEntriesToItsOwnLogUntilDisposed()
        {
            var id = Guid.NewGuid().ToString("N");
            using (Log.LogContext.PrintLogsUsing(Logger.PuRule))
            {
                Log.Info("inside " + id);
            }
            Log.Info("outside " + id);

            var puRule = File.ReadAllText(Path.Combine(logFolder, "webapp", "PuRule.txt"));
            Assert.Contains("inside " + id, puRule);
            Assert.DoesNotContain("outside " + id, puRule);
            Assert.Contains("outside " + id, MainLog());
        }
    }
}
