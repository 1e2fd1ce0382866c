using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Microsoft.SharePoint.Client;
using Zalmevan.Office365.Mgmt.Utils;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using System.IO;
using Zalmevan.Office365.SharePoint.Util;


namespace Zalmevan.Office365.Mgmt.Functions.SharePoint
{
    /// <summary>
    /// SharePoint Online SiteItemManagement class with Client Side Object Model (CSOM)
    /// offers get, add, update and delete operations for files and folders of SharePoint Online sites
    /// </summary>
    public class SiteItemManagementCsom : IManagementFunction<Microsoft.SharePoint.Client.File>
    {
        public string executionErrorMessage = string.Empty;

        public ClientContext clientContext;
        public ClientContext getterClientContext;
        public SPOClientContext spoClientContext;
        public int tenantId;
        public string siteUrl;
        public string path;

        //Initialize dictionary to store ClientContext objects
        private Dictionary<string, Object> clientContexts;

        //Initialize sequence Ids for management task logging
        private List<string> sequenceIds;

        /// <summary>
        /// Fetches object with which object properties are to be updated
        /// </summary>
        public Microsoft.SharePoint.Client.File objectToUpdate { get; set; }

        /// <summary>
        /// Object on which update operation is to be performed
        /// </summary>
        public Microsoft.SharePoint.Client.File targetObject { get; set; }

        /// <summary>
        /// Dictionary of properties and their values which are to be updated for the targetObject
        /// </summary>
        public Dictionary<string, Object> propertiesToBeUpdated { get; set; }

        public bool isObjectToBeAdded { get; set; }



        /// <summary>
        /// Initializes SiteItemManagementCsom class with tenantId and siteUrl of the site to be updated.
        /// </summary>
        /// <param name="tenantId">Tenant Id to access the data</param>
        /// <param name="siteUrl">Target SharePoint Online site </param>
        public SiteItemManagementCsom(int tenantId, string siteUrl)
        {
            Initialize(tenantId, siteUrl);
        }

        public SiteItemManagementCsom(TenantMgmt tenantInfo, string siteUrl)
        {
            Initialize(tenantInfo.tenantId, siteUrl);
        }

        public SiteItemManagementCsom(int tenantId, string siteUrl, string path)
        {
            Initialize(tenantId, siteUrl, path);
        }

        public SiteItemManagementCsom(TenantMgmt tenantInfo, string siteUrl, string path)
        {
            Initialize(tenantInfo.tenantId, siteUrl, path);
        }

        private void Initialize(int tenantId, string siteUrl, string path = null)
        {
            this.tenantId = tenantId;
            this.siteUrl = siteUrl;
            this.path = path;
            // Two contexts are made for the same site: one for reads that execute at once, and one
            // for queued writes that are sent together by Execute.
            spoClientContext = new SPOClientContext(tenantId);
            clientContext = spoClientContext.GetSiteClientContext(siteUrl);
            getterClientContext = spoClientContext.GetSiteClientContext(siteUrl);
            // objectToUpdate is fetched only when a path is supplied. sequenceIds and
            // clientContexts are created after this fetch.
            if (path != null)
                objectToUpdate = Get();
            sequenceIds = new List<string>();
            clientContexts = new Dictionary<string, Object>();
        }

        /* Get operations */


        public Microsoft.SharePoint.Client.File Get()
        {
            // Get runs without error handling, so a missing path throws from the constructor when
            // a path is given.
            var file = getterClientContext.Web.GetFileByUrl(path);
            getterClientContext.Load(file);
            getterClientContext.ExecuteQuery();
            return file;
        }

        //Checks whether given folder path exists or not
        public bool IsFolderExists(string path)
        {
            try
            {
                // ExecuteQuery is called directly instead of ExecuteClientContext, so no task error
                // is recorded.
                var folder = getterClientContext.Web.GetFolderByServerRelativeUrl(path);
                getterClientContext.Load(folder);
                getterClientContext.ExecuteQuery();
                return true;
            }
            catch (ServerException ex) when (ex.ServerErrorCode == -2147024894)
            {
                //File or directory does not exist
                return false;
            }
        }

        //Checks whether given file path exists or not
        public bool IsFileExists(string path)
        {
            try
            {
                var file = getterClientContext.Web.GetFileByServerRelativeUrl(path);
                getterClientContext.Load(file);
                getterClientContext.ExecuteQuery();
                return true;
            }
            catch (ServerException)
            {
                //File or directory does not exist
                return false;
            }
        }

