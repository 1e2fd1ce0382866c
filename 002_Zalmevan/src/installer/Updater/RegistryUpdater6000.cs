/*
 * Rewrites how the installed product appears in Windows. Its uninstall entry gets the configured
 * name, version, publisher and icon, and its product entry gets the name and icon. Update runs the
 * two steps in order. Each step catches and logs its own exceptions, so a failure in the first
 * does not stop the second. Both steps open the 64-bit machine hive and need write access there.
 */
using System;
using System.IO;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Microsoft.Win32;

namespace installer.Updater
{
    internal class RegistryUpdater6000
    {
        /// <summary>
        /// Native and WOW6432Node locations, each with and without the _is1 suffix; they are tried
        /// in this order, and only the first one that exists is updated.
        /// </summary>
        public static string[] InstallerRegistryKeys = {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{37576D81-D921-4F94-B005-9E88049DBB75}",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{37576D81-D921-4F94-B005-9E88049DBB75}",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{37576D81-D921-4F94-B005-9E88049DBB75}_is1",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{37576D81-D921-4F94-B005-9E88049DBB75}_is1"
        };
        public const string ProductRegistryPath = @"SOFTWARE\Classes\Installer\Products\18D67573129D49F40B50E98840D9BB57";

        public static void Update()
        {
            UpdateSoftwareRegistry();
            UpdateProductRegistry();
        }
        private static void UpdateSoftwareRegistry()
        {
            try
            {
                // The 64-bit view stops a 32-bit process from being redirected, so the WOW6432Node
                // paths are reached only because they are spelled out.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    if (baseKey != null)
                    {
                        for (int i = 0; i < InstallerRegistryKeys.Length; i++)
                        {
                            string? subkeyPath = InstallerRegistryKeys[i];
                            // OpenSubKey returns null for a missing key, which moves on to the
                            // next path; lacking write rights throws instead, and the exception is
                            // logged below.
                            using (RegistryKey subKey = baseKey.OpenSubKey(subkeyPath, writable: true))
                            {
                                if (subKey != null)
                                {
                                    subKey.SetValue("DisplayName", InstallationConfig.productName);
                                    subKey.SetValue("DisplayVersion", InstallationConfig.productVersion);
                                    subKey.SetValue("Publisher", InstallationConfig.companyName);
                                    subKey.SetValue("DisplayIcon", GetIconPath());
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        private static void UpdateProductRegistry()
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    if (baseKey != null)
                    {
                        using (RegistryKey subKey = baseKey.OpenSubKey(ProductRegistryPath, writable: true))
                        {
                            if (subKey != null)
                            {
                                subKey.SetValue("ProductName", InstallationConfig.productName);
                                subKey.SetValue("ProductIcon", GetIconPath());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        private static string GetIconPath()
        {
            // For a webapp root of R this yields R\wwwroot\favicon.ico; the file is not checked
            // for existence.
            return Path.Combine(ProductFolder.webappRoot, "wwwroot", "favicon.ico");
        }
    }
}
