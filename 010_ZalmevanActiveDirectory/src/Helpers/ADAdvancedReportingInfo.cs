/*
 * Keeps one reporting-settings object per tenant in a static in-memory map and publishes it
 * through a shared data-sync store. Initialize() walks every cached tenant and calls
 * Initialize(tenantId, true), which resets that tenant's object to defaults, copies the tenant's
 * advanced-reporting flag, stores the object in the map and pushes it. Get and Remove read and
 * trim the map. CanPush decides per profile, by delegation scope, whether the object may be sent,
 * and Normalize returns the object unchanged.
 */
using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.DataSync;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;

namespace Zalmevan.ActiveDirectory.Helpers
{
    public class ADAdvancedReportingInfo : IDataSyncObject 
    {
        /// <summary>
        /// Keyed by tenant id: Get reads it, Initialize(int, bool) writes it and Remove deletes
        /// from it.
        /// </summary>
        private static Dictionary<int, ADAdvancedReportingInfo> Items = new Dictionary<int, ADAdvancedReportingInfo>();
        public static DataStore Store = DataStore.Initialize(8, "advancedReportingInfo");

        public virtual int tenantId { get; set; }
        /// <summary>
        /// Built from tenantId and read-only in effect, because the setter discards its value;
        /// tenant 7 yields "50/7".
        /// </summary>
        public string id { get { return "50/" + tenantId; } set { }}
        public virtual object serviceAccountInfo { get; set; }
        public virtual ADAuditStatusInfo auditStatusInfo { get; set; }
        public virtual bool? isFirstAppAuthRequired { get; set; }
        public virtual bool isAdvancedReportingEnabled { get; set; }
        public virtual bool isAzureADPremiumLicenseStatus { get; set; }
        public virtual bool isUsageReportSendsAnonymousData { get; set; }
        public virtual Dictionary<string, string> azureSignInLicenseRequiredInfo { get; set; }

        public static void Initialize()
        {
            try
            {
                // Each per-tenant call catches its own exceptions, so only a failure in the
                // enumeration itself stops the loop early.
                foreach (var tenant in ScopeInfoCache<AdTenantInfo>.GetEnumerator())
                {
                    Initialize(tenant.TenantId, true);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public static void Initialize(int tenantId, bool isInitialize = false)
        {
            try
            {
                // An existing object is reused, so anything holding its reference sees the reset
                // values. For an unknown tenant, Get logs a lookup error and returns null, and a
                // new object is made.
                ADAdvancedReportingInfo adAdvancedReportingInfo = Get(tenantId) ?? new ADAdvancedReportingInfo();

                adAdvancedReportingInfo.azureSignInLicenseRequiredInfo = new Dictionary<string, string>();
                adAdvancedReportingInfo.tenantId = tenantId;
                adAdvancedReportingInfo.serviceAccountInfo = null;
                adAdvancedReportingInfo.auditStatusInfo = new ADAuditStatusInfo();
                adAdvancedReportingInfo.isFirstAppAuthRequired = false;

                AdTenantInfo tenantInfo = ScopeInfoCache<AdTenantInfo>.Get(tenantId);
                adAdvancedReportingInfo.isAdvancedReportingEnabled = tenantInfo.AdvancedReporting;
                adAdvancedReportingInfo.isUsageReportSendsAnonymousData = true;
                adAdvancedReportingInfo.isAzureADPremiumLicenseStatus = true;

                // If any earlier step throws, the map is left unchanged. If Push throws, the map
                // already holds the reset object.
                Items[tenantId] = adAdvancedReportingInfo;
                Store.Push(adAdvancedReportingInfo, isInitialize);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"TenantId:{tenantId}");
            }
        }

        public bool CanPush(long profileId)
        {
            try
            {
                // The push is allowed only when the delegation check for this tenant succeeds; a
                // false result or an exception yields false.
                if (UserScopeCache.CheckAllowed(profileId, global::ActiveDirectory.Operations.Delegation.ActiveDirectoryDelegationControl.Tenant.id, tenantId))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"profileId:{profileId} tenant:{tenantId}");
            }

            return false;
        }

        public IDataSyncObject Normalize(long profileId, out bool isNormalized)
        {
            isNormalized = false;
            return this;
        }

        public static ADAdvancedReportingInfo Get(int tenantId)
        {
            try
            {
                // A missing key throws; the exception is logged and turned into null.
                return Items[tenantId];
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "");
            }

            return null;
        }

        public static bool Remove(int tenantId)
        {
            try
            {
                // Removing an absent tenant does not throw, so this returns true whether or not an
                // entry existed.
                Items.Remove(tenantId);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, tenantId + "");
            }

            return false;
        }
    }
}
