using System;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    /// <summary>
    /// The statistics of one mobile device as Get-MobileDeviceStatistics gives them. MobileDevice
    /// stores them with the device; UpdateMobileDeviceConfiguration copies them over. A time the
    /// cmdlet leaves out reads as Mailbox.DefaultDate.
    /// </summary>
    public class MobileDeviceConfiguration
    {
        public virtual string DeviceID { get; set; }
        public virtual string DeviceFriendlyName { get; set; }
        public virtual string DevicePhoneNumber { get; set; }
        public virtual DateTime FirstSyncTime { get; set; }
        public virtual DateTime LastPolicyUpdateTime { get; set; }
        public virtual DateTime LastSyncAttemptTime { get; set; }
        public virtual DateTime LastSuccessSync { get; set; }
        public virtual DateTime DeviceWipeSentTime { get; set; }
        public virtual DateTime DeviceWipeRequestTime { get; set; }
        public virtual DateTime DeviceWipeAckTime { get; set; }
        public virtual DateTime AccountOnlyDeviceWipeSentTime { get; set; }
        public virtual DateTime AccountOnlyDeviceWipeRequestTime { get; set; }
        public virtual DateTime AccountOnlyDeviceWipeAckTime { get; set; }
        public virtual string LastDeviceWipeRequestor { get; set; }
        public virtual string LastAccountOnlyDeviceWipeRequestor { get; set; }
        public virtual long LastPingHeartbeat { get; set; }
        public virtual string RecoveryPassword { get; set; }
        public virtual string MailboxLogReport { get; set; }
        public virtual bool DeviceEnableOutboundSMS { get; set; }
        public virtual bool IsRemoteWipeSupported { get; set; }
        public virtual int Status { get; set; }
        public virtual string StatusNote { get; set; }
        public virtual bool DevicePolicyApplied { get; set; }
        public virtual int DevicePolicyApplicationStatus { get; set; }
        public virtual int NumberOfFoldersSynced { get; set; }
        public virtual DateTime SyncStateUpgradeTime { get; set; }
    }
}
