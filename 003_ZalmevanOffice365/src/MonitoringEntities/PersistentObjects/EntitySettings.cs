/*
 * Declares an Exchange sync state enum and a one-bit settings flag each for OneDrive and
 * SharePoint entities.
 */
using System;

namespace Zalmevan.Office365.MonitoringEntities.PersistentObjects
{
    public enum ExchangeEntitySyncInfo
    {
        None = 0,
        Success = 1,
        Failure = 2,
        /// <summary>
        /// The values jump from 2 to 4 and skip 3.
        /// </summary>
        OnProgress = 4
    }

    /// <summary>
    /// GetVersionData is the only bit, so the only meaningful values are 0 and 1.
    /// </summary>
    [Flags()]
    public enum OneDriveEntitySetting
    {
        GetVersionData = 1
    }

    [Flags()]
    public enum SharepointEntitySetting
    {
        GetVersionData = 1
    }
}
