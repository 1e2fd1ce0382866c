/*
 * Uploads a local folder of files to the SharePoint site in a storage config, and applies the
 * sharing settings that config resolves. Each upload is recorded in an internal task execution
 * log. On success, it can delete the local folder afterwards.
 */
using System;
using System.IO;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config;

namespace Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Operation;

public class SpoUploader
{
    private ISpoStorageConfig config;
    private string name;
    private string filesContainer;
    private bool deleteFilesContainer;
    /// <summary>
    /// Replaced only when the constructor receives a non-null info; otherwise this fresh instance
    /// is used.
    /// </summary>
    private InternalTaskExecutionLogInfo taskExecutionLogInfo = new InternalTaskExecutionLogInfo();


    public SpoUploader(ISpoStorageConfig config, string name, string filesContainer, bool deleteFilesContainer = false, InternalTaskExecutionLogInfo taskExecutionLogInfo = null)
    {
        this.config = config;
        this.name = name;
        this.filesContainer = filesContainer;
        this.deleteFilesContainer = deleteFilesContainer;
        if(taskExecutionLogInfo != null)
        this.taskExecutionLogInfo = taskExecutionLogInfo;
    }

    /// <summary>
    /// Opens the execution log, resolves the sharing settings, uploads through SharePointOperations
    /// for the configured tenant, then closes the log with the response's status message. Any
    /// exception is logged, and the method returns a failure response instead of throwing.
    /// </summary>
    public SpoUploaderResponse Upload()
    {
        try
        {

            InternalTaskExecutionLog internalTaskExecutionLog =
                new InternalTaskExecutionLog(ExecutionLogType.FileUpload,taskExecutionLogInfo);
            internalTaskExecutionLog.Start();
            internalTaskExecutionLog.Update("Uploading Reports to SharePoint Cloud");

            // Read once before the upload; each read of this property calls the registered handler
            // again.
            var sharingLinkInfo = config.UpdatedSharingLinkInfo;
            SharePointOperations sharePointOperations = new SharePointOperations(config.SiteTenantId);
            var response = sharePointOperations.UploadFilesWithSharingLink(name, filesContainer,
                config.SpoStorageModule, config.SpoStorageSubModule,
                sharingLinkInfo, config.IsOverwrite);

            // Local files are removed only after a successful upload, so a failed upload leaves
            // them in place.
            if (deleteFilesContainer && response.IsSuccess)
            {
                DirectoryUtil.DeleteDirectoryWithRetry(filesContainer, 3, false);
                // Removes the parent folder as well, but only if the deletion left it empty.
                DirectoryUtil.DeleteIfEmpty(Path.GetDirectoryName(filesContainer));
            }
            internalTaskExecutionLog.End(response.StatusMessage);
            return response;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
            return new SpoUploaderResponse(false, "SharePoint file upload failed due to an unexpected error");
        }
    }
}