        public Microsoft.SharePoint.Client.FolderCollection GetAllFoldersInRootFolder(string listName)
        {
            List list = this.getterClientContext.Web.Lists.GetByTitle(listName);
            FolderCollection folderCollection = list.RootFolder.Folders;
            this.getterClientContext.Load(folderCollection);
            if (GetterFunctionExecute())
                return folderCollection;
            else return null;
        }

        public Microsoft.SharePoint.Client.FileCollection GetAllFilesInRootFolder(string listName)
        {
            List list = getterClientContext.Web.Lists.GetByTitle(listName);
            FileCollection fileCollection = list.RootFolder.Files;
            getterClientContext.Load(fileCollection);
            if (GetterFunctionExecute())
                return fileCollection;
            else return null;
        }

        /// <summary>
        /// Fetches the root folder of a list
        /// </summary>
        /// <param name="listName"></param>
        /// <returns></returns>
        public Microsoft.SharePoint.Client.Folder GetRootFolder(string listName)
        {
            List list = getterClientContext.Web.Lists.GetByTitle(listName);
            Microsoft.SharePoint.Client.Folder folder = list.RootFolder;
            getterClientContext.Load(folder);
            if (GetterFunctionExecute())
                return folder;
            else return null;
        }

        public Microsoft.SharePoint.Client.File GetFile(string path)
        {
            Microsoft.SharePoint.Client.File file = getterClientContext.Web.GetFileByUrl(path);
            getterClientContext.Load(file);
            if (GetterFunctionExecute())
                return file;
            else return null;
        }

        public Microsoft.SharePoint.Client.Folder GetFolder(string path)
        {
            Microsoft.SharePoint.Client.Folder folder = getterClientContext.Web.GetFolderByServerRelativeUrl(path);
            getterClientContext.Load(folder);
            if (GetterFunctionExecute())
                return folder;
            else return null;
        }

        //Fetch folder name for folder path
        public string GetFolderName(string path)
        {
            return GetFolder(path)?.Name;
        }

        //Fetch file name with extension for path
        public string GetFileName(string path)
        {
            return GetFile(path)?.Name;
        }

        //Fetch folder ID for folder path
        public Guid GetFolderId(string path)
        {
            Microsoft.SharePoint.Client.Folder folder = GetFolder(path);
            // Guid.Empty means the fetch failed. No folder has that ID.
            return folder != null ? folder.UniqueId : Guid.Empty;
        }

        //Fetch file ID for file path
        public Guid GetFileId(string path)
        {
            Microsoft.SharePoint.Client.File file = GetFile(path);
            return file != null ? file.UniqueId : Guid.Empty;
        }

        public Microsoft.SharePoint.Client.FolderCollection GetFoldersUsingPath(string path)
        {
            // GetFolder returns null on failure, which would throw here.
            FolderCollection folderCollection = GetFolder(path).Folders;
            getterClientContext.Load(folderCollection);

            if (GetterFunctionExecute())
                return folderCollection;
            else return null;
        }

        public Microsoft.SharePoint.Client.FileCollection GetFilesUsingPath(string path)
        {
            FileCollection fileCollection = GetFolder(path).Files;
            getterClientContext.Load(fileCollection);
            if (GetterFunctionExecute())
                return fileCollection;
            else return null;
        }

        /// <summary>
        /// Returns file length in bytes
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public long GetFileSize(string path)
        {
            Microsoft.SharePoint.Client.File file = GetFile(path);
            // Returns 0 both for an empty file and when the fetch fails.
            return file != null ? file.Length : 0;
        }

        /* End of Get operations*/


        /* Add / Update operations */

        //Add / Update functions are not waiting for server reply for some optimization purpose

        //Create folder using ClientContext class
        public void CreateFolder(string folderName, string path)
        {
            // This method and the other "General" methods only queue requests on the default
            // context. Nothing is sent until Execute is called. Recording the context under
            // "General" shows that this shared context has pending work.
            clientContexts["General"] = this.clientContext;
            Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.AddSequenceId(sequenceIds);
            var folder = clientContext.Web.GetFolderByServerRelativeUrl(path);
            folder.Folders.Add(folderName);
            clientContext.Load(folder);
        }

