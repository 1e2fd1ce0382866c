/*
 * Runs background update checks through a wyDay AutomaticUpdaterBackend that drives wyUpdate.exe.
 * Initialize configures the backend once, hooks the up-to-date and ready-to-install events, and
 * starts Run on a worker task. Run forces a check every 3 minutes for at most 5 rounds. Whichever
 * path ends the work (the up-to-date handler, or Run's own finally block), the process resumes the
 * web app through the stored resume endpoint, records progress and exits. The ready-to-install
 * handler instead starts the install.
 */
using System;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore;
using Zalmevan.Configurations;
using Zalmevan.Common.Extensions;
using System.Threading.Tasks;
using System.Threading;
using Zalmevan.ProductCore.Essentials.ProductAutoUpdate;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Settings;

namespace Zalmevan.Installer.Updater
{
    public class UpdateClient
    {
        private static UpdateClient _this = null;
        private static bool runFlag = true;
        /// <summary>
        /// The constructor arguments are days, hours, minutes and seconds, so the checks are 3
        /// minutes apart.
        /// </summary>
        static TimeSpan updateCheckFrequency = new TimeSpan(0,0,3,0);
        private static bool isInitialized = false;
        private static string resumeEndpoint;
        public static wyDay.Controls.AutomaticUpdaterBackend updateClient;
        /// <summary>
        /// {0} is filled with the app mode and {1} with the product version when the -server
        /// argument is built.
        /// </summary>
        public static readonly string productUpdateServiceUriTemplate = WebSiteLink.licenseHost + "/api/updates/serverfiles/{0}/{1}/"+"?file=%file%";

        /// <summary>
        /// Only the first successful call takes effect. isInitialized is set at the end of the try
        /// block, so a call that throws leaves it false and a later call can try again.
        /// </summary>
        public static void Initialize(wyDay.Controls.UpdateType updateMode,string appMode,string resumeEndpoint, string appName)
        {
            if (!isInitialized)
            {                
                UpdateClient.resumeEndpoint = resumeEndpoint;
                // With no app name, a new random GUID is used, so each such call gets a different
                // backend identity.
                if (appName == null)
                    appName = Guid.NewGuid().ToString();
                try
                {
                    Log.Info("Initializing UpdateClient... " + appName);                    
                    string serverLocation = "-server=\"" + UpdateClient.productUpdateServiceUriTemplate.FormatWith(appMode, InstallationConfig.productVersion) + "\"";
                    string baseDirLocation = "-basedir=\"" + ProductFolder.packagesRoot + "\"";
                    string subMode = "-urlargs=\"" + appMode + "\"";
                    string outputInfo = $"/outputinfo=\"{ProductFolder.logRoot}\\updates\\wyUpdate-{InstallationConfig.productVersion}.txt\"";
                    string proxyLine = Zalmevan.ProductCore.Essentials.Settings.Proxy.GetWyUpdateProxyFlag();
                    string param = $"{baseDirLocation} {serverLocation} {subMode} {proxyLine} /quickcheck /justcheck /noerr /skipinfo {outputInfo}";
                    Log.Info("param::: "+param);
                    updateClient = new wyDay.Controls.AutomaticUpdaterBackend
                    {
                        GUID = appName,
                        UpdateType = updateMode,                        
                        wyUpdateCommandline = param,                        
                        wyUpdateLocation = ProductFolder.toolsRoot + "/autoUpdater/wyUpdate.exe",
                    };
                    // The handlers are attached before Initialize and AppLoaded so that no event
                    // raised by those calls is missed.
                    updateClient.UpToDate += UpToDate;
                    updateClient.ReadyToBeInstalled += ReadyToInstall;
                    updateClient.Initialize();
                    updateClient.AppLoaded();
                    Log.Info("Invoking Update Checker Thread...");
                    // Run is not awaited; its loop and its final Environment.Exit happen on a pool
                    // thread.
                    Task.Run(() => Run());
                    isInitialized = true;
                }
                catch (Exception Ex)
                {
                    Log.Exception(Ex, " ");
                    Installer.ErrorTracker(Ex);
                }
            }
        }

        /// <summary>
        /// The loop ends after 5 rounds, about 15 minutes with the 3-minute sleep, or earlier once
        /// runFlag is false. The finally block always resumes the web app, records the state and
        /// exits the process, even if a check throws.
        /// </summary>
        public static void Run(bool isInfinite = true)
        {
            int waitCount = 0;
            string err = "";
            try
            {
                do
                {
                    try
                    {
                        Log.Info($"Checking For Update... Last Checked On: {updateClient.LastCheckDate}");
                        Log.Enabled($"App is ClosingForInstall : {updateClient.ClosingForInstall}");
                        // An exception from one check or sleep is caught inside the loop, and that
                        // round still counts toward the limit of 5.
                        bool res = updateClient.ForceCheckForUpdate(true);
                        Log.Enabled($"Check Initialized with status {res}");
                        Thread.Sleep(updateCheckFrequency);
                    }
                    catch (Exception Ex)
                    {
                        Log.Exception(Ex);
                    }
                    waitCount++;
                }
                while (runFlag && waitCount < 5);
                Log.Info($"Exiting Run Method with runFlag={runFlag}");
            }
            catch (Exception Ex)
            {
                Log.Exception(Ex);
                err = Ex.ToString();
                Installer.ErrorTracker(Ex);
            }
            finally
            {
                AutoUpdater.ResumeWebApp(resumeEndpoint);
                // The record holds runFlag, the round count, the closing state and the last check
                // date, plus any exception text from the outer catch.
                UpdateChecker.UpdateProgressTracker(updateClient.Version, InstallationConfig.productVersion, $"UpdateCheck Err - run:{runFlag} waitCount:{waitCount} close:{updateClient.ClosingForInstall} date:{updateClient.LastCheckDate} "+err);
                Log.Info("Application is Exiting...");
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Raised when no update is available. It records the current version against itself and
        /// then, through finally, resumes the web app and exits the process even if recording
        /// fails.
        /// </summary>
        private static void UpToDate(object sender, wyDay.Controls.SuccessArgs e)
        {
            try
            {
                Log.Info("@UpToDate@ " + e.Version);
                UpdateChecker.UpdateProgressTracker(InstallationConfig.productVersion, InstallationConfig.productVersion, "UpToDate!");
            }
            catch (Exception Ex)
            {
                Log.Exception(Ex, " ");
                Installer.ErrorTracker(Ex);
            }
            finally
            {
                Log.Info("Resuming Webapp...");
                AutoUpdater.ResumeWebApp(resumeEndpoint);
                Log.Info("Application is Exiting...");
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// The defaults let this be called directly as well as from the event.
        /// </summary>
        public static void ReadyToInstall(object? sender = null, EventArgs e = null)
        {
            try
            {
                Log.Info("@ReadyToInstall@ Update Version: " + updateClient.Version);
                Log.Info($"@ReadyToInstall@ UpdateStepOn:  {updateClient.UpdateStepOn}");
                // The init file is written with the new version before the install starts.
                Plugin.Essentials.CreateInitFile("AutoUpdater", updateClient.Version);
                UpdateChecker.UpdateProgressTracker(updateClient.Version, InstallationConfig.productVersion, "Install Now");
                // No exit is done here, unlike the up-to-date handler; if this throws, the error
                // is only logged and reported.
                updateClient.InstallNow();                
            }
            catch (Exception Ex)
            {
                Log.Exception(Ex);
                Installer.ErrorTracker(Ex);
            }
        }
    }
}
