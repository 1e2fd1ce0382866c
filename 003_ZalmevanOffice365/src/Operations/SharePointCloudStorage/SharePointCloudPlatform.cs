/*
 * Implements the cloud-storage provider on one SharePoint site. The tenant constructor resolves
 * the storage info once and binds three helpers to its site tenant id and site URL. Most folder,
 * file and list methods hand the work to one of these helpers. Mutating calls queue an operation
 * on a helper and then return that helper's Execute result, while reads return the helper's answer
 * directly. Setup and PostSetup form a pair: for an update, Setup stores the in-progress storage
 * info under the site tenant id, and PostSetup reads it back by that id and returns an error when
 * nothing is stored, so it must run after an earlier setup step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Mgmt.Functions.SharePoint;
using Zalmevan.Office365.Mgmt.Functions.SharePoint.Helper;
using Zalmevan.Office365.Mgmt.ManagementEnums;
using Zalmevan.Office365.Operations.SharePointCloudStorage.Configurations;
using Zalmevan.Office365.Operations.SharePointCloudStorage.Operations;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Operation;
using Microsoft.SharePoint.Client;
using File = Microsoft.SharePoint.Client.File;
using SharingLinkInfo = Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config.SharingLinkInfo;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.CloudStorage;

namespace Zalmevan.Office365.Operations.SharePointCloudStorage
{
    public class SharePointCloudPlatform : SpoCloudStorageOperations, ICloudStorageProvider
    {
        public const string DefaultZalmeVanLibraryName = "Data Store";

        public SiteLevelSharePointManagement SiteLevelSharePointManagement { get; }

        public SiteLevelListManagement SiteListManagement { get; }
        
        public SiteItemManagementCsom SiteItemManagement { get; }
        
        public SpoStorageInfo SpoStorageInfo { get; }

        /// <summary>
        /// Leaves SpoStorageInfo and all three helpers unset, so the forwarding methods below
        /// depend on an instance built by the tenant constructor.
        /// </summary>
        public SharePointCloudPlatform(){}

        #region Common APIs

        public SharePointCloudPlatform(int tenantId)
        {
            // The helpers are bound to SiteTenantId and SiteUrl from the resolved info rather than
            // to the tenantId argument, so all later calls act on that site.
            SpoStorageInfo = SpoStorageHelper.GetSpoStorageInfo(tenantId);

            SiteLevelSharePointManagement = new SiteLevelSharePointManagement(SpoStorageInfo.SiteTenantId, SpoStorageInfo.SiteUrl);
            SiteListManagement = new SiteLevelListManagement(SpoStorageInfo.SiteTenantId, SpoStorageInfo.SiteUrl);
            SiteItemManagement = new SiteItemManagementCsom(SpoStorageInfo.SiteTenantId, SpoStorageInfo.SiteUrl);
        }

        public ApiResponse Setup(object requiredProperties)
        {
            // A direct cast, so any argument that is not a SpoStorageObjects throws
            // InvalidCastException instead of returning an error response.
            var spoStorageObjects = (SpoStorageObjects)requiredProperties;

            var spoStorageInfo = spoStorageObjects.SpoStorageInfo;

            var spoStorageSetupProperties = spoStorageObjects.SpoStorageSetupProperties;

            // Any sharing-link settings the caller supplied are replaced with defaults here;
            // PostSetup later copies the caller's settings onto the stored info.
            spoStorageInfo.SharingLinkSettings = SpoStorageHelper.GetSharingLinkSettingsWithDefaultValues();

            // The null-conditional chain records 0 as the setup user when there is no delegation
            // context or the context has no user.
            spoStorageInfo.SetupBy = DelegationContext.GetCurrentContext()?.user?.id ?? 0;

            // The old-config flag is fixed to false here, whereas PostSetup passes the caller's
            // IsOldConfigSite.
            var spoCloudSetupOperations = new SharePointCloudSetupOperation(spoStorageInfo, spoStorageSetupProperties.IsInitialSetup, false);

            // CreateNew returns whatever CreateSpoSite reports; every other setup type stores the
            // info for PostSetup and reports success with that info.
            if (spoStorageSetupProperties.SetupType == SetupType.CreateNew)
            {
                return spoCloudSetupOperations.CreateSpoSite();
            }

            SharePointCloudSetupOperation.UpdateCurrentSetupingSpoStorageInfo(spoStorageInfo.SiteTenantId, spoStorageInfo);
            return ApiResponse.Success("SpoStorage site updated successfully", spoStorageInfo);
        }

        public ApiResponse PostSetup(object requiredProperties)
        {
            // The same cast rule as in Setup applies; only the site tenant id and the sharing-link
            // settings of the passed info are read, and the rest comes from the stored setup
            // state.
            var spoStorageObjects = (SpoStorageObjects)requiredProperties;

            var currentSetupingSpoStorageInfo = SharePointCloudSetupOperation.GetCurrentSetupingSpoStorageInfo(spoStorageObjects.SpoStorageInfo.SiteTenantId);

            // Without a stored in-progress info (for example when Setup was not called for this
            // site tenant id) the post-setup step stops with an error response.
            if (currentSetupingSpoStorageInfo == null) return ApiResponse.Error("SharePoint cloud storage setup failed, Please try again or contact support@storage-vendor.example");

            var spoStorageSetupProperties = spoStorageObjects.SpoStorageSetupProperties;

            var spoCloudSetupOperations =
                new SharePointCloudSetupOperation(currentSetupingSpoStorageInfo, spoStorageSetupProperties.IsInitialSetup, spoStorageSetupProperties.IsOldConfigSite);

            // This assignment happens after the setup operation object has been built with
            // currentSetupingSpoStorageInfo, so that object also sees the new settings if it holds
            // the same instance.
            currentSetupingSpoStorageInfo.SharingLinkSettings = spoStorageObjects.SpoStorageInfo.SharingLinkSettings;

            // Marks the settings that were just assigned so they are kept, replacing the defaults
            // that Setup wrote.
            currentSetupingSpoStorageInfo.SharingLinkSettings.PersistLinkSettings = true;

            // The setup type chooses which post-setup step runs, so Setup and PostSetup must be
            // given the same SetupType.
            if (spoStorageSetupProperties.SetupType == SetupType.CreateNew)
            {
                return spoCloudSetupOperations.CreateSpoSitePostSetup();
            }
            return spoCloudSetupOperations.UpdateSpoSitePostSetup();
        }

        #endregion

        #region SharePoint folder operations
        public override bool CreateFolder(string folderName, string path)
        {
            // Only queues the creation; nothing reaches SharePoint until Execute runs, and its
            // result is the method's result.
            SiteItemManagement.CreateFolder(folderName, path);
            return SiteItemManagement.Execute();
        }

        public override bool DeleteFolder(string folderPath)
        {
            SiteItemManagement.DeleteFolder(folderPath);
            return SiteItemManagement.Execute();
        }
        #endregion

        #region SharePoint file operations

        public override bool UploadFile(string localFilePath, string uploadLocation)
        {
            return SiteItemManagement.UploadFile(localFilePath, uploadLocation, 3);
        }

        /// <summary>
        /// Because &amp;= does not short-circuit, every file is attempted even after a failure. For
        /// example, if the second of three uploads fails, the result is true &amp; false &amp; true
        /// = false, and the third file is still uploaded. An empty list returns true.
        /// </summary>
        public override bool UploadBulkFiles(List<string> localFilePaths, string uploadLocation)
        {
            var isSuccess = true;
            foreach (string filePath in localFilePaths)
            {
                isSuccess &= SiteItemManagement.UploadFile(filePath, uploadLocation, 3);
            }

            return isSuccess;
        }

        public override bool RenameFile(string path, string newFileName)
        {
            // Same queue-then-Execute pattern: a false return means the batched request failed,
            // not that the file was missing beforehand.
            SiteItemManagement.RenameFile(path, newFileName);
            return SiteItemManagement.Execute();
        }

        public override bool DeleteFile(string filePath)
        {
            SiteItemManagement.DeleteFile(filePath);
            return SiteItemManagement.Execute();
        }

        public override bool DeleteAllFiles(string path)
        {
            // Queues a removal of every file under the path and commits it in one Execute call.
            SiteItemManagement.DeleteAllFiles(path);
            return SiteItemManagement.Execute();
        }

        #endregion

        #region Common SharePoint operations

        public override bool FolderExists(string folderPath)
        {
            return SiteItemManagement.IsFolderExists(folderPath);
        }

        public override bool FileExists(string filePath)
        {
            return SiteItemManagement.IsFileExists(filePath);
        }

        public override string GetFolderName(string path)
        {
            return SiteItemManagement.GetFolderName(path);
        }

        public override string GetFileName(string path)
        {
            return SiteItemManagement.GetFileName(path);
        }

        public override long GetFileSize(string filePath)
        {
            return SiteItemManagement.GetFileSize(filePath);
        }

        public override List<object> ListFiles(string path)
        {
            // Each file object is boxed to object so the result fits the provider's untyped list
            // signature.
            return SiteItemManagement.GetFilesUsingPath(path).Select(file => (object)file).ToList();
        }

        /// <summary>
        /// Failures are reported in two ways: a failed Execute gives a response with false and the
        /// helper's error message, while any exception (a missing dictionary key or a wrong cast,
        /// for example) is logged and gives null. Callers must handle both.
        /// </summary>
        public override SharingLinkCreationResponse CreateFileSharingLink(Dictionary<string, object> requiredObjects)
        {
            try
            {
                string listName = (string)requiredObjects["listName"];
                string filePath = (string)requiredObjects["filePath"];
                SharingLinkInfo sharingLinkInfo = (SharingLinkInfo)requiredObjects["sharingLinkInfo"];

                // A new permission helper is created for each call and bound to the file path
                // rather than the site URL, unlike the shared helpers.
                var siteItemPermissionManagement = new SiteItemPermissionManagement(SpoStorageInfo.SiteTenantId, filePath);
                // Scope and link type are converted through their string form by
                // EnumUtil.intEnumParser, with None given as the fallback value.
                siteItemPermissionManagement.CreateSharingLink(
                    (ScopeType)EnumUtil.intEnumParser(sharingLinkInfo.Scope.ToString(), ScopeType.None),
                    (LinkType)EnumUtil.intEnumParser(sharingLinkInfo.Type.ToString(), LinkType.None),
                    sharingLinkInfo.ExpireDays,
                    sharingLinkInfo.Password,
                    sharingLinkInfo.RecipientsList);

                // ResultSharingLink is read only after a successful Execute.
                if (siteItemPermissionManagement.Execute())
                    return new SharingLinkCreationResponse(true, siteItemPermissionManagement.ResultSharingLink.WebUrl, "Success");

                return new SharingLinkCreationResponse(false, null, siteItemPermissionManagement.executionErrorMessage);
            }
            catch (Exception exception)
            {
                Log.Exception(exception, "Error occur while creating the sharinglink.");
                return null;
            }
        }

        #endregion

        #region Additional custom SharePoint operations

        public bool IsListAvailable(string name)
        {
            return SiteListManagement.IsListExists(name);
        }

        public bool CreateList(string name, ListTemplateType listTemplateType, string description = null)
        {
            // The list helper follows the same pattern: each call queues one change and the
            // following Execute commits it and reports success.
            SiteListManagement.CreateList(name, listTemplateType, description);
            return SiteListManagement.Execute();
        }

        public bool DeleteList(string name)
        {
            SiteListManagement.DeleteList(name);
            return SiteListManagement.Execute();
        }

        public Field GetColumnInList(string listName, string columnName)
        {
            // Returns the field as given by the helper, with no Execute step.
            return SiteListManagement.GetColumn(listName, columnName);
        }

        public bool CreateColumnInList(string listName, FieldElements fieldElements)
        {
            // The trailing true is passed through unchanged to the helper's CreateColumn.
            SiteListManagement.CreateColumn(listName, fieldElements, true);
            return SiteListManagement.Execute();
        }

        public bool AddOrRemoveRequiredInColumn(string listName, string columnName, bool required)
        {
            SiteListManagement.AddOrRemoveRequiredInColumn(listName, columnName, required);
            return SiteListManagement.Execute();
        }
        
        public bool AddOrRemoveColumnInDefaultView(string listName, string columnName, bool required)
        {
            // The boolean is forwarded as is to choose between adding and removing the column from
            // the default view, despite its name.
            SiteListManagement.AddOrRemoveColumnInDefaultView(listName, columnName, required);
            return SiteListManagement.Execute();
        }
        
        public bool HideOrUnhideTheList(string listName, bool hide)
        {
            SiteListManagement.HideOrUnhideTheList(listName, hide);
            return SiteListManagement.Execute();
        }

        /// <summary>
        /// itemId is passed on as given.
        /// </summary>
        public bool CreateOrUpdateListItem(string listName, Dictionary<string, object> items, int itemId = 0)
        {
            // Creating and updating go through the same helper call; the itemId value decides
            // between them inside the helper.
            SiteListManagement.CreateOrUpdateListItem(listName, items, itemId);
            return SiteListManagement.Execute();
        }

        public bool DeleteListItem(string listName, int itemId)
        {
            SiteListManagement.DeleteListItem(listName, itemId);
            return SiteListManagement.Execute();
        }

        public Guid GetFileUniqueId(string path)
        {
            // The GUIDs come straight from the item helper with no Execute, so they are read-only
            // lookups.
            return SiteItemManagement.GetFileId(path);
        }

        public Guid GetFolderUniqueId(string path)
        {
            return SiteItemManagement.GetFolderId(path);
        }

        #endregion
    }

}