        //Create folder using ClientContext to root folder of list
        public void CreateFolderInListRootFolder(string folderName, string listName)
        {
            ClientContext newClientContext = spoClientContext.GetSiteClientContext(siteUrl);
            // The list is looked up by URL, siteUrl followed by "/" and listName, not by title, so
            // listName must be the list's URL segment.
            List siteList = newClientContext.Site.RootWeb.GetList(siteUrl + "/" + listName);
            Microsoft.SharePoint.Client.Folder folder = siteList.RootFolder;
            newClientContext.Load(folder);
            // The list root folder is executed before the add, so a missing list is reported
            // through ExecuteClientContext and no folder add is queued.
            if (ExecuteClientContext(newClientContext))
            {
                folder = folder.Folders.Add(folderName);
                clientContexts["CreateFolderInListRootFolder"] = newClientContext;
            }


        }

        /// <summary>
        /// Creates subfolder in a list using path
        /// Equivalent to running power shell script with ClientContext object:
        /// $child_folder = $ctx.Web.GetFolderByServerRelativeUrl($list.RootFolder.ServerRelativeURL + $folder_path)
        /// $child_folder.AddSubFolderUsingPath($folder_name)
        /// </summary>
        /// <param name="folderName"></param>
        /// <param name="path"></param>
        public void CreateSubFolderInListUsingPath(string folderName, string path, ListItemUpdateParameters updateParams = null)
        {
            clientContexts["General"] = this.clientContext;
            var folder = clientContext.Web.GetFolderByServerRelativeUrl(path);
            folder.AddSubFolder(folderName, updateParams);
            clientContext.Load(folder);
        }

        /* End of Add / Update operations */


        /* Delete operations*/

        //Delete folder
        public void DeleteFolder(string folderPath)
        {
            clientContexts["General"] = this.clientContext;
            Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.AddSequenceId(sequenceIds);
            var folder = clientContext.Web.GetFolderByServerRelativeUrl(folderPath);
            folder.DeleteObject();
        }

        //Delete folder in list root folder
        public void DeleteFolderInListRootFolder(string folderName, string listName)
        {
            List siteList = clientContext.Web.Lists.GetByTitle(listName);
            Microsoft.SharePoint.Client.Folder folder = siteList.RootFolder.Folders.GetByUrl(folderName);
            folder.DeleteObject();
        }

        /// <summary>
        /// Delete specified folder if it is empty
        /// </summary>
        /// <param name="folderPath"></param>
        public void DeleteFolderIfEmpty(string folderPath)
        {
            // Folder contents have to be loaded and executed before emptiness can be checked. The
            // DeleteObject is queued afterwards and is only sent when the stored context is
            // executed again.
            ClientContext newClientContext = spoClientContext.GetSiteClientContext(siteUrl);
            Microsoft.SharePoint.Client.Folder folder = newClientContext.Web.GetFolderByServerRelativeUrl(folderPath);
            newClientContext.Load(folder.Files);
            newClientContext.Load(folder.Folders);
            if (ExecuteClientContext(newClientContext))
            {
                // A folder counts as empty only when it has no files and no subfolders. A
                // non-empty folder is left as it is, and no error is reported.
                if (folder.Files.Count == 0 && folder.Folders.Count == 0)
                    folder.DeleteObject();
                
                clientContexts["DeleteFolderIfEmpty"] = newClientContext;
            }
                
        }

        /// <summary>
        /// Delete all empty folders in specified folder
        /// </summary>
        /// <param name="folderPath"></param>
        public void DeleteAllEmptyFoldersInFolder(string folderPath)
        {
            ClientContext newClientContext = spoClientContext.GetSiteClientContext(siteUrl);
            Microsoft.SharePoint.Client.Folder folder = newClientContext.Web.GetFolderByServerRelativeUrl(folderPath);
            newClientContext.Load(folder.Folders);
            if (ExecuteClientContext(newClientContext))
            {               
                FolderCollection folders = folder.Folders;
                // The folder list is copied before the per-folder executes run. Only direct
                // subfolders are checked; no recursion takes place.
                foreach (Microsoft.SharePoint.Client.Folder f in folders.ToList())
                {
                    newClientContext.Load(f.Files);
                    newClientContext.Load(f.Folders);
                   
                    if (ExecuteClientContext(newClientContext))
                    {
                        if (f.Files.Count == 0 && f.Folders.Count == 0)
                            f.DeleteObject();

                        // Each storage under the same key overwrites the last one. Only the final
                        // context, with its queued deletes, is kept.
                        clientContexts["DeleteAllEmptyFoldersInFolder"] = newClientContext;
                    }
                        
                }
                   
            }

        }

