/*
 * Keeps a static registry of plugin state controllers and drives them through application
 * start-up. Each plugin's Register call creates its controller by name and records its assembly if
 * it has persistence. InitializePlugins then walks the load order, running first-time setup or
 * normal start for each allowed plugin. Next it calls AfterApplicationStart in reverse order and
 * starts PostApplicationStart in forward order on a background task, then marks load progress as
 * END. The job helpers pause, resume or query jobs only on plugins that are both registered and
 * listed by Plugin.GetPlugin.
 */
using System.Reflection;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.MicroserviceManagement.InstallationLevel;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.CallContext;

namespace Zalmevan.ProductCore.AppEnvironment.Plugins
{
    public class PluginManager
    {
        public static List<Assembly> LoadedAssemblies;
        /// <summary>
        /// Keyed by plugin name; because Register uses Add, a second registration under the same
        /// name throws ArgumentException before its assembly is recorded.
        /// </summary>
        public static Dictionary<string, PluginStateController> RegisterdPlugins;
        /// <summary>
        /// Default order for InitializePlugins when no order is passed; names here need not be
        /// registered.
        /// </summary>
        public static List<string> PluginLoadOrder;

        /// <summary>
        /// A name is added once it passes the load check, even if it then turns out to be
        /// unregistered or its setup throws; names refused by the microservice configuration are
        /// not added.
        /// </summary>
        public static HashSet<string> InitializedPlugins = new HashSet<string>();

        static PluginManager()
        {
            LoadedAssemblies = new List<Assembly>();
            RegisterdPlugins = new Dictionary<string, PluginStateController>();
            PluginLoadOrder = new List<string>();
        }

        /// <summary>
        /// T needs a parameterless constructor, and each call creates a new controller instance.
        /// </summary>
        public static void Register<T>(Plugin plugin) where T : PluginStateController, new()
        {
            Log.Info("Registering plugin '"+plugin.name+"'...");
            var obj = new T();
            RegisterdPlugins.Add(plugin.name, obj);
            // Plugins built into one assembly share it: it is mapped once.
            if (plugin.hasPersistence && !LoadedAssemblies.Contains(obj.GetType().Assembly)) LoadedAssemblies.Add(obj.GetType().Assembly);
        }

