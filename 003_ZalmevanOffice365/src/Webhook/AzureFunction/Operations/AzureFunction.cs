/*
 * Uploads an Azure Function's content to the Azure Files share behind its function app, addressed
 * under site/wwwroot. Each operation builds a URL from the wwwroot base, the SAS token and a REST
 * query. It then sends a PUT through GraphClient with the delegated service app and a
 * management-scope token, and reduces the HTTP status to a bool. A file is first created at its
 * final size by createFile, and its bytes are then written by UpdateFile, so createFile must run
 * first for each file.
 */
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.PersistentObjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Webhook.AzureFunction.Resources;
using Zalmevan.Office365.Operations.Auth.DelegatedServiceApp;

namespace Zalmevan.Office365.Webhook.AzureFunction.Operations
{
    public class AzureFunction
    {
        public AzureFuncInfo azureFuncInfo;
        public string sasToken;
        public string wwwRootUrl;

        public AzureFunction(AzureFuncInfo azureFuncInfo, string sasKey)
        {
            sasToken = sasKey;
            initialize(azureFuncInfo);
        }

        public void initialize(AzureFuncInfo azureFuncInfo) {
            this.azureFuncInfo = azureFuncInfo;
            wwwRootUrl = $"https://{azureFuncInfo.storageAccountName}.file.core.windows.net/{azureFuncInfo.AzureFunctionAppName}/site/wwwroot";
        }


        public bool CreateDirectory(string relativePathAfterWWWRoot)
        {
            // restype=directory makes the PUT create a directory. A 409 means the directory
            // already exists and counts as success, so repeated setup runs pass.
            string urlToCreateDirectory = $"{wwwRootUrl}{relativePathAfterWWWRoot}?{sasToken}&restype=directory";
            Dictionary<string, string> headers = new Dictionary<string, string>();
            headers.Add("x-ms-date", DateTime.UtcNow.ToString("R"));
            headers.Add("x-ms-version","2014-02-14");
            GraphResponse<JObject> response = GraphClient.PostGraphData<JObject>("PUT",azureFuncInfo.tenantId,urlToCreateDirectory, param: null,
                                                                                           headers: headers, postData: null, appName: ServiceApplicationName.ZalmeVanDelegatedService, resource: "https://management.azure.com/.default",contentType: "text/plain",module: Module.None);
            Log.Info("Response : " + response?.ToJsonString());
            if (response.httpStatus == 200 || response.httpStatus == 409) return true;
            else return false;
        }

        /// <summary>
        /// Because &amp;&amp; short-circuits, createFile is not called for any file after the first
        /// failure. The result is true only if every file succeeded, and also true for an empty
        /// list.
        /// </summary>
        public bool CreateManyFiles(params FileInfo1[ ] files)
        {
            bool isAllFilesSucessffullyCreated = true;
            foreach (var file in files) {
                isAllFilesSucessffullyCreated = isAllFilesSucessffullyCreated && createFile(file);
            } return isAllFilesSucessffullyCreated;
        }

        public bool UpdateManyFiles(params FileInfo1[] files)
        {
            bool isAllFilesSucessffullyUpdated = true;
            foreach (var file in files)
            {
                // As with creation, the first failure skips all remaining files.
                isAllFilesSucessffullyUpdated = isAllFilesSucessffullyUpdated && UpdateFile(file);
            }
            return isAllFilesSucessffullyUpdated;
        }

        public bool UpdateFile(FileInfo1 file)
        {
            Log.Info("updating file .."+file.relativePathAfterWWWRoot);
            string urlToCreateFile = $"{wwwRootUrl}{file.relativePathAfterWWWRoot}?{sasToken}&comp=range";
            // Covers the whole content from offset zero, e.g. a 1,000-byte file gives bytes=0-999,
            // which must fit inside the size set by createFile.
            string range = "bytes=0-"+(file.fileAsByteArray.Length - 1).ToString();
            Log.Info("range = "+range);
            Dictionary<string, string> headers = new Dictionary<string, string>();
            // x-ms-write update with comp=range writes the body into that range of an existing
            // file.
            headers.Add("x-ms-write", "update");
            headers.Add("x-ms-version","2014-02-14");
            headers.Add("x-ms-range", range);
            GraphResponse<JObject> response = GraphClient.PostGraphData<JObject>("PUT",azureFuncInfo.tenantId,urlToCreateFile, param: null,
                                                                                 headers,file.fileAsByteArray,
                                                                                 appName: ServiceApplicationName.ZalmeVanDelegatedService, resource: "https://management.azure.com/.default",contentType: "text/plain",module: Module.None);
            Log.Info("response from update file :" + response?.ToJsonString());
            if (response.httpStatus == 200 || response.httpStatus == 409 || response.httpStatus == 201) return true;
            else return false;
        }

        public bool createFile(FileInfo1 file)
        {
            Log.Info("creating file..");
            // resource=file with x-ms-type file and x-ms-content-length creates the file at that
            // size without sending any body.
            string urlToCreateFile = wwwRootUrl + file.relativePathAfterWWWRoot + "?" + sasToken + "&resource=file";
            Dictionary<string, string> headers = new Dictionary<string, string>();
            headers.Add("x-ms-type", "file");
            headers.Add("x-ms-content-length", file.fileAsByteArray.Length.ToString());
            headers.Add("x-ms-version","2018-11-09");

            GraphResponse<JObject> response = GraphClient.PostGraphData<JObject>("PUT",azureFuncInfo.tenantId,urlToCreateFile, param: null,
                                                                                 headers: headers, postData: null,
                                                                                 appName: ServiceApplicationName.ZalmeVanDelegatedService, resource: "https://management.azure.com/.default", contentType: "application/json",module: Module.None);

            Log.Info("response for create file: " + response?.ToJsonString());
            // 409 is accepted, so an existing file does not fail the run.
            if (response.httpStatus == 200 || response.httpStatus == 409 || response.httpStatus == 201) return true;
            else return false;
        }

    }
}