        /// <summary>
        /// Moving the folder from current location to destination location
        /// </summary>
        /// <param name="currentFolderLocation"></param>
        /// <param name="destinationFolderLocation"></param>
        /// <param name="moveCopyOptions"></param>
        public void MoveFolderToAnotherLocation(string currentFolderLocation, string destinationFolderLocation, MoveCopyOptions moveCopyOptions = null)
        {
            clientContexts["General"] = this.clientContext;
            // Both locations are appended directly to siteUrl, so they must begin with "/" and be
            // relative to the site.
            MoveCopyUtil.MoveFolder(clientContext, siteUrl + currentFolderLocation, siteUrl + destinationFolderLocation, moveCopyOptions);
        }

        /* End of Delete operations */


        /* File operations*/

        /* File upload support */
        /// <summary>
        /// Uploads document to SPO folder URL
        /// </summary>
        /// <param name="base64String"></param>
        /// <param name="fileName"></param>
        /// <param name="spoFolderUrl"></param>
        public void UploadDocToFolder(string base64String, string fileName, string spoFolderUrl)
        {
            // Throws FormatException for text that is not valid base64, before any request is
            // queued.
            Byte[] content = Convert.FromBase64String(base64String);
            UploadContentToFolder(content, fileName, spoFolderUrl);
        }

        /// <summary>
        /// Uploads document to SPO folder URL using the local file path
        /// </summary> 
        public void UploadDocToFolderByLocalFilePath(string filePath, string spoFolderUrl)
        {
            Byte[] content = System.IO.File.ReadAllBytes(filePath);
            string fileName = Path.GetFileName(filePath);
            UploadContentToFolder(content, fileName, spoFolderUrl);

        }

        private void UploadContentToFolder (Byte[] content, string fileName, string spoFolderUrl)
        {
            clientContexts["General"] = this.clientContext;
            Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.AddSequenceId(sequenceIds);
            // Overwrite replaces an existing file of the same name. All the content is held in
            // memory and sent in one request, with no chunking.
            var fileCreationInformation = new FileCreationInformation
            {
                Content = content,
                Overwrite = true,
                Url = fileName
            };
            var folder = clientContext.Web.GetFolderByServerRelativeUrl(spoFolderUrl);
            var newSPFile = folder.Files.Add(fileCreationInformation);
            clientContext.Load(newSPFile);
        }

        /// <summary>
        /// Uploads document to root folder of SPO Document Library
        /// </summary>
        /// <param name="base64String"></param>
        /// <param name="fileName"></param>
        /// <param name="listName"></param>
        private void UploadDocToRootFolder(string base64String, string fileName, string listName)
        {
            Byte[] content = Convert.FromBase64String(base64String);
            UploadDocToRootFolder(content, fileName, listName);
        }

        /// <summary>
        /// Uploads document to root folder of SPO Document Library using the local file path
        /// </summary>         
        public void UploadDocToRootFolderByLocalFilePath(string filePath, string listName)
        {
            Byte[] content = System.IO.File.ReadAllBytes(filePath);
            string fileName = Path.GetFileName(filePath);
            UploadDocToRootFolder(content, fileName, listName);

        }

        private void UploadDocToRootFolder(Byte[] content, string fileName, string listName)
        {
            clientContexts["General"] = this.clientContext;
            Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.AddSequenceId(sequenceIds);
            var fileCreationInformation = new FileCreationInformation
            {
                Content = content,
                Overwrite = true,
                Url = fileName
            };
            var list = clientContext.Web.Lists.GetByTitle(listName);
            var newSPFile = list.RootFolder.Files.Add(fileCreationInformation);
            clientContext.Load(newSPFile);
        }

        //Rename file name with newFileName.
        public void RenameFile(string path, string newFileName)
        {
            Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.AddSequenceId(sequenceIds);
            // A separate context is used because the file must be loaded and executed first to
            // read its URL. The queued MoveTo is left in that context, stored under "RenameFile".
            ClientContext newClientContext = spoClientContext.GetSiteClientContext(siteUrl);
            Microsoft.SharePoint.Client.File file = newClientContext.Web.GetFileByServerRelativeUrl(path);
            newClientContext.Load(file);
            if (ExecuteClientContext(newClientContext))
            {
                // The new name is put after the last '/' of the file's current server-relative
                // URL, so the file stays in its folder and only its name changes.
                // MoveOperations.None does not overwrite, so the request fails if the target name
                // already exists.
                newFileName = file.ServerRelativeUrl.Substring(0, file.ServerRelativeUrl.LastIndexOf('/')) + "/" + newFileName;
                file.MoveTo(newFileName, MoveOperations.None);
                clientContexts["RenameFile"] = newClientContext;
            }

        }

