/*
 * Provisions and checks an Azure Function webhook host for a tenant through Azure Resource Manager
 * and Microsoft Graph REST calls. A factory seeds per-session progress in static dictionaries. The
 * constructor then gets an auth header, and Initialize fills in missing resource names, saves the
 * settings with AzureFuncInfo.Put and builds every management URL into UrlBag. CreateEnvironments
 * runs the provisioning steps in a fixed order through ActionExecutor, which records each step's
 * status and a completion percentage under the session id so that GetProgress can report them to a
 * poller. The final function URL is checked by calling it with a validation token and expecting
 * the same token back.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Net;

using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.LocalCache;


using System.Management.Automation.Language;
 using HtmlAgilityPack;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Requests;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Data;
using System.Linq;
using Zalmevan.Office365.Util;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Common.Constants;
using Newtonsoft.Json.Linq;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Operations.Graph;
using Newtonsoft.Json;
using System.Net.Http;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Webhook.AzureFunction.Resources;

namespace Zalmevan.Office365.Webhook.AzureFunction.Operations
{
    /// <summary>
    /// One instance serves one tenant and subscription. Instance fields hold names and URLs after
    /// Initialize, while the progress dictionaries and Lock are static and shared by all instances.
    /// </summary>
    public class AzureOperations
    {
        #region Session

        public int tenantId;
        Guid sessionId;
        public string resourceGroupName, subscriptionId, baseUrl;
        string accessToken;
        public string storageAccountName, functionAppName;
        string functionName;
        public string functionUrl;
        public AzureFuncInfo azureFuncInfo;

        public Resources.AzureResourceType resourceType;
        /// <summary>
        /// Keyed by session id. Each inner map goes from a step's progress text to 0 while the step
        /// runs, 1 on success and -1 on failure, and a "result" key marks the final outcome.
        /// </summary>
        public static Dictionary<Guid, Dictionary<string, int>> ProgressInfo = null;
        /// <summary>
        /// Last published completion percentage per session, from 0 to 100.
        /// </summary>
        public static Dictionary<Guid, int> ProgressCompletionInfo = null;
        /// <summary>
        /// Falls back to "Central US" when no settings are loaded or they carry no location. It is
        /// used in the resource group, storage, function app and function bodies.
        /// </summary>
        public string location => azureFuncInfo?.location ?? "Central US";
        /// <summary>
        /// Recomputed on each read from the tenant, and passed as the scope on every ARM token and
        /// header request.
        /// </summary>
        public string resource => MicrosoftEndpointUtil.GetAzureManagementUserImpersonationScope(tenantId);
        /// <summary>
        /// Shared by every instance. It guards creation of the progress maps and the whole of
        /// CreateEnvironments, so provisioning runs for different sessions happen one at a time.
        /// </summary>
        public static object Lock = new object();

        #region Singleton

        public static AzureOperations GetAzureOperationObject(AzureFuncInfo azureFuncInfo, bool doCreateEnvironments = false)
            => GetAzureOperationObject(azureFuncInfo, Guid.NewGuid(), doCreateEnvironments);
        /// <summary>
        /// Resets this session's progress to a lone Started entry at 0 percent before constructing,
        /// so a poller sees the run as begun. The constructor also runs under Lock. Because C#
        /// locks are reentrant on the same thread, the lock inside CreateEnvironments still
        /// succeeds, while other threads calling these factories wait until provisioning ends.
        /// </summary>
        public static AzureOperations GetAzureOperationObject(AzureFuncInfo azureFuncInfo, Guid sessionId, bool doCreateEnvironments = false)
        {
            lock (Lock)
            {
                ProgressInfo = ProgressInfo ?? new Dictionary<Guid, Dictionary<string, int>>();
                ProgressInfo[sessionId] = new Dictionary<string, int> { { "Started", 1 } };
                ProgressCompletionInfo = ProgressCompletionInfo ?? new Dictionary<Guid, int>();
                ProgressCompletionInfo[sessionId] = 0;
            }
            lock (Lock)
                return new AzureOperations(azureFuncInfo, doCreateEnvironments, sessionId);
        }

        /// <summary>
        /// Fixed list of region display names, in the same form as the "Central US" default used
        /// for location.
        /// </summary>
        internal List<string> GetLocations() => new List<string>()
                {
                    "East US",
                    "North Europe",
                    "West Europe",
                    "Southeast Asia",
                    "East Asia",
                    "West US",
                    "Japan West",
                    "Japan East",
                    "East US 2",
                    "North Central US",
                    "South Central US",
                    "Brazil South",
                    "Australia East",
                    "Australia Southeast",
                    "Central US",
                    "East Asia (Stage)",
                    "Central India",
                    "West India",
                    "South India",
                    "Canada Central",
                    "Canada East",
                    "West Central US",
                    "West US 2",
                    "UK West",
                    "UK South",
                    "Korea South",
                    "Korea Central",
                    "France South",
                    "France Central",
                    "Australia Central 2",
                    "Australia Central",
                    "South Africa North",
                    "South Africa West",
                    "Switzerland North",
                    "Germany West Central",
                    "Germany North",
                    "Switzerland West",
                    "UAE Central",
                    "UAE North",
                    "Norway West",
                    "Norway East",
                    "Brazil Southeast",
                    "West US 3",
                    "Jio India West",
                    "Jio India Central",
                    "Sweden Central",
                    "Qatar Central",
                    "Sweden South",
                    "Poland Central",
                    "Central US EUAP",
                    "Central US (Stage)",
                    "East US (Stage)",
                    "East US 2 (Stage)",
                    "North Central US (Stage)",
                    "South Central US (Stage)",
                    "West US (Stage)",
                    "West US 2 (Stage)",
                    "Asia",
                    "Asia Pacific",
                    "Australia",
                    "Brazil",
                    "Canada",
                    "Europe",
                    "France",
                    "Germany",
                    "Global",
                    "India",
                    "Japan",
                    "Korea",
                    "Norway",
                    "Singapore",
                    "South Africa",
                    "Switzerland",
                    "United Arab Emirates",
                    "United Kingdom",
                    "United States",
                    "United States EUAP",
                    "Southeast Asia (Stage)",
                    "Brazil US",
                    "East US STG",
                    "East US 2 EUAP",
                    "South Central US STG"
                };


        /// <summary>
        /// Builds an instance with only the tenant, session and auth header set. It skips
        /// Initialize and progress seeding, so UrlBag stays empty and only calls that build their
        /// own URLs, such as ListSubscription, can use it.
        /// </summary>
        public static AzureOperations GetAzureOperationObjectReadOnly(int tenanId)
        {
            lock (Lock)
                return new AzureOperations(tenanId, Guid.NewGuid());
        }



        #endregion

        #endregion

        #region Operations


        /// <summary>
        /// Both versions start with "?", so every URL built from them must have no query of its own
        /// before them.
        /// </summary>
        public string apiVersion = "?api-version=2021-04-01";
        public string apiVersionForFuncApp = "?api-version=2021-03-01";

        public ServiceApplicationName appName = ServiceApplicationName.ZalmeVanDelegatedService;
        public RequiredUrl UrlBag = new RequiredUrl();
        /// <summary>
        /// Filled by CreateAuthotizationHeader in each constructor and used only by
        /// ListSubscription; every other request gets a fresh header from getHeaderTemplate.
        /// </summary>
        Dictionary<string, string> authorizationHeader = new Dictionary<string, string>();
        /// <summary>
        /// Last percentage passed to ActionExecutor, kept even when a step does not publish it.
        /// </summary>
        public int percentage = 0;
        #region Constructors
        /// <summary>
        /// Set by Initialize from the base URL, the resource group and the resource names. The
        /// storage and function URLs carry their own api-version query.
        /// </summary>
        public class RequiredUrl
        {
            #region urls
            public string registerNameSpaceUrl;
            public string resourceGroupUrl;

            public string storageAccountUrl;
            public string functionAppUrl;
            public string functionUrl;
            public string sasKeyUrl;
            public string StorageAcountconnectionKeyUrl;
            public string FunctionKeyUrl;

            #endregion
        }

        AzureOperations(int tenantId, Guid sessionId)
        {
            this.tenantId = tenantId;
            this.sessionId = sessionId;
            CreateAuthotizationHeader();
        }

        /// <summary>
        /// Answers a progress poll in three ways. A session still tracked in memory returns its
        /// step map and percentage. Otherwise, if stored settings for the tenant and subscription
        /// have a function URL, the network is up and the function echoes its token, a synthetic
        /// result of 1 at 100 percent is returned. In every other case the result is -1 at 100
        /// percent.
        /// </summary>
        internal static object GetProgress(int tenantId, string subscriptionId, Guid sessionId)
        {
            if (AzureOperations.ProgressInfo != null && AzureOperations.ProgressInfo.ContainsKey(sessionId))
                return new { progress = AzureOperations.ProgressInfo[sessionId], percentage = AzureOperations.ProgressCompletionInfo[sessionId] };
            else if (AzureFuncInfo.Get(tenantId, subscriptionId)?.AzureFunctionUrl != null && Zalmevan.Common.Utils.NetworkUtil.CheckForInternetConnection() && AzureOperations.testAzureFunctionWorkingFine(AzureFuncInfo.Get(tenantId, subscriptionId)))
                return new { progress = new Dictionary<string, int>() { { "result", 1 } }, percentage = 100 };
            else
                return new { progress = new Dictionary<string, int>() { { "result", -1 } }, percentage = 100 };
        }

        void CreateAuthotizationHeader()
        {
            authorizationHeader = ServiceApplicationInfoCache.GetAuthHeader(tenantId, resource, appName: appName);
        }


        /// <summary>
        /// Takes the tenant from the settings before the header is built, since the header depends
        /// on tenantId. Initialize then runs the whole provisioning when doCreateEnvironments is
        /// true.
        /// </summary>
        AzureOperations(AzureFuncInfo azureFuncInfo, bool doCreateEnvironments, Guid sessionId)
        {
            tenantId = azureFuncInfo.tenantId;
            this.sessionId = sessionId;

            CreateAuthotizationHeader();

            Initialize(azureFuncInfo, doCreateEnvironments);
        }
        #endregion   



        /// <summary>
        /// Returns early, leaving the names and UrlBag unset, when the settings are null or there
        /// is no internet connection.
        /// </summary>
        public void Initialize(AzureFuncInfo azureFuncInfo, bool doCreateEnvironments = false)
        {
            if (azureFuncInfo == null)
            {
                Log.Info("Can not Initialize;Azure Function Settings is null");
                return;
            }

            if (!NetworkUtil.CheckForInternetConnection())
            {
                Log.Info("Can not Initialize;Network UnAvailable");
                return;
            }
            FetchAccessToken(azureFuncInfo.tenantId);
            resourceType = new Resources.AzureResourceType(azureFuncInfo.tenantId, azureFuncInfo.AzureSubscriptionId);

            this.azureFuncInfo = azureFuncInfo;
            tenantId = azureFuncInfo.tenantId;
            // Names are generated only when absent, and the Put below stores them, so later runs
            // for the same record reuse the same storage account and app names. Each generated
            // name is 23 characters: a short prefix plus GUID text.
            azureFuncInfo.storageAccountName = azureFuncInfo.storageAccountName ?? GenerateIfNotAvailable(resourceType.Storage, GetRandomString(resourceType.Storage.shortName, 23), 15);
            azureFuncInfo.AzureFunctionAppName = azureFuncInfo.AzureFunctionAppName ?? GenerateIfNotAvailable(resourceType.functionApp, GetRandomString(resourceType.functionApp.shortName, 23), 15);

            // Defaults for the resource group and function names when the stored settings leave
            // them null.
            azureFuncInfo.resourceGroupName = azureFuncInfo.resourceGroupName ?? "ZalmeVan";
            azureFuncInfo.AzureFunctionName = azureFuncInfo.AzureFunctionName ?? "CollectNotification";
            AzureFuncInfo.Put(azureFuncInfo);
            this.azureFuncInfo = azureFuncInfo;



            tenantId = azureFuncInfo.tenantId;
            subscriptionId = azureFuncInfo.AzureSubscriptionId;



            storageAccountName = azureFuncInfo.storageAccountName;
            functionAppName = azureFuncInfo.AzureFunctionAppName;
            resourceGroupName = azureFuncInfo.resourceGroupName;
            functionName = azureFuncInfo.AzureFunctionName;

            // For subscription S, baseUrl is the tenant's ARM endpoint followed by
            // subscriptions/S. Each UrlBag entry below appends a resource path and the matching
            // api-version.
            baseUrl = MicrosoftEndpointUtil.GetAzureRestEndpoint(tenantId) + "subscriptions/" + subscriptionId;


            // Left open-ended, because RegisterNamespace appends a provider name, "/register" and
            // apiVersion.
            UrlBag.registerNameSpaceUrl = baseUrl + "/providers/";
            UrlBag.resourceGroupUrl = baseUrl + "/resourceGroups/" + resourceGroupName + apiVersion;

            UrlBag.storageAccountUrl = baseUrl + "/resourceGroups/" + resourceGroupName + "/providers/Microsoft.Storage/storageAccounts/" + storageAccountName + apiVersion;
            UrlBag.functionAppUrl = baseUrl + "/resourceGroups/" + resourceGroupName + "/providers/Microsoft.Web/sites/" + functionAppName + apiVersionForFuncApp;
            UrlBag.functionUrl = baseUrl + "/resourceGroups/" + resourceGroupName + "/providers/Microsoft.Web/sites/" + functionAppName + "/functions/" + functionName + apiVersionForFuncApp;
            UrlBag.sasKeyUrl = baseUrl + "/resourceGroups/" + resourceGroupName + "/providers/Microsoft.Storage/storageAccounts/" + storageAccountName + "/ListAccountSas" + apiVersion;
            UrlBag.StorageAcountconnectionKeyUrl = baseUrl + "/resourceGroups/" + resourceGroupName + "/providers/Microsoft.Storage/storageAccounts/" + storageAccountName + "/listkeys" + apiVersion;

            UrlBag.FunctionKeyUrl = baseUrl + "/resourceGroups/" + resourceGroupName + "/providers/Microsoft.Web/sites/" + functionAppName + "/functions/" + functionName + "/listkeys" + apiVersionForFuncApp;


            if (doCreateEnvironments)
                CreateEnvironments();

        }

        /// <summary>
        /// Returns the prefix plus enough GUID characters to reach length, with dashes turned into
        /// 'z'. For example, a 3-character prefix with length 23 keeps 20 GUID characters, and the
        /// dashes at positions 8, 13 and 18 become 'z'. A prefix longer than length, or a need for
        /// more than 36 GUID characters, makes Substring throw.
        /// </summary>
        public string GetRandomString(string prefix, int length)
        {
            length -= prefix.Length;
            return prefix + Guid.NewGuid().ToString().Substring(0, length).Replace('-', 'z');
        }



        /// <summary>
        /// Checks the name and, while it is taken, tries a new random name with one fewer retry.
        /// With retryCount 15, up to 15 names are checked, and if all are taken a 16th name is
        /// returned with no check. A failed check also counts as taken, since
        /// CheckResourceNameAvailability returns false on errors.
        /// </summary>
        string GenerateIfNotAvailable(ResourceEasyAccess resource, string name, int retryCount )
        {
            if (retryCount == 0)
                return name;

            if (!CheckResourceNameAvailability(resource, name))
            {
                Log.Info($"Resource Name Availability Check Retry Count:{retryCount}");
                return GenerateIfNotAvailable(resource, GetRandomString(resource.shortName, 23), retryCount - 1);
            }
            return name;
        }

        /// <summary>
        /// Pages through the subscription list. The first request uses the fixed endpoint, and
        /// later ones follow nextLink until it is absent or empty. From each page's value array it
        /// collects displayName and subscriptionId.
        /// </summary>
        public List<Object> ListSubscription()
        {
            List<object> toReturn = new List<object>();
            var next = "";
            do
            {
                var response = JObject.Parse(HttpUtil.Get(Zalmevan.Common.Extensions.StringExtensions.IsNullOrEmpty(next) ? $"{MicrosoftEndpointUtil.GetAzureRestEndpoint(tenantId)}subscriptions?api-version=2020-01-01" : next, null, authorizationHeader));
                for (int i = 0; i < ((JArray)response["value"]).Count; i++)
                {
                    toReturn.Add(new { displayName = response["value"][i]["displayName"].ToString(), subscriptionId = response["value"][i]["subscriptionId"].ToString() });
                }
                next = response["nextLink"]?.ToString();

            } while (!Zalmevan.Common.Extensions.StringExtensions.IsNullOrEmpty(next));

            return toReturn;
        }

        /// <summary>
        /// Runs the provisioning steps in dependency order: the function app needs the storage
        /// account key, the file uploads need the SAS from the storage account, and the role and
        /// site grants need the app's managed identity id. Any step with stopOnFailure throws out
        /// to the catch, which marks the session result -1 at 100 percent. Settings changes,
        /// including the trigger count, are then not saved, because Put runs only at the end.
        /// </summary>
        public void CreateEnvironments()
        {

            if (!NetworkUtil.CheckForInternetConnection())
            {
                Log.Info("Can not CreateEnvironments;Network UnAvailable");
                return;
            }

            lock (Lock)
            {
                try
                {
                    ActionExecutor(() => SharepointListStorageConfig.PrerequisiteForAzureFunctionChangeNotificationWebhook(tenantId), "Configuring sharepoint site..", 5);
                    Log.Info($"Creating Environments for T:{tenantId} subcriptionid:{subscriptionId}");
                    azureFuncInfo.operationTriggeredCount++;
                    ActionExecutor(RegisterNamespace, "Registering Namespace.... ", 10);
                    ActionExecutor(CreateResourceGroup, $"Creating Resource Group : {azureFuncInfo.resourceGroupName}", 20);
                    ActionExecutor(CreateStorageAccount, $"Creating Storage Account : {azureFuncInfo.storageAccountName}", 25);
                    ActionExecutor(CreateFunctionApp, $"Creating Function App : {azureFuncInfo.AzureFunctionAppName}", 50);
                    ActionExecutor(CreateFunction, $"Creating Azure Function : {azureFuncInfo.AzureFunctionName}", 60);
                    // The SAS token is fetched once here and handed to the file client used for
                    // the directory and file uploads below.
                    AzureFunction azureFunction = new AzureFunction(azureFuncInfo, getStorageAccountSAS());

                    azureFunction.CreateDirectory("/bin");

                    Resources.FileList filelist = new Resources.FileList(tenantId, functionName);
                    // The same five files are first created and then updated in the next step.
                    ActionExecutor(() => azureFunction.CreateManyFiles(filelist.functionMain, filelist.spListInfoConfig, filelist.zalmevanChangeNotificationDll, filelist.azureCoreDll, filelist.azureIdentityDll), "Creating bin files...", 75);
                    ActionExecutor(() => azureFunction.UpdateManyFiles(filelist.functionMain, filelist.spListInfoConfig, filelist.zalmevanChangeNotificationDll, filelist.azureCoreDll, filelist.azureIdentityDll), "Updating bin files...", 85);

                    // A second PUT of the function definition, now with ./run.csx as the script
                    // path once the files are in place; the earlier CreateFunction sent an empty
                    // one.
                    ActionExecutor(UpdateFunction, $"Updating Azure Function : {azureFuncInfo.AzureFunctionName}", 90);
                    // Unnamed and non-fatal. It returns false when CreateFunctionApp already
                    // stored the principal id, and that does not stop the run.
                    ActionExecutor(TryGetFunctionAppManagedIdentityId, percentageScore: 91, stopOnFailure: false);
                    // addToProgress is false, so this step leaves no progress entry. Its 95 is
                    // only kept in percentage until the next published step sets 98.
                    ActionExecutor(AssignSiteRoleToManagedIdentity, $"Assigning sites.selected permission to Azure Function", percentageScore: 95, stopOnFailure: false, addToProgress: false);
                    ActionExecutor(AssignManagedIdentityToSite, $"Assigning function app to {Resources.SharepointListStorageConfig.Get(tenantId).siteName}", 98);


                    // The URL is written into the settings and not only into the instance field,
                    // because testAzureFunctionWorkingFine reads it from there.
                    functionUrl = getAzureFunctionUrl();
                    azureFuncInfo.AzureFunctionUrl = functionUrl;
                    // Publishes the test outcome under the "result" key at 100 percent, the same
                    // key GetProgress uses in its fallback answers. The test is called again below
                    // to set the success flag.
                    ActionExecutor(() => testAzureFunctionWorkingFine(azureFuncInfo), "result", 100, stopOnFailure: false);
                    if(testAzureFunctionWorkingFine(azureFuncInfo))
                        azureFuncInfo.isCreatedSusccessfully = true;

                    AzureFuncInfo.Put(azureFuncInfo);
            
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    // Marks the run failed for pollers, even when the exception came from a step
                    // that published nothing.
                    ProgressInfo[sessionId]["result"] = -1;
                    ProgressCompletionInfo[sessionId] = 100;
                }
            }
        }

        /// <summary>
        /// Runs one step and returns normally only if the step succeeded or stopOnFailure is false.
        /// A step whose text IsNullOrEmpty judges empty is only logged. A step with text has its
        /// entry set to 0 before the call and to 1 or -1 after, and the session percentage is
        /// published; addToProgress false skips both writes. For example, a failing "Creating
        /// Storage Account" step at 25 leaves that entry at -1 and the percentage at 25, then
        /// throws.
        /// </summary>
        private void ActionExecutor(Func<Boolean> action,  string progressText = null, int? percentageScore = null, bool stopOnFailure = true, bool addToProgress = true)
        {
            percentage = percentageScore ?? percentage;
            if(progressText.IsNullOrEmpty())
            {
                Boolean unnamedStatus = action();
                Log.Info($"AzureOperation - {{session:{sessionId}}} UnNamed action : Satus : {unnamedStatus}");
                if (stopOnFailure && !unnamedStatus)
                    throw new InvalidOperationException("AzureOperation unnamed action failed");
                
            }
            else
            {
                if(addToProgress)
                    ProgressInfo[sessionId][progressText] = 0; 
                
                Boolean status = action();
                Log.Info($"AzureOperation - {{session:{sessionId}}} {progressText ?? "action"} : Satus : {status}");
                if (addToProgress)
                {
                    ProgressInfo[sessionId][progressText] = status ? 1 : -1;
                    ProgressCompletionInfo[sessionId] = percentage;
                }
                if (stopOnFailure && !status)
                    throw new InvalidOperationException($"AzureOperation step failed: {progressText}");
            }

        }

        /// <summary>
        /// Looks up the app's service principal by its display name only when CreateFunctionApp did
        /// not store a principal id, including when it stored an empty string.
        /// </summary>
        bool TryGetFunctionAppManagedIdentityId()
        {
            if(string.IsNullOrEmpty(azureFuncInfo.azureFunctionAppSystemAssignedManagedIdentiyId))
            {
                azureFuncInfo.azureFunctionAppSystemAssignedManagedIdentiyId = ServicePrincipalReq.GetByDisplayName(tenantId, azureFuncInfo.AzureFunctionAppName).id;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Grants the managed identity write on the configured site through Graph v1.0 site
        /// permissions, using the service application rather than the delegated app. A 409 Conflict
        /// counts as success alongside 200.
        /// </summary>
        public bool AssignManagedIdentityToSite()
        {
            Resources.SharepointListStorageConfig config = new Resources.AzureFunctionStorageOption(tenantId).spListConfig;
            ServicePrincipal servicePrincipal = ServicePrincipalReq.GetById(tenantId, azureFuncInfo.azureFunctionAppSystemAssignedManagedIdentiyId);
            var data = new
            {
                roles = new[] { "write" },
                grantedToIdentities = new[] { new { application = new { id = servicePrincipal.appId, displayName = "Azure function app Identity" } } }
            };
            GraphResponse<object> result = GraphClient.PostGraphData<object>(tenantId, $"{MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId)}sites/{config.siteId}/permissions", null, null, data, true, ServiceApplicationName.ZalmeVanServiceApplication,true);
            if (result.httpStatus == 200 || result.httpStatus == 409)
                return true;
            return false;
        }

        /// <summary>
        /// Assigns the app role with the fixed id to the managed identity, against the service
        /// principal found by the fixed app id. Any non-null reply from AssignRole counts as
        /// success.
        /// </summary>
        public bool AssignSiteRoleToManagedIdentity()
        {

            
            ServicePrincipal graphMicrosoftServicePrincipal = ServicePrincipalReq.GetByAppId(tenantId, "00000003-0000-0000-c000-000000000000");
            var data = new
            {
                principalId = azureFuncInfo.azureFunctionAppSystemAssignedManagedIdentiyId,
                resourceId = graphMicrosoftServicePrincipal.id,
                appRoleId = "883ea226-0bf2-4a8f-9f9d-92c9162a727d"
            };
            return ServicePrincipalReq.AssignRole(tenantId, azureFuncInfo.azureFunctionAppSystemAssignedManagedIdentiyId, data) != null;
        }
        /// <summary>
        /// Posts a register request for each of the three resource providers. The replies are only
        /// logged, and the method returns true whatever they say.
        /// </summary>
        private bool RegisterNamespace()
        {
            var toRegistered = new List<string>();
            toRegistered.AddMany("Microsoft.Web"
                                , "Microsoft.Storage"
                                , "Microsoft.ManagedIdentity");

            var url = UrlBag.registerNameSpaceUrl;

            var header = getHeaderTemplate();
            foreach (var name in toRegistered)
            {
                var finalUrl = url + name + "/register" + apiVersion;
                var response = HttpUtil.Post(finalUrl, headers: header, postData: null);
                Log.Info("resorce " + name + " registeration response : " + response);
            }


            return true;
        }


        public void FetchAccessToken(int tenantid)
        {
        }

        /// <summary>
        /// Sends a PUT with the group's name, type and location. It succeeds on 200, 201 or any
        /// non-empty parsed value.
        /// </summary>
        public bool CreateResourceGroup()
        {
            var targetUrl = UrlBag.resourceGroupUrl;
            var Body = new Dictionary<string, string>();
            Body.Add("name", resourceGroupName);
            Body.Add("type", "Microsoft.Resources/resourceGroups");
            Body.Add("location", location);

            var Header = getHeaderTemplate();
            GraphResponse<JObject> result =  GraphClient.PostGraphData<JObject>("PUT", tenantId, targetUrl, headers: Header,postData: Body,appName:appName, resource: resource);
            Log.Info("response from creating resource group:" + result?.ToJsonString());
            if (result.httpStatus == 200 || result.httpStatus == 201 || (result.value!=null && result.value.Count>0))
                return true;
            return false;
        }


        /// <summary>
        /// Sends DELETE to the resource group URL built by Initialize; the reply is not inspected.
        /// </summary>
        internal void deleteResourceGroup()
        {
            HttpWebResponse resp = GraphClient.DeleteGraphData(tenantId, UrlBag.resourceGroupUrl, null, getHeaderTemplate(), appName: appName, resource: resource) ;
        }

        /// <summary>
        /// Fetches an ARM token for resource on every call, so each request gets its own Bearer
        /// header.
        /// </summary>
        Dictionary<string, string> getHeaderTemplate()
        {
            var armToken = ServiceApplicationInfoCache.GetAuthToken(tenantId, resource, appName: appName);

            var Header = new Dictionary<string, string>();
            Header.Add("Authorization", "Bearer " + armToken);
            return Header;
        }


        #region Reusables
        /// <summary>
        /// Returns true only when the first returned value has nameAvailable set to true. Any
        /// exception, including one from an empty reply, is logged and yields false.
        /// </summary>
        public bool CheckResourceNameAvailability(ResourceEasyAccess resourceAccess, string name)
        {
            try
            {
                Log.Info($"Resouce Name Availability Check; ResourceName={resourceAccess.resourceName};checkingName={name}");
                var jsonBody = new
                {
                    type = resourceAccess.resourceName,
                    name = name,
                };

                var result = GraphClient.PostGraphData<JObject>(tenantId, resourceAccess.checkNameAvailabilityUrl, headers: getHeaderTemplate(), postData: jsonBody.ToJsonString(), appName: appName, resource: resource);
                if (Convert.ToBoolean(result.value[0]["nameAvailable"]))
                    return true;
            }
            catch (Exception e) { Log.Exception(e); }

            return false;
        }
        #endregion

        #region CreationMethod
        /// <summary>
        /// Sends a PUT that creates a Standard_GRS StorageV2 account in location. It succeeds on
        /// 200 or any non-empty parsed value.
        /// </summary>
        public bool CreateStorageAccount()
        {
            string body = "{\n" +
                            "  \"sku\": {\n" +
                            "    \"name\": \"Standard_GRS\"\n" +
                            "  },\n" +
                            "  \"kind\": \"StorageV2\",\n" +
                            "  \"location\": \"" + location + "\"\n" +
                            "}";

            var Header = getHeaderTemplate();

            GraphResponse<JObject> result = GraphClient.PostGraphData<JObject>("PUT", tenantId, UrlBag.storageAccountUrl, headers: getHeaderTemplate(), postData: body, appName: appName, resource: resource);

            Log.Info("response from creating storage account name:" + result?.ToJsonString() + " ");
            if (result.httpStatus == 200 || result.value != null && result.value.Count > 0) 
                return true;
            return false;
        }



        /// <summary>
        /// Needs the storage account key first and fails if none could be fetched. The PUT asks for
        /// a Y1 Dynamic sku, functions runtime ~4 with dotnet, a system-assigned identity and a
        /// content share named after the app. From the first response value it stores the identity
        /// principal id and the site state, each read guarded so that a failed read leaves the
        /// other intact. Success depends only on a non-empty value, not on the status code.
        /// </summary>
        public bool CreateFunctionApp()
        {
            var storageAccountConnectionKey = getStorageAccountConnectionKey();
            if (storageAccountConnectionKey == null)
                return false;

            storageAccountConnectionKey = formatStorageAccountConnectionString(storageAccountConnectionKey);
            string body = @"{
  ""name"": """ + functionAppName + @""",
  ""type"": ""Microsoft.Web/sites"",
  ""kind"": ""functionapp"",
  ""location"": """ + location + @""",
  ""tags"": {},
  ""properties"": {
    ""name"": """ + functionAppName + @""",
    ""siteConfig"": {
      ""appSettings"": [
        {
          ""name"": ""FUNCTIONS_EXTENSION_VERSION"",
          ""value"": ""~4""
        },
        {
          ""name"": ""FUNCTIONS_WORKER_RUNTIME"",
          ""value"": ""dotnet""
        },
        {
          ""name"": ""AzureWebJobsSecretStorageType"",
          ""value"": ""files""
        },
        {
          ""name"": ""WEBSITE_CONTENTAZUREFILECONNECTIONSTRING"",
          ""value"": """ + storageAccountConnectionKey + @"""
        },
        {
          ""name"": ""WEBSITE_CONTENTSHARE"",
          ""value"": """ + functionAppName + @"""
        }
      ],
      ""cors"": {
        ""allowedOrigins"": [
          ""https://portal.azure.com""
        ]
      },
      ""netFrameworkVersion"": ""v6.0""
    },
    ""clientAffinityEnabled"": false
  },
  ""identity"": {
    ""type"": ""SystemAssigned""
  },
  ""sku"": {
    ""Tier"": ""Dynamic"",
    ""Name"": ""Y1""
  }
}";

            var Header = getHeaderTemplate();

           
            GraphResponse<JObject> result = GraphClient.PostGraphData<JObject>("PUT", tenantId, UrlBag.functionAppUrl, headers: Header, postData: body, appName: appName, resource: resource);
            ExceptionUtil.JustTry(() =>
            {
                JObject responseObject = result.value[0];
                azureFuncInfo.azureFunctionAppSystemAssignedManagedIdentiyId = responseObject["identity"]["principalId"]?.ToString() ?? "";
            });
            ExceptionUtil.JustTry(() =>
            {
                JObject responseObject = result.value[0];
                 azureFuncInfo.functionAppState = responseObject["properties"]["state"]?.ToString() ;
            });
            if (result.value != null && result.value.Count > 0)
                return true;
            return false;
        }



        /// <summary>
        /// For example, account sa1 with key K gives
        /// DefaultEndpointsProtocol=https;AccountName=sa1;AccountKey=K;EndpointSuffix=core.windows.net.
        /// </summary>
        string formatStorageAccountConnectionString(string storageAccountConnectionKey)
        {
            return "DefaultEndpointsProtocol=https;"
                + "AccountName=" + storageAccountName + ";"
                + "AccountKey=" + storageAccountConnectionKey + ";"
                + "EndpointSuffix=core.windows.net";
        }

        /// <summary>
        /// POSTs listkeys and returns the first key's value, or an empty string if that value is
        /// null. Any failure waits 10 seconds and retries. With the default of 5, that is up to
        /// five attempts and about 50 seconds of sleeping before it returns null.
        /// </summary>
        string getStorageAccountConnectionKey(int retryCount = 5)
        {
            var totalRetry = retryCount;
            while (retryCount > 0)
            {
                try
                {
                    var Header = getHeaderTemplate();
               


                    var response = HttpUtil.Post(UrlBag.StorageAcountconnectionKeyUrl, headers: Header, postData: "");

                    JObject jsonToken = JObject.Parse(response);
                    var storageKeyToken = jsonToken["keys"][0]["value"]?.ToString() ?? "" ;

                    return storageKeyToken;
                }
                catch (Exception)
                {
                    retryCount--;
                    Thread.Sleep(10000);
                    Log.Info($"retrying {totalRetry-retryCount}/{totalRetry} to get storageAccountConnectionKey ");
                }
            }
            Log.Error("Returning Null..");
            return null;
        }

        /// <summary>
        /// Requests an account SAS valid from 10 minutes before now until one day after that start.
        /// Both times are formatted as UTC with seven fractional digits and a trailing Z. It
        /// returns the accountSasToken of the first value, or an empty string when that field is
        /// null.
        /// </summary>
        public string getStorageAccountSAS()
        {
            var yesterday = DateTime.UtcNow.AddMinutes(-10);
            var tomorrow = yesterday.AddDays(1);
            string signedStart = yesterday.ToString("yyyy-MM-ddTHH:mm:ss.fffffff") + "Z";
            string signedExpiry = tomorrow.ToString("yyyy-MM-ddTHH:mm:ss.fffffff") + "Z";
            string body = @"{
  ""signedServices"": ""bfqt"",
  ""signedResourceTypes"": ""so"",
  ""signedPermission"": ""rwdlc"",
  ""signedProtocol"": ""https,http"",
  ""signedStart"": """ + signedStart + @""",
  ""signedExpiry"": """ + signedExpiry + @""",
  ""keyToSign"": ""key1""
}";
            var result = GraphClient.PostGraphData<JObject>(tenantId, UrlBag.sasKeyUrl, headers: getHeaderTemplate(), postData: body, appName: appName, resource: resource);
            Log.Info("response from getStorageAccountSAS : " + result?.httpStatus + "\n ");
            return result.value[0]["accountSasToken"]?.ToString() ?? "";
        }

  
        /// <summary>
        /// Same PUT as CreateFunction, but with ./run.csx as the script file.
        /// </summary>
        public bool UpdateFunction()
        {
            return CreateFunction("./run.csx");
        }

        public bool CreateFunction()
        {
            return CreateFunction(null);
        }
        /// <summary>
        /// A null scriptPath concatenates as nothing, so the body carries an empty scriptfile. The
        /// body binds an HTTP trigger with function-level auth for GET and POST and an HTTP output.
        /// It succeeds on 200 or any non-empty parsed value.
        /// </summary>
        public bool CreateFunction(string scriptPath)
        {


            var body = @"{

  ""name"": """ + functionAppName + @"/" + functionName + @""",
  ""type"": ""Microsoft.Web/sites/functions"",
  ""location"": """ + location + @""",
  ""properties"": {
    ""name"": """ + functionName + @""",
    ""function_app_id"": null,
     
    
  
    ""config"": {
      ""bindings"": [
        {
          ""authLevel"": ""function"",
          ""name"": ""req"",
          ""type"": ""httpTrigger"",
          ""direction"": ""in"",
          ""methods"": [
            ""get"",
            ""post""
          ]
        },
        {
          ""name"": ""$return"",
          ""type"": ""http"",
          ""direction"": ""out""
        }
        
      ],
     ""scriptfile"":""" + scriptPath + @""",
         
      ""disabled"": false,
   
          
    
    ""language"": ""CSharp"",
    ""isDisabled"": false
  },
  ""files"":""""
}
}";
            var result = GraphClient.PostGraphData<JObject>("PUT", tenantId, UrlBag.functionUrl, headers: getHeaderTemplate(), postData: body, appName: appName, resource: resource);



            Log.Info("createFunction response : " + result?.ToJsonString());
            if (result.httpStatus == 200 || result.value != null && result.value.Count > 0)
                return true;
            return false;
        }

        public string getAzureFunctionUrl()
        {
            var response = GraphClient.PostGraphData<JObject>(tenantId, UrlBag.FunctionKeyUrl, headers: getHeaderTemplate(), postData: null, appName: appName, resource: resource);
            return ExceptionUtil.Try(() =>
            {
                Log.Info($"AzureOperation - {{session:{sessionId}}} "+$"https://{functionAppName}.azurewebsites.net/api/{functionName}");
                return $"https://{functionAppName}.azurewebsites.net/api/{functionName}?" + $"code={response?.value[0]["default"]}";
            }, null) ?? $"https://{functionAppName}.azurewebsites.net/api/{functionName}?" + $"code=";
              
        }

        #endregion
#endregion


        /// <summary>
        /// Calls the stored URL with an extra validationToken query, joined by &amp; because the
        /// URL already holds ?code=, and succeeds only when the body equals the token exactly. On
        /// success it marks the state Running in memory and, when it was not already Running, in
        /// the stored record fetched by subscription; that store update swallows its own errors.
        /// Any exception yields false.
        /// </summary>
        public static bool testAzureFunctionWorkingFine(AzureFuncInfo azureFnInfo)
        {
            try
            {
                var response = HttpUtil.Get(azureFnInfo.AzureFunctionUrl + "&validationToken=erihfeloerflewiurfha");
                if (response != null && response == "erihfeloerflewiurfha")
                {
                    // Split('?')[0] keeps the function key out of the log.
                    Log.Info("Azure Function Working fine; Url:" + azureFnInfo.AzureFunctionUrl?.Split('?')[0]);
                    if(azureFnInfo.functionAppState?.ToLower()!= "running")
                        ExceptionUtil.JustTry(() =>
                        {
                                AzureFuncInfo fetchedInfo = AzureFuncInfo.getBySubscriptionId(azureFnInfo.tenantId, azureFnInfo.AzureSubscriptionId);
                                fetchedInfo.functionAppState = "Running";
                                AzureFuncInfo.Put(fetchedInfo);
                        });
                    azureFnInfo.functionAppState = "Running";
                    return true;
                }
                Log.Info("Azure Function did not responded with expected code; Url:" + azureFnInfo.AzureFunctionUrl?.Split('?')[0]);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }
    }
}
