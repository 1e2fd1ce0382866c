/*
 * Creates, renews, deletes and re-creates Microsoft Graph change-notification subscriptions for
 * one tenant. The kind of subscription comes from T, an ISubscriptionManagement implementation
 * that supplies auth settings, the request body, the renewal interval and the endpoint key.
 * Construction builds T and captures its auth provider and payload once. Later calls look up the
 * stored Subscription by tenant and extra identifier, call Graph, and write the returned record
 * back through Persist. Create falls back to update when a record exists, update falls back to a
 * forced create when Graph answers 404, and ReSubscribeAllSubscriptions rebuilds managers from
 * stored rows to delete and re-create each subscription.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Auth;
using Zalmevan.Office365.ChangeNotificationInstance.Cache;
using Zalmevan.Office365.ChangeNotificationInstance.Data;
using Zalmevan.Office365.ChangeNotificationInstance.SubscriptionList;
using Zalmevan.Office365.Operations.Auth.DelegatedServiceApp;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Webhook.AzureFunction;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using static Zalmevan.Common.Extensions.StringExtensions;

namespace Zalmevan.Office365.ChangeNotificationInstance
{
    public class ChangeNotificationManagement<T> : IChangeNotificationManagement where T : ISubscriptionManagement
    {
        /// <summary>
        /// Static fields of a generic class exist once per closed type, so this lock only
        /// serializes the factory methods among managers built with the same T.
        /// </summary>
        public static object lockObject = new object();

        public string baseUrl = "https://graph.microsoft.com/v1.0//subscriptions/";

        /// <summary>
        /// tenantId together with extraUniqueIdentifier is the key for SubscriptionInfoCache
        /// lookups and is stamped onto every persisted Subscription.
        /// </summary>
        public int tenantId;
        public string extraUniqueIdentifier;
        ISubscriptionManagement config;
        public AuthProvider authProvider;

        public object subscriptionPayload;

        public ChangeNotificationManagement(int tenantId, string extraUniqueIdentifier)
        {
            this.tenantId = tenantId;
            this.extraUniqueIdentifier = extraUniqueIdentifier;
            // T must have a public parameterless constructor for Activator.CreateInstance to build
            // it.
            this.config = (ISubscriptionManagement)Activator.CreateInstance(typeof(T));
            authProvider = this.config.GetAuthProvider(tenantId);
            // The payload is computed once here, so any expiration time it embeds is fixed at
            // construction; for CallRecordSubscription that is UtcNow plus 4200 minutes at the
            // moment this object was built.
            subscriptionPayload = this.config.GetSubscriptionPayload(tenantId, extraUniqueIdentifier);
        }

        /// <summary>
        /// Uses the simple name of T as the extra identifier, e.g. "CallRecordSubscription", giving
        /// one stored subscription per tenant and type.
        /// </summary>
        public ChangeNotificationManagement(int tenantId) : this(tenantId, typeof(T).Name)
        {
        }

        /// <summary>
        /// Returns the new manager only when its config was built; a null config yields null, and
        /// any exception thrown while constructing it is logged and also yields null.
        /// </summary>
        public static ChangeNotificationManagement<T> GetManagementObject(int tenantId)
        {
            lock (lockObject)
            {
                try
                {
                    ChangeNotificationManagement<T> op = new ChangeNotificationManagement<T>(tenantId);
                    if (op.config != null)
                    {
                        Log.Info($"Cannot create management object; configuation is null; T:{tenantId}");
                        return op;
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e); return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike the single-argument factory, exceptions from construction reach the caller.
        /// </summary>
        public static ChangeNotificationManagement<T> GetManagementObject(int tenantId, string extraUniqueIdentifier)
        {
            lock (lockObject)
            {
                return new ChangeNotificationManagement<T>(tenantId, extraUniqueIdentifier);
            }
        }

        public Subscription CreateSubscription()
        {
            return CreateSubscription(false);
        }

        /// <summary>
        /// With forceCreateSubscription false an existing stored record is renewed instead of
        /// re-posted; with true the lookup result is ignored and a POST is made, so this path never
        /// calls UpdateSubscription and create and update cannot recurse into each other.
        /// </summary>
        public Subscription CreateSubscription(bool forceCreateSubscription)
        {
            // A null payload means T could not build a request body, for example because settings
            // are missing, so nothing is sent.
            if (subscriptionPayload == null)
            {
                Log.Error($"Skipping create subscripion as Subscription payload is empty T:{tenantId}");
                return null;
            }
            Subscription subscription = SubscriptionInfoCache.GetByOpagueId(tenantId, extraUniqueIdentifier);
            if (subscription == null || forceCreateSubscription)
            {

                try
                {
                    Log.Info($"Creating Subscription for T: {tenantId}");
                    GraphResponse<Subscription> response =
                            GraphClient.PostGraphData<Subscription>(tenantId,
                                    baseUrl,
                                    null, null, subscriptionPayload,
                                    true, authProvider.appName, authProvider.context == AuthContext.Application, authProvider.resource, Module.None);
                    // A 500 falls through to the final error log and null; any other status takes
                    // the first element of response.value, so a null or empty list throws and is
                    // caught below.
                    if (response.status == (int)HttpStatusCode.InternalServerError)
                    {
                        Log.Error($"500 Internal Error T:{tenantId}");
                    }
                    else
                    {
                        List<Subscription> listSubscription = response.value;
                        Subscription newSubscription = listSubscription[0];
                        // Persist caches the record, keyed by tenant and extra identifier, before
                        // it is returned.
                        Persist(newSubscription);
                        return newSubscription;
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }
            else
            {
                Log.Info($"Subscription for T: {tenantId} Already Exists in DB.");
                Log.Info($"Try Updating Subscription for T: {tenantId}");
                return UpdateSubscription(subscription);
            }
            Log.Error($"Error Creating Subscription for T: {tenantId}");
            return null;
        }


        public Subscription UpdateSubscription()
        {
            Subscription subscription = SubscriptionInfoCache.GetByOpagueId(tenantId, extraUniqueIdentifier);
            if (subscription == null)
            {
                Log.Info($"Unable to Update ; Subscription Not found in DB T: {tenantId}");
                return null;
            }
            return UpdateSubscription(subscription);
        }


        /// <summary>
        /// Creates when no record is stored and otherwise renews; the renewal path itself forces a
        /// create if Graph reports the subscription as gone with 404.
        /// </summary>
        public Subscription CreateIfUpdateFails()
        {
            Subscription subscription = SubscriptionInfoCache.GetByOpagueId(tenantId, extraUniqueIdentifier);
            if (subscription == null)
            {
                Log.Info($"Unable to Update ; Subscription Not found in DB T: {tenantId}");
                return CreateSubscription(true);
            }
            return UpdateSubscription(subscription);
        }


        /// <summary>
        /// Renewal sends only a new expirationDateTime, UtcNow plus the renewal interval, written
        /// with seven fractional digits and K, which renders "Z" for a UTC value; with 4200
        /// minutes, a call at 10:00 UTC asks for 08:00 UTC three days later.
        /// </summary>
        public Subscription UpdateSubscription(Subscription oldSubscripiton)
        {
            try
            {
                DateTime dt = DateTime.UtcNow;
                dt = dt.AddMinutes(config.SubscriptionRenewalTimeInMins());
                var payLoad = new { expirationDateTime = dt.ToString("yyyy-MM-ddTHH:mm:ss.fffffffK") };
                GraphResponse<Subscription> response =
                                GraphClient.PostGraphData<Subscription>("PATCH",
                                        tenantId, baseUrl + oldSubscripiton.id,
                                        null, null, payLoad,
                                        true, authProvider.appName, authProvider.context == AuthContext.Application, authProvider.resource, "application/json", Module.None);
                Subscription newSubscription = response.value?.FirstOrDefault();
                // A missing expiration counts as a failed renewal; only a 404 leads to
                // re-creation, while other statuses leave newSubscription as it is.
                if (newSubscription?.expirationDateTime == null)
                {
                    if (response.status == 404)
                    {
                        Log.Info($"Subcription not found for T: {tenantId}");
                        Log.Info($"Force Creating Subscription for T: {tenantId}");
                        newSubscription = CreateSubscription(true);
                    }
                }
                // When newSubscription is null here, Persist throws on the id access and the catch
                // below logs it, so the method returns null.
                Persist(newSubscription);
                return newSubscription;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            Log.Error($"Error Updating Subscription for T :{tenantId}"); return null;
        }

        /// <summary>
        /// Removes the subscription from Graph and then the stored row; with no stored record
        /// nothing is sent.
        /// </summary>
        public void DeleteSubscription()
        {
            try
            {
                Subscription subscription = SubscriptionInfoCache.GetByOpagueId(tenantId, extraUniqueIdentifier);
                if (subscription == null)
                {
                    Log.Info($"Subscription Not found in DB T: {tenantId}");
                    return;
                }
                HttpWebResponse response = GraphClient.DeleteGraphData(tenantId, baseUrl + subscription.id,
                                            null, null, authProvider.appName, authProvider.context == AuthContext.Application, authProvider.resource, Module.None);
                // The HTTP response is not inspected; the row is deleted once the Graph call
                // returns without throwing.
                DBService.Delete(subscription);
                return;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Records without a Graph id are only logged, never cached. Populate stamps the tenant,
        /// subscription type, extra identifier, lower-cased endpoint key and the full name of T,
        /// which ReSubscribeAllSubscriptions later reads back to rebuild this manager.
        /// </summary>
        public void Persist(Subscription subscription)
        {
            if (subscription.id.IsNullOrEmpty())
            {
                Log.Info("Returining without persisting subscription id as data invalid; Subscription :" + subscription?.ToJsonString());
                return;
            }
            subscription.Populate(tenantId, config.SubscriptionType(), extraUniqueIdentifier, config.NotificationEndpointKey(tenantId).ToLower(), typeof(T).FullName);
            SubscriptionInfoCache.Put(subscription);
            return;
        }

        /// <summary>
        /// Closes ChangeNotificationManagement&lt;&gt; over the stored type at run time and calls
        /// its (tenantId, extraUniqueIdentifier) constructor, returning null when that fails.
        /// </summary>
        private static IChangeNotificationManagement Instantiate(Type subscriptionType, int tenantId, string extraIdentifier)
        {
            try
            {
                IChangeNotificationManagement op = (IChangeNotificationManagement)GenericUtil.CreateGenericInstance(
                                                typeof(ChangeNotificationManagement<>),
                                                new Type[] { subscriptionType },
                                                new object[] { tenantId, extraIdentifier });
                return op;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        /// <summary>
        /// The key is "tenantId;AzureSubscriptionId" lower-cased, the form CallRecordSubscription
        /// builds and Persist lower-cases; tenant 7 with subscription "AB-12" gives "7;ab-12".
        /// Every manager is built before any subscription is deleted, then each non-null one is
        /// deleted and force-created.
        /// </summary>
        public static void ReSubscribeAllSubscriptions(AzureFuncInfo azureFuncInfo)
        {
            try
            {
                string notificationEndpointKey = (azureFuncInfo.tenantId.ToString() + ";" + azureFuncInfo.AzureSubscriptionId).ToLower();
                Log.Info("Resubscribe All Subdcription for notificationEndpointKey:" + notificationEndpointKey);
                List<IChangeNotificationManagement> managementList = new List<IChangeNotificationManagement>();
                foreach (Subscription sub in DBService.FetchDatabaseItems<Subscription>(Restrictions.Eq("notificationEndPointKey", notificationEndpointKey), null, 1000))
                {
                    // Type.GetType returns null for a name it cannot resolve; a null from
                    // Instantiate is skipped by the loop below.
                    managementList.Add(Instantiate(Type.GetType(sub.typeFullName), sub.tenantIdInt, sub.opaqueString));
                }

                foreach (IChangeNotificationManagement mn in managementList)
                {
                    if (mn == null) continue;
                    mn.DeleteSubscription();
                    //Force create subscription
                    mn.CreateSubscription(true);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }
}
