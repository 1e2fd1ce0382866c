/*
 * Runs an update check for the product through an external wyupdate.exe and, if one is found, a
 * second wyupdate.exe run that installs it. Both runs share one argument string built from the
 * update server template, the packages folder, the proxy flag, the mode and a log file. After a
 * successful update, control passes to installer.exe in the web app's bin folder and this process
 * exits. Every other outcome, including an exception, ends by calling the resume endpoint and
 * recording the last exit code in the update progress tracker.
 */
using System;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore;
using Zalmevan.Configurations;
using Zalmevan.Common.Extensions;
using Zalmevan.Installer.Updater;
using Zalmevan.ProductCore.Essentials.ProductAutoUpdate;

namespace Zalmevan.Installer
{
    class WyUpdateHelper
    {
        public static void Do(string detectedVersion, string resumeEndpoint, string mode, string logFile)
        {
            try
            {
                Log.Info("test : 2");
                // The template's {0} gets the mode and {1} the installed product version, so the
                // server is asked about updates for this exact version.
                string serverLocation = "-server=\"" + UpdateClient.productUpdateServiceUriTemplate.FormatWith(mode, InstallationConfig.productVersion) + "\"";
                string baseDirLocation = "-basedir=\"" + ProductFolder.packagesRoot + "\"";
                string subMode = "-urlargs=\"" + mode + "\"";
                string quickCheckLine = "/quickcheck "+"/justcheck " + "/noerr ";
                string skipinfo = "/skipinfo";
                string outputInfo = "/outputinfo=\"" + logFile + "\"";
                string proxyLine = Zalmevan.ProductCore.Essentials.Settings.Proxy.GetWyUpdateProxyFlag();
                // The trailing space lets the flags be appended directly, e.g. "...
                // /outputinfo=\"log\" " + "/quickcheck /justcheck /noerr " stays space-separated.
                string param = $"{baseDirLocation} {serverLocation} {proxyLine} {subMode} {outputInfo} ";
                string location = ProductFolder.toolsRoot + "\\autoUpdater\\";
                Log.Info($"location : {location}");
                Log.Info("param : " + param + quickCheckLine);
                // The process exit code becomes the result; only the value 2 is treated as "update
                // found".
                var outputValue = ProcessUtil.RunProcess(location, "wyupdate.exe", param + quickCheckLine);
                Log.Info($"wyUpdate check result: {outputValue}");
                if (outputValue == 2)
                {
                    Log.Info($"Update Found {outputValue}");
                    // The same arguments without the check flags, plus /skipinfo, run the actual
                    // update; an exit code of 0 means it succeeded.
                    outputValue = ProcessUtil.RunProcess(location, "wyupdate.exe", param + skipinfo);
                    Log.Info($"wyUpdate updater result: {outputValue}");
                    // Any non-zero exit from the install run falls through to the
                    // resume-and-record path below.
                    if (outputValue == 0)
                    {
                        UpdateChecker.UpdateProgressTracker(InstallationConfig.productVersion, detectedVersion, "Updated");
                        Log.Info("Passing UpdateFiles Opreation to other Installer.exe");
                        // The update is then handed to installer.exe in packagesRoot/webapp/bin
                        // with "/updateFiles <version> <resumeEndpoint>". Environment.Exit then
                        // ends this process, so the lines after this block never run on success.
                        ProcessUtil.ExecuteProcess(ProductFolder.packagesRoot + "/webapp/bin", "installer.exe", "/updateFiles "+ InstallationConfig.productVersion + " " + resumeEndpoint, false);
                        Log.Info("Exiting...");
                        Environment.Exit(0);
                    }
                }                
                // Reached when the check did not return 2 or the install did not return 0. The
                // tracker message then carries whichever exit code was seen last, e.g.
                // "ErrorWyUpdateExe - 0 " after a check that returned 0.
                AutoUpdater.ResumeWebApp(resumeEndpoint);
                UpdateChecker.UpdateProgressTracker(InstallationConfig.productVersion, detectedVersion, $"ErrorWyUpdateExe - {outputValue} ");
            }
            catch (Exception Ex)
            {
                Log.Exception(Ex, " ");
                // On an exception the resume endpoint is requested directly, so it is still called
                // even though the normal resume step was skipped.
                HttpUtil.Get(resumeEndpoint);
            }
            Log.Info("Exiting...");
        }
    }
}
