/*
 * Holds a daily licence-SKU snapshot per tenant, built from a directory SKU dictionary, persisted
 * through NHibernate and later enriched with subscription details. The constructor fills unit
 * counts and derived usage figures. UpdateSubscriptionInfo finds the stored row by tenant and
 * subscription id, sets its dates, type, status and expiry, saves it and records a change track.
 * It also caches the SKU's service-plan ids in a static per-tenant map that
 * GetSubscriptionByTenantId reads, so that call needs UpdateSubscriptionInfo to have run for the
 * tenant first. UpdateSubscriptionTracker emits one tracker event per stored row of a tenant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.Statistics;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class SubscribedSku : DirectoryObject, IPartitionRecord
    {
        //info Main section
        public virtual long partitionId { get; set; }
        public virtual DateTime date { get; set; }
        //info Sku section
        public virtual string skuObjectId { get; set; }
        public virtual Guid subscriptionId { get; set; }
        public virtual Guid SkuId { get; set; }
        public virtual string SkuPartNumber { get; set; }
        public virtual string capabilityStatus { get; set; }
        public virtual int ConsumedUnits { get; set; }
        public virtual string prepaidUnits { get; set; }
        public virtual int ActiveUnits { get; set; }
        public virtual int SuspendedUnits { get; set; }
        public virtual int WarningUnits { get; set; }
        public virtual int LockedOutUnits { get; set; }
        public virtual string ServiceStatus { get; set; }
        public virtual int TargetClass { get; set; }
        //info Subscription section
        public virtual DateTime DateCreated { get; set; }
        public virtual bool IsTrial { get; set; }
        public virtual DateTime? NextLifecycleDate { get; set; }
        public virtual int Status { get; set; }
        public virtual int SubscriptionStatus { get; set; }
        public virtual string SubscriptionFriendlyName { get; set; }
        /// <summary>
        /// 0-Paid, 1-Trial, 2-Free
        /// </summary>
        public virtual int SubscriptionType { get; set; }
        public virtual bool HasExpired { get; set; }
        public virtual int UnusedUnits { get; set; }
        public virtual double UsedPercent { get; set; }
        public virtual bool isSummaryValue { get; set; }
        public virtual string AccountName { get; set; }
        public virtual Guid? AccountObjectId { get; set; }
        public virtual string AccountSkuId { get; set; }
        public virtual int TotalLicenses { get; set; }

        /// <summary>
        /// Maps tenant id to SKU id to service-plan ids; it is static, so it is shared by every
        /// instance and call, and only UpdateSubscriptionInfo fills it.
        /// </summary>
        static Dictionary<int, Dictionary<Guid, List<Guid>>> subscriptionInfo = new Dictionary<int, Dictionary<Guid, List<Guid>>>();

        public SubscribedSku()
        {
        }

        public SubscribedSku(int tenantId, Dictionary<string, object> SubscribedSkuObject)
        {
            // A missing key or failed parse is logged and swallowed, leaving the fields set so far
            // and defaults for the rest.
            try
            {
                this.tenantId = tenantId;
                // The local date is part of the identity used by Equals and GetHashCode.
                date = DateTime.Now.Date;
                skuObjectId = SubscribedSkuObject["id"].ToString();
                SkuId = new Guid(SubscribedSkuObject["skuId"].ToString());
                SkuPartNumber = SubscribedSkuObject["skuPartNumber"].ToString();
                // Starts from capabilityStatus parsed to Data.SubscriptionStatus; the raw text is
                // kept separately.
                SubscriptionStatus = (int)Enum.Parse(typeof(Data.SubscriptionStatus), SubscribedSkuObject["capabilityStatus"].ToString());
                capabilityStatus = SubscribedSkuObject["capabilityStatus"].ToString();
                ConsumedUnits = Convert.ToInt32(SubscribedSkuObject["consumedUnits"]);
                object prepaidUnitsObject = SubscribedSkuObject["prepaidUnits"];
                // prepaidUnits is reserialised to JSON and read as a string-to-int map; all four
                // keys read below must be present.
                var prepaidUnits = JsonConvert.DeserializeObject<Dictionary<string, int>>(prepaidUnitsObject.ToJsonString());
                ActiveUnits = prepaidUnits["enabled"];
                SuspendedUnits = prepaidUnits["suspended"];
                WarningUnits = prepaidUnits["warning"];
                LockedOutUnits = prepaidUnits["lockedOut"];
                // Sums the four buckets: 10 enabled, 2 suspended, 3 warning and 0 locked out give
                // 15.
                TotalLicenses = ActiveUnits + SuspendedUnits + WarningUnits + LockedOutUnits;
                // An enabled SKU that has warning units but no enabled units is reported as
                // Warning.
                if (SubscriptionStatus == (int)Data.SubscriptionStatus.Enabled && WarningUnits > 0 && ActiveUnits == 0)
                    SubscriptionStatus = (int)Data.SubscriptionStatus.Warning;

                ServiceStatus = SubscribedSkuObject["servicePlans"].ToJsonString();
                TargetClass = (int)Enum.Parse(typeof(Zalmevan.Office365.Azure.Msol.Data.SkuTargetClass), SubscribedSkuObject["appliesTo"].ToString());
                SubscriptionFriendlyName = SubscriptionInfo.GetFriendlyName(SkuPartNumber);
                var subscriptionIds = JsonConvert.DeserializeObject<List<Guid>>(SubscribedSkuObject["subscriptionIds"].ToJsonString());
                // Only the first subscription id is kept; an empty list throws into the catch.
                subscriptionId = subscriptionIds[0];

                // Unused is enabled minus consumed, floored at zero: 10 enabled and 12 consumed
                // give 0.
                UnusedUnits = ActiveUnits - ConsumedUnits;
                UnusedUnits = UnusedUnits > 0 ? UnusedUnits : 0;
                // Locked-out units are left out of the denominator: 7 consumed of 10+3+2 gives
                // 46.67; a zero denominator yields infinity or NaN instead of throwing.
                UsedPercent = Math.Round(((double)ConsumedUnits / (double)(ActiveUnits + WarningUnits + SuspendedUnits) * 100), 2);
                AccountName = SubscribedSkuObject["accountName"].ToString();
                AccountObjectId = new Guid(SubscribedSkuObject["accountId"].ToString());
                // Combines the account name and part number with a colon.
                AccountSkuId = SubscribedSkuObject["accountName"].ToString() + ":" + SkuPartNumber;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Builds a JSON object with name, status and nextlifecycledate and returns its text.
        /// </summary>
        public virtual string GetExpiringInfoAsString()
        {
            dynamic data = new JObject();
            data.name = SubscriptionFriendlyName;
            data.status = Status;
            data.nextlifecycledate = NextLifecycleDate;
            return data.ToString();
        }

        /// <summary>
        /// Only tenantId is used; the SKU data for today's date is recomputed through DataCruncher.
        /// </summary>
        [directoryObject("SubscribedSku")]
        public static void HandleObjectBasedMethods(int tenantId, InitialSyncStatCalculator objectSyncInfo, bool isInitialSync, HashSet<Guid> groupId, int changeCount)
        {
            DataCruncher.CrunchSubscribedSku(tenantId, date: DateTime.Now.Date);
        }

        /// <summary>
        /// Requires the same type and matching partitionId, tenantId, date, SkuId and skuObjectId.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is SubscribedSku)
            {
                var obj1 = (SubscribedSku)obj;
                if (obj1?.partitionId == partitionId && obj1.tenantId == tenantId && obj1.date == date && obj1.SkuId == SkuId && obj1.skuObjectId == skuObjectId)
                {
                    return true;
                }
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the same five fields as Equals, joined with "|".
            return string.Join("|", new List<object>
                {partitionId, tenantId, date, SkuId, skuObjectId}).GetHashCode();
        }

        public virtual string GetTableName()
        {
            return SubscribedSkuMap.tableName;
        }

        public static void UpdateSubscriptionInfo(int tenantId, Dictionary<string, object> subscriptionObject)
        {
            try
            {
                try
                {
                    // If no row matches or the lookup throws, the inner catch logs it and the plan
                    // cache below is still updated.
                    var subscription = DBService.FetchDatabaseFirstItem<SubscribedSku>(
                        Restrictions.And(Restrictions.Eq("tenantId", tenantId),
                            Restrictions.Eq("subscriptionId", new Guid(subscriptionObject["id"].ToString()))));
                    if (subscription != null)
                    {
                        subscription.DateCreated = (DateTime)subscriptionObject["createdDateTime"];
                        subscription.IsTrial = (bool)subscriptionObject["isTrial"];
                        subscription.NextLifecycleDate = (DateTime?)subscriptionObject["nextLifecycleDateTime"];

                        var skuPartNumber = subscriptionObject["skuPartNumber"].ToString();
                        var skuFriendlyName = SubscriptionInfo.GetFriendlyName(skuPartNumber);

                        // Free when there is no next lifecycle date, the part number contains
                        // "FREE", or the friendly name contains "free" in any case; otherwise
                        // Trial if isTrial, else Purchased.
                        if (!(subscription.NextLifecycleDate.HasValue && !skuPartNumber.Contains("FREE")) ||
                            SubscriptionInfo.GetFriendlyName(skuPartNumber).ToLower().Contains("free"))
                        {
                            subscription.SubscriptionType = (int)Data.SubscriptionType.Free;
                        }
                        else if (subscription.IsTrial)
                        {
                            subscription.SubscriptionType = (int)Data.SubscriptionType.Trial;
                        }
                        else
                        {
                            subscription.SubscriptionType = (int)Data.SubscriptionType.Purchased;
                        }

                        // Parses the status text, with Other passed as the fallback value.
                        subscription.Status = (int)EnumUtil.EnumParser(
                            subscriptionObject["status"].ToString(),
                            Data.SubscriptionStatus.Other);
                        // Expired only when a next lifecycle date exists and the status is Warning
                        // or Suspended.
                        subscription.HasExpired = subscription.NextLifecycleDate != null && new List<int> { (int)Data.SubscriptionStatus.Warning, (int)Data.SubscriptionStatus.Suspended }.Contains(subscription.Status);
                        // The row is saved before its change is tracked.
                        DBService.Update(subscription);
                        ChangeTrackPuRule.AddToChangeTrack(subscription, typeof(SubscribedSku), Zalmevan.ProductCore.Essentials.PropertyUpdateRules.AuditDataModule.AzureAD);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }

                // Creates the tenant and SKU entries on first use.
                if (!subscriptionInfo.ContainsKey(tenantId))
                    subscriptionInfo[tenantId] = new Dictionary<Guid, List<Guid>>();
                var skuId = new Guid(subscriptionObject["skuId"].ToString());

                if (!subscriptionInfo[tenantId].ContainsKey(skuId))
                    subscriptionInfo[tenantId][skuId] = new List<Guid>();

                var plans = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(subscriptionObject["serviceStatus"].ToJsonString());
                // Replaces the SKU's list with each plan's servicePlanId; if deserialisation
                // yields null, the entry becomes null.
                subscriptionInfo[tenantId][skuId] = plans?.Select(plan => new Guid(plan["servicePlanId"].ToString())).ToList();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public static Dictionary<Guid, List<Guid>> GetSubscriptionByTenantId(int tenantId)
        {
            // Indexes directly, so a tenant not yet cached throws KeyNotFoundException.
            return subscriptionInfo[tenantId];
        }

        public static void UpdateSubscriptionTracker(int tenantId)
        {
            try
            {

                var subscriptionCounts =
                DBService.FetchDatabaseItems<SubscribedSku>(Restrictions.Eq("tenantId", tenantId));
                foreach (var subscriptionCount in subscriptionCounts)
                {
                    // Sends tenant, part number, SKU id, total, consumed, enabled units and the
                    // trial flag as one comma-separated string.
                    Tracker.UpdateAppEvent("Subscription-Details", $"{tenantId},{subscriptionCount.SkuPartNumber},{subscriptionCount.SkuId},{subscriptionCount.TotalLicenses},{subscriptionCount.ConsumedUnits},{subscriptionCount.ActiveUnits},{subscriptionCount.IsTrial}");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

    }
}
