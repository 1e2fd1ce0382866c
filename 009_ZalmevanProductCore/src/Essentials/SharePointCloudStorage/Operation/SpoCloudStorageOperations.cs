/*
 * Declares the file and folder operations a SharePoint storage back end must provide. Each takes a
 * path or location string and reports success as a bool where it returns one.
 */
using System.Collections.Generic;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Operation;

public abstract class SpoCloudStorageOperations
{
    public abstract bool CreateFolder(string folderName, string path);
    public abstract bool DeleteFolder(string folderPath);
    public abstract bool UploadFile(string localFilePath, string uploadLocation);
    public abstract bool UploadBulkFiles(List<string> localFilePaths, string uploadLocation);
    public abstract bool RenameFile(string path, string newFileName);
    public abstract bool DeleteFile(string filePath);
    public abstract bool DeleteAllFiles(string path);
    public abstract bool FolderExists(string folderPath);
    public abstract bool FileExists(string filePath);
    public abstract string GetFolderName(string path);
    public abstract string GetFileName(string path);
    public abstract long GetFileSize(string filePath);
    /// <summary>
    /// Returns untyped items; their shape is up to the implementing class.
    /// </summary>
    public abstract List<object> ListFiles(string path);
    /// <summary>
    /// Takes its inputs as named objects in a dictionary, and the result type is up to the
    /// implementation.
    /// </summary>
    public abstract object CreateFileSharingLink(Dictionary<string, object> requiredObjects);

}