        /// <summary>
        /// isInitialSetup forces OnFirstTimeSetup for every plugin, verifyInitInfoFiles decides
        /// whether each plugin's init.info file is checked, and _pluginOrder overrides
        /// PluginLoadOrder.
        /// </summary>
        public static void InitializePlugins(bool isInitialSetup, bool verifyInitInfoFiles = true, List<string> _pluginOrder = null)
        {
            try
            {
                _pluginOrder = _pluginOrder ?? PluginLoadOrder;

                // Working on a copy lets initialized names be removed so the leftovers can be
                // reported afterwards while RegisterdPlugins stays whole.
                var cloneOfPlugins = new Dictionary<string, PluginStateController>(RegisterdPlugins);
                // Once any plugin in the order lacks init.info, every later plugin also runs
                // first-time setup; for order A, B, C with only B missing the file, A gets
                // OnApplicationStart while B and C get OnFirstTimeSetup.
                bool _isInitParentNewer = false;
                bool skipSchemaUpdateFileExists = File.Exists(Plugin.Essentials.configDirectory + "/skip_schema_update.txt");
                // Logging stays off for the whole start-up while this marker file exists, and is
                // switched back on when the loop stops early or ends without throwing.
                if (skipSchemaUpdateFileExists) Logger.Disable();
                foreach (var pluginName in _pluginOrder)
                {
                    try
                    {
                        // Checked before every plugin; once the database or schema update is in
                        // error, the remaining plugins and both later passes are skipped, though
                        // finally still records END.
                        if (DBService.isOnError || PersistentManager.updateSchemaIsOnError)
                        {
                            if (skipSchemaUpdateFileExists) Logger.Enable();
                            return;
                        }
                        // Disposed at the end of each iteration, including on continue.
                        using var ctx = MicroserviceContext.ForPlugin(pluginName);

                        // Only registered names are checked against the microservice
                        // configuration; unregistered names fall through to the warning below.
                        if (cloneOfPlugins.ContainsKey(pluginName))
                        {
                            // if plugin is not allowed to load, skip initialization
                            if (!ServiceStatus.IsPluginAllowedToLoad(pluginName))
                            {
                                Log.Info(pluginName+" is not allowed to load due to microservice configuration");
                                continue;
                            }
                        }

                        Log.Info("Initializing Plugin:{0} Status:{1}".FormatWith(pluginName, isInitialSetup));
                        InitializedPlugins.Add(pluginName);
                        if (cloneOfPlugins.ContainsKey(pluginName))
                        {
                           
                            bool _isInitPluginNewer = true;
                            // With verification off, _isInitPluginNewer stays true, so only
                            // isInitialSetup can trigger first-time setup.
                            if (verifyInitInfoFiles)
                            {
                                var pluginTracker = "{0}\\init.info".FormatWith(Plugin.GetPlugin[pluginName].configDirectory);
                                _isInitPluginNewer = File.Exists(pluginTracker);
                                _isInitParentNewer |= !_isInitPluginNewer;
                            }

                            if (isInitialSetup || !_isInitPluginNewer || _isInitParentNewer)
                            {
                                Log.Info("isGlobalInit:{0} isPluginInit:{1} isParentPluginInit:{2}".FormatWith(isInitialSetup, !_isInitPluginNewer, _isInitParentNewer));
                                Log.Info("InitialSetup Invoked for Plugin '{0}'".FormatWith(pluginName));
                                // The flag is set before the hook runs so the controller can read
                                // it during setup and afterwards.
                                cloneOfPlugins[pluginName].isFirstTimeSetup = true;
                                cloneOfPlugins[pluginName].OnFirstTimeSetup();
                            }
                            else
                            {
                                cloneOfPlugins[pluginName].isFirstTimeSetup = false;
                                cloneOfPlugins[pluginName].OnApplicationStart();
                            }
                            // This is not reached when the hook throws, so that plugin stays in
                            // the copy and is later logged as not initialized due to a
                            // non-matching name.
                            cloneOfPlugins.Remove(pluginName);
                        }
                        else
                        {
                            Log.Warn($"'Plugin : {pluginName}' is not Registered");
                        }
                    }
                    catch(Exception e)
                    {
                        Log.Exception(e, "Plugin : "+pluginName);
                    }
                }

                // Remaining entries are registered plugins missing from the order, plus those
                // whose start hook threw.
                foreach (var pluginName in cloneOfPlugins.Keys)
                {
                    Log.Error($"Registered Plugin '{pluginName}' not initialized due to non matching name");
                }
                // The reverse pass checks only registration, so it also reaches plugins that were
                // refused loading or whose start hook failed.
                foreach (var pluginName in Enumerable.Reverse(_pluginOrder))
                {
                    try
                    {
                        using var ctx = MicroserviceContext.ForPlugin(pluginName);
                        if (RegisterdPlugins.ContainsKey(pluginName)) RegisterdPlugins[pluginName].AfterApplicationStart();
                    }
                    catch (Exception e)
                    {
                        Log.Error("There was exception occurred in respective AfterApplicationStart of "+pluginName);
                        Log.Exception(e);
                    }
                }
                // The task is not awaited, so END may be recorded before PostApplicationStart has
                // finished for every plugin.
                Task.Run(() =>
                {
                    foreach (var pluginName in _pluginOrder)
                    {
                        try
                        {
                            using var ctx = MicroserviceContext.ForPlugin(pluginName);
                            if (RegisterdPlugins.ContainsKey(pluginName)) RegisterdPlugins[pluginName].PostApplicationStart();
                        }
                        catch (Exception e)
                        {
                            Log.Error("There was exception occurred in respective PostApplicationStart of "+pluginName);
                            Log.Exception(e);
                        }
                    }
                });
                if (skipSchemaUpdateFileExists) Logger.Enable();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            finally
            {
                // Runs on every exit, so IsLoadFinished turns true even after an early return;
                // each call also advances the progress count.
                PluginStateController.UpdateLoadProgress("END");
            }
        }

        /// <summary>
        /// Evaluated lazily in Plugin.GetPlugin order, yielding only names that were registered.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, PluginStateController>> LoadedPlugins()
        {
            foreach (var plugin in Plugin.GetPlugin.Values)
            {
                if (RegisterdPlugins.ContainsKey(plugin.name))
                {
                    yield return new KeyValuePair<string, PluginStateController>(plugin.name, RegisterdPlugins[plugin.name]);
                }
            }
        }

        /// <summary>
        /// The first exception stops the loop, so later plugins stay unpaused while earlier ones
        /// remain paused, and false is returned.
        /// </summary>
        public static bool PauseAllJobs(string reason)
        {
            try
            {
                foreach (var plugin in LoadedPlugins())
                {
                    plugin.Value.PauseJobs(reason);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error when pausing background jobs");
                return false;
            }
            Log.Info("Paused all the background jobs. Reason: " + reason);
            return true;
        }

        public static bool ResumeAllJobs()
        {
            try
            {
                foreach (var plugin in LoadedPlugins())
                {
                    plugin.Value.ResumeJobs();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error when resuming background jobs");
                return false;
            }
            Log.Info("Resumed all the background jobs.");
            return true;
        }

        /// <summary>
        /// Using |= queries every plugin rather than stopping at the first running job; after an
        /// exception, the value gathered so far is returned.
        /// </summary>
        public static bool HasRunningJobs()
        {
            bool hasRunningJob = false;
            try
            {
                foreach (var plugin in LoadedPlugins())
                {
                    hasRunningJob |= plugin.Value.HasRunningJob();
                }
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
            }
            return hasRunningJob;
        }

        internal static void InitializeMicroserviceConfig()
        {
            foreach (var regPlg in RegisterdPlugins)
            {
                // Passes the controller's namespace with each plugin's descriptor.
                MicroserviceConfigCache.Initialize(Plugin.GetPlugin[regPlg.Key], regPlg.Value.GetType().Namespace);
            }
        }

        /// <summary>
        /// Starts standby schedulers first, then processes rule backup data.
        /// </summary>
        public static void PostPluginInitializeHook()
        {
            SchedulerUtil.StartStandbySchedulers();
            PuRuleExecution.ProcessPuRuleBackupData();
        }
    }
}
