/*
 * Runs wyupdate.exe from the tools autoUpdater folder in two passes: a quick check, then the real
 * update if the check reports one. After a successful update it records the result, starts the
 * installer in the packages folder with /updateFiles, and ends this process. Otherwise it resumes
 * the web app through resumeEndpoint.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Installer.Updater;
using Zalmevan.ProductCore.Essentials.ProductAutoUpdate;
using System;

namespace Zalmevan.Installer
{
    class WyUpdateHelper
    {
        /// <summary>
        /// A check run returning 2 means an update is available, and an update run returning 0
        /// means it completed. Any other code leads to the error path further down.
        /// </summary>
        private const int UpdateAvailableExitCode = 2;
        private const int UpdateCompletedExitCode = 0;

        public static void Do(string detectedVersion, string resumeEndpoint, string mode, string logFile)
        {
            try
            {
                LogUtil.InfoWriter(Logger.Util, @"test : {0}".FormatWith(2));
                // The server URL comes from the product's update template, filled with mode and
                // the current version. mode is also passed on as URL arguments.
                string serverParam = @"-server=""{0}""".FormatWith(UpdateClient.productUpdateServiceUriTemplate.FormatWith(mode, InstallationConfig.productVersion));
                string basedirParam = @"-basedir=""{0}""".FormatWith(ProductFolder.packagesRoot);
                string urlParam = @"-urlargs=""{0}""".FormatWith(mode);

                string updateCheckParams = "/quickcheck /justcheck /noerr ";
                string siteOnlyParam = "/skipinfo";


                string outputParam = @"/outputinfo=""{0}""".FormatWith(logFile);

                // The base directory, server, URL arguments and output file are shared by both
                // runs. Only the trailing flags differ.
                string updaterArguments = "{0} {1} {2} {3} ".FormatWith(basedirParam, serverParam, urlParam, outputParam);

                string updaterLocation = ProductFolder.toolsRoot + "\\autoUpdater\\";

                LogUtil.InfoWriter(Logger.Util, @"location : {0}".FormatWith(updaterLocation));
                LogUtil.InfoWriter(Logger.Util, @"param : {0}".FormatWith(updaterArguments + updateCheckParams));

                int wyUpdateCheckStatus = ProcessUtil.RunProcess(updaterLocation, "wyupdate.exe", updaterArguments + updateCheckParams);
                LogUtil.InfoWriter(Logger.Util, @"wyUpdate check result: {0}".FormatWith(wyUpdateCheckStatus));
                if (wyUpdateCheckStatus == UpdateAvailableExitCode)
                {
                    LogUtil.InfoWriter(Logger.Util, @"Update Found {0}".FormatWith(wyUpdateCheckStatus));
                    // The second run drops the check flags and adds /skipinfo to actually apply
                    // the update.
                    wyUpdateCheckStatus = ProcessUtil.RunProcess(updaterLocation, "wyupdate.exe", updaterArguments + siteOnlyParam);
                    LogUtil.InfoWriter(Logger.Util, @"wyUpdate updater result: {0}".FormatWith(wyUpdateCheckStatus));
                    if (wyUpdateCheckStatus == UpdateCompletedExitCode)
                    {
                        UpdateChecker.UpdateProgressTracker($"{InstallationConfig.productVersion}", detectedVersion, "Updated");
                        LogUtil.InfoWriter(Logger.Util, @"Passing UpdateFiles Opreation to other Installer.exe");
                        // Hands off to the installer copy under packagesRoot, whose /updatefiles
                        // case resolves the root four levels up and replaces the files. This
                        // process then exits with code 0, so the lines below are skipped.
                        ProcessUtil.ExecuteProcess(ProductFolder.packagesRoot + "/webapp/bin", "installer.exe", $"/updateFiles {InstallationConfig.productVersion} {resumeEndpoint}", false, false);
                        LogUtil.InfoWriter(Logger.Util, @"Exiting...");
                        System.Environment.Exit(0);
                    }
                }
                // Reached when the check found no update or the update run returned anything other
                // than 0. In both cases the last exit code is recorded as an ErrorWyUpdateExe
                // status.
                AutoUpdater.ResumeWebApp(resumeEndpoint);
                UpdateChecker.UpdateProgressTracker($"{InstallationConfig.productVersion}", detectedVersion, $"ErrorWyUpdateExe - {wyUpdateCheckStatus} ");
            }
            catch (Exception e)
            {
                LogUtil.ExceptionWriter(Logger.Util, e, " ");
                // On an exception, the web app is resumed by calling resumeEndpoint directly, and
                // no status is recorded.
                HttpUtil.Get(resumeEndpoint, null, null, true);
            }
            LogUtil.InfoWriter(Logger.Util, @"Exiting...");

        }
    }
}