        /* End of File operations*/

        /* Delete File operations*/

        public void DeleteFile(string itemPath)
        {
            clientContexts["General"] = this.clientContext;
            Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.AddSequenceId(sequenceIds);
            var file = clientContext.Web.GetFileByServerRelativeUrl(itemPath);
            file.DeleteObject();
        }

        public void DeleteAllFiles(string path)
        {
            // GetFilesUsingPath returns null when the fetch fails, and ToList would then throw.
            // The deletes are queued on the getter context, which Execute sends.
            Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.AddSequenceId(sequenceIds);
            FileCollection fileCollection = GetFilesUsingPath(path);
            List<Microsoft.SharePoint.Client.File> fileList = fileCollection.ToList();
            foreach (Microsoft.SharePoint.Client.File file in fileList)
                file.DeleteObject();
            clientContexts["DeleteAllFiles"] = getterClientContext;
        }

        /* End of Delete File operations*/

        public void RestoreAllFiles()
        {
            Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.AddSequenceId(sequenceIds);
            ClientContext newClientContext = spoClientContext.GetSiteClientContext(siteUrl);
            RecycleBinItemCollection recycleBinItemCollection = newClientContext.Site.RecycleBin;
            newClientContext.Load(recycleBinItemCollection);
            // All recycle-bin items are restored in one call. The RestoreAll request is queued on
            // the stored context and is not executed here.
            if (ExecuteClientContext(newClientContext))
            {
                recycleBinItemCollection.RestoreAll();
                clientContexts["RestoreAllFiles"] = newClientContext;
            }

        }


