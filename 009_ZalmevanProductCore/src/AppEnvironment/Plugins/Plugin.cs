/*
 * Registers named plugins and gives each one a lowercase configuration folder under the product's
 * config root, plus file helpers scoped to that folder. The static constructor runs Initialize,
 * which builds the GetPlugin lookup and then creates the named plugins. Each constructor adds
 * itself to GetPlugin and to PluginManager.PluginLoadOrder, so registration follows the order of
 * the calls in Initialize. Every relative file name passed to the helpers is joined under
 * configDirectory. The default marker file is init.info, and IsInitialized checks only whether it
 * exists.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using System.IO;

namespace Zalmevan.ProductCore.AppEnvironment.Plugins
{
    public class Plugin
    {
        public static Plugin Security;
        public static Plugin Authentication;
        public static Plugin Database;
        public static Plugin Persistence;
        public static Plugin Essentials;
        public static Plugin WebPortal;
        public static Plugin Website;
        public static Plugin Office365;
        public static Plugin Auth;
        public static Plugin License;
        public static Plugin ActiveDirectory;
        public static Plugin LicenseAnalytics;

        /// <summary>
        /// Keyed by the exact, case-sensitive name given to the constructor. Initialize replaces it
        /// with a new empty dictionary before creating any plugin.
        /// </summary>
        public static Dictionary<string, Plugin> GetPlugin;
        public string name;
        public string configDirectory;
        /// <summary>
        /// Initialize passes true for Essentials, Office365, WebPortal, Website, Auth, License and
        /// ActiveDirectory, and false for Security, Authentication, Database and Persistence.
        /// </summary>
        public bool hasPersistence;
        /// <summary>
        /// Full path of the default marker file, which the file helpers use whenever configFile is
        /// null.
        /// </summary>
        private string initInfoFileName;
        static Plugin()
        {
            Initialize();
        }
        public static void Initialize()
        {
            // Must come first, because each constructor below adds itself to this map.
            GetPlugin = new Dictionary<string, Plugin>();
            Security = new Plugin("Security", false);
            Authentication = new Plugin("Authentication", false);
            Database = new Plugin("Database", false);
            Persistence = new Plugin("Persistence", false);
            Essentials = new Plugin("Essentials", true);
            Office365 = new Plugin("Office365", true);
            WebPortal = new Plugin("WebPortal", true);
            Website = new Plugin("Website", true);
            Auth = new Plugin("Auth", true);
            License = new Plugin("License", true);
            ActiveDirectory = new Plugin("ActiveDirectory", true);
        }

        public Plugin(string name, bool hasPersistence, bool verifyProductPlugins = false)
        {
            try
            {
                Log.Enabled($"Creating Plugin Object {name}");
                this.name = name;
                // For example, the name "WebPortal" gives configRoot\webportal, with the marker
                // file configRoot\webportal\init.info. Because of the lower-casing, names that
                // differ only in case share one folder.
                this.configDirectory = ProductFolder.configRoot + @"\" + name.ToLower();
                this.initInfoFileName = @"{0}\init.info".FormatWith(this.configDirectory);
                // A failure to create the folder is logged and the constructor carries on, so the
                // plugin is still registered even when its folder is missing.
                try
                {
                    if (!Directory.Exists(configDirectory))
                        Directory.CreateDirectory(configDirectory);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, configDirectory);
                }
                this.hasPersistence = hasPersistence;
                // The name is passed to the load order before the dictionary. A duplicate name
                // makes GetPlugin.Add throw; the outer catch logs it, and GetPlugin keeps the
                // earlier object.
                PluginManager.PluginLoadOrder.Add(name);
                GetPlugin.Add(name, this);
                Log.Info("Plugins ADDED " + name);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public void CreateInitFile(string configFile = null, string data = null, bool toAppend = false)
        {
            try
            {
                // A given name is relative to configDirectory and may include subfolders, since
                // the parent folder of the final path is created below.
                if (configFile == null)
                    configFile = this.initInfoFileName;
                else
                    configFile = @"{0}\{1}".FormatWith(this.configDirectory, configFile);
                // With no data, the file holds the current local time in the full date/time
                // pattern "F".
                data = data ?? DateTime.Now.ToString("F");
                Directory.CreateDirectory(Path.GetDirectoryName(configFile));
                // Append mode adds data plus a newline to the end of the file; otherwise the file
                // is replaced with data alone. Errors are logged, not thrown.
                if (toAppend)
                    File.AppendAllText(configFile, data + "\n");
                else
                    File.WriteAllText(configFile, data);

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public bool DeleteDirectory(string directoryName)
        {
            // The folder name is resolved under configDirectory, and the result comes straight
            // from DirectoryUtil.DeleteDirectoryWithRetry.
            return DirectoryUtil.DeleteDirectoryWithRetry(@"{0}\{1}".FormatWith(this.configDirectory, directoryName));
        }

        public bool DeleteInitFile(string configFile = null)
        {
            try
            {
                if (configFile == null)
                    configFile = this.initInfoFileName;
                else
                    configFile = @"{0}\{1}".FormatWith(this.configDirectory, configFile);
                // A missing file is only logged, and delete errors are logged rather than thrown.
                if (File.Exists(configFile))
                    File.Delete(configFile);
                else
                {
                    Log.Info("File Not Found : " + configFile);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        public string ReadInitFile(string configFile = null)
        {
            try
            {
                if (configFile == null)
                    configFile = this.initInfoFileName;
                else
                    configFile = @"{0}\{1}".FormatWith(this.configDirectory, configFile);
                // Any read failure, including a missing file, is logged and yields null.
                return File.ReadAllText(configFile);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }

        public T ReadConfigFile<T>(string configFile, bool isDecryptionRequired = false)
        {
            // This helper has no default file and no catch, so anything ConfigHelper.Load throws
            // reaches the caller.
            configFile = $@"{this.configDirectory}\{configFile}";
            return ConfigHelper.Load<T>(configFile, isDecryptionRequired);
        }

        public bool IsInitialized(string configFile = null)
        {
            if (configFile == null)
                configFile = this.initInfoFileName;
            else
                configFile = @"{0}\{1}".FormatWith(this.configDirectory, configFile);
            // Initialization is tracked only by whether the file exists; its content is not read.
            return File.Exists(configFile);
        }
    }
}
