/*
 * Reads and changes the tenant's Graph admin report setting displayConcealedNames and keeps the
 * cached TenantInfo.IsUsageReportSendsAnonymousData flag in step with it.
 * CheckDisplayConcealedName reads the beta reportSettings endpoint and yields null on any failure.
 * VerifyDisplayConcealedNameChanges compares that value with the cache, while
 * DisableDisplayConcealedName patches it to false, reads it back, runs a full sync and then
 * updates the cache; both go through UpdateDataChanges, which also reinitializes
 * AdvancedReportingInfo.
 */
using System.Collections.Generic;
using Zalmevan.Office365.Operations.Reporting;
using Newtonsoft.Json.Linq;
using Zalmevan.ProductCore.Utils;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.Caching;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph
{
    public class UsageReportingSettings
    {
        int tenantId;
        string adminReportSettingEndPoint
        {
            get
            {
                return MicrosoftEndpointUtil.GetMicrosoftGraphEndpoint(tenantId) + "beta/admin/reportSettings";
            }
        }
        /// <summary>
        /// Last displayConcealedNames value read from Graph by this instance; null before a read or
        /// after a failed one.
        /// </summary>
        bool? doesMicrosoftSendAnonymousData = null;

        public UsageReportingSettings(int tenantId)
        {
            this.tenantId = tenantId;
        }

        /// <summary>
        /// Returns true only when the read succeeds, differs from the cache and is false: cached
        /// true with Graph false updates the cache and returns true; cached false with Graph true
        /// updates it and returns false; a failed read returns false and leaves the cache alone.
        /// </summary>
        public bool VerifyDisplayConcealedNameChanges()
        {
            TenantInfo tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId);
            doesMicrosoftSendAnonymousData = CheckDisplayConcealedName();
            if (doesMicrosoftSendAnonymousData != null && doesMicrosoftSendAnonymousData != tenantInfo.IsUsageReportSendsAnonymousData)
            {
                UpdateDataChanges(tenantInfo, doesMicrosoftSendAnonymousData);
                return !(bool)doesMicrosoftSendAnonymousData;
            }
            return false;
        }

        public bool DisableDisplayConcealedName()
        {
            try
            {
                Dictionary<string, object> body = new Dictionary<string, object>();
                body.Add("displayConcealedNames", false);
                HttpClientUtil.Patch(adminReportSettingEndPoint, tenantId, body, null, null);
                doesMicrosoftSendAnonymousData = CheckDisplayConcealedName();
                // Success is judged by reading the setting back, not by the PATCH; a read of true
                // or a failed read (null) falls through to the error log and returns false.
                if (doesMicrosoftSendAnonymousData == false)
                {
                    Log.Info($"T:{tenantId} displayConcealedNames is set to false");
                    UsageReportingDataCollector.FullSync(tenantId);
                    TenantInfo tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId); // To avoid the affects of fullsync manipulate the tenantInfo in ScopeInfoCache
                    UpdateDataChanges(tenantInfo, doesMicrosoftSendAnonymousData);
                    return true;
                }
                Log.Error($"T:{tenantId} Unexpected Error occur while disabled the displayConcealedNames.");
                return false;
            }
            catch (System.Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        bool? CheckDisplayConcealedName()
        {
            try
            {
                string response = Nito.AsyncEx.AsyncContext.Run(() => HttpClientUtil.Get(adminReportSettingEndPoint, tenantId).Content.ReadAsStringAsync());
                Log.Info($"T:{tenantId} Get adminReportSettings response : {response}");
                // A missing key, bad JSON or non-boolean text throws here and ends as null.
                bool doMicrosoftSendAnonymousData = bool.Parse(JObject.Parse(response)["displayConcealedNames"].ToString());
                return doMicrosoftSendAnonymousData;
            }
            catch (System.Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        void UpdateDataChanges(TenantInfo tenantInfo, bool? displayConcealedNamesState)
        {
            Log.Info($"T:{tenantId} displayConcealedName Change detected. Old: {tenantInfo.IsUsageReportSendsAnonymousData} New: {displayConcealedNamesState}");
            // Both callers pass only non-null values, so the cast always finds a value.
            tenantInfo.IsUsageReportSendsAnonymousData = (bool)displayConcealedNamesState;
            ScopeInfoCache<TenantInfo>.Update(tenantInfo);
            AdvancedReportingInfo.Initialize(tenantId); // To refresh advanced reporting tenant info in cache
        }

    }
}