        /// <summary>
        /// Uploads file to the SPO target folder URL using CSOM
        /// The File Chunk size will be 3MB by default. You can set it with fileChunkSizeInMB parameter
        /// </summary>
        /// <param name="localFilePath"></param>
        /// <param name="spoFolderUrl"></param>
        /// <param name="fileChunkSizeInMB"></param>
        /// <returns></returns>
        public bool UploadFile(string localFilePath, string spoFolderUrl, int fileChunkSizeInMB = 3)
        {
            bool retVal = true;

            clientContexts["General"] = this.clientContext;

            //Each sliced upload requires a unique ID.
            Guid uploadId = Guid.NewGuid();

            var fileName = Path.GetFileName(localFilePath);
            long fileSize = new FileInfo(localFilePath).Length;

            // Get the folder to upload into.
            var folder = clientContext.Web.GetFolderByServerRelativeUrl(spoFolderUrl);
            Microsoft.SharePoint.Client.File uploadedFile = null;

            int fileChunkSizeInBytes = fileChunkSizeInMB * 1024 * 1024;

            // Files of at most one chunk are sent in a single request. Larger files use the sliced
            // upload.
            if (fileSize <= fileChunkSizeInBytes)
            {
                // Use regular approach.
                using (var fs = new FileStream(localFilePath, FileMode.Open))
                {
                    var fileCreationInformation = new FileCreationInformation();
                    fileCreationInformation.ContentStream = fs;
                    fileCreationInformation.Url = fileName;
                    fileCreationInformation.Overwrite = true;
                    uploadedFile = folder.Files.Add(fileCreationInformation);
                    clientContext.Load(uploadedFile);
                    // The small-file path executes the default context right away while the stream
                    // is still open, unlike the other add methods, which only queue their
                    // requests.
                    retVal = Execute();
                }
            }
            else
            {
                // Use large file upload approach.
                ClientResult<long> bytesUploaded = null;
                FileStream fs = null;
                try
                {
                    // FileShare.ReadWrite lets the upload read a file that another process still
                    // has open for writing.
                    fs = System.IO.File.Open(localFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using (BinaryReader br = new BinaryReader(fs))
                    {
                        // The buffer size is fileChunkSizeInMB * 1024 * 1024 bytes, so the default
                        // of 3 gives 3,145,728 bytes per slice. The chunk size also decides
                        // whether the single-request or the sliced path is taken.
                        byte[] buffer = new byte[fileChunkSizeInBytes];
                        Byte[] lastBuffer = null;
                        long offset = 0;
                        long totalBytesRead = 0;
                        int bytesRead;
                        bool first = true;
                        bool last = false;

                        // Read data from file system in blocks. 
                        while (retVal && (bytesRead = br.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            totalBytesRead = totalBytesRead + bytesRead;

                            // You've reached the end of the file.
                            if (totalBytesRead == fileSize)
                            {
                                last = true;
                                // Copy to a new buffer that has the correct size.
                                lastBuffer = new byte[bytesRead];
                                Array.Copy(buffer, 0, lastBuffer, 0, bytesRead);
                            }

                            // This path is taken only when fileSize exceeds one chunk, so the
                            // first slice is never also the last one. A file of 7 MB with 3 MB
                            // chunks is sent as Start 3 MB, Continue 3 MB, then Finish 1 MB.
                            if (first)
                            {
                                using (MemoryStream contentStream = new MemoryStream())
                                {
                                    // Add an empty file.
                                    var fileCreationInformation = new FileCreationInformation();
                                    fileCreationInformation.ContentStream = contentStream;
                                    fileCreationInformation.Url = fileName;
                                    fileCreationInformation.Overwrite = true;
                                    // An empty file is added first because the sliced-upload calls
                                    // act on an existing File object. Overwrite replaces any file
                                    // that already has this name.
                                    uploadedFile = folder.Files.Add(fileCreationInformation);

                                    // Start upload by uploading the first slice. 
                                    using (MemoryStream s = new MemoryStream(buffer))
                                    {
                                        // Call the start upload method on the first slice.
                                        bytesUploaded = uploadedFile.StartUpload(uploadId, s);
                                        retVal &= Execute();
                                        // fileoffset is the pointer where the next slice will be added.
                                        offset = bytesUploaded.Value;
                                    }

                                    // You can only start the upload once.
                                    first = false;
                                }
                            }
                            else
                            {
                                if (last)
                                {
                                    // Is this the last slice of data?
                                    using (MemoryStream s = new MemoryStream(lastBuffer))
                                    {
                                        // End sliced upload by calling FinishUpload.
                                        uploadedFile = uploadedFile.FinishUpload(uploadId, offset, s);
                                        retVal &= Execute();

                                    }
                                }
                                else
                                {
                                    using (MemoryStream s = new MemoryStream(buffer))
                                    {
                                        // Continue sliced upload.
                                        bytesUploaded = uploadedFile.ContinueUpload(uploadId, offset, s);
                                        retVal &= Execute();
                                        // Update fileoffset for the next slice.
                                        offset = bytesUploaded.Value;
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    if (fs != null)
                    {
                        fs.Dispose();
                    }
                }
            }
            return retVal;
        }

        /*End of Add / Update operations */

        /* Client Context functions */

        //Explictitly execute getter client context only
        public bool GetterFunctionExecute()
        {
            return ExecuteClientContext(this.getterClientContext);
        }

        //Execute the default client context, then the ones functions kept apart (a rename, a restore of the recycle bin), until one fails
        public bool Execute()
        {
            bool executed = ExecuteClientContext(this.clientContext);
            foreach (ClientContext kept in clientContexts.Values.OfType<ClientContext>().Where(c => c != clientContext).Distinct().ToList())
                executed = executed && ExecuteClientContext(kept);
            return executed;
        }

        //Execute given client context
        public bool ExecuteClientContext(ClientContext clientContext)
        {
            // Returns false instead of throwing, so callers see a failed batch only through the
            // return value or executionErrorMessage.
            try
            {
                clientContext.ExecuteQuery();
                // The context is not disposed: this.clientContext, getterClientContext and the
                // contexts that functions keep apart take further loads, writes and executes after
                // a successful batch.
                ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(sequenceIds, null);
                return true;

            }
            catch (Exception ex)
            {
                // Only the message of the most recent failure is kept. Every failure is also
                // reported to the current management task, or with an empty sequence list when no
                // task context is active.
                executionErrorMessage = ex.Message;
                GeneralHelpers.UpdateExectutionError(
                    ex,
                    ManagementTaskContext.GetCurrentContext() != null ? sequenceIds : new List<string>(),
                    "csom");
                return false;
            }
        }

        /* End of Client Context functions */


    }
}
