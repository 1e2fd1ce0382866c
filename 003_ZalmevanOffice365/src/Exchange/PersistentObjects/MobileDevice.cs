/*
 * Represents one mobile device row tied to a mailbox and holds the logic that fills it. Analyze
 * walks a mailbox's devices lazily, stamping each device with the mailbox's identity through
 * UpdateMailbox and building the mailbox's device name list, which it writes back as JSON with a
 * count once the walk ends. UpdateMobileDeviceConfiguration copies sync, wipe and policy fields
 * from a configuration object and derives the number of days since the last sync. Equality and
 * hashing use the partition id, tenant, Guid and DeviceId.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    /// <summary>
    ///     Serves as a bridge for data transmission between the database and source objects while reading all objects.
    /// </summary>
    public class MobileDevice : MobileDeviceConfiguration, IPartitionRecord, ITransformRecord
    {
        #region MobileDevice Properties

        /// <summary>
        /// The partition takes part in Equals and GetHashCode, so the same device in two partitions
        /// counts as two distinct rows.
        /// </summary>
        public virtual long partitionId { get; set; }
        /// <summary>
        /// Tagged with SubPartitionId; UpdateMailbox overwrites this value with the owning
        /// mailbox's tenant.
        /// </summary>
        [SubPartitionId]
        public virtual int TenantId { get; set; }
	public virtual Guid Guid { get; set; }
	public virtual string DeviceId { get; set; }
	public virtual Guid MailboxGuid { get; set; }
	public virtual Guid OriginalMailboxGuid { get; set; }
	public virtual string MailboxName { get; set; }
	public virtual string MailboxDisplayName { get; set; }
	public virtual Guid UserId { get; set; }
	public virtual string UserPrincipalName { get; set; }
	public virtual string EmailAddresses { get; set; }
	public virtual string MailboxAlias { get; set; }
	public virtual int RecipientType { get; set; }
	public virtual long RecipientTypeDetails { get; set; }
	public virtual bool IsMailboxEnabled { get; set; }
	public virtual string FriendlyName { get; set; }
	public virtual string DeviceImei { get; set; }
	public virtual string DeviceMobileOperator { get; set; }
	public virtual string DeviceOS { get; set; }
	public virtual string DeviceOSLanguage { get; set; }
	public virtual string DeviceTelephoneNumber { get; set; }
	public virtual string DeviceType { get; set; }
	public virtual string DeviceUserAgent { get; set; }
	public virtual string DeviceModel { get; set; }
	public virtual DateTime FirstSyncTime { get; set; }
	public virtual string UserDisplayName { get; set; }
	public virtual int DeviceAccessState { get; set; }
	public virtual int DeviceAccessStateReason { get; set; }
	public virtual string DeviceAccessControlRule { get; set; }
	public virtual string ClientVersion { get; set; }
	public virtual int ClientType { get; set; }
	public virtual bool IsManaged { get; set; }
	public virtual bool IsCompliant { get; set; }
	public virtual bool IsDisabled { get; set; }
	public virtual string AdminDisplayName { get; set; }
	public virtual string Item { get; set; }
	public virtual string ExchangeVersion { get; set; }
	public virtual string Name { get; set; }
	public virtual string DistinguishedName { get; set; }
	public virtual string Identity { get; set; }
	public virtual string ObjectCategory { get; set; }
	public virtual string ObjectClass { get; set; }
	public virtual string ObjectState { get; set; }
	public virtual DateTime WhenChanged { get; set; }
	public virtual DateTime WhenCreated { get; set; }
	public virtual DateTime WhenChangedUTC { get; set; }
	public virtual DateTime WhenCreatedUTC { get; set; }
	public virtual string OrganizationId { get; set; }
	public virtual string Id { get; set; }
	public virtual string OriginatingServer { get; set; }
	public virtual bool IsValid { get; set; }
	/// <summary>
	/// Whole days since the last successful sync, or since the first sync when none succeeded, or
	/// int.MaxValue when neither date is known; only UpdateMobileDeviceConfiguration sets it.
	/// </summary>
	public virtual int InactiveSyncDays { get; set; }
        #endregion
		
        /// <summary>
        /// Runs as an iterator, so nothing happens, not even the clearing of the mailbox's list,
        /// until the result is enumerated; enumerating it twice rebuilds the list from scratch.
        /// </summary>
        public static IEnumerable<MobileDevice> Analyze(List<MobileDevice> devices, Mailbox mailbox)
        {
            mailbox.ActiveSyncDeviceList = new();
            foreach(var source in devices)
            {
                // Each device is named by its friendly name, or by DeviceId when that is empty;
                // for example, ("Phone", id1) and ("", id2) give ["Phone", "id2"].
                mailbox.ActiveSyncDeviceList.Add(source.FriendlyName.IsNullOrEmpty()? source.DeviceId : source.FriendlyName);
                // The device is stamped before it is yielded, so the consumer always receives it
                // with the mailbox fields already filled.
                source.UpdateMailbox(mailbox);
                yield return source;
            }

            // This runs only once the caller has enumerated to the end; stopping early, or having
            // no devices, leaves ActiveSyncDevices and ActiveSyncCount as they were.
            if(mailbox.ActiveSyncDeviceList.Count > 0)
            {
                mailbox.ActiveSyncDevices = mailbox.ActiveSyncDeviceList.ToJsonString(false);
                mailbox.ActiveSyncCount = mailbox.ActiveSyncDeviceList.Count;
            }
        }

        public virtual void UpdateMailbox(Mailbox mailbox)
        {
            TenantId = mailbox.TenantId;
            // MailboxGuid takes the mailbox's Guid, while OriginalMailboxGuid takes its
            // MailboxGuid; the two come from different source properties and are kept apart.
            MailboxGuid = mailbox.Guid;
            OriginalMailboxGuid = mailbox.MailboxGuid;
            MailboxName = mailbox.Name;
            MailboxDisplayName = mailbox.DisplayName;
            UserId = mailbox.UserId;
            UserPrincipalName = mailbox.UserPrincipalName;
            EmailAddresses = mailbox.EmailAddresses;
            MailboxAlias = mailbox.Alias;
            RecipientType = mailbox.RecipientType;
            RecipientTypeDetails = mailbox.RecipientTypeDetails;
            IsMailboxEnabled = mailbox.IsMailboxEnabled;
        }

        public virtual void UpdateMobileDeviceConfiguration(MobileDeviceConfiguration source)
        {
            LastPolicyUpdateTime = source.LastPolicyUpdateTime;
            LastSyncAttemptTime = source.LastSyncAttemptTime;
            LastSuccessSync = source.LastSuccessSync;
            ExceptionUtil.JustTry(() =>
            {
                // For example, a last successful sync 10 days and 5 hours ago gives 10, because
                // Days truncates. With no successful sync, the first sync time is used instead,
                // and with neither known the result is int.MaxValue, the largest possible value.
                if(source.LastSuccessSync == Mailbox.DefaultDate)
                {
                    if(source.FirstSyncTime == Mailbox.DefaultDate)
                        InactiveSyncDays = int.MaxValue;
                    else
                        InactiveSyncDays = (DateTime.UtcNow.Subtract(source.FirstSyncTime)).Days;
                }
                else
                    InactiveSyncDays = (DateTime.UtcNow.Subtract(source.LastSuccessSync)).Days;
            });
            DeviceID = source.DeviceID;
            // FriendlyName is set to DeviceId only when the source has no friendly name; otherwise
            // it keeps the value it already had.
            if(source.DeviceFriendlyName.IsNullOrEmpty())
            {
                FriendlyName = DeviceId;
            }
            DeviceWipeSentTime = source.DeviceWipeSentTime;
            DeviceWipeRequestTime = source.DeviceWipeRequestTime;
            DeviceWipeAckTime = source.DeviceWipeAckTime;
            LastPingHeartbeat = source.LastPingHeartbeat;
            RecoveryPassword = source.RecoveryPassword;
            DeviceFriendlyName = source.DeviceFriendlyName;
            DevicePhoneNumber = source.DevicePhoneNumber;
            MailboxLogReport = source.MailboxLogReport;
            DeviceEnableOutboundSMS = source.DeviceEnableOutboundSMS;
            IsRemoteWipeSupported = source.IsRemoteWipeSupported;
            Status = source.Status;
            StatusNote = source.StatusNote;
            DevicePolicyApplied = source.DevicePolicyApplied;
            DevicePolicyApplicationStatus = source.DevicePolicyApplicationStatus;
            LastDeviceWipeRequestor = source.LastDeviceWipeRequestor;
            NumberOfFoldersSynced = source.NumberOfFoldersSynced;
            SyncStateUpgradeTime = source.SyncStateUpgradeTime;
        }

        public override bool Equals(object obj)
        {
            if(obj == null)
                return false;
            // After the null check, the four identity fields alone decide equality, and every
            // other property is ignored.
            MobileDevice other = (MobileDevice)obj; 
            if(partitionId == other.partitionId && TenantId == other.TenantId && Guid == other.Guid && DeviceId == other.DeviceId) return true;
            else return false;
        }

        public override int GetHashCode()
        {
            // Concatenates the same four fields as Equals with no separator and hashes the result;
            // for example, partition 7, tenant 2 and DeviceId "d" give "72", then the Guid text,
            // then "d".
            return (partitionId.ToString() + TenantId.ToString() + Guid.ToString() + DeviceId).GetHashCode();
        }

        public virtual string GetTableName() => MobileDeviceMap.tableName;
        public virtual void Transform() { }
    }
}
