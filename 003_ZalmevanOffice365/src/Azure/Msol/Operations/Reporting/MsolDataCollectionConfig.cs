/*
 * Builds the MSOnline PowerShell collection jobs for one tenant and runs follow-up work once some
 * of them finish. GetDataCollectionConfigItems creates a fixed set of configs. Each constructor
 * call adds the tenant's scope GUID as a TenantId parameter unless told not to.
 * GetCollectionConfig later finds a config by cmdlet text and result type, or builds a fresh one
 * if none matches. After collection, PostCollectionTask either refreshes the password-policy cache
 * or re-reads the tenant's subscriptions, fills them in from Get-MsolAccountSKU output, saves them
 * and caches them.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Azure.Msol.Operations.LocalCache;
using Zalmevan.Office365.Azure.Msol.PersistentObjects;
using Zalmevan.Office365.Exchange.Operations.Reporting;
using Zalmevan.Office365.Operations.Statistics;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;

namespace Zalmevan.Office365.Azure.Msol.Operations.Reporting
{
    public class MsolDataCollectionConfig : DataCollectionConfig
    {
        /// <summary>
        /// True when the constructor was told not to add the TenantId parameter; set after the
        /// parameters are built, so it only records that choice.
        /// </summary>
        public bool _strictDoNotAddTenantParameter;
        public MsolDataCollectionConfig(int tenantId, string cmdlet, Type sourceType, Dictionary<string, object> paramS, bool hasPostCollectionTask = false, bool isPsScript = false, bool strictDoNotAddTenantParameter = false)
        : base(cmdlet, sourceType, paramS, hasPostCollectionTask, isPsScript)
        {
            // By default every config gets the tenant's scope GUID as a string, so callers never
            // pass TenantId themselves.
            if (!strictDoNotAddTenantParameter)
            {
                // The parameter dictionary may still be null here, for example when null was
                // passed for paramS, so one is created before writing to it.
                parameters = parameters ?? new Dictionary<string, object>();
                // The indexer overwrites any TenantId the caller already put in paramS.
                parameters["TenantId"] = ScopeInfoCache<Office365.Operations.Setup.Tenant.TenantInfo>.GetScopeGuid(tenantId).ToString();
            }

            _strictDoNotAddTenantParameter = strictDoNotAddTenantParameter;
        }

        /// <summary>
        /// Returns four configs in this order: subscriptions, password policy per domain, all
        /// users, then all users including deleted ones.
        /// </summary>
        public static List<MsolDataCollectionConfig> GetDataCollectionConfigItems(int tenantId)
        {
            var dataCollectionConfigs = new List<MsolDataCollectionConfig>();

            // The true flag marks this config as having a post-collection task, which is the
            // MsolSubscription branch of PostCollectionTask.
            dataCollectionConfigs.Add(new MsolDataCollectionConfig(tenantId, "Get-MsolSubscription", typeof(MsolSubscription), null, true));
            // Runs as a PowerShell script with no TenantId parameter added, because the GUID is
            // placed inline in both cmdlets. NotificationDays and ValidityPeriod are written from
            // $noti and $vali, so a domain without a policy yields -1.
            dataCollectionConfigs.Add(new MsolDataCollectionConfig(tenantId,
                "Get-MsolDomain -TenantId " + ScopeInfoCache<Office365.Operations.Setup.Tenant.TenantInfo>.GetScopeGuid(tenantId) + @"  | ForEach-Object {
$retObj = New-Object -TypeName psobject
Add-Member -InputObject $retObj -MemberType NoteProperty -Name ""DomainName"" -Value $_.Name
$curPwdPolicy = Get-MsolPasswordPolicy -DomainName $_.Name -TenantId " + ScopeInfoCache<Office365.Operations.Setup.Tenant.TenantInfo>.GetScopeGuid(tenantId) + @" 
$noti = if ($curPwdPolicy) { $curPwdPolicy.NotificationDays } else { -1 }
$vali = if ($curPwdPolicy) { $curPwdPolicy.ValidityPeriod } else { -1 }
Add-Member -InputObject $retObj -MemberType NoteProperty -Name ""NotificationDays"" -Value $noti
Add-Member -InputObject $retObj -MemberType NoteProperty -Name ""ValidityPeriod"" -Value $vali
$retObj
}", typeof(MsolPasswordPolicy), null, true, true, true));

            // A null value marks a switch parameter, so this runs Get-MsolUser -All.
            dataCollectionConfigs.Add(new MsolDataCollectionConfig(tenantId, "Get-MsolUser", typeof(MsolUser), new Dictionary<string, object>() { { "All", null } }));
            // Has the same cmdlet and source type as the entry above, so GetCollectionConfig never
            // returns this one; it always stops at the first match.
            dataCollectionConfigs.Add(new MsolDataCollectionConfig(tenantId, "Get-MsolUser", typeof(MsolUser), new Dictionary<string, object>() { { "ReturnDeletedUsers", null }, { "All", null } }));
            return dataCollectionConfigs;
        }

        /// <summary>
        /// Matches the cmdlet text without regard to case and needs the exact same Type. The
        /// script-based password policy entry only matches if the whole script text is passed. The
        /// fallback config always gets a TenantId parameter and is not added to configList.
        /// </summary>
        public static MsolDataCollectionConfig GetCollectionConfig(int tenantId, List<MsolDataCollectionConfig> configList, string commandLet, Type sourceType)
        {
            foreach (var item in configList)
            {
                // Calling ToLower on commandLet throws if commandLet is null.
                if (item.cmdlet.ToLower().Equals(commandLet.ToLower()) && item.sourceType == sourceType)
                {
                    return item;
                }
            }

            return new MsolDataCollectionConfig(tenantId, commandLet, sourceType, null);
        }

        /// <summary>
        /// Post tasks
        /// </summary>
        public static new void PostCollectionTask<T>(Dictionary<string, object> moreInfo = null) where T : ProductCore.Essentials.Reporting.Util.IPartitionRecord
        {
            var hasTenantInfo = false;
            var tenantId = 0;

            if (moreInfo != null)
            {
                hasTenantInfo = moreInfo.ContainsKey("TenantId");
                // The cast needs a boxed int under TenantId; any other value type throws
                // InvalidCastException.
                tenantId = hasTenantInfo ? (int)moreInfo["TenantId"] : 0;
            }
            // T is a single type, so at most one of the two branches below runs. Any other T does
            // nothing.
            if (typeof(MsolPasswordPolicy) == typeof(T))
            {
                // Logs tenant 0 when moreInfo has no TenantId; nothing is updated in that case.
                Log.Info($"MsolPasswordPolicy - Updating Cache: {tenantId}");

                if (hasTenantInfo)
                {
                    MsolPasswordPolicyCache.UpdateCache(tenantId);
                    // The dashboard controller is optional; without it, only the cache is
                    // refreshed.
                    if (moreInfo.ContainsKey("InitialStateController"))
                    {
                        var controller = (InitialSyncStatCalculator)moreInfo["InitialStateController"];
                        controller.UpdateMsolPwdPolicyDataForDashboard(tenantId);
                    }
                }
            }
            if (typeof(MsolSubscription) == typeof(T))
            {
                Log.Info($"MsolSubscription - Updating AccountInfo: {tenantId}");

                if (hasTenantInfo)
                {
                    SimpleExpression criteria = Restrictions.Eq(nameof(MsolSubscription.TenantId),
                        tenantId);

                    var subscriptions = new List<MsolSubscription>();
                    var subIdSubsMap = new Dictionary<string, MsolSubscription>();
                    // Rows are fetched in pages of 1000. The map is keyed by the lowercase
                    // ObjectId string so it can match SKU subscription ids below. Duplicate ids
                    // keep the last row in the map, but the list keeps all of them.
                    foreach (var subscription in DBService.FetchDatabaseItems<MsolSubscription>(criteria, null, pageSize: 1000))
                    {
                        subIdSubsMap[subscription.ObjectId.ToString().ToLower()] = subscription;
                        subscriptions.Add(subscription);
                    }

                    // A failure while serializing the list for the log is swallowed so it cannot
                    // stop the update.
                    try
                    {
                        Log.Enabled("ObjID Vs Subscription: " + subscriptions.ToJsonString());
                    }
                    catch
                    {
                    }
                    // A new client is created for each call. Each object returned by
                    // Get-MsolAccountSKU is one SKU carrying its own SubscriptionIds.
                    var msolClient = MsolPsHelper.GetNewMsolPsClient(tenantId);
                    var msolSubscriptionInf = msolClient.Execute("Get-MsolAccountSKU");

                    foreach (PSObject propertySet in msolSubscriptionInf)
                    {
                        // The property value is cast straight to List<Guid>; a different runtime
                        // type throws here.
                        var subscriptionIds = (List<Guid>)propertySet.Properties["SubscriptionIds"].Value;

                        foreach (var subId in subscriptionIds)
                        {
                            // Ids are lowercased the same way as the map keys, so a match does not
                            // depend on GUID letter case. Ids with no stored subscription are
                            // skipped.
                            subIdSubsMap.TryGetValue(subId.ToString().ToLower(), out MsolSubscription curSub);
                            Log.Enabled("Subscription found for id: " + subId.ToString().ToLower());
                            if (curSub == null) continue;

                            // A subscription listed under several SKUs is updated and transformed
                            // once for each of them.
                            curSub.UpdateAccountSkuDetails(propertySet);

                            curSub?.Transform();
                        }
                    }

                    // Every fetched subscription is written back and cached, including ones that
                    // no SKU matched.
                    if (subscriptions.Count > 0)
                    {
                        DBService.BulkInsertOrUpdate(subscriptions, true, false);
                        MsolSubscriptionCache.CacheSubscriptions(tenantId, subscriptions);
                    }
                }
            }
        }
    }
}
