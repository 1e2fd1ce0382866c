/*
 * Installs a web application into IIS on Windows. Proceed runs fixed steps: unpack the web app
 * zip, report start metrics, enable or start IIS, recreate the site and app pool on a free port
 * and site id, turn on auto-start, wait for the site and open a welcome page, write a JSON config,
 * then make a desktop shortcut. It then posts the shared installStat rows. The steps wrap their
 * work in try/catch, log failures, report them through ErrorTracker and often add a metric row, so
 * a failing step does not stop the ones after it. CreateSite sets the static webAppPort and
 * siteId, which later steps read, so the call order matters.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Installer.Splash;
using Zalmevan.ProductCore.Essentials.Tracking;
using Newtonsoft.Json;
using Polly;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;

namespace Zalmevan.Installer
{
    class Installer
    {
        /// <summary>
        /// Set in the static constructor to app.config under the config root. WriteConfig
        /// overwrites this file with JSON.
        /// </summary>
        public static string configFile;
        /// <summary>
        /// Keeps 8000 only if CreateSite fails before it picks a free port.
        /// </summary>
        public static int webAppPort = 8000;
        /// <summary>
        /// Stays 0 until CreateSite gets an id from GetAvailableSiteIdInIIS. WriteConfig writes
        /// whatever value it holds.
        /// </summary>
        public static int siteId;
        /// <summary>
        /// Shared by all steps of Proceed. The static constructor creates it, so its row timestamps
        /// count from the first use of this class.
        /// </summary>
        public static InstallStat installStat;

        static Installer()
        {
            LogUtil.DebugWriter(Logger.Util, "Version 3.1");
            LogUtil.InfoWriter(Logger.Util, "installation location: {0}".FormatWith(ProductFolder.installedRoot));
            configFile = ProductFolder.configRoot + @"\app.config";
            installStat = new InstallStat();
        }

        /// <summary>
        /// WriteConfig and CreateShortCut run after CreateSite so they see the chosen port.
        /// OpenWelcomePage comes after ConfigureAutoStart and waits for the new site to answer.
        /// </summary>
        public static void Proceed()
        {
            try
            {
                ExtractFiles();
                NotifyInstallation();
                EnableIIS();
                CreateSite();
                ConfigureAutoStart();
                OpenWelcomePage();
                WriteConfig();
                CreateShortCut();

                // Step failures were already caught and written as rows, so this final post still
                // runs when individual steps failed.
                installStat.PostMetrics("Installation-Metrics");
                LogUtil.InfoWriter(Logger.Util, "Finished Installation");
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex);
                ErrorTracker(ex);
            }
            finally
            {
                // In finally, so the splash screen closes on both success and failure.
                Splash.SplashScreen.Close();
            }
        }
        private static void NotifyInstallation()
        {
            try
            {
                // A separate instance, so the start details are posted at once as
                // "Installation-Started" and stay out of the final installStat rows. Its
                // timestamps count from here.
                InstallStat metric = new InstallStat();
                metric.AddMetric("userName", WindowsIdentity.GetCurrent().Name);
                metric.AddMetric("machine", Environment.MachineName);
                metric.AddMetric("os", WindowsUtil.GetOperatingSystem());
                metric.AddMetric("version", InstallationConfig.productVersion);
                metric.AddMetric("installLoc", ProductFolder.installedRoot, true);

                metric.AddMetric("install-startTime-utc", DateTime.UtcNow.ToString("F"));
                metric.AddMetric("install-startTime-local", DateTime.Now.ToString("F"));

                // UTC offset in minutes. For example, UTC+05:30 gives 330 and UTC-08:00 gives
                // -480.
                metric.AddMetric("timezone", DateTimeOffset.Now.Offset.TotalMinutes);
                metric.AddMetric("isDayLight", TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now));
                metric.AddMetric("timezone_stdName", TimeZone.CurrentTimeZone.StandardName);
                metric.AddMetric("timezone_dayLightName", TimeZone.CurrentTimeZone.DaylightName);
                
                metric.PostMetrics("Installation-Started");
            }
            catch (Exception exception)
            {
                LogUtil.ExceptionWriter(Logger.Util, exception, " ");
                ErrorTracker(exception);
            }
        }

        private static void CreateShortCut()
        {
            try
            {
                LogUtil.InfoWriter(Logger.Util, "Creating Shortcut");
                SplashScreen.UpdateStatus("Creating Desktop Shortcut...");
                string windowType = "http://localhost:{0}".FormatWith(webAppPort);
                string desktopLocation = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string iconLocation = ProductFolder.installedRoot + @"\images\logo\logo265.ico";
                string description = "Open the {0} web application in browser".FormatWith(InstallationConfig.productName);
                string shortcutLocation = Path.Combine(desktopLocation, InstallationConfig.productName + ".lnk");
                // An existing shortcut with the same name is deleted first, so the batch file
                // creates a fresh one.
                if (File.Exists(shortcutLocation))
                {
                    LogUtil.InfoWriter(Logger.Util, "Deleting Shortcut");
                    File.Delete(shortcutLocation);
                }
                // The icon path, name, description and shortcut path are each wrapped in double
                // quotes, so values with spaces stay single arguments to makeShortcut.bat.
                string arguments = "{0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"".FormatWith(windowType, iconLocation, InstallationConfig.productName, description, shortcutLocation);
                ProcessUtil.ExecuteProcess(ProductFolder.binRoot, "makeShortcut.bat", arguments);
                installStat.AddMetric("shortcut", "created");
            }
            catch (Exception ex)
            {
                installStat.AddMetric("shortcut", ex.Message);
                LogUtil.ExceptionWriter(Logger.Util, ex);
                ErrorTracker(ex);
            }
        }
        private static void ConfigureAutoStart()
        {
            try
            {
                installStat.AddMetric("appPool_autostart", "started");
                LogUtil.InfoWriter(Logger.Util, "Configuring IIS Application AutoStart Configuration...");
                // The same provider name goes into both appcmd commands. That shared name is what
                // links the site's root app to the registered provider.
                var autoStartProviderName = InstallationConfig.siteName + "autoStartProvider";
                // Turns on service auto-start for the site's root application, "siteName/", and
                // points it at the provider.
                string serviceAutoStartEnabled = "set app /app.name:\"{0}/\" /serviceAutoStartEnabled:True /serviceAutoStartProvider:{1}".FormatWith(InstallationConfig.siteName, autoStartProviderName);
                // Adds the provider entry, with its type given as class name and assembly name, to
                // applicationHost's serviceAutoStartProviders and commits it to apphost.
                string emberAutoStartProvider = "set config -section:system.applicationHost/serviceAutoStartProviders /+\"[name='{0}',type='{1},{2}']\" /commit:apphost".FormatWith(autoStartProviderName, InstallationConfig.autoStatClassName, InstallationConfig.autoStatAssemblyName);
                ProcessUtil.ExecuteProcess(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, serviceAutoStartEnabled, true, true);
                ProcessUtil.ExecuteProcess(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, emberAutoStartProvider, true, true);
                LogUtil.InfoWriter(Logger.Util, "Configured AutoStart Configuration...");
                installStat.AddMetric("appPool_autostart", "done");
            }
            catch (Exception ex)
            {
                installStat.AddMetric("appPool_autostart", ex.Message);
                LogUtil.ExceptionWriter(Logger.Util, ex);
                ErrorTracker(ex);
            }
        }
        private static void ExtractFiles()
        {
            try
            {
                SplashScreen.UpdateStatus("Verifying Files...");

                LogUtil.InfoWriter(Logger.Util, "Extracting Ember Zip...");
                var emberPath = ProductFolder.installedRoot + @"\packages\webapp\ember.zip";
                
                if (File.Exists(emberPath))
                {
                    // ExtractToDirectory throws an IOException if a file from the zip already
                    // exists in the target folder. The catch below then records it as
                    // "ember-error".
                    ZipFile.ExtractToDirectory(emberPath, ProductFolder.installedRoot + @"\webapp\");
                    installStat.AddMetric("ember", "extracted");
                }
                else
                {
                    LogUtil.InfoWriter(Logger.Util, "Ember zip not found...");
                    installStat.AddMetric("ember-error", "zip not found");
                }
            }
            catch (Exception ex)
            {
                installStat.AddMetric("ember-error", ex.Message);
                LogUtil.ExceptionWriter(Logger.Util, ex);
                ErrorTracker(ex);
            }
        }
        private static void OpenWelcomePage()
        {
            bool isSiteUp = false;
            try
            {
                SplashScreen.UpdateStatus("Troubleshooting IIS Error...");
                // Polly retries twice with one-minute waits: up to three attempts and about two
                // minutes of waiting. If all attempts fail, the last exception reaches the catch
                // and isSiteUp stays false.
                isSiteUp = Polly.Policy
                                .Handle<Exception>()
                                .WaitAndRetry(2, retryAttempt => TimeSpan.FromMinutes(1), RetryUtil.onRetry)
                                .Execute(() => {
                                    if (HttpUtil.Get($"http://localhost:{webAppPort}/office365/init/hasSetupFinished", null, null, true) != null)
                                    {
                                        return true;
                                    }
                                    else
                                    {
                                        // Throwing is what makes Polly treat a null response as a
                                        // failed attempt and retry it.
                                        throw new Exception();
                                    }
                                });
            }
            catch(Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex);
            }
            installStat.AddMetric("isSiteUp",isSiteUp);

            string welcomeUrl;
            if (!isSiteUp) {
                welcomeUrl = WebSiteLink.installationErrorUrl + $"?host=http://localhost:{webAppPort}/";
            } else {
                welcomeUrl = "http://localhost:{0}/welcome.html".FormatWith(webAppPort);
            } 
            installStat.AddMetric("WelcomeURL", welcomeUrl);
            Tracker.Update("Welcome", $"URL: {welcomeUrl}");

            try
            {
                installStat.AddMetric("browser_open", "start");
                SplashScreen.UpdateStatus("Opening Web Application In Your Browser...");
                // The first attempt opens the URL with its associated handler. If that throws,
                // explorer.exe is started with the URL instead. If the fallback also throws, the
                // outer catch records it in "browser_open".
                try
                {
                    Process.Start(welcomeUrl);
                }
                catch (Exception browserEx) 
                {
                    Process.Start("explorer.exe", welcomeUrl);
                    LogUtil.ExceptionWriter(Logger.Util, browserEx);
                }
                installStat.AddMetric("browser_open", "done");
            }
            catch (Exception ex)
            {
                installStat.AddMetric("browser_open", ex.Message);
                LogUtil.ExceptionWriter(Logger.Util, ex);
                ErrorTracker(ex);
            }
        }
        /// <summary>
        /// Reads the default value of HKCR\HTTP\shell\open\command and returns the first quoted
        /// segment. For example, "\"C:\B\b.exe\" -url \"%1\"" gives C:\B\b.exe. A missing key or an
        /// unquoted command throws, which is caught, and null is returned.
        /// </summary>
        private static string GetDefaultBrowserPath()
        {
            try
            {
                string urlAssociation = @"HTTP\shell\open\command";
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(urlAssociation, false))
                {
                    string result = ((string)key.GetValue(null, null)).Split('"')[1];
                    return result;
                }
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex);
                ErrorTracker(ex);
            }
            return null;
        }
        /// <summary>
        /// Runs in two separate try blocks: first remove any site with the same name, then create
        /// the site. A cleanup failure is recorded but does not stop creation.
        /// </summary>
        private static void CreateSite()
        {
            try
            {
                string siteCheckCommand = "list site /name:\"{0}\"".FormatWith(InstallationConfig.siteName);
                // A non-empty output from appcmd "list site" is taken to mean the named site
                // already exists.
                string isSiteExist = ProcessUtil.GetProcessOutput(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, siteCheckCommand);
                LogUtil.InfoWriter(Logger.Util, "OldSite: " + isSiteExist);
                if (!isSiteExist.IsNullOrEmpty())
                {
                    installStat.AddMetric("iis_site_oldSite", "available");
                    LogUtil.ErrorWriter(Logger.Util, "Deleting old IIS Site...");
                    // After the old site is removed, the file at ProductFile.dbInitConfig is also
                    // deleted if it exists.
                    Uninstaller.RemoveSite();
                    if(File.Exists(ProductFile.dbInitConfig))
                    {
                        File.Delete(ProductFile.dbInitConfig);
                    }
                    installStat.AddMetric("iis_site_oldSite", "removed");
                }
            }
            catch (Exception ex)
            {
                installStat.AddMetric("iis_site_oldSite_cleanupError",ex.Message);
                LogUtil.ExceptionWriter(Logger.Util, ex, "Cleaning up existing uninstallation");
                ErrorTracker(ex, "oldSite-cleanup");
            }
            try
            {
                installStat.AddMetric("iis_site_setup", "started");
                LogUtil.InfoWriter(Logger.Util, "Setting up IIS site...");
                SplashScreen.UpdateStatus("Choosing the Available Port for Web Server...");
                // Reassigns the static port that OpenWelcomePage, WriteConfig and CreateShortCut
                // use later.
                webAppPort = NetworkUtil.GetFancyUnoccupiedPortNumber();
                installStat.AddMetric("iis_site_port", webAppPort.ToString());
                SplashScreen.UpdateStatus("Deploying Required Files...");
                // Searching starts at id 15, so the new site gets the lowest free id of 15 or
                // higher.
                siteId = GetAvailableSiteIdInIIS(15);
                string siteCreateCommand = "add site /name:\"{0}\" /id:{1} /physicalPath:\"{2}\\webapp\" /bindings:\"http/*:{3}:\"".FormatWith(InstallationConfig.siteName, siteId, ProductFolder.installedRoot, webAppPort);
                string appPoolCreateCommand = "add apppool /name:{0} /managedRuntimeVersion:v4.0".FormatWith(InstallationConfig.appPoolName);
                
                string siteEditCommand = "set site /site.name:{0} /[path='/'].applicationPool:{1}".FormatWith(InstallationConfig.siteName, InstallationConfig.appPoolName);
                // The pool runs as LocalSystem, an idle timeout of 00:00:00 turns off idle
                // shutdown, and startMode AlwaysRunning starts it with IIS.
                string appPoolEditCommand = "set config /section:applicationPools /[name='{0}'].processModel.identityType:LocalSystem /[name='{0}'].processModel.idleTimeout:00:00:00 /[name='{0}'].startMode:AlwaysRunning".FormatWith(InstallationConfig.appPoolName);
                
                // Both "add" commands must succeed before the "set" commands, because those refer
                // to the site and pool by name.
                ProcessUtil.ExecuteProcess(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, siteCreateCommand, true, true);
                ProcessUtil.ExecuteProcess(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, appPoolCreateCommand, true, true);
                
                ProcessUtil.ExecuteProcess(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, siteEditCommand, true, true);
                ProcessUtil.ExecuteProcess(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, appPoolEditCommand, true, true);
                installStat.AddMetric("iis_site_setup", "done");
            }
            catch (Exception ex)
            {
                installStat.AddMetric("iis_site_setup", "error : "+ex.Message);
                LogUtil.ExceptionWriter(Logger.Util, ex);
                ErrorTracker(ex);
            }
        }
        private static void EnableIIS()
        {
            try
            {
                try
                {
                    installStat.AddMetric("iis_setup", "verifying");
                    SplashScreen.UpdateStatus("Verifying IIS Features...");
                    LogUtil.InfoWriter(Logger.Util, "Verifying IIS Features...");
                    // W3SVC is the IIS web publishing service. If it is absent, IIS is treated as
                    // not installed yet.
                    var iisService = System.ServiceProcess.ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "W3SVC");
                    if (iisService != null)
                    {
                        installStat.AddMetric("iis_setup","already exist");
                        SplashScreen.UpdateStatus("Starting IIS Service...");
                        LogUtil.InfoWriter(Logger.Util, "IIS Service Status : " + iisService.Status);
                        // Start is called only when the service is stopped or stopping. The call
                        // does not wait for the service to reach Running.
                        if (iisService.Status.Equals(ServiceControllerStatus.Stopped) || iisService.Status.Equals(ServiceControllerStatus.StopPending))
                        {
                            installStat.AddMetric("iis_setup", "already stoped");
                            LogUtil.InfoWriter(Logger.Util, "Starting IIS Service...");
                            iisService.Start();
                        }
                    }
                    else
                    {
                        installStat.AddMetric("iis_setup", "not exist");
                    }
                }
                catch(Exception ex)
                {
                    installStat.AddMetric("iis_setup", "oldSiteError - " + ex.Message);
                    LogUtil.ExceptionWriter(Logger.Util,ex,"Error while checking existing IIS service");
                    ErrorTracker(ex, "oldSiteError");
                }

                // enable_IIS.bat runs whether or not the service already existed. Its output is
                // logged and then posted under statType "IIS Result".
                SplashScreen.UpdateStatus("Enabling IIS Service...");
                installStat.AddMetric("iis_setup", "starting");
                var enableOutput = ProcessUtil.ExecuteProcessWithResult(ProductFolder.binRoot, "enable_IIS.bat", null);
                LogUtil.InfoWriter(Logger.Util, enableOutput);
                HttpUtil.Post(WebSiteLink.productRegistrationUrl, null, null, new Dictionary<string, string> { { "statType", "IIS Result" }, { "id", Tracker.installationId }, { "version", Configurations.InstallationConfig.productVersion }, { "metrics", enableOutput } });
                LogUtil.DebugWriter(Logger.Util, WebSiteLink.productRegistrationUrl);

                installStat.AddMetric("iis_setup", "done");
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex);
                ErrorTracker(ex);
            }
        }

        /// <summary>
        /// Lists the children of the IIS ADSI w3svc node and returns the lowest id from startFrom
        /// upward that no site uses. For example, with ids 1, 15 and 16 taken and startFrom 15, it
        /// returns 17. If enumeration throws, it returns startFrom and records
        /// "iis_site_id_default".
        /// </summary>
        private static int GetAvailableSiteIdInIIS(int startFrom = 1)
        {
            LogUtil.InfoWriter(Logger.Util, "Getting Available SiteIDs in IIS");
            int siteIndex = startFrom;
            try
            {               
                List<int> occupatedSites = new List<int>();
                DirectoryEntry localMachine = new DirectoryEntry($"IIS://localhost/w3svc");
                foreach (DirectoryEntry site in localMachine.Children)
                {
                    // Only children with a ServerComment value count as sites. Their Name is
                    // parsed as the numeric site id, so a non-numeric name throws and falls to the
                    // catch.
                    var isOccupied = site.Properties["ServerComment"] != null && site.Properties["ServerComment"].Value != null;
                    if(isOccupied)
                    {
                        occupatedSites.Add(int.Parse(site.Name));
                        LogUtil.DebugWriter(Logger.Util, $"Occupied SiteId:{site.Name}");
                    }                       
                }

                do
                {                    
                    if (!occupatedSites.Contains(siteIndex))
                    {
                        installStat.AddMetric("iis_site_id_allocated", siteIndex.ToString());
                        return siteIndex;
                    }
                    siteIndex++;
                } while (siteIndex > 0);
            }
            catch (Exception ex)
            {
                installStat.AddMetric("iis_site_id_error", ex.Message);
                LogUtil.ExceptionWriter(Logger.Util, ex);
                ErrorTracker(ex);
            }
            installStat.AddMetric("iis_site_id_default", siteIndex.ToString());
            return siteIndex;
        }

        /// <summary>
        /// Opens machine.config through a file map and adds a connectionManagement entry for
        /// address "*" set to InstallationConfig.maxConcurrentConnection. It saves only when the
        /// configuration is backed by a file.
        /// </summary>
        private static void SetMaxConcurrentConnection()
        {
            try
            {
                LogUtil.InfoWriter(Logger.Util, "Setting Maximum Concurrent Connection");
                var appConfiguration = ConfigurationManager.OpenMachineConfiguration();

                ConfigurationFileMap fileMap = new ConfigurationFileMap(appConfiguration.FilePath);
                LogUtil.InfoWriter(Logger.Util, $"MachingConfig FilePath=${appConfiguration.FilePath}");
                Configuration config = ConfigurationManager.OpenMappedMachineConfiguration(fileMap);

                System.Net.Configuration.ConnectionManagementSection connectionManagementSection = (System.Net.Configuration.ConnectionManagementSection)config.GetSection("system.net/connectionManagement");
                connectionManagementSection.ConnectionManagement.Add(new System.Net.Configuration.ConnectionManagementElement("*", InstallationConfig.maxConcurrentConnection));

                if (config.HasFile)
                {
                    config.Save();
                }
                installStat.AddMetric("iis_maxCon", "success");
            }
            catch (Exception ex)
            {
                installStat.AddMetric("iis_maxCon", ex.Message);
                LogUtil.ExceptionWriter(Logger.Util, ex);
                ErrorTracker(ex);
            }
        }
        private static void WriteConfig()
        {
            try
            {
                LogUtil.InfoWriter(Logger.Util, "Writting Configuration Information");
                // Runs after CreateSite, so port and siteId are the chosen values. The output
                // looks like {"port": 8080, "siteId": 17, "protocol": "http", "root": ...}.
                var configContent = JsonConvert.SerializeObject(
                        new Dictionary<string, object> {
                            { "port", webAppPort },
                            { "siteId", siteId },
                            { "protocol", "http" },
                            { "root", ProductFolder.installedRoot }
                        }, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(configFile, configContent);
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex);
                ErrorTracker(ex);
            }

        }
        /// <summary>
        /// StackFrame(1) is the direct caller, so Tracker keys are that method's name plus an
        /// optional suffix, such as "CreateSite-oldSite-cleanup". Each error is sent as two
        /// updates: the message, then the stack trace.
        /// </summary>
        public static void ErrorTracker ( Exception exception, string methodId = "")
        {
            try
            {
                var callerName = (new StackFrame(1, true)).GetMethod().Name;
                if(methodId != "")
                    callerName += $"-{methodId}";
                Tracker.Update(callerName, exception.Message);
                Tracker.Update(callerName, exception.StackTrace);
            }
            catch(Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex);
                // If tracking fails, that failure is recorded under a fixed key so it is not lost.
                Tracker.Update("ErrTrackor-Err", ex.Message);                
            }

        }
    }
}
