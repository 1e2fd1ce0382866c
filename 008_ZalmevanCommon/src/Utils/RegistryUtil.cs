/*
 * Reads and writes registry values by joining a root key's name with a subkey path and passing the
 * full path to the static Registry methods. A write first logs the current value through the read
 * path, which checks that the key exists and logs a not-found exception when it is absent.
 * Failures are logged and returned as false or null rather than thrown.
 */
using Zalmevan.Common.Internal.Injectors;
using Microsoft.Win32;
using System;
using System.Management.Automation;

namespace Zalmevan.Common.Utils
{
    public class RegistryUtil
    {
        public static bool SetRegPropValue(RegistryKey registryKey, string keyPath, string property, object valueToSet, RegistryValueKind valueType)
        {
            // This read runs before the write, so the log holds the old value. A missing key is
            // only logged here and does not stop the write.
            Log.Info($"Reading current value of {registryKey.Name}\\{keyPath}\\{property}: {GetRegPropValue(registryKey, keyPath, property)}"); 

            try
            {
                Registry.SetValue(registryKey.Name + @"\" + keyPath, property, valueToSet, valueType);
                return true;
            }
            catch (Exception ex)
            {
                string errorSource = "Unknown Error occurred";

                // These are exact type checks, so subclasses of these exceptions keep the generic
                // message.
                if (ex.GetType() == typeof(UnauthorizedAccessException))
                    errorSource = "UnauthorizedAccess - Prop may be read-only";

                if (ex.GetType() == typeof(System.Security.SecurityException))
                    errorSource = "Security - User may not have access";

                Tracker.Update("Registry-Error", $"{errorSource} - While updating {registryKey.Name}\\{keyPath}\\{property} with {valueToSet}");

                Log.Exception(ex, $"{registryKey.Name}\\{keyPath}\\{property}");
            }
            return false;
        }
        /// <summary>
        /// Returns null when the key is absent. defaultValue applies only when the key exists but
        /// the named value does not.
        /// </summary>
        public static object GetRegPropValue(RegistryKey registryKey, string keyPath, string property, object defaultValue = null)
        {
            try
            {
                if (RegKeyExists(registryKey, keyPath))
                {
                    return Registry.GetValue(registryKey.Name + @"\" + keyPath, property, defaultValue);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error when reading Registry value.");
            }
           
            return null;
        }
        public static bool RegKeyExists(RegistryKey registryKey, string keyPath)
        {
            RegistryKey k = registryKey.OpenSubKey(keyPath);

            // The exception is logged, not thrown, so callers see only false.
            if (k == null)
                Log.Exception(new ItemNotFoundException("Registry Key not found: " + registryKey.Name + @"\" + keyPath));

            return k != null;
        }
    }
}
