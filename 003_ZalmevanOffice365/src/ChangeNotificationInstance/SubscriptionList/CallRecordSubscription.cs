/*
 * Supplies Graph call-records subscription settings to ChangeNotificationManagement:
 * application-context auth, the request body, a 4200-minute renewal interval and an endpoint key.
 * Both the payload and the key come from the tenant's CallrecordSettings, which point at an
 * AzureFuncInfo whose URL receives the notifications.
 */
using Zalmevan.Office365.Azure.AzureApplicationInstance.Auth;
using Zalmevan.Office365.ChangeNotificationInstance;
using Zalmevan.Office365.ChangeNotificationInstance.Data;
using Zalmevan.Office365.MicrosoftTeam.Call;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;
using Zalmevan.Office365.Webhook.AzureFunction;
using System;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.ChangeNotificationInstance.SubscriptionList
{
    public class CallRecordSubscription : ISubscriptionManagement
    {
        /// <summary>
        /// Uses the service application in application context with the tenant's full Graph scope,
        /// so no signed-in user is involved.
        /// </summary>
        public AuthProvider GetAuthProvider(int tenantId)
        {
            AuthProvider provider = new AuthProvider();
            provider.tenantId = tenantId;
            provider.appName = ServiceApplicationName.ZalmeVanServiceApplication;
            provider.context = AuthContext.Application;
            provider.resource = MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId);
            return provider;
        }

        /// <summary>
        /// Returns "tenantId;AzureSubscriptionId" of the configured Azure function, the value
        /// Persist lower-cases and ReSubscribeAllSubscriptions searches for; any failure, including
        /// missing settings, is logged and yields null.
        /// </summary>
        public string NotificationEndpointKey(int tenantId)
        {
            try
            {
                CallrecordSettings setting = CallrecordSettings.Get(tenantId);
                AzureFuncInfo info = AzureFuncInfo.getBySubscriptionId(setting.azureFunctionTenantId.Value, setting.azureFunctionSubscriptionId);
                return info.tenantId.ToString() + ";" + info.AzureSubscriptionId;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        /// <summary>
        /// Returns null when the settings, either required tenant id, the function record or its
        /// URL is missing; ChangeNotificationManagement then skips creating the subscription.
        /// </summary>
        public object GetSubscriptionPayload(int tenantId, string extraUniqueIdentifier)
        {
            try
            {
                CallrecordSettings setting = CallrecordSettings.Get(tenantId);
                if (setting == null || setting.azureFunctionTenantId == null || setting.sharepointListTenantId == null)
                {
                    Log.Info("Callrecord Configuration failed");
                    return null;
                }
                AzureFuncInfo info = AzureFuncInfo.getBySubscriptionId(setting.azureFunctionTenantId.Value, setting.azureFunctionSubscriptionId);
                if (info == null)
                {
                    Log.Error("azure function setup needed");
                    return null;
                }
                if (string.IsNullOrEmpty(info.AzureFunctionUrl))
                {
                    Log.Error($"Azure function is not in ready state Azure TenantId:{info.tenantId} Subscription Id:{info.AzureSubscriptionId}");
                    return null;
                }
                // The same function URL receives both change and lifecycle notifications; changes
                // are limited to created and updated call records.
                var payload = new
                {
                    changeType = "created,updated",
                    notificationUrl = info.AzureFunctionUrl,
                    resource = "communications/callrecords",
                    expirationDateTime = DateTime.UtcNow.AddMinutes(SubscriptionRenewalTimeInMins()).ToString("yyyy-MM-ddTHH:mm:ss.fffffffK"),
                    lifecycleNotificationUrl = info.AzureFunctionUrl
                };
                return payload;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        /// <summary>
        /// 4200 minutes is 70 hours; the same value sets the initial expiry in the payload and each
        /// renewal in UpdateSubscription.
        /// </summary>
        public int SubscriptionRenewalTimeInMins()
        {
            return 4200;
        }

        public SubscriptionType SubscriptionType()
        {
            return Office365.ChangeNotificationInstance.Data.SubscriptionType.CallRecord;
        }
    }
}
