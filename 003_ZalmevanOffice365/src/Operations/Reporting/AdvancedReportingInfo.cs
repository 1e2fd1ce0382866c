/*
 * Keeps a per-tenant snapshot of reporting-related authentication, audit and license status in a
 * static dictionary and pushes each snapshot to a DataStore for syncing to profiles. Initialize()
 * walks every cached tenant. Initialize(tenantId) reuses the existing entry or creates a new one,
 * recomputes audit status, the auth-required flags, the advanced-reporting settings and the Azure
 * sign-in license status, then stores and pushes the entry. CanPush decides which profiles receive
 * a tenant's entry, and Normalize returns the object unchanged. Get and Remove read and drop
 * entries in the dictionary.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Activity.Configurations;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Auth.DelegatedServiceApp;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.DataSync;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.Tracking;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporting
{
    public class AdvancedReportingInfo : IDataSyncObject
    {
        /// <summary>
        /// The dictionary is keyed by tenant id. Initialize fills it, and Get and Remove read and
        /// change it.
        /// </summary>
        static Dictionary<int, AdvancedReportingInfo> Items = new Dictionary<int, AdvancedReportingInfo>();
        public static DataStore Store = DataStore.Initialize(8, "advancedReportingInfo");

        public virtual int tenantId { get; set; }

        /// <summary>
        /// For tenant 42 the id is "1/42". The setter discards any value assigned to it.
        /// </summary>
        public string id
        {
            get { return "1/" + tenantId.ToString(); }
            set { }
        }

        public virtual ServiceAccountInfo serviceAccountInfo { get; set; }
        public virtual AuditStatusInfo auditStatusInfo { get; set; }
        public virtual bool? isFirstAppAuthRequired { get; set; }
        public virtual bool isAdvancedReportingEnabled { get; set; }
        public virtual bool isAzureADPremiumLicenseStatus { get; set; }
        public virtual bool isUsageReportSendsAnonymousData { get; set; }
        public virtual Dictionary<string, string> azureSignInLicenseRequiredInfo { get; set; }
        public virtual bool? isDelegatedAppAuthRequired { get; set; }

        /// <summary>
        /// A profile may receive the entry if the user-scope check allows it for this tenant, or,
        /// failing that, if the tenant is found in ScopeInfoCache. Any exception is logged and the
        /// method returns false.
        /// </summary>
        public bool CanPush(long profileId)
        {
            try
            {
                if (UserScopeCache.CheckAllowed(profileId, Office365DelegationControl.Tenant.id, tenantId))
                    return true;
                if (ScopeInfoCache<TenantInfo>.Get(tenantId, false) != null)
                    return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, $"profileId:{profileId} tenant:{tenantId}");
            }
            return false;
        }

        public IDataSyncObject Normalize(long profileId, out bool isNormalized)
        {
            isNormalized = false;
            return this;
        }

        /// <summary>
        /// The per-tenant overload catches its own errors, so one failing tenant does not stop the
        /// loop. The outer catch handles failures of the enumeration itself.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                foreach (TenantInfo tenantInfo in ScopeInfoCache<TenantInfo>.GetEnumerator())
                {
                    Initialize(tenantInfo.TenantId, true);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public static void Initialize(int tenantId, bool isInitialization = false)
        {
            try
            {
                // tenantInfo is dereferenced further down without a null check. If it is null, the
                // resulting exception is caught at the end and nothing is stored or pushed.
                TenantInfo tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId, false);
                // Reusing an existing entry keeps any field that this run does not assign. For
                // example, isFirstAppAuthRequired keeps its old value, or null on a new object, in
                // the branch that sets none of the first-app flags.
                AdvancedReportingInfo info = Get(tenantId) ?? new AdvancedReportingInfo();
                // The dictionary is replaced on every run, so license error messages from an
                // earlier run do not carry over.
                info.azureSignInLicenseRequiredInfo = new Dictionary<string, string>();
                info.tenantId = tenantId;
                info.auditStatusInfo = AuditStatusInfo.GetAuditStatus(tenantId);
                if (info.auditStatusInfo != null && info.auditStatusInfo.hasError)
                {
                    Tracker.UpdateAppEvent("AuditDataCollectionError", ScopeInfoCache<TenantInfo>.GetFriendlyName(tenantId, false), info.auditStatusInfo.totalEvents);
                }

                AzureAppAuthInfo directoryReadAuthInfo = AzureAppAuthInfoCache.GetByTenant(tenantId, AzureAppInfo.DirectoryReadPermission.name);
                IDelegatedApplicationAuthInfoBasic delegatedAuthInfo = ServiceApplicationInfoCache.GetAuthInfo(tenantId, Module.FullAccess, AuthScope.Tenant);

                // For tenants added by an MSP the delegated flag is always false at this point.
                // Otherwise it is true only when delegated auth info exists and reports that
                // authentication is required.
                if (tenantInfo.isAddedByMsp)
                    info.isDelegatedAppAuthRequired = false;
                else
                    info.isDelegatedAppAuthRequired = delegatedAuthInfo != null && delegatedAuthInfo.authenticationRequired;

                // The directory-read app is missing or needs auth. An MSP-added tenant clears
                // first-app auth and syncs its consent flag. A tenant without the delegated
                // service app needs first-app auth. A tenant that has the app but no tenant-scope
                // FullAccess auth info needs delegated auth.
                if (directoryReadAuthInfo == null || directoryReadAuthInfo.authenticationRequired)
                {
                    if (tenantInfo.isAddedByMsp)
                    {
                        info.isFirstAppAuthRequired = false;
                        HandleCustomerTenantReauthRequiredFlagLogic(tenantInfo);
                    }
                    else if (ServiceApplicationInfoCache.Get(tenantId, ServiceApplicationName.ZalmeVanDelegatedService) == null)
                    {
                        info.isFirstAppAuthRequired = true;
                    }
                    else if (ServiceApplicationInfoCache.Get(tenantId, ServiceApplicationName.ZalmeVanDelegatedService) != null && delegatedAuthInfo == null)
                    {
                        info.isDelegatedAppAuthRequired = true;
                    }
                }
                else
                {
                    // This branch runs only when authenticationRequired is false, so the flag is
                    // always set to false here.
                    info.isFirstAppAuthRequired = directoryReadAuthInfo.authenticationRequired;
                }

                info.isAdvancedReportingEnabled = tenantInfo.AdvancedReporting;
                info.isUsageReportSendsAnonymousData = tenantInfo.IsUsageReportSendsAnonymousData;
                info.isAzureADPremiumLicenseStatus = ExceptionUtil.JustTry(() => AzureSignInCollectionInfo.Get(tenantId).isSignInsRetrieved, true);
                // The error and detail messages are added only when the sign-in status is false,
                // so a tenant with a true status pushes an empty dictionary.
                if (!info.isAzureADPremiumLicenseStatus)
                {
                    info.azureSignInLicenseRequiredInfo["ErrorInfo"] = ScopeInfoCache<TenantInfo>.GetFriendlyName(tenantId, false) + " tenant requires Azure AD P1/P2 licenses to retrieve the Azure SignIn Details";
                    info.azureSignInLicenseRequiredInfo["ErrorDetail"] = "At least one Azure AD P1/P2 license is required to collect data for this report. Assigning the license to individual users isn't required";
                }

                // The entry is stored before it is pushed, so Get returns it even if the push
                // throws.
                Items[tenantId] = info;
                Store.Push(info, isInitialization);
            }
            catch (Exception e)
            {
                Log.Exception(e, $"TenantId:{tenantId}");
            }
        }

        /// <summary>
        /// Makes dirWriteConsentStatus match whether the tenant-scope FullAccess mapper needs
        /// authentication, and updates the cache only when the value changes. A null mapper with
        /// the status true sets it to false. A mapper that needs no auth with the status false sets
        /// it to true.
        /// </summary>
        static void HandleCustomerTenantReauthRequiredFlagLogic(TenantInfo tenantInfo)
        {
            int tenantId = tenantInfo.TenantId;
            DelegatedServiceAppFunctionalityMapper mapper = DelegatedServiceAppFunctionalityMapper.GetFunctionalityMapper(tenantId, Module.FullAccess, AuthScope.Tenant);
            if (mapper == null || mapper.AuthenticationRequired)
            {
                if (tenantInfo.dirWriteConsentStatus)
                {
                    tenantInfo.dirWriteConsentStatus = false;
                    ScopeInfoCache<TenantInfo>.Update(tenantInfo);
                }
            }
            else if (!tenantInfo.dirWriteConsentStatus)
            {
                tenantInfo.dirWriteConsentStatus = true;
                ScopeInfoCache<TenantInfo>.Update(tenantInfo);
            }
        }

        /// <summary>
        /// A tenant with no entry yields null, which Initialize treats as a signal to create a new
        /// entry.
        /// </summary>
        public static AdvancedReportingInfo Get(int tenantId)
        {
            try
            {
                return Items[tenantId];
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
            catch (Exception e)
            {
                Log.Exception(e, "");
                return null;
            }
        }

        /// <summary>
        /// This returns true even when the tenant had no entry, because Dictionary.Remove does not
        /// throw on a missing key.
        /// </summary>
        public static bool Remove(int tenantId)
        {
            try
            {
                Items.Remove(tenantId);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, tenantId.ToString());
                return false;
            }
        }
    }
}
