/*
 * Turns a web page into an output file by running the reportwriter executable from the tools
 * folder with a rasterizer script. It can block until the tool exits, or run it on a background
 * task that moves the result and then calls back. Both paths build their command line through
 * PrepareArguments, and the background path numbers each job from a shared counter. A plugin state
 * controller reports start-up progress for the engine.
 */
using System;
using System.IO;
using System.Security;
using System.Threading;
using Zalmevan.Configurations;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;

namespace Zalmevan.ProductCore.Rasterizer
{
    public class RasterEngine
    {

        /// <summary>
        /// Built once, when the type is initialized, from the install root; the trailing backslash
        /// lets PrepareArguments append the script file name directly.
        /// </summary>
        static string serverScriptFilePath = "{0}\\webapp\\wwwroot\\Scripts\\new\\".FormatWith(ProductFolder.installedRoot);

        /// <summary>
        /// Blocks until reportwriter exits and returns its exit code, leaving the output where the
        /// tool wrote it.
        /// </summary>
        public static int GeneratePdf(string sourceUrl, string fileName)
        {
            var arguments = PrepareArguments(sourceUrl, fileName);
            Log.Info("Initializing... " + sourceUrl + " " + fileName);
            var exitCode = Zalmevan.Common.Utils.ProcessUtil.ExecuteProcess(ProductFolder.toolsRoot, ApplicationNameWithExt, arguments, true, true, null, null);
            Log.Info($"Finalizing... {sourceUrl} {fileName} {exitCode}");
            return exitCode;
        }
        /// <summary>
        /// Runs the same tool on a new task and returns at once. Only the file name part of
        /// filePath goes to the tool, which is expected to write into toolsRoot; the file is then
        /// moved to filePath.
        /// </summary>
        public static int GeneratePdf(string sourceUrl, string filePath, Action<int, bool, object> callbackAfterGeneration, object context)
        {
            try
            {
                // Interlocked keeps ids distinct when calls overlap; this value is what the
                // callback receives.
                var currentTaskId = Interlocked.Increment(ref taskId);
                Task task = new Task(() =>
                {
                    var fileName = Path.GetFileName(filePath);
                    var arguments = PrepareArguments(sourceUrl, fileName);
                    var exitCode = ProcessUtil.ExecuteProcess(ProductFolder.toolsRoot, ApplicationNameWithExt, arguments, true, true, null, null);
                    var destinationPath = ProductFolder.toolsRoot + "/" + fileName;
                    // A missing output is only logged; the callback still runs, and its success
                    // flag follows the exit code alone.
                    if (File.Exists(destinationPath))
                    {
                        File.Move(ProductFolder.toolsRoot + "/" + fileName, filePath);
                    }

                    else
                    {
                        Log.Error("Export '{0}' file was not generated.".FormatWith(destinationPath));
                    }

                    // Exceptions inside the task body, such as File.Move throwing because filePath
                    // already exists, are not caught by the catch below, and the callback then
                    // does not run.
                    callbackAfterGeneration.Invoke(currentTaskId, exitCode == 0, context);
                });
                task.Start();

                return taskId;
            }
            catch (Exception ex)
            {
                // Only failures while creating or starting the task reach here; they are logged
                // and -1 is returned.
                Log.Exception(ex, Log.GetParamInfo(sourceUrl, filePath, string.Empty, string.Empty));
                return -1;
            }
        }

        /// <summary>
        /// Builds the quoted script path, source URL, file name and a 1920x1080 size after the
        /// flags. A file name ending in html in any case, such as Report.HTML, selects
        /// rasterizer.html.server.js; every other name uses rasterizer.server.js.
        /// </summary>
        private static string PrepareArguments(string sourceUrl, string fileName)
        {
            var isUsingHTML = fileName.ToLower().EndsWith("html");
            // Double quotes are percent-encoded in the URL and dropped from the file name, so
            // neither can close its quoted argument early; a null URL becomes an empty argument.
            sourceUrl = sourceUrl?.Replace("\"", "%22");
            fileName = fileName.Replace("\"", string.Empty);
            return $@" --web-security=no --proxy-type=none ""{serverScriptFilePath + (isUsingHTML ? "rasterizer.html.server.js" : "rasterizer.server.js")}"" ""{sourceUrl}"" ""{fileName}"" ""1920px*1080px""";
        }

        static int taskId = 0;

        static string ApplicationName = "reportwriter";

        static string ApplicationNameWithExt = ApplicationName + ".exe";

        public static void KillAllProcess()
        {
            ProcessUtil.KillAllProcess(ApplicationName);
        }
    }

    /// <summary>
    /// Plugin hooks for the raster engine: only OnApplicationStart does anything, posting a load
    /// message, and HasRunningJob always returns false.
    /// </summary>
    class RasterizerPluginStateController: PluginStateController
    {
        public override void OnApplicationStart()
        {
            UpdateLoadProgress("Initializing Raster Engine...");
        }

        public override void AfterApplicationStart()
        {
        }

        public override void PostApplicationStart()
        {
        }

        public override void OnFirstTimeSetup()
        {
        }

        public override void DailyMaintenance()
        {
        }

        public override void DailyMorningJob()
        {
        }

        public override void OnPatch(string oldVersion, string currentVersion)
        {
        }

        public override bool HasRunningJob()
        {
            return false;
        }

        public override void PauseJobs(string reason="")
        {
            
        }

        public override void ResumeJobs()
        {
        }

        public override void OnLicenseExpiry(bool isTrial = true)
        {
        }

        public override void OnActivateLicense(bool isRenewal = false)
        {
        }
        
    }
}
