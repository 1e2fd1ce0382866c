using Zalmevan.Configurations.Entities;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.CloudStorage
{
    /// <summary>
    /// Common contract for cloud file storage back ends; most operations report success as a bool
    /// rather than throwing.
    /// </summary>
    public interface ICloudStorageProvider
    {
        /// <summary>
        /// Setup and PostSetup take dynamic input, so the required properties differ per provider
        /// and are not checked at compile time.
        /// </summary>
        ApiResponse Setup(dynamic requiredProperties);

        ApiResponse PostSetup(dynamic requiredProperties);

        bool CreateFolder(string folderName, string path);

        bool DeleteFolder(string folderPath);

        bool UploadFile(string localFilePath, string uploadLocation);

        /// <summary>
        /// Uploads several local files to one location in a single call.
        /// </summary>
        bool UploadBulkFiles(List<string> localFilePaths, string uploadLocation);
        
        bool DeleteFile(string filePath);

        bool DeleteAllFiles(string path);
        
        bool RenameFile(string path, string newFileName);

        bool FolderExists(string folderPath);

        bool FileExists(string filePath);
        
        string GetFolderName(string folderPath);

        string GetFileName(string filePath);

        long GetFileSize(string filePath);

        List<dynamic> ListFiles(string path);

        /// <summary>
        /// The link request and result are loosely typed, so each provider defines the keys it
        /// reads and the shape it returns.
        /// </summary>
        object CreateFileSharingLink(Dictionary<string, object> requiredObjects);
    }
}
