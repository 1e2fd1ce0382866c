/*
 * Holds one disk-space alert setting, meaning who to mail and at what percent of product storage.
 * A warning instance and a critical instance are kept in CacheManager under separate keys. The
 * getters create defaults on first use: super admins only, 25 percent for warning and 10 for
 * critical. The Set overloads read the current instance, change it and write it back.
 * GetNotifyEmailList turns the flags into the recipient list used for mails.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Zalmevan.ProductCore.Essentials.Maintenance;

public class DiskWatcherConfig
{
    #region Member Functions

    public DiskWatcherConfig()
    {
    }

    private void SetNotifyEmails(string notifyEmails)
    {
        // Expects a JSON array of strings. The JSON literal null leaves the list null, which
        // GetNotifyEmailList tolerates.
        NotifyOthersEmails = JsonConvert.DeserializeObject<List<string>>(notifyEmails);
    }

    public List<string> GetNotifyEmailList()
    {
        var notifyEmailList = new List<string>();

        try
        {
            // Returns an empty list when both flags are off. An address found in both sources
            // appears twice. On failure, the error is logged and whatever was gathered so far is
            // returned.
            if (IsEnabled())
            {
                if (NotifySuperAdmins)
                    notifyEmailList.AddRange(AccountManager.GetEnabledAdminEmails(true));

                if (NotifyOthers && NotifyOthersEmails != null)
                    notifyEmailList.AddRange(NotifyOthersEmails);
            }
        }
        catch(Exception e)
        {
            Log.Exception(e);
        }

        
        return notifyEmailList;
    }

    #endregion

    #region Static Functions
    public static DiskWatcherConfig SetWarningNotificationConfig(bool notifySuperAdmin, bool notifyOthers,
        string notifyEmails, int notifyPercent)
    {
        var config = GetWarningNotificationConfig();
        config.NotifySuperAdmins = notifySuperAdmin;
        config.NotifyOthers = notifyOthers;
        config.NotifyPercent = notifyPercent;
        config.SetNotifyEmails(notifyEmails);
        SetWarningNotificationConfig(config);

        return config;
    }

    public static DiskWatcherConfig SetCriticalNotificationConfig(bool notifySuperAdmin, bool notifyOthers,
        string notifyEmails, int notifyPercent)
    {
        var config = GetCriticalNotificationConfig();
        config.NotifySuperAdmins = notifySuperAdmin;
        config.NotifyOthers = notifyOthers;
        config.NotifyPercent = notifyPercent;
        config.SetNotifyEmails(notifyEmails);
        SetCriticalNotificationConfig(config);

        return config;
    }

    public static void SetWarningNotificationConfig(DiskWatcherConfig diskWatcherConfig)
    {
        // Saved settings are written with a third argument of true, unlike the defaults the
        // getters write.
        CacheManager.Put("maintenance-DiskUsageWarningNotificationSetting", diskWatcherConfig, true);
    }

    public static void SetCriticalNotificationConfig(DiskWatcherConfig diskWatcherConfig)
    {
        CacheManager.Put("maintenance-DiskUsageCriticalNotificationSetting", diskWatcherConfig, true);
    }

    public static DiskWatcherConfig GetWarningNotificationConfig()
    {
        var config = CacheManager.Get<DiskWatcherConfig>("maintenance-DiskUsageWarningNotificationSetting");
        if (config == null)
        {
            // Default when nothing is stored: mail super admins only, at 25 percent.
            config = new DiskWatcherConfig { NotifySuperAdmins = true, NotifyOthers = false, NotifyPercent = 25 };
            CacheManager.Put("maintenance-DiskUsageWarningNotificationSetting", config);
        }

        return config;
    }

    public static DiskWatcherConfig GetCriticalNotificationConfig()
    {
        var config = CacheManager.Get<DiskWatcherConfig>("maintenance-DiskUsageCriticalNotificationSetting");
        if (config == null)
        {
            // The critical default of 10 percent is lower than the warning's 25. Since free space
            // is compared to a smaller share of product size, the critical state is reached only
            // after the warning state as space shrinks.
            config = new DiskWatcherConfig { NotifySuperAdmins = true, NotifyOthers = false, NotifyPercent = 10 };
            CacheManager.Put("maintenance-DiskUsageCriticalNotificationSetting", config);
        }

        return config;
    }

    public bool IsEnabled()
    {
        return NotifySuperAdmins || NotifyOthers;
    }

    #endregion

    #region Public Variables

    /// <summary>
    /// Public fields, read and written by the JSON round trips in the controller.
    /// </summary>
    public bool NotifySuperAdmins;
    public bool NotifyOthers;
    public List<string> NotifyOthersEmails;
    public double NotifyPercent;

    #endregion
}
