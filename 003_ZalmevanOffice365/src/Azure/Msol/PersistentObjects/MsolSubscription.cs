/*
 * Holds one subscription record that is filled from directory data and account SKU details, then
 * extended with derived reporting fields. UpdateAccountSkuDetails copies unit counts from a
 * PowerShell object, and Transform must run afterwards so that friendly name, type, expiry flag,
 * unused units and usage percentage reflect those counts. Equality and hashing use only partition,
 * tenant and object id, so two records with different counts but the same keys compare equal.
 */
using System;
using System.Linq;
using System.Management.Automation;
using Zalmevan.Configurations.Entities;
using Zalmevan.Office365.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Newtonsoft.Json.Linq;

namespace Zalmevan.Office365.Azure.Msol.PersistentObjects;

public class MsolSubscription : MsolDirectoryObject, IPartitionRecord, ITransformRecord
{
    public virtual Guid SkuId { get; set; }
    public virtual string SkuPartNumber { get; set; }
    public virtual DateTime? DateCreated { get; set; }
    public virtual int IsTrial { get; set; }
    public virtual DateTime? NextLifecycleDate { get; set; }
    public virtual Guid? OcpSubscriptionId { get; set; }
    public virtual Guid? OwnerObjectId { get; set; }
    public virtual string OwnerType { get; set; }
    public virtual int Status { get; set; }
    public virtual int SubscriptionStatus { get; set; }
    public virtual int TotalLicenses { get; set; }

    public virtual string ServiceStatus { get; set; }
    /// <summary>
    /// AccountName through TargetClass are filled by UpdateAccountSkuDetails.
    /// </summary>
    public virtual string AccountName { get; set; }
    public virtual Guid? AccountObjectId { get; set; }
    public virtual string AccountSkuId { get; set; }
    public virtual int ActiveUnits { get; set; }
    public virtual int ConsumedUnits { get; set; }
    public virtual int LockedOutUnits { get; set; }
    public virtual int SuspendedUnits { get; set; }
    public virtual int WarningUnits { get; set; }
    public virtual int TargetClass { get; set; }
    /// <summary>
    /// Computed by Transform from ConsumedUnits, ActiveUnits and WarningUnits.
    /// </summary>
    public virtual double UsedPercent { get; set; }

    /// <summary>
    /// The next four values are computed by Transform.
    /// </summary>
    public virtual string SubscriptionFriendlyName { get; set; }
    public virtual int SubscriptionType { get; set; }
    public virtual bool HasExpired { get; set; }
    public virtual int UnusedUnits { get; set; }
    public virtual bool IsVolumeLicensed { get; set; }

    public MsolSubscription()
    {
    }

    /// <summary>
    /// Copies identity, directory, account SKU and derived values from source, which must not be
    /// null.
    /// </summary>
    public MsolSubscription(MsolSubscription source)
    {
        ObjectId = source.ObjectId;
        SkuId = source.SkuId;
        SkuPartNumber = source.SkuPartNumber;
        DateCreated = source.DateCreated;
        IsTrial = source.IsTrial;
        NextLifecycleDate = source.NextLifecycleDate;
        OcpSubscriptionId = source.OcpSubscriptionId;
        OwnerObjectId = source.OwnerObjectId;
        OwnerType = source.OwnerType;
        Status = source.Status;
        SubscriptionStatus = source.SubscriptionStatus;

        ServiceStatus = source.ServiceStatus;
        AccountName = source.AccountName;
        AccountObjectId = source.AccountObjectId;
        AccountSkuId = source.AccountSkuId;
        ActiveUnits = source.ActiveUnits;
        ConsumedUnits = source.ConsumedUnits;
        LockedOutUnits = source.LockedOutUnits;
        SuspendedUnits = source.SuspendedUnits;
        WarningUnits = source.WarningUnits;
        TargetClass = source.TargetClass;

        SubscriptionFriendlyName = source.SubscriptionFriendlyName;
        SubscriptionType = source.SubscriptionType;
        HasExpired = source.HasExpired;
        UnusedUnits = source.UnusedUnits;
        IsVolumeLicensed = source.IsVolumeLicensed;
        TotalLicenses = source.TotalLicenses;
    }

    public virtual string GetTableName()
    {
        // Returns the name resolved once by MsolSubscriptionMap from this type.
        return MsolSubscriptionMap.tableName;
    }

