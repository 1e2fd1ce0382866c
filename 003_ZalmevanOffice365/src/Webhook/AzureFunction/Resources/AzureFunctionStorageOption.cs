/*
 * Keeps a per-tenant SharePoint list location as JSON in a tenant-specific Sharepoint.List.Config
 * file whose path comes from FileList. The reading constructor and Get load that file, and Persist
 * writes it. The prerequisite method creates the ChangeNotificationDataSet list with its text
 * columns on the product-level site, then persists a config pointing at that list. Each path
 * lookup constructs a FileList, which also reads the function DLLs from disk, so those DLLs must
 * exist for any of these calls.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.Office365.Mgmt.Functions.SharePoint.Helper;
using Zalmevan.Office365.Operations.SharePointCloudStorage;
using Zalmevan.Office365.Operations.SharePointCloudStorage.Configurations;
using Zalmevan.Office365.Util;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using File = System.IO.File;

namespace Zalmevan.Office365.Webhook.AzureFunction.Resources
{
    public class AzureFunctionStorageOption
    {
        public SharepointListStorageConfig spListConfig;
        
        public AzureFunctionStorageOption(int tenantId)
        {
            spListConfig = new SharepointListStorageConfig(tenantId);
        }
    }

    public class SharepointListStorageConfig
    {
        public string rootDomain;
        public string siteName;
        public string listName;
        public string siteId;
        public string listId;
        public int tenantId;

        public SharepointListStorageConfig() { }
        /// <summary>
        /// Throws if the config file is missing or unreadable. Get wraps the same read in
        /// ExceptionUtil.Try.
        /// </summary>
        public SharepointListStorageConfig(int tenantId)
        {
            this.tenantId = tenantId;
            SharepointListStorageConfig sharepointListStorageConfig = JsonConvert.DeserializeObject<SharepointListStorageConfig>(File.ReadAllText(new FileList(tenantId,"").spListInfoConfig.localFilePath));
            this.rootDomain = sharepointListStorageConfig.rootDomain;
            this.siteName = sharepointListStorageConfig.siteName;
            this.listName = sharepointListStorageConfig.listName;
            this.siteId = sharepointListStorageConfig.siteId;
            this.listId = sharepointListStorageConfig.listId;
        }

        public void Persist()
        {
            Log.Info($"SP config path T-{tenantId} : {new FileList(tenantId, "").spListInfoConfig.localFilePath}");
            // Creates the tenant folder on first write so WriteAllText does not fail on a missing
            // directory. Any earlier file is overwritten.
            if(!Directory.Exists(Path.GetDirectoryName(new FileList(tenantId,"").spListInfoConfig.localFilePath)))
                 Directory.CreateDirectory(Path.GetDirectoryName(new FileList(tenantId, "").spListInfoConfig.localFilePath));
            File.WriteAllText(new FileList(tenantId, "").spListInfoConfig.localFilePath, this.ToJsonString(true));
        }


        [Obsolete("Returning true for all case, implement sharepoint configuration from Morgan Lee")]
        internal static bool IsSharepointSiteConfigured()
        {
            return true;
        }


        public static SharepointListStorageConfig? Get(int tenantId)
        {
            return ExceptionUtil.Try(() => JsonConvert.DeserializeObject<SharepointListStorageConfig>(File.ReadAllText(new FileList(tenantId,"").spListInfoConfig.localFilePath)));
        }

        [Obsolete("Using sample data only, implement sharepoint configuration from Morgan Lee")]
        internal static bool PrerequisiteForAzureFunctionChangeNotificationWebhook(int tenantId)
        {
            try
            {
                int attempt = 0;
                // Polls up to five times, a minute apart, while the site id is empty, so the call
                // can block for about five minutes. A null storage info throws here, and the catch
                // below turns that into false.
                while (SpoStorageHelper.GetSpoStorageInfo(SpoStorageHelper.GetProductLevelSiteCloudStorageId()).SiteId == Guid.Empty && attempt < 5)
                {
                    attempt++;
                    System.Threading.Thread.Sleep(60000);
                }

                // Read again after polling, because the loop also ends when its attempts run out.
                SpoStorageInfo info = SpoStorageHelper.GetSpoStorageInfo(SpoStorageHelper.GetProductLevelSiteCloudStorageId());
                if (info == null || info.SiteId == Guid.Empty)
                {
                    Log.Error($"No SpoStorageConfig found T:{tenantId}");
                    return false;
                }

                Dictionary<string, object> spColumns = new Dictionary<string, object>();
                spColumns.Add("tenantId", "Text");
                spColumns.Add("resourceData", "Text");
                spColumns.Add("id", "Text");
                spColumns.Add("resource", "Text");
                spColumns.Add("resourceDataId", "Text");

                var platform1 = new SharePointCloudPlatform(SpoStorageHelper.GetProductLevelSiteCloudStorageId());
                platform1.CreateList("ChangeNotificationDataSet", ListTemplateType.GenericList);
                // One FieldElements instance is reused, with its name and type overwritten before
                // each column is created.
                FieldElements marshall = new FieldElements();
                foreach (KeyValuePair<string, object> spColumn in spColumns)
                {
                    marshall.DisplayName = spColumn.Key;
                    marshall.Type = (string)spColumn.Value;
                    platform1.CreateColumnInList("ChangeNotificationDataSet", marshall);
                }

                // Only the site id, site title and list name come from the site; listId and
                // rootDomain are stored empty.
                SharepointListStorageConfig config = new SharepointListStorageConfig();
                config.tenantId = tenantId;
                config.siteId = info.SiteId.ToString();
                config.siteName = info.SiteTitle;
                config.listId = "";
                config.listName = "ChangeNotificationDataSet";
                config.rootDomain = "";
                config.Persist();
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            // Reached only after an exception has been logged.
            return false;
        }
    }
}
