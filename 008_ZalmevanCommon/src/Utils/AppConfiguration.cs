/*
 * Holds one process-wide settings object loaded from the "AppConfigurationSettings" section.
 * InitializeViaAppSettings must run first; before that, the register methods fail on a null object
 * and Get throws.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Models;
using System;

namespace Zalmevan.Common.Utils
{
    public sealed class AppConfiguration
    {
        private static AppConfigurationSettings AppConfigurationSettings { get; set; }

        public static void InitializeViaAppSettings()
        {
            AppConfigurationSettings = AppGlobalContext.AssignAppSettings<AppConfigurationSettings>("AppConfigurationSettings");
        }

        /// <summary>
        /// Changes the shared settings instance, so every later Get sees the new value.
        /// </summary>
        public static void RegisterAppGlobalId(string appGlobalId) => AppConfigurationSettings.GlobalAppId = appGlobalId;

        public static void RegisterConfigurationTenant(string configurationTenant) => AppConfigurationSettings.ConfigurationTenant = configurationTenant;

        public static AppConfigurationSettings Get() => AppConfigurationSettings ?? throw new Exception("app configuration settings not initialized before..");
    }
}
