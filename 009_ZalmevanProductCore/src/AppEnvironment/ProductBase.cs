/*
 * Runs product start-up once per process. It registers the plugin state controllers, runs the
 * patcher, prepares the version file and hotfix status, then initializes microservice config and
 * plugins. The static constructor decides once whether this is a first installation, from whether
 * the database init marker file exists; Initialize writes that file at the end of a first run. The
 * finally block marks the product as loaded and clears start-up state even when a step throws.
 */
using System;
using System.IO;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.DataBase.Pgsql;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.ProductAutoUpdate;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Helpers;

namespace Zalmevan.ProductCore.AppEnvironment
{
    public class ProductBase
    {
        private static bool hasInitialized = false;
        private static bool hasInitialSetupDone;
        public static bool HasLoaded;
        public static bool IsHotfixDeployed;

        static ProductBase()
        {
            hasInitialSetupDone = true;
            // This is evaluated once per process. Writing the marker in Initialize does not change
            // this flag, so IsInitialSetup keeps returning true until restart.
            hasInitialSetupDone = File.Exists(ProductFile.dbInitConfig);
        }

        public static bool IsInitialSetup()
        {
            return !hasInitialSetupDone;
        }

        public static bool IsPatch()
        {
            return PatchClient.IsPatch;
        }

        public static void Initialize()
        {
            try
            {
                if (!hasInitialized)
                {
                    Log.Info($"ProductBase is Initializing... ");
                    // The flag is set before any work, so an exception part-way through still
                    // prevents a second attempt in the same process.
                    hasInitialized = true;
                    UnhandledExceptionLogger.Initialize();

                    PluginManager.Register<PgsqlPluginStateController>(Plugin.Database);
                    PluginManager.Register<PersistentPluginStateController>(Plugin.Persistence);
                    PluginManager.Register<EssentialsPluginStateController>(Plugin.Essentials);
                    PluginManager.Register<Zalmevan.Office365.Office365PluginStateController>(Plugin.Office365);
                    PluginManager.Register<Zalmevan.ActiveDirectory.ActiveDirectoryPluginStateController>(Plugin.ActiveDirectory);

                    // The patcher is told this is a first run when the marker file was absent at
                    // start-up.
                    PatchClient.Patcher(isFirstRun: !hasInitialSetupDone);
                    
                    InitializeVersionFileIfNotExist();
                    UpdateHotfixDeployedStatus();
                    
                    PluginManager.InitializeMicroserviceConfig();
                    PluginManager.InitializePlugins(IsInitialSetup());
                    PluginManager.PostPluginInitializeHook();
                    
                    // The marker is written only after plugin initialization returns, so a run
                    // that throws earlier leaves it missing and the next start is again treated as
                    // initial setup.
                    if (!hasInitialSetupDone)
                    {
                        //update the init config file after database migration
                        File.WriteAllText(ProductFile.dbInitConfig, $"Database Initialized on : {DateTime.UtcNow.ToString("F")}\nWARNING: Deleting this file will delete all the data"); //No I18N
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"hasInitialized:{hasInitialized} hasSetupDone:{hasInitialSetupDone}");
            }
            finally
            {
                Log.Info($"ProductBase is Initialized");
                // This runs in finally, so HasLoaded becomes true and the clean-up calls happen
                // even if initialization failed.
                HasLoaded = true;
                StartProgress.Configure(false);
                ActionInfo.Clear();
                Helpers.Patch.Hotfix.HotfixPatchHandler.Clear();
                if (IsPatch())
                {
                    PatchClient.Updated();
                }
            }
        }

        public static void InitializeVersionFileIfNotExist()
        {
            string versionInfoFile = $@"{Plugin.Essentials.configDirectory}\{"version.info"}";
            if (!File.Exists(versionInfoFile))
                Plugin.Essentials.CreateInitFile("version.info", InstallationConfig.productVersion);
        }

        //Scenarios Patch runs after setup
        //1. version file missing or patch files not available -> installed patch missing -> hotfix
        //2. 1st run after setup -> patcher is not triggered -> hotfix folder not cleared
        private static void UpdateHotfixDeployedStatus()
        {
            string hotfixFolder = Plugin.WebPortal.configDirectory + @"\hotfix";
            // The folder is deleted once it is seen, so IsHotfixDeployed is true only for the
            // first Initialize after a hotfix folder appears.
            if (Directory.Exists(hotfixFolder))
            {
                IsHotfixDeployed = true;
                Directory.Delete(hotfixFolder, true);
            }
            else
            {
                IsHotfixDeployed = false;
            }
            Log.Info($"Hotfix deployed status:{IsHotfixDeployed}");
        }
    }
}
