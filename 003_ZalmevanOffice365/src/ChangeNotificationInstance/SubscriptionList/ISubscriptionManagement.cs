/*
 * Per-tenant settings a subscription needs, keyed by int tenant id: the request payload, the auth
 * provider and the notification endpoint key, plus a renewal interval in minutes and the
 * subscription type.
 */
using Zalmevan.Office365.Azure.AzureApplicationInstance.Auth;
using Zalmevan.Office365.ChangeNotificationInstance.Data;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;

namespace Zalmevan.Office365.ChangeNotificationInstance.SubscriptionList
{
    public interface ISubscriptionManagement
    {
        object GetSubscriptionPayload(int tenantId, string extraUniqueIdentifier);

        int SubscriptionRenewalTimeInMins();

        AuthProvider GetAuthProvider(int tenantId);

        string NotificationEndpointKey(int tenantId);

        SubscriptionType SubscriptionType();

    }

}
