/*
 * Describes the Azure resources and files used to deploy a change-notification Azure Function for
 * a tenant. AzureResourceType builds name-availability check URLs for a storage account and a
 * function app in one subscription, with short names derived from the tenant's friendly name.
 * FileList loads the DLLs and the tenant's SharePoint config from the local config folder and
 * generates the function's run.csx script. It pairs each file with its destination path under
 * wwwroot for upload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Util;

namespace Zalmevan.Office365.Webhook.AzureFunction.Resources
{
    public class AzureResourceType
    {
        public ResourceEasyAccess Storage;
        public ResourceEasyAccess functionApp;

        public AzureResourceType(int tenantId, string subscriptionId)
        {
            // The short name is always 10 derived characters plus the suffix. For example, tenant
            // "Contoso Ltd." gives contosoltdgraphchng, which is 19 lowercase letters.
            Storage = new ResourceEasyAccess()
            {
                checkNameAvailabilityUrl = $"{MicrosoftEndpointUtil.GetAzureRestEndpoint(tenantId)}subscriptions/{subscriptionId}/providers/Microsoft.Storage/checkNameAvailability?api-version=2019-06-01",
                resourceName = "Microsoft.Storage/storageAccounts",
                shortName = EnforceAzureNamingRules(ScopeInfoCache<TenantInfo>.Get(tenantId, false).TenantFriendlyName, 10) + "graphchng",
            };
            functionApp = new ResourceEasyAccess()
            {
                checkNameAvailabilityUrl = $"{MicrosoftEndpointUtil.GetAzureRestEndpoint(tenantId)}subscriptions/{subscriptionId}/providers/Microsoft.Web/checknameavailability?api-version=2022-03-01",
                resourceName =  "Microsoft.Web/sites",
                shortName = EnforceAzureNamingRules(ScopeInfoCache<TenantInfo>.Get(tenantId, false).TenantFriendlyName, 10) + "storeacc",
            };
        }

        /// <summary>
        /// Keeps only letters and digits (including non-ASCII letters) and lowercases them, then
        /// pads with 'x' or truncates to exactly limit characters. For example, with a limit of 10,
        /// "A-b" gives abxxxxxxxx and "Northwind Traders" gives northwindt.
        /// </summary>
        private string EnforceAzureNamingRules(string name,int limit)
        {
            name = new string(name.Where(x => (char.IsLetterOrDigit(x))).ToArray()).ToLower();
            if(name.Length<limit) name = name.PadRight(limit, 'x');
            if(name.Length>limit) 
                name = name.Substring(0, limit);
            return name;
        }
    }

    public class ResourceEasyAccess
    {
        public string checkNameAvailabilityUrl;
        public string resourceName;
        public string Url;
        public string shortName;
    }

    public class FileList
    {
        public FileInfo1 azureIdentityDll;
        public FileInfo1 azureCoreDll;
        public FileInfo1 zalmevanChangeNotificationDll;
        public FileInfo1 spListInfoConfig;
        public FileInfo1 functionMain;

        /// <summary>
        /// Each construction reads three DLLs from disk, and File.ReadAllBytes throws if any of
        /// them is missing. Only the tenant config read is wrapped in ExceptionUtil.JustTry.
        /// functionName becomes the folder for run.csx, e.g. Notify gives /Notify/run.csx.
        /// </summary>
        public FileList(int tenantId, string functionName) {
            azureIdentityDll = new FileInfo1() { relativePathAfterWWWRoot = "/bin/Azure.Identity.dll",
                                                           fileName = "Azure.Identity.dll",
                                                           fileAsByteArray = File.ReadAllBytes(Plugin.Office365.configDirectory + "\\azure-function\\Azure.Identity.dll"),
                                                           localFilePath = Plugin.Office365.configDirectory + "\\azure-function\\Azure.Identity.dll" };
            azureCoreDll = new FileInfo1() { relativePathAfterWWWRoot = "/bin/Azure.Core.dll",
                                                     fileName = "Azure.Core.dll",
                                                     fileAsByteArray = File.ReadAllBytes(Plugin.Office365.configDirectory + "\\azure-function\\Azure.Core.dll"),
                                                     localFilePath = Plugin.Office365.configDirectory + "\\azure-function\\Azure.Core.dll" };
            zalmevanChangeNotificationDll = new FileInfo1() { relativePathAfterWWWRoot = "/bin/Zalmevan.WebNotification.dll",
                                                                     fileName = "Zalmevan.WebNotification.dll",
                                                                     fileAsByteArray = File.ReadAllBytes(Plugin.Office365.configDirectory + "\\azure-function\\Zalmevan.WebNotification.dll"),
                                                                     localFilePath = Plugin.Office365.configDirectory + "\\azure-function\\Zalmevan.WebNotification.dll" };
            spListInfoConfig = new FileInfo1() { relativePathAfterWWWRoot = "/bin/Sharepoint.List.Config",
                                                 fileName = "Sharepoint.List.Config",
                                                 fileAsByteArray = ExceptionUtil.JustTry(() => File.ReadAllBytes(Plugin.Office365.configDirectory+ $"\\azure-function\\{tenantId}\\Sharepoint.List.Config")),
                                                 localFilePath = Plugin.Office365.configDirectory + $"\\azure-function\\{tenantId}\\Sharepoint.List.Config" };
            // The script sits one folder below wwwroot, so its ..\bin references reach the DLLs
            // uploaded to /bin. It reads the request body and passes the method, body, query and
            // app directory to NotificationController.Collect.
            functionMain = new FileInfo1() { relativePathAfterWWWRoot = "/"+functionName+"/run.csx",
                                             fileName = "run.csx",
                                             localFilePath = null,
                                             fileAsByteArray = Encoding.ASCII.GetBytes(@"#r ""Newtonsoft.Json""
#r ""..\bin\Azure.Identity.dll""
#r ""..\bin\Azure.Core.dll""
#r ""..\bin\Zalmevan.WebNotification.dll"" 
using System.Net;  
using Microsoft.AspNetCore.Mvc; 
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Azure.Identity;
using System.Text; 
using Zalmevan.WebNotification.AzureFunction; 
  
public static async Task<IActionResult> Run(HttpRequest req,ExecutionContext context)
{       
   string requestBody =  new StreamReader(req.Body).ReadToEndAsync().Result;
    return NotificationController.Collect(req.Method,requestBody,req.Query,context.FunctionAppDirectory);  
} ")
            };
        }
    }
    /// <summary>
    /// One uploadable file: its content bytes, its destination under wwwroot, and its local source
    /// path, which is null for generated content.
    /// </summary>
    public class FileInfo1
    {
        public string relativePathAfterWWWRoot;
        public string fileName;
        public string fileAsString;
        public byte[] fileAsByteArray;
        public string localFilePath;
    }

}
