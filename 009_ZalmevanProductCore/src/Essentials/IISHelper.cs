/*
 * Checks at startup whether this application's pool was just recycled, using the Windows System
 * event log, and records the answer as a marker file. PreChecker first deletes any earlier marker.
 * It then asks WasIISRecycled about the configured pool name and, on a match, writes an empty file
 * at iisRecycleLockFile, so the file reflects only the current start.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;

namespace Zalmevan.ProductCore.Essentials
{
    public class IISHelper
    {
        /// <summary>
        /// Marker under the configuration root; its presence, not its content, carries the signal.
        /// </summary>
        public static string iisRecycleLockFile = ProductFolder.configRoot + "/iis.lock";

        public static void PreChecker()
        {
            ExceptionUtil.Try(
                () =>
                {
                    ClearLockFile();
                    if (WasIISRecycled(InstallationConfig.appPoolName))
                    {
                        Log.Info("Product restarted due to IIS recycle...");
                        FileUtil.WriteText(iisRecycleLockFile, "", true);
                    }
                }
            );
        }

        public static void ClearLockFile() => File.Delete(iisRecycleLockFile);

        public static bool WasIISRecycled(string appPoolName)
        {
            try
            {
                // The window starts one minute before now and is converted to UTC in round-trip
                // form, because event SystemTime compares in UTC; e.g. local 10:05 at UTC+2 gives
                // 08:04 UTC.
                var t = DateTime.Now;
                t = t.AddMinutes(-1);
                t = t.ToUniversalTime();
                var dt = t.ToString("o");
                var eventQuery = $"*[System[Provider[@Name='Microsoft-Windows-WAS'] and (EventID=5079 or EventID=5076) and TimeCreated[@SystemTime>='{dt}']]]";
                var logQuery = new EventLogQuery("System", PathType.LogName, eventQuery);
                var logReader = new EventLogReader(logQuery);
                EventRecord eventInstance;
                while ((eventInstance = logReader.ReadEvent()) != null)
                {
                    // A hit is any property of any matching event equal to the pool name; any
                    // exception, including a failed query, is logged and yields false.
                    foreach (var prop in eventInstance.Properties)
                    {
                        if (prop.Value.Equals(appPoolName))
                        {
                            return true;
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Log.Exception(e);
            }
            return false;
        }
    }
}
