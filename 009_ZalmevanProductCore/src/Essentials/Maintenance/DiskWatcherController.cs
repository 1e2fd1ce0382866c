/*
 * Exposes the disk alert settings, the stored consumption history and a growth estimate over HTTP
 * under api/diskConfig, for super admins. The two POST actions save a new warning or critical
 * DiskWatcherConfig through its Set overload. They then write audit entries for the recipient
 * changes they find, comparing against a copy taken before the save. The read actions return the
 * current configs, consumption rows from ProductDriveConsumption, or DiskWatcher's estimate
 * formatted as text. Failures are logged and answered with an error response or message instead of
 * an exception.
 */
using System;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using AppConfig = Zalmevan.ProductCore.AppEnvironment.AppConfig;

namespace Zalmevan.ProductCore.Essentials.Maintenance
{
    using Configurations = Zalmevan.Configurations;

    [Route("api/diskConfig")]
    [ApiController]
    [AllowSuperAdminOnly]
    public class DiskWatcherController : ControllerBase
    {
        [AcceptVerbs("POST")]
        [Route("setWarningDiskNotifyConfig")]
        public Configurations.Entities.ApiResponse SetWarningDiskNotificationConfig(bool notifySuperAdmin,
            bool notifyOthers, string notifyEmails, int notifyPercent)
        {
            try
            {
                // Demo mode rejects the change before anything is read or saved.
                if (AppConfig.IsDemoMode)
                    return Configurations.Entities.ApiResponse.Error("This functionality is restricted in demo!");
                // The JSON round trip makes an independent copy. Later comparisons therefore still
                // see the old values, even if the cache gives the setter the same instance and the
                // setter changes it in place.
                var oldEsbConfig =
                    JsonConvert.DeserializeObject<DiskWatcherConfig>(DiskWatcherConfig.GetWarningNotificationConfig()
                        .ToJsonString());

                // notifyEmails must be a JSON string array, because the config deserializes it.
                var newEsbConfig = DiskWatcherConfig.SetWarningNotificationConfig(notifySuperAdmin, notifyOthers,
                    notifyEmails,
                    notifyPercent);

                #region AuditTrack

                var loggedInUserId = AppAuthenticator.GetLoggedInUserId();
                // Each changed field gets its own audit entry, and every entry carries the full
                // new config.
                if (oldEsbConfig.NotifySuperAdmins != newEsbConfig.NotifySuperAdmins)
                {
                    AccountAuditTracker.AddAccountAuditTrack(loggedInUserId,
                        ModulesEnum.Maintenance,
                        SubModulesEnum.DiskWatchDog, ActionName.SaveWarningNotificationConfig,
                        "Notify Super Admins - " + (newEsbConfig.NotifySuperAdmins ? "Enabled" : "Disabled"),
                        "", newEsbConfig);
                }

                // A toggle of NotifyOthers logs its new state, plus the address list when enabled.
                // Only when the toggle is unchanged is a changed list logged separately, and only
                // if an old list existed.
                if (oldEsbConfig.NotifyOthers != newEsbConfig.NotifyOthers)
                {
                    AccountAuditTracker.AddAccountAuditTrack(loggedInUserId,
                        ModulesEnum.Maintenance,
                        SubModulesEnum.DiskWatchDog, ActionName.SaveWarningNotificationConfig,
                        "Notify Other users - " + (newEsbConfig.NotifyOthers
                            ? "Enabled" + (newEsbConfig.NotifyOthersEmails.Count > 0
                                ? " - " + string.Join(",", newEsbConfig.NotifyOthersEmails)
                                : "")
                            : "Disabled"),
                        "", newEsbConfig);
                }
                else if (oldEsbConfig.NotifyOthersEmails != null &&
                         !oldEsbConfig.NotifyOthersEmails.ListEquals(newEsbConfig.NotifyOthersEmails))
                {
                    AccountAuditTracker.AddAccountAuditTrack(loggedInUserId,
                        ModulesEnum.Maintenance,
                        SubModulesEnum.DiskWatchDog, ActionName.SaveWarningNotificationConfig,
                        "Notify Other users changed - " + string.Join(",", newEsbConfig.NotifyOthersEmails),
                        "", newEsbConfig);
                }

                #endregion

                // The saved config is returned so the client sees the stored values.
                return Configurations.Entities.ApiResponse.Success(
                    "Successfully updated the warning configuration.", newEsbConfig);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return Configurations.Entities.ApiResponse.Error(
                    "Unable to modify warning configurations. Please try again.");
            }
        }