    public virtual void Transform()
    {
        SubscriptionStatus = Status;
        SubscriptionFriendlyName = SubscriptionInfo.GetFriendlyName(SkuPartNumber);
        // The type is 2 when there is no lifecycle date, when SkuPartNumber contains "FREE"
        // (case-sensitive), or when the friendly name contains "free" in any case. Otherwise it is
        // 1 for IsTrial 1 and 0 for anything else. For example, a lifecycle date with part number
        // "ENTERPRISEPACK" and IsTrial 1 gives 1. SkuPartNumber and the friendly name must be
        // non-null whenever a lifecycle date is present.
        SubscriptionType = !(NextLifecycleDate.HasValue && !SkuPartNumber.Contains("FREE")) || SubscriptionFriendlyName.ToLower().Contains("free")
                           ? 2
                           : (IsTrial == 1 ? 1 : 0);
        // Expired only when a lifecycle date exists and Status is 1 or 2.
        HasExpired = NextLifecycleDate.HasValue &&
                     new[] { 1, 2 }.Contains(Status);
        UnusedUnits = ActiveUnits - ConsumedUnits;
        // Clamps at zero, so 10 active and 12 consumed gives 0 rather than -2.
        UnusedUnits = UnusedUnits > 0 ? UnusedUnits : 0;
        // Divides consumed units by active plus warning units and rounds to two decimals, so 25 /
        // (30 + 10) gives 62.5. A zero denominator yields NaN or Infinity rather than an
        // exception, because the division is done in double.
        UsedPercent = Math.Round((double)ConsumedUnits / (ActiveUnits + WarningUnits) * 100, 2);
    }

    /// <summary>
    /// Only the account fields change here. The derived fields keep their old values until
    /// Transform runs again. The method always returns true.
    /// </summary>
    public virtual bool UpdateAccountSkuDetails(PSObject accountSkuPsObject)
    {
        AccountName = PowerShellDataParser.GetValueAsT<string>(accountSkuPsObject, "AccountName");
        AccountObjectId = PowerShellDataParser.GetValueAsT<Guid>(accountSkuPsObject, "AccountObjectId");
        AccountSkuId = PowerShellDataParser.GetValueAsT<string>(accountSkuPsObject, "AccountSkuId");
        ActiveUnits = PowerShellDataParser.GetValueAsT<int>(accountSkuPsObject, "ActiveUnits");
        ConsumedUnits = PowerShellDataParser.GetValueAsT<int>(accountSkuPsObject, "ConsumedUnits");
        LockedOutUnits = PowerShellDataParser.GetValueAsT<int>(accountSkuPsObject, "LockedOutUnits");
        SuspendedUnits = PowerShellDataParser.GetValueAsT<int>(accountSkuPsObject, "SuspendedUnits");
        WarningUnits = PowerShellDataParser.GetValueAsT<int>(accountSkuPsObject, "WarningUnits");
        TargetClass = PowerShellDataParser.GetValueAsT<int>(accountSkuPsObject, "TargetClass");
        return true;
    }

    public virtual int GetDaysBeforeDisabling()
    {
        // Volume-licensed subscriptions get 90 days and others get 30.
        return IsVolumeLicensed ? 90 : 30;
    }

    public virtual string GetExpiringInfoAsString()
    {
        // Builds a JSON object with name, status and nextlifecycledate keys; a missing date
        // becomes a JSON null.
        dynamic expireInfo = new JObject();
        expireInfo.name = SubscriptionFriendlyName;
        expireInfo.status = SubscriptionStatus;
        expireInfo.nextlifecycledate = NextLifecycleDate;

        return expireInfo.ToString();
    }

    public override bool Equals(object obj)
    {
        if (obj == null) return false;

        // The cast means obj must be an MsolSubscription; any other type throws
        // InvalidCastException here.
        var objToCompare = (MsolSubscription)obj;

        return partitionId == objToCompare.partitionId &&
               TenantId == objToCompare.TenantId &&
               ObjectId.Equals(objToCompare.ObjectId);
    }

    public override int GetHashCode()
    {
        // Combines the same three keys as Equals, so records that are equal also hash alike.
        return $"{partitionId}-{TenantId}-{ObjectId}".GetHashCode();
    }
}
