/*
 * Reads call-record JSON files from a configured folder and passes each one to
 * CallDataCollector.Collect for the given tenant, timing the run through ReturnWthTimer. A static
 * per-folder file count lets a later call skip the work when the count has not changed. Errors
 * from reading or parsing are logged rather than thrown.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Zalmevan.Office365.MicrosoftTeam.Call.Data;
using Zalmevan.Common;

namespace Zalmevan.Office365.MicrosoftTeam.Call
{
    public class CallTestController
    {
        public CallTestController()
        {
            Log.RegisterLogContextForCurrentThread(TeamsAnalyticsCPanel.logger.CustomLog);
        }

        /// <summary>
        /// Shared by every instance. The key is the folder suffix built in collectfromsamples, or
        /// the empty string when files are read from the root. The value is the file count seen on
        /// the last run.
        /// </summary>
        public static Dictionary<string, int> previousSyncFileCount = new Dictionary<string, int>();

        /// <summary>
        /// Runs the action synchronously between Start and Stop, so the message gives the wall time
        /// of the whole action. If the action throws, the exception leaves this method and no
        /// response is built.
        /// </summary>
        public static ApiResponse ReturnWthTimer(Action act)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            act();

            stopwatch.Stop();
            TimeSpan elapsedTime = stopwatch.Elapsed;
            return ApiResponse.Success("success and elapsed time : " + elapsedTime.ToString());
        }

        public ApiResponse collectfromsamples(int tenantId)
        {
            return ReturnWthTimer(() =>
            {

                string callRecordUUIDFolder = "";
                int fileCount = 0;
                try
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(AppConfig.ReadConfig<string>("callTestDataPath")!);

                    int foldersCount = directoryInfo.GetDirectories().Length;

                    // With two or more subfolders, reading moves into the subfolder named after
                    // the tenant's scope GUID, giving root + "\" + GUID. With fewer, the root
                    // folder itself is read.
                    if (foldersCount >= 2)
                    {
                        callRecordUUIDFolder = "\\" + ScopeInfoCache<TenantInfo>.GetScopeGuid(tenantId, false).ToString();
                    }




                    string callDataPath2 = AppConfig.ReadConfig<string>("callTestDataPath") + callRecordUUIDFolder;

                    fileCount = Directory.GetFiles(callDataPath2).Count();

                    // Only the count is compared. A file replaced by another while the total stays
                    // the same is not processed again.
                    if (previousSyncFileCount.ContainsKey(callRecordUUIDFolder) && fileCount == previousSyncFileCount[callRecordUUIDFolder])
                    {
                        return;
                    }


                    // The directory is listed again here, so a file added since the count was
                    // taken is still collected.
                    foreach (string path in Directory.GetFiles(AppConfig.ReadConfig<string>("callTestDataPath") + callRecordUUIDFolder))
                    {
                        CallRecord1 callRecordInfo = null;
                        try
                        {
                            callRecordInfo = JsonConvert.DeserializeObject<CallRecord1>(System.IO.File.ReadAllText(path));
                        }
                        catch (Exception e)
                        {
                            callRecordInfo = null;
                            Log.Exception(e);
                            continue;
                        }

                        if (callRecordInfo != null)
                            CallDataCollector.Collect(tenantId, callRecordInfo);

                    }

                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
                // This runs even after a caught exception. If the failure came before counting, 0
                // is stored for the suffix.
                previousSyncFileCount[callRecordUUIDFolder] = fileCount;
            });
        }


    }

}