        [AcceptVerbs("POST")]
        [Route("setCriticalDiskNotifyConfig")]
        public Configurations.Entities.ApiResponse SetCriticalDiskNotificationConfig(bool notifySuperAdmin,
            bool notifyOthers, string notifyEmails, int notifyPercent)
        {
            try
            {
                if (AppConfig.IsDemoMode)
                    return Configurations.Entities.ApiResponse.Error("This functionality is restricted in demo!");
                var oldEsbConfig =
                    JsonConvert.DeserializeObject<DiskWatcherConfig>(DiskWatcherConfig
                        .GetCriticalNotificationConfig()
                        .ToJsonString());

                var newEsbConfig = DiskWatcherConfig.SetCriticalNotificationConfig(notifySuperAdmin, notifyOthers,
                    notifyEmails,
                    notifyPercent);

                #region AuditTrack

                // This action audits only NotifyOthers and its address list. A changed
                // NotifySuperAdmins or percent is saved without an audit entry.
                var loggedInUserId = AppAuthenticator.GetLoggedInUserId();

                if (oldEsbConfig.NotifyOthers != newEsbConfig.NotifyOthers)
                {
                    AccountAuditTracker.AddAccountAuditTrack(loggedInUserId,
                        ModulesEnum.Maintenance,
                        SubModulesEnum.DiskWatchDog, ActionName.SaveCriticalNotificationConfig,
                        "Notify Other users - " + (newEsbConfig.NotifyOthers
                            ? "Enabled" + (newEsbConfig.NotifyOthersEmails.Count > 0
                                ? " - " + string.Join(",", newEsbConfig.NotifyOthersEmails)
                                : "")
                            : "Disabled"),
                        "", newEsbConfig);
                }
                else if (oldEsbConfig.NotifyOthersEmails != null &&
                         !oldEsbConfig.NotifyOthersEmails.ListEquals(newEsbConfig.NotifyOthersEmails))
                {
                    AccountAuditTracker.AddAccountAuditTrack(loggedInUserId,
                        ModulesEnum.Maintenance,
                        SubModulesEnum.DiskWatchDog, ActionName.SaveCriticalNotificationConfig,
                        "Notify Other users changed - " + string.Join(",", newEsbConfig.NotifyOthersEmails),
                        "", newEsbConfig);
                }

                #endregion

                return Configurations.Entities.ApiResponse.Success(
                    "Successfully updated the critical disk alert configuration.", newEsbConfig);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return Configurations.Entities.ApiResponse.Error(
                    "Unable to modify critical disk alert configurations. Please try again.");
            }
        }

        /// <summary>
        /// With no verb attribute, these actions answer any HTTP method.
        /// </summary>
        [Route("getWarningConfig")]
        public Configurations.Entities.ApiResponse GetWarningDiskNotificationConfig()
        {
            return Configurations.Entities.ApiResponse.Success("", DiskWatcherConfig.GetWarningNotificationConfig());
        }

        [Route("getCriticalConfig")]
        public Configurations.Entities.ApiResponse GetCriticalDiskNotificationConfig()
        {
            return Configurations.Entities.ApiResponse.Success("", DiskWatcherConfig.GetCriticalNotificationConfig());
        }

        [Route("GetDriveConsumptionStats/{days}")]
        public Configurations.Entities.ApiResponse GetDriveConsumption(int days = 30)
        {
            try
            {
                // days is used as the count given to GetDriveConsumptions; DiskWatcher passes 1
                // and 6 to the same method.
                var report = ProductDriveConsumption.GetDriveConsumptions(days);
                return Configurations.Entities.ApiResponse.Success("", report);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return Configurations.Entities.ApiResponse.Error("Unable to get Disk Consumption Stats");
            }
        }

        [Route("getDiskUsageEstimate/{days}")]
        public string GetDiskUsageEstimate(int days=180)
        {
            try
            {
                var estimatedSizeRequired = DiskWatcher.GetEstimatedSizeRequired(forDays: days);
                // With four or fewer stored rows, the estimate is 0.
                return FileUtil.GetFileSystemSizeAsString(estimatedSizeRequired);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return "Unable to fetch the drive estimate. Please check the logs.";
            }
        }
    }
}
