/*
 * Wraps SharePoint cloud storage for one storage id. Each constructor sets that id, from
 * SpoUploadOperationHandler's product-site lookup or from the caller, and then creates the
 * platform instance for it. Most file and folder methods forward to one static
 * SpoCloudStorageOperations handler, which is registered through RegisterSpoCloudStorageOperations
 * and shared by every instance. Until that handler is registered, these methods log an error and
 * return false, null, 0 or an empty list. The sharing-link upload and report-link methods call
 * SpoUploadOperationHandler directly with this instance's id, so they work without the registered
 * handler.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config;

namespace Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Operation
{
    public class SharePointOperations
    {
        /// <summary>
        /// The storage id this instance was built for. Only the two SpoUploadOperationHandler calls
        /// use it; the forwarded handler calls never receive it.
        /// </summary>
        int spoCloudStorageId = 0;

        public SharePointOperations()
        {
            // The id must be resolved first because the instance creator on the next line takes it
            // as its argument.
            spoCloudStorageId = SpoUploadOperationHandler.GetProductSiteSpoCloudStorageId();
            SpoCloudPlatformInstanceCreator.CreateSpoStorageInstance(this.spoCloudStorageId);
        }

        public SharePointOperations(int cloudStorageId)
        {
            // Same order as the default constructor, but the caller supplies the id instead of the
            // product-site lookup.
            spoCloudStorageId = cloudStorageId;
            SpoCloudPlatformInstanceCreator.CreateSpoStorageInstance(this.spoCloudStorageId);
        }

        /// <summary>
        /// Static, so one registration serves every SharePointOperations instance whatever storage
        /// id each was built with.
        /// </summary>
        static SpoCloudStorageOperations _spoCloudStorageOperations;
        public static void RegisterSpoCloudStorageOperations(SpoCloudStorageOperations spoCloudStorageOperations)
        {
            // A later call replaces the earlier handler for all instances. Registration must
            // happen before the forwarding methods can return real results.
            _spoCloudStorageOperations = spoCloudStorageOperations;
        }

        /// <summary>
        /// Guard shared by every forwarding method. It logs on each failed check, so every call
        /// made while nothing is registered writes one error line.
        /// </summary>
        private static bool IsSpoCloudStorageOperationsRegistered()
        {
            if (_spoCloudStorageOperations == null)
            {
                Log.Error($"ERROR: _spoCloudStorageOperations is not registered. Call SharePointOperations.RegisterSpoCloudStorageOperations(_handler) method.");
                return false;
            }

            return true;
        }

        public bool CreateFolder(string folderName, string path)
        {
            if (IsSpoCloudStorageOperationsRegistered())
                return _spoCloudStorageOperations.CreateFolder(folderName, path);
            return false;
        }

        public bool DeleteFolder(string folderPath)
        {
            if (IsSpoCloudStorageOperationsRegistered())
                return _spoCloudStorageOperations.DeleteFolder(folderPath);
            return false;
        }

        public bool UploadFile(string localFilePath, string uploadLocation)
        {
            if (IsSpoCloudStorageOperationsRegistered())
                return _spoCloudStorageOperations.UploadFile(localFilePath, uploadLocation);
            return false;
        }

        public SpoUploaderResponse UploadFilesWithSharingLink(string name, string localFolderPath, ModulesEnum module, SubModulesEnum subModule, SharingLinkInfo sharingLinkInfo, bool isOverwrite = false)
        {
            // Stamps the upload with the current UTC time and skips the registration guard, since
            // it goes through SpoUploadOperationHandler instead.
            return SpoUploadOperationHandler.UploadFilesWithSharingLink(spoCloudStorageId, name, localFolderPath, module, subModule, DateTime.UtcNow, sharingLinkInfo, isOverwrite);
        }

        public bool UploadBulkFiles(List<string> localFilePaths, string uploadLocation)
        {
            if (IsSpoCloudStorageOperationsRegistered())
                return _spoCloudStorageOperations.UploadBulkFiles(localFilePaths, uploadLocation);
            return false;
        }

        public bool RenameFile(string path, string newFileName)
        {
            if (IsSpoCloudStorageOperationsRegistered())
                return _spoCloudStorageOperations.RenameFile(path, newFileName);
            return false;
        }

        public bool DeleteFile(string filePath)
        {
            if (IsSpoCloudStorageOperationsRegistered())
                return _spoCloudStorageOperations.DeleteFile(filePath);
            return false;
        }

        public bool DeleteAllFiles(string path)
        {
            if (IsSpoCloudStorageOperationsRegistered())
                return _spoCloudStorageOperations.DeleteAllFiles(path);
            return false;
        }

        public bool FolderExists(string folderPath)
        {
            if (IsSpoCloudStorageOperationsRegistered())
                return _spoCloudStorageOperations.FolderExists(folderPath);
            return false;
        }

        public bool FileExists(string filePath)
        {
            if (IsSpoCloudStorageOperationsRegistered())
                return _spoCloudStorageOperations.FileExists(filePath);
            return false;
        }

        public string GetFolderName(string path)
        {
            if (IsSpoCloudStorageOperationsRegistered())
                return _spoCloudStorageOperations.GetFolderName(path);
            return null;
        }

        public string GetFileName(string path)
        {
            if (IsSpoCloudStorageOperationsRegistered())
                return _spoCloudStorageOperations.GetFileName(path);
            return null;
        }

        public long GetFileSize(string filePath)
        {
            if (IsSpoCloudStorageOperationsRegistered())
                return _spoCloudStorageOperations.GetFileSize(filePath);
            return 0;
        }

        public List<object> ListFiles(string path)
        {
            if (IsSpoCloudStorageOperationsRegistered())
                return _spoCloudStorageOperations.ListFiles(path);
            // When nothing is registered, returns a new empty list rather than null, so callers
            // can enumerate the result without a null check.
            return new List<object>();
        }

        public object CreateFileSharingLink(Dictionary<string, object> requiredObjects)
        {
            if (IsSpoCloudStorageOperationsRegistered())
                return _spoCloudStorageOperations.CreateFileSharingLink(requiredObjects);
            return null;
        }

        public Dictionary<string, SharingLinkCreationResponse> CreateSharingLink(string serverRelativeUrl, LinkCreationType linkCreationType, SharingLinkInfo sharingSettings)
        {
            // Skips the registered handler and passes this instance's storage id straight to
            // SpoUploadOperationHandler.
            return SpoUploadOperationHandler.CreateSharingLinkForReports(spoCloudStorageId, serverRelativeUrl, linkCreationType, sharingSettings);
        }
    }
}
