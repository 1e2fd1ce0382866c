/*
 * Uploads every file in a local folder to a tenant's SharePoint site under Data
 * Store/<module>/<subModule>/<name>, creates a sharing link for each uploaded file according to
 * the link scope and recipients, and returns a per-file result with an overall status. Each upload
 * goes into a timestamped subfolder unless overwrite is requested, in which case the name folder
 * itself is reused after its existing files are deleted. When at least one file succeeds, the
 * folder is recorded both in the local database and in a SharePoint list. Another method creates
 * links for an existing folder or its files, and the rest delegate to SpoStorageHelper.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.SharePointCloudStorage.Configurations;
using Zalmevan.ProductCore.Essentials.CloudStorage;
using Zalmevan.ProductCore.Essentials.Notification.Schema;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Operation;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Configurations;

using System.Text.RegularExpressions;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Operations.SharePointCloudStorage.Configurations;
using Zalmevan.Office365.Operations.Setup.Tenant;
using NHibernate.Criterion;

namespace Zalmevan.Office365.Operations.SharePointCloudStorage.Operations
{
    /// <summary>
    /// Implements the SpoUploadOperationHandler members through a SharePointCloudPlatform for the
    /// given tenant and keeps no state of its own between calls.
    /// </summary>
    public class SharePointOperations : SpoUploadOperationHandler
    {

        ///
        /// 1. Save the reports in Data Store/<Module>/<subModule>/<name>/<Jul 17 2023 06:01:05 PM> in the SharePoint storage
        ///
        public override SpoUploaderResponse UploadFileWithSharingLink(int siteTenantId,
            string name, string localFolderPath, ModulesEnum module, SubModulesEnum subModule,
            DateTime dateTimeNow, SharingLinkInfo sharingLinkInfo, bool isOverwrite)
        {
            // Any exception, including a missing local folder, is caught below and turned into a
            // failure response with a null folder URL and result dictionary.
            try
            {
                Log.Info($"Starting file upload and sharing link creation for TenantId: {siteTenantId}, localFolderPath:{localFolderPath}, sharingScope: {sharingLinkInfo.Scope}, sharingPermissionType: {sharingLinkInfo.Type}, isOverwrite: {isOverwrite}");

                // One platform instance per call serves folder checks, uploads, link creation and
                // error messages for this tenant.
                var sharePointCloud = new SharePointCloudPlatform(siteTenantId);
                // Declared outside the loop and reassigned in every upload-success branch; the
                // three conditions below cover every scope and recipient combination, so no file
                // inherits the previous file's result.
                var sharingLinkCreationResponse = new SharingLinkCreationResponse();
                var filesInFolderDict = new Dictionary<string, SharingLinkCreationResponse>();

                //If name contains any invalid characters that are not included in the below RegEx, remove it because it cannot be created as folder
                var latinName = Regex.Replace(name, @"[^a-zA-Z0-9 ()_-]", "");
                // Keeps only ASCII letters, digits, space, parentheses, underscore and hyphen; if
                // that leaves only whitespace, as for a name written entirely in another script,
                // the second pattern keeps Unicode letters, combining marks and decimal digits
                // instead. Example: Sales: Q1/Q2 becomes Sales Q1Q2.
                name = string.IsNullOrWhiteSpace(latinName) ? Regex.Replace(name, @"[^\p{L}\p{M}\p{Nd} ()_-]", "") : latinName;

                // Module and subModule render as their enum member names, giving a path relative
                // to the site.
                var moduleNameFolderUrl = $"{"Data Store"}/{module}/{subModule}";
                var objectFolderUrl = moduleNameFolderUrl + "/" + name;

                //Create the reports folder if it doesn't exist
                if (!sharePointCloud.FolderExists(objectFolderUrl))
                    sharePointCloud.CreateFolder(name, path: moduleNameFolderUrl);

                // Site URL used as the prefix of the sharing link paths built below.
                var spoServerRelativeUrl = sharePointCloud.SpoStorageInfo.SiteUrl;

                // Create folders per upload based on date. Overwrite keeps a single stable folder
                string subFolder;
                string dataStoreFolderUrl;
                // Overwrite writes straight into the name folder, so its old files are cleared
                // first; the folder name recorded later is then the sanitized name itself.
                if (isOverwrite)
                {
                    subFolder = name;
                    dataStoreFolderUrl = objectFolderUrl;
                    RemoveExistingFiles(sharePointCloud, dataStoreFolderUrl);
                }
                else
                {
                    // A new subfolder named from the upload time keeps each non-overwrite upload
                    // apart from earlier ones.
                    subFolder = dateTimeNow.ToMMM_DD_YYYY() + " " + dateTimeNow.ToHH_MM_SS_TT();
                    dataStoreFolderUrl = objectFolderUrl + "/" + subFolder;

                    // A failed folder creation is only logged; uploads still target this path and
                    // any failures show up in the per-file results.
                    if (!sharePointCloud.CreateFolder(subFolder, path: objectFolderUrl))
                        Log.Error($"Failed to create the folder {dataStoreFolderUrl}, ErrorReason:{sharePointCloud.SiteItemManagement.executionErrorMessage}");
                }

                // Directory.GetFiles returns only files directly in the folder, not those in
                // subfolders.
                var filesInFolder = Directory.GetFiles(localFolderPath).ToList();

                foreach (var filepath in filesInFolder)
                {
                    var fileName = Path.GetFileName(filepath);

                    // Each file gets its own execution log that is started, updated with progress,
                    // and ended with the final success flag and message.
                    var fileUploaderExecutionLog = new FileUploaderExecutionLog(CloudPlatform.SPO, siteTenantId, filepath);
                    fileUploaderExecutionLog.Start();
                    fileUploaderExecutionLog.Update("Uploading " + fileName);

                    if (sharePointCloud.UploadFile(filepath, dataStoreFolderUrl))
                    {
                        // Full path of the uploaded file, site URL first, used for the link
                        // request and as the recorded upload path.
                        var sharingLinkFilePath = $"{spoServerRelativeUrl}/{dataStoreFolderUrl}/{fileName}";

                        // Organization-scoped links are refused when any recipient belongs to
                        // another tenant; the file stays uploaded but its result is marked
                        // unsuccessful and counts as failed below.
                        if (sharingLinkInfo.Scope == SharingLinkScope.Organization &&
                            sharingLinkInfo.RecipientsInfo.Any(r => r.TenantId != siteTenantId))
                        {
                            var errorMsg = "Cannot create an organization sharing link on the " + ScopeInfoCache<TenantInfo>.GetFriendlyName(siteTenantId) + " tenant site because sharingLinkInfo contains users from other tenants";
                            Log.Error(errorMsg);
                            sharingLinkCreationResponse = new SharingLinkCreationResponse(false, string.Empty, errorMsg);
                        }
                        else if (sharingLinkInfo.Scope != SharingLinkScope.Specific ||
                                !sharingLinkInfo.RecipientsList.IsNullOrEmpty())
                        {
                            // Reached for any scope other than Specific, or for Specific with at
                            // least one recipient.
                            fileUploaderExecutionLog.Update("Creating sharing link for " + fileName);

                            //Create the link
                            sharingLinkCreationResponse = sharePointCloud.CreateFileSharingLink(PrepareSharingLinkRequiredObject("Data Store", sharingLinkFilePath, sharingLinkInfo));
                        }
                        else if (sharingLinkInfo.Scope == SharingLinkScope.Specific &&
                                 sharingLinkInfo.RecipientsList.IsNullOrEmpty())
                        {
                            // Specific scope without recipients is treated as success with no
                            // link, so the file counts as uploaded.
                            Log.Info("No recipients found for sharing link creation; skipping sharing link creation");
                            sharingLinkCreationResponse = new SharingLinkCreationResponse(true, string.Empty, "Success");
                        }
                        // File names come from one directory, so keys do not repeat; the stored
                        // response, not the upload alone, decides whether the file counts as
                        // successful.
                        filesInFolderDict.Add(fileName, sharingLinkCreationResponse);

                        fileUploaderExecutionLog.UpdateUploadPath(sharingLinkFilePath);
                        fileUploaderExecutionLog.End(sharingLinkCreationResponse.IsSuccess, sharingLinkCreationResponse.StatusMessage);
                    }
                    else
                    {
                        // Reason precedence: a running setup, then a required re-setup, then the
                        // last SharePoint error message; the property patterns are false when
                        // SpoStorageInfo is null.
                        var errorReason = sharePointCloud.SpoStorageInfo is { IsSetupRunning: true } ? "SharePoint Cloud setup is still in progress."
                            : sharePointCloud.SpoStorageInfo is { IsResetupRequired: true } ? "Re-setup is required for SharePoint Cloud."
                            : sharePointCloud.SiteItemManagement.executionErrorMessage;
                        Log.Error($"Upload failed for " + fileName + ", ErrorReason:" + errorReason);

                        filesInFolderDict.Add(fileName, new SharingLinkCreationResponse(false, string.Empty, "File upload failed"));
                        fileUploaderExecutionLog.End(false, errorReason);
                    }
                }

                // Example: three files where two get successful responses yield "2 files uploaded
                // successfully, 1 file failed to upload" and an unsuccessful overall response.
                var uploadedFilesCount = filesInFolderDict.Count(kvp => kvp.Value.IsSuccess);
                var failedFilesCount = filesInFolderDict.Count - uploadedFilesCount;

                var statusReason = new List<string>();
                if(uploadedFilesCount > 0)
                {
                    statusReason.Add($"{uploadedFilesCount} file{(uploadedFilesCount > 1 ? "s" : "")} uploaded successfully");
                    // Folder details are saved only when something succeeded, so a fully failed
                    // upload leaves no record.
                    SaveFolderInfo(siteTenantId, subFolder, dataStoreFolderUrl, name, subModule, dateTimeNow, sharePointCloud, isOverwrite);
                }
                if (failedFilesCount > 0)
                {
                    statusReason.Add($"{failedFilesCount} file{(failedFilesCount > 1 ? "s" : "")} failed to upload");
                }

                // Overall success requires every file to succeed; password and hint are passed
                // through unchanged from the link settings.
                var response = new SpoUploaderResponse(failedFilesCount == 0, string.Join(", ", statusReason), dataStoreFolderUrl, filesInFolderDict, sharingLinkInfo.Password, sharingLinkInfo.PasswordHint);
                Log.Info($"Reports uploading completed, Reports Count:{filesInFolder.Count}.");

                return response;
            }
            catch (Exception e)
            {
                var message = "Error occurred while uploading the reports to SharePoint cloud";
                Log.Exception(e, message, true);
                return new SpoUploaderResponse(false, message, null, null, null, null);
            }
        }

        /// <summary>
        /// Creates links for an existing folder: with IndividualFiles, one link per listed file
        /// keyed by file name; otherwise a single link for the folder keyed by its folder name. Any
        /// exception, including a failed cast of a listed item to File, returns an empty dictionary
        /// even if some links were already created.
        /// </summary>
        public override Dictionary<string, SharingLinkCreationResponse> CreateSharingLink(int siteTenantId, string serverRelativeUrl, LinkCreationType linkCreationType, SharingLinkInfo sharingLinkSettings)
        {
            try
            {
                Log.Info("Creating sharinglink... SharingLinkSettings:" + sharingLinkSettings.ToJsonString());
                var sharingLinkCreationResponseDict = new Dictionary<string, SharingLinkCreationResponse>();
                var sharePointCloud = new SharePointCloudPlatform(siteTenantId);
                // Site URL prefix is read from the stored storage info for the tenant.
                var spoServerRelativeUrl = SpoStorageHelper.GetSpoStorageInfo(siteTenantId).SiteUrl;
                
                if (linkCreationType == LinkCreationType.IndividualFiles)
                {
                    var listOfItems = sharePointCloud.ListFiles(serverRelativeUrl);

                    foreach (var item in listOfItems)
                    {
                        var file = (Microsoft.SharePoint.Client.File)item;
                        var filePath = $"{spoServerRelativeUrl}/{serverRelativeUrl}/{file.Name}";

                        var sharingLinkCreationResponse = sharePointCloud.CreateFileSharingLink(PrepareSharingLinkRequiredObject("Data Store", filePath, sharingLinkSettings));

                        sharingLinkCreationResponseDict.Add(file.Name, sharingLinkCreationResponse);
                    }

                    return sharingLinkCreationResponseDict;
                }
                
                // Folder link path is the site URL joined to the relative folder URL.
                var sharingLinkCreationResponseObj = sharePointCloud.CreateFileSharingLink(PrepareSharingLinkRequiredObject("Data Store", spoServerRelativeUrl + "/" + serverRelativeUrl, sharingLinkSettings));
                sharingLinkCreationResponseDict.Add(sharePointCloud.GetFolderName(serverRelativeUrl), sharingLinkCreationResponseObj);
                return sharingLinkCreationResponseDict;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true);
                return new Dictionary<string, SharingLinkCreationResponse>();
            }
        }

        public override bool IsProductLevelSiteConfigured()
        {
            return SpoStorageHelper.IsProductLevelSiteSetupInSpoStorage();
        }

        public override int GetProductLevelSiteSpoCloudStorageId()
        {
            return SpoStorageHelper.GetProductLevelSiteCloudStorageId();
        }

        public override SpoSiteInfo GetSiteInfo(int siteTenantId)
        {
            var obj = SpoStorageHelper.GetSpoStorageInfo(siteTenantId);
            // SiteScope is passed on as its integer value.
            return new SpoSiteInfo((int)obj.SiteScope, obj.SiteTenantId, obj.SiteTitle, obj.SiteUrl);
        }

        public override SharingLinkInfo GetSharingLinkInfoByProductSharingSettings(int siteTenantId, SharingLinkInfo sharingLinkInfo)
        {
            return SpoStorageHelper.GetSharingLinkInfoByProductSharingSettings(siteTenantId, sharingLinkInfo);
        }

        /// <summary>
        /// Builds the folder record with the full folder URL plus host name and tenant GUID
        /// resolved from the storage info, then writes it to the local database and to the
        /// SharePoint list through SharePointListDataManager. Module is filled from the subModule
        /// value the caller passes.
        /// </summary>
        private static void SaveFolderInfo(int siteTenantId, string folderName, string folderUrl, string moduleObjectName, SubModulesEnum module, DateTime dateTimeNow, SharePointCloudPlatform sharePointCloudPlatform, bool isOverwrite)
        {
            var storageInfo = sharePointCloudPlatform.SpoStorageInfo;

            var folderInfo = new SpoFolderInfo()
            {
                FolderUrl = storageInfo.SiteUrl + "/" + folderUrl,
                FolderName = folderName,
                SiteTenantName = new Office365.SharePoint.Util.SPOClientContext(storageInfo.SiteTenantId).HostName,
                SiteTenantId = siteTenantId,
                SiteTenantGuid = ScopeInfoCache<TenantInfo>.GetScopeGuid(storageInfo.SiteTenantId),
                SiteUrl = storageInfo.SiteUrl,
                SiteId = storageInfo.SiteId,
                ModuleObjectName = moduleObjectName,
                Module = module,
                CreatedDateTime = dateTimeNow
            };

            var sharePointListDataManager = new SharePointListDataManager(sharePointCloudPlatform.SiteListManagement);
            if (isOverwrite)
            {
                // Overwrite reuses one folder, so a row matching folder URL, site and tenant (all
                // three) is looked up and updated instead of duplicated.
                var isExisting = DBService.FetchDatabaseItems<SpoFolderInfo>(Restrictions.Eq(nameof(SpoFolderInfo.FolderUrl), folderInfo.FolderUrl) && Restrictions.Eq(nameof(SpoFolderInfo.SiteId), folderInfo.SiteId) && Restrictions.Eq(nameof(SpoFolderInfo.SiteTenantId), folderInfo.SiteTenantId)).Any();
                DBService.InsertOrUpdate(folderInfo, isExisting);
                sharePointListDataManager.InsertOrUpdate(folderInfo);
            }
            else
            {
                // Each timestamped folder is new, so a plain insert in both stores is enough.
                DBService.Insert(folderInfo);
                sharePointListDataManager.Insert(folderInfo);
            }

            Log.Info($"Saved folder details in SPO list and local DB, FolderName:{folderName}, IsOverwrite:{isOverwrite}");
        }

        // Overwrite mode reuses one folder, so the previous files are removed before uploading
        private static void RemoveExistingFiles(SharePointCloudPlatform sharePointCloud, string folderUrl)
        {
            // Errors here are logged and not rethrown, so the upload continues even if clearing
            // the folder fails.
            try
            {
                // Keeps only File items from the listing and treats a null listing as empty.
                var existingItems = sharePointCloud.ListFiles(folderUrl)?.OfType<Microsoft.SharePoint.Client.File>().ToList() ?? new List<Microsoft.SharePoint.Client.File>();

                if (existingItems.Count == 0)
                {
                    Log.Info("No previously generated files found to remove, FolderUrl:" + folderUrl);
                    return;
                }

                foreach (var file in existingItems)
                {
                    // Each file is deleted on its own, so one failed delete does not stop the
                    // rest.
                    if (sharePointCloud.DeleteFile(file.ServerRelativeUrl))
                        Log.Info("Removed previously generated file before overwrite, FileUrl:" + file.ServerRelativeUrl);
                    else
                        Log.Error($"Failed to remove previously generated file {file.ServerRelativeUrl}, ErrorReason:{sharePointCloud.SiteItemManagement.executionErrorMessage}. If the file is uploaded again its content is replaced but old sharing links may remain valid.");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error occurred while removing previously generated files in " + folderUrl, true);
            }
        }

        /// <summary>
        /// Packs the list name, full path and link settings under fixed keys as the argument
        /// CreateFileSharingLink takes; used for both file and folder links.
        /// </summary>
        private Dictionary<string, object> PrepareSharingLinkRequiredObject(string listName, string filePath, SharingLinkInfo sharingLinkInfo)
        {
            var sharingLinkInfoDict = new Dictionary<string, object>();
            sharingLinkInfoDict.Add("listName", listName);
            sharingLinkInfoDict.Add("filePath", filePath);
            sharingLinkInfoDict.Add("sharingLinkInfo", sharingLinkInfo);
            return sharingLinkInfoDict;
        }
    }
}
