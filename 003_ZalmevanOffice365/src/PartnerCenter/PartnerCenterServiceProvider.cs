/*
 * Talks to the Partner Center API for the MSP tenant: it pages through the partner's customers
 * into a fresh partition of PartnerCenterCustomer rows, grants the delegated service app consent
 * in chosen customer tenants, and gets Graph tokens for those tenants. Each instance captures the
 * MSP tenant id and, when asked, a bearer header from the delegated service app token, and every
 * Partner Center call reuses that header. Consent deletes the app's existing consent, merges the
 * requested modules with those already authorized, groups their scopes by resource app and posts
 * the new consent. It then exchanges the stored refresh token through MSAL against the customer's
 * authority. The HTTP handler at the end rewrites that token request as a refresh_token grant and
 * captures the rotated refresh token.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Auth.DelegatedServiceApp;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.PartnerCenter.PersistentObjects;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Persistence;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;


namespace Zalmevan.Office365.PartnerCenter
{
    /// <summary>
    /// Built only through GetServiceProvider or GetServiceProvider_local; the constructor throws
    /// unless TenantInfo.mspTenantInfo is already set.
    /// </summary>
    public class PartnerCenterServiceProvider
    {
        public static string partnerCenterEndPoint = "https://api.partnercenter.microsoft.com/v1/";
        public static string GDAPEndPoint = "https://traf-pcsvcadmin-prod.trafficmanager.net/CustomerServiceAdminApi/Web/";
        public static readonly string partnerCenterApiResourceUrl = "https://api.partnercenter.microsoft.com/user_impersonation";
        public static readonly string partnerCenterApiGraphResourceUrl = "https://graph.microsoft.com/DelegatedAdminRelationship.Read.All";
        /// <summary>
        /// Copied from TenantInfo.mspTenantId at construction; it filters every customer query and
        /// selects the delegated app and auth records.
        /// </summary>
        public int partnerTenantId;
        private int managedThreadId;
        // Built by Initialize from the configured endpoint.
        public static string AppConsentAPI;
        public static string AppConsentDeleteAPI;
        /// <summary>
        /// Appended to the "customers" path in CollectCustomers; the empty default leaves the path
        /// unchanged.
        /// </summary>
        public static string test = "";
        /// <summary>
        /// Holds one Authorization bearer entry, or stays null when the instance was built with
        /// partnerAuthNeeded false; CollectCustomers and the consent calls send this header.
        /// </summary>
        private Dictionary<string, string> accessTokenHeader;
        /// <summary>
        /// Serializes construction, so the token fetch in the constructor runs for one caller at a
        /// time.
        /// </summary>
        public static object LockObj = new object();
        /// <summary>
        /// Runs Initialize once before first use, so the endpoint fields and consent URL templates
        /// reflect configuration before any instance exists.
        /// </summary>
        static PartnerCenterServiceProvider()
        {
            Initialize();
        }

        private static void Initialize()
        {
            // A missing config key keeps the built-in default. AppConsentAPI and
            // AppConsentDeleteAPI are built here, so they follow the configured endpoint.
            partnerCenterEndPoint = AppConfig.HasConfig("PartnerCenterAPI") ? AppConfig.ReadConfig<string>("PartnerCenterAPI") : partnerCenterEndPoint;
            GDAPEndPoint = AppConfig.HasConfig("GdapEndPoint") ? AppConfig.ReadConfig<string>("GdapEndPoint") : GDAPEndPoint;
            AppConsentAPI = partnerCenterEndPoint + "customers/{0}/applicationconsents";
            AppConsentDeleteAPI = partnerCenterEndPoint + "customers/{0}/applicationconsents/{1}";
        }
        private PartnerCenterServiceProvider(bool partnerAuthNeeded)
        {
            if (TenantInfo.mspTenantInfo == null)
                throw new Exception("Setup the MSP tenant first");
            this.partnerTenantId = TenantInfo.mspTenantId;
            managedThreadId = Thread.CurrentThread.ManagedThreadId;
            if (partnerAuthNeeded)
            {
                this.accessTokenHeader = new Dictionary<string, string>
                {
                    {
                        "Authorization",
                        "Bearer " + DelegatedServiceAppTokenGenerator.GetAccessTokenForTenant(TenantInfo.mspTenantId, Module.PartnerCenter, true)
                    }
                };
            }

            ServiceAppInfo ServiceAppInfo = ServiceApplicationInfoCache.Get(TenantInfo.mspTenantId, ServiceApplicationName.ZalmeVanDelegatedService);

        }


        /// <summary>
        /// Instance carrying the Partner Center bearer header; needed for customer collection and
        /// consent.
        /// </summary>
        public static PartnerCenterServiceProvider GetServiceProvider()
        {
            lock (LockObj)
                return new PartnerCenterServiceProvider(true);
        }
        /// <summary>
        /// Instance without a bearer header; only the paths that do not use accessTokenHeader work
        /// with it.
        /// </summary>
        public static PartnerCenterServiceProvider GetServiceProvider_local()
        {
            lock (LockObj)
                return new PartnerCenterServiceProvider(false);
        }

        /// <summary>
        /// Runs as a tracked task: rows are written to a new partition, and the previous partition
        /// is deleted only after paging ends with at least one customer. Any exception ends the
        /// task with TaskResult.Error and keeps the previous partition.
        /// </summary>
        internal void CollectCustomers(bool isDapCustomers, bool isGDAPCustomers)
        {
            TaskInfo taskInfo = TaskContext.GetCurrent();
            if (taskInfo != null)
                taskInfo.Start();
            try
            {
                MultiTenantTableManager.CreateNewPartition<PartnerCenterCustomer>(TenantInfo.mspTenantId);

                Log.Info($"Customer Collection Process Started. T:{partnerTenantId}");

                string url = "customers" + test;
                // Copied so that next-page headers merged below never change the shared
                // accessTokenHeader used by later calls.
                Dictionary<string, string> customerAccessTokenHeader = new Dictionary<string, string>(accessTokenHeader); // cloned the access token header.
                if (customerAccessTokenHeader == null || customerAccessTokenHeader.Count == 0)
                {
                    Log.Error($"Customer Collection Process stopped; Auth empty. T:{partnerTenantId}");
                    return;
                }

                int totalCustomers = 0;
                do
                {
                    // The first pass uses the relative "customers" path; later passes take
                    // links.next.uri, which gets the same endpoint prefix.
                    url = partnerCenterEndPoint + url;
                    string response = HttpUtil.Get(url, null, customerAccessTokenHeader);
                    // A null response aborts the whole run through the catch, so a partial
                    // collection never replaces the previous partition.
                    if (response == null)
                        throw new Exception("Unexpected result");

                    PartnerCenterCustomerCollection partnerCenterCustomers = JsonConvert.DeserializeObject<PartnerCenterCustomerCollection>(response);
                    if (partnerCenterCustomers?.items != null && partnerCenterCustomers.items.Count > 0)
                    {
                        totalCustomers += partnerCenterCustomers.items.Count;

                        partnerCenterCustomers.items.ForEach(x => DBService.InsertPartitionRecord(PartnerCenterCustomer.Create(partnerTenantId, x)));
                    }
                    // Paging stops when a page has no next link; an empty or missing uri ends the
                    // loop.
                    url = partnerCenterCustomers?.links?.next?.uri;

                    // Headers attached to the next link are merged into the cloned header,
                    // replacing same-named keys, and go out with the following request.
                    List<KeyValue> nextHeaders = partnerCenterCustomers?.links?.next?.headers;
                    if (nextHeaders != null)
                    {
                        foreach (var headerKey in nextHeaders)
                            customerAccessTokenHeader[headerKey.key] = headerKey.value;
                    }
                }
                while (!string.IsNullOrEmpty(url));
                Log.Info($"Total customer tenants found : {totalCustomers}");
                // With zero customers the old partition stays and the new one is left empty; with,
                // say, 40 customers across two pages the old partition is removed.
                if (totalCustomers > 0)
                    MultiTenantTableManager.DeleteOldPartition<PartnerCenterCustomer>(partnerTenantId);

                if (taskInfo != null)
                    taskInfo.Finish(TaskResult.Success);
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
                if (taskInfo != null)
                    taskInfo.Finish(TaskResult.Error);
            }
        }

        /// <summary>
        /// Walks every stored customer of this partner and refreshes its progress flags, each
        /// customer wrapped separately in ExceptionUtil.Try.
        /// </summary>
        public void RefreshCustomerObject()
        {
            using (var customers = DBService.FetchDatabaseItems<PartnerCenterCustomer>(Restrictions.Eq("partnerTenantId", partnerTenantId)).GetEnumerator())
            {
                while (customers.MoveNext())
                {
                    var customer = customers.Current;

                    ExceptionUtil.Try(() => UpdateCustomerTenantProgressInfo(customer));
                }
            }
        }

        /// <summary>
        /// Handles only ids that already exist as rows for this partner: grants FullAccess consent,
        /// then passes the customer token to tenant setup. The flags changed here are saved only
        /// when UpdateCustomerTenantProgressInfo reaches DBService.Update, which requires the
        /// customer id to be a known tenant scope.
        /// </summary>
        internal void AddNewCustomerTenants(List<string> customerIdList)
        {
            using (var customers = DBService.FetchDatabaseItems<PartnerCenterCustomer>(Restrictions.And(Restrictions.Eq("partnerTenantId", partnerTenantId), Restrictions.In("customerId", customerIdList.ToArray()))).GetEnumerator())
            {
                while (customers.MoveNext())
                {
                    PartnerCenterCustomer customer = customers.Current;
                    try
                    {
                        // ConsentPermissionToCustomerTenant returns null on any exception, so this
                        // branch covers a failed consent as well as an empty token.
                        MSALAuthenticationResultV2 response = ConsentPermissionToCustomerTenant(customer.customerId, new List<Module> { Module.FullAccess });
                        if (response == null || response.accessToken.IsNullOrEmpty())
                        {
                            Log.Error($"AddNewTenant Failed: Token Empty. CustomerID:{customer.customerId}");
                            customer.partnerAppAuthError = true;
                            // Continuing here moves on to the remaining customers in the list.
                            // The finally block still runs for this customer.
                            continue;
                        }
                        else
                        {
                            customer.partnerAppAuthError = false;
                            ServiceAppInfo serviceAppInfo = ServiceApplicationInfoCache.Get(TenantInfo.mspTenantId, ServiceApplicationName.ZalmeVanDelegatedService);
                            ServiceAppAuthInfo serviceAppAuthInfo = new ServiceAppAuthInfo(response, serviceAppInfo, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(customer.customerIdInt));
                            // Hands the customer token to tenant setup together with the product
                            // endpoint followed by a literal {hash} placeholder.
                            TokenHandler.SetupNewTenantPhaseII(serviceAppAuthInfo, true, 32L, ProductInfo.GetApplicationEndpoint(true) + "{hash}", true);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                    }
                    finally
                    {
                        // Runs on success, empty token and exception alike, so the stored flags
                        // are refreshed in every case.
                        ExceptionUtil.Try(() => UpdateCustomerTenantProgressInfo(customer));
                    }
                }
            }
        }

        /// <summary>
        /// Looks up one stored customer of this partner and returns the FullAccess consent result
        /// together with that row.
        /// </summary>
        internal (MSALAuthenticationResultV2, PartnerCenterCustomer) ConsentDirWritePermission(string customerId)
        {
            var customer = DBService.FetchDatabaseFirstItem<PartnerCenterCustomer>(Restrictions.And(Restrictions.Eq("partnerTenantId", partnerTenantId), Restrictions.Eq("customerId", customerId)));
            if (customer == null)
                Log.Error("customer obj not found; " + customerId);

            return (ConsentPermissionToCustomerTenant(customer.customerId, new List<Module> { Module.FullAccess }), customer);
        }

        /// <summary>
        /// Acts only when the customer id, parsed as a GUID, is a known tenant scope; otherwise
        /// nothing is changed or saved. It copies tenant state, then, if the customer has its own
        /// service app, lists Graph users with that app's header: at least one user sets
        /// serviceAppAuthorized, an empty list clears it, and a null response leaves it unchanged.
        /// </summary>
        private void UpdateCustomerTenantProgressInfo(PartnerCenterCustomer customer)
        {
            if (ScopeInfoCache<TenantInfo>.HasScopeGuid(new Guid(customer.customerId)))
            {
                customer.Transform(ScopeInfoCache<TenantInfo>.Get(new Guid(customer.customerId)));

                var apiRequestUri = AzureAppSettings.microsoftGrpahEndpoint + "/v1.0/users";

                if (ServiceApplicationInfoCache.Get(customer.customerIdInt, ServiceApplicationName.ZalmeVanServiceApplication) != null)
                {
                    customer.serviceAppCreated = true;
                    var customerAccessTokenHeader = ServiceApplicationInfoCache.GetAuthHeader(ScopeInfoCache<TenantInfo>.Get(new Guid(customer.customerId)).TenantId, AzureAppSettings.microsoftGrpahFullScope, false, ServiceApplicationName.ZalmeVanServiceApplication);

                    var response = HttpUtil.Get(apiRequestUri, null, customerAccessTokenHeader);
                    if (response != null)
                    {
                        var users = JsonConvert.DeserializeObject<Operations.Graph.GraphResponse<dynamic>>(response);
                        if (users != null && users.value != null && users.value.Count > 0)
                            customer.serviceAppAuthorized = true;
                        else
                            customer.serviceAppAuthorized = false;
                    }
                }
                else
                    customer.serviceAppCreated = false;

                DBService.Update(customer);
            }
        }

        /// <summary>
        /// Replaces the delegated app's consent in one customer tenant and returns a Graph token
        /// result for that tenant, or null on any exception. The caller's modules list also
        /// receives the tenant's already authorized modules through AddRange.
        /// </summary>
        public MSALAuthenticationResultV2 ConsentPermissionToCustomerTenant(string customerId, List<Module> modules)
        {
            try
            {
                ServiceAppInfo serviceAppInfo = ServiceApplicationInfoCache.Get(partnerTenantId, ServiceApplicationName.ZalmeVanDelegatedService);

                // Removes the delegated app's current consent in the customer before posting the
                // new one; the delete result is not checked.
                var delModResponse = HttpUtil.Delete(string.Format(AppConsentDeleteAPI, customerId, serviceAppInfo.clientId.ToString()), accessTokenHeader);

                // Adds modules already authorized for this tenant, so re-consenting with
                // FullAccess keeps the earlier grants.
                if (ScopeInfoCache<TenantInfo>.HasScopeGuid(Guid.Parse(customerId)))
                    modules.AddRange(DelegatedServiceAppFunctionalityMapper.GetMSPAuthorizedModules(ScopeInfoCache<TenantInfo>.GetScopeId(Guid.Parse(customerId))));

                // Drops duplicates, for example a module present both in the request and among the
                // authorized ones.
                modules = modules.Distinct().ToList();


                // Maps each resource app id to the union of scope names from all modules.
                Dictionary<string, HashSet<string>> scopebyResources = new Dictionary<string, HashSet<string>>();

                foreach (var module in modules)
                {
                    var moduleScopeAsPermissionObject = DelegatedServiceAppRegister.GetModuleScopeAsPermissionObject(module);

                    foreach (var scope in moduleScopeAsPermissionObject)
                    {
                        if (scopebyResources.NotContainsKey(scope.Key))
                            scopebyResources[scope.Key] = new HashSet<string>();

                        // Scopes are trimmed and lowercased before the union, so " User.Read" and
                        // "user.read" from two modules become one entry.
                        scopebyResources[scope.Key] = new HashSet<string>(scopebyResources[scope.Key].Concat(scope.Value.Select(x => x.Trim()).Select(x => x.ToLower())));

                    }



                }
                var accessList = new List<object>();
                foreach (var scope in scopebyResources)
                {
                    accessList.Add(new
                    {
                        resourceAppId = scope.Key,
                        resourceScopes = scope.Value.Aggregate((x, y) => x + "," + y)
                    });
                }
                var body = new
                {
                    applicationId = serviceAppInfo.clientId,
                    resourceAccesses = accessList
                    
                };

                // HandleFailures is passed as the failure callback; the consent response is only
                // logged, and the token fetch follows whatever it returned.
                string consentresponse = HttpUtil.Post(string.Format(AppConsentAPI, customerId), null, accessTokenHeader, body, "application/json; utf-8", HandleFailures);
                Log.Info($"{customerId} : consent reponse : {consentresponse}");
                MSALAuthenticationResultV2 response = FetchAccessTokenResultForCustomerTenant(customerId);
                ServiceAppAuthInfo serviceAppAuthInfo = new ServiceAppAuthInfo(response, serviceAppInfo, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(0));
                // Only a result that resolves to a known tenant sequence id is stored and mapped
                // to each consented module; otherwise the token result is still returned.
                if (serviceAppAuthInfo.tenantSequenceId > 0)
                {
                    serviceAppAuthInfo.Put();

                    foreach (var module in modules)
                    {
                        DelegatedServiceAppFunctionalityMapper.UpdateFunctionalityMapper(serviceAppAuthInfo, module);
                    }
                }
                return response;
            }
            catch (Exception e)
            {

                Log.Exception(e);
                return null;
            }
        }

        private void HandleFailures(WebException exception)
        {
            Log.Error("Error occured");
        }

        /// <summary>
        /// Takes the first stored delegated-service auth record of the partner tenant; its refresh
        /// token both seeds the handler and is the on-behalf-of assertion. The authority is the
        /// customer tenant, and the handler turns the request into a refresh_token grant, so the
        /// token is issued for that customer. Returns null on any exception.
        /// </summary>
        public MSALAuthenticationResultV2 FetchAccessTokenResultForCustomerTenant(string customerId)
        {
            try
            {
                var serviceAppInfo = ServiceApplicationInfoCache.Get(partnerTenantId, ServiceApplicationName.ZalmeVanDelegatedService);
                ServiceAppAuthInfo appAuthInfo = ServiceAppAuthInfoCache.GetByTenant(partnerTenantId, ServiceApplicationName.ZalmeVanDelegatedService).First();

                var httpClientFactory = new RefreshTokenExtractorMsalV2ClientFactory(serviceAppInfo, appAuthInfo.refreshToken);
                var msalClient = ConfidentialClientApplicationBuilder.Create(serviceAppInfo.clientId.ToString())
                    .WithClientSecret(serviceAppInfo.key)
                    .WithHttpClientFactory(httpClientFactory)
                    .WithAuthority("https://login.microsoftonline.com/" + customerId, true)
                    .Build();

                var msalUserAssertion = new UserAssertion(appAuthInfo.refreshToken, "refresh_token");

                var result = msalClient.AcquireTokenOnBehalfOf(new string[] { "https://graph.microsoft.com/.default" }, msalUserAssertion).ExecuteAsync().Result;
                // The rotated refresh token is read from the handler after MSAL finishes; it stays
                // null if the token response had no refresh_token.
                var data = new MSALAuthenticationResultV2(result, httpClientFactory._httpClientHandler._refreshToken, serviceAppInfo.clientId);
                return data;
            }
            catch (Exception e)
            {

                Log.Exception(e);
                return null;
            }
        }
    }
    /// <summary>
    /// Hands MSAL one HttpClient built on a single handler instance, so the refresh token captured
    /// by that handler can be read after the call.
    /// </summary>
    public class RefreshTokenExtractorMsalV2ClientFactory : IMsalHttpClientFactory
    {
        public RefreshTokenExtractionHandler _httpClientHandler = null;
        public HttpClient _httpClient = null;
        public RefreshTokenExtractorMsalV2ClientFactory(ServiceAppInfo appInfo, string currentRefreshToken)
        {
            _httpClientHandler = new RefreshTokenExtractionHandler(currentRefreshToken, appInfo);
            _httpClient = new HttpClient(_httpClientHandler);
        }

        public HttpClient GetHttpClient()
        {
            return _httpClient;
        }
    }
    public class RefreshTokenExtractionHandler : DelegatingHandler
    {
        public string _refreshToken;
        private string _currentRefreshToken = null;
        private ServiceAppInfo _appInfo = null;
        public RefreshTokenExtractionHandler(string currentRefreshToken, ServiceAppInfo appInfo)
        {
            InnerHandler = new HttpClientHandler();
            _currentRefreshToken = currentRefreshToken;
            _appInfo = appInfo;
        }

        protected async override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
        {
            // Only token endpoint requests are rewritten; every other MSAL request passes through
            // unchanged.
            if (request.RequestUri.ToString().Contains("oauth2/v2.0/token"))
            {
                List<KeyValuePair<string, string>> formList = new List<KeyValuePair<string, string>>();
                formList.Add(new KeyValuePair<string, string>("grant_type", "refresh_token"));
                formList.Add(new KeyValuePair<string, string>("refresh_token", _currentRefreshToken));
                formList.Add(new KeyValuePair<string, string>("client_id", _appInfo.clientId.ToString()));
                formList.Add(new KeyValuePair<string, string>("client_secret", _appInfo.key));
                formList.Add(new KeyValuePair<string, string>("scope", "https://graph.microsoft.com/.default"));
                // Replaces the body MSAL built, so the request becomes a refresh_token grant with
                // the app's id, secret and the Graph default scope.
                request.Content = new FormUrlEncodedContent(formList);

                var response = base.SendAsync(request, cancellationToken).Result;
                // Captures the refresh_token field of the token response inside ExceptionUtil.Try;
                // the response itself is returned to MSAL as received.
                ExceptionUtil.Try(() => _refreshToken = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.Content.ReadAsStringAsync().Result)["refresh_token"].ToString());

                return response;
            }
            return base.SendAsync(request, cancellationToken).Result;
        }
    }


    
}
