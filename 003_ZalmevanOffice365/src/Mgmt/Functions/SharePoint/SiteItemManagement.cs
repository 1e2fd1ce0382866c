/*
 * Queues operations on one SharePoint drive item and then runs them against Microsoft Graph and
 * the site's SharePoint REST API. The operations are create folder, rename, delete, permanent
 * delete, restore, move, copy, download and chunked upload. Constructors resolve the site, drive
 * and item ids, either directly or from a path through SpoManagementHelper, and derive every
 * endpoint from the item endpoint. Each public action method records change info in the current
 * ManagementTaskContext, forms a sequence id link and stores a payload under its action name in
 * actionToExecute; other data it needs is left in fields. Execute later walks the queued actions,
 * sends the requests and writes results back as output parameters. An upload needs its
 * CreateFileUploadSession action to run in Execute before UploadFilesByUploadUrl, because the
 * session post is what fills uploadUrl.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Threading;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Utils;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Mgmt.Functions.SharePoint.Helper;
using Zalmevan.Office365.Mgmt.ManagementObjects;
using Zalmevan.Office365.Mgmt.Utils;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Graph;
using HtmlAgilityPack;


using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using File = System.IO.File;
using CoreGeneralHelpers = Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers;
using Newtonsoft.Json.Serialization;
using Nito.AsyncEx;
using Zalmevan.Office365.SharePoint.Util;

namespace Zalmevan.Office365.Mgmt.Functions.SharePoint
{
    /// <summary>
    /// Each action name is a dictionary key, so calling the same action twice on one instance
    /// replaces the earlier payload. Move, rename and create folder also share objectToUpdate, so
    /// values set by one call stay on it for later calls.
    /// </summary>
    public class SiteItemManagement : IManagementFunction<SiteItem>
    {
        public int tenantId;
        /// <summary>
        /// When a subsite is given this holds "siteId,subsiteId", and that combined id is passed to
        /// SpoManagementHelper and used in every site URL.
        /// </summary>
        public string siteId;
        public string driveId;
        public string itemId;
        public string siteItemPath;
        public string uploadUrl;
        /// <summary>
        /// Base Graph URL for the item; the delete, restore, copy, download and children endpoints
        /// are all suffixes of it.
        /// </summary>
        public string itemEndpoint;
        public string deleteItemPermentlyEndpoint;
        public string restoreItemEndpoint;
        public string copyItemEndpoint;
        public string downloadItemEndpoint;
        /// <summary>
        /// Filled by RestoreItem or RestoreItemRevert from the site's webUrl; it stays null if that
        /// lookup fails.
        /// </summary>
        public string restoreItemSPOEndpoint;
        private string action;
        /// <summary>
        /// Maps action name to request payload. A null payload means Execute takes what it needs
        /// from endpoints and fields instead.
        /// </summary>
        private Dictionary<string, object> actionToExecute;
        /// <summary>
        /// Filled by FormActionSequenceIdLink for each queued action. Execute reads it to check
        /// management mode and to report success or error for that action.
        /// </summary>
        private Dictionary<string,List<string>> actionSequenceIdLink;
        private byte[] fileData;
        private string fileName;
        /// <summary>
        /// Full target file path, folder plus item name, set by DownloadItem and written by
        /// WriteItemContentToDownloadLocation.
        /// </summary>
        private string downloadLocation;
        private string createUploadSessionEndpoint;
        private string createFolderEndpoint;
        /// <summary>
        /// Supplies the admin site scope used to get the certificate token for recycle bin
        /// restores.
        /// </summary>
        private SPOClientContext spoClientContext;

        // Gets or sets the object that should be updated (Object passed to update operation will be saved here)
        public SiteItem objectToUpdate { get; set; }

        // Gets or sets the target object that will be updated
        public SiteItem targetObject { get; set; }

        //  Gets or sets whether the object must be added
        public bool isObjectToBeAdded { get; set; }

        // Gets or sets the properties that should be updated
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }

        // Gets or sets the output values for output parameters
        public Dictionary<string, string> outputParams { get; set; }

        /// <summary>
        /// Resolves ids and builds the item endpoint for the item this instance manages.
        /// </summary>
        public SpoManagementHelper SpoManagementHelper { get; set; }
        public SPOFileUploadSessionData SpoFileUploadSessionData { get; set; }
        public SPOFileUploadStatusInfo UploadStatusInfo { get; set; }
        public SiteItem OutputItem { get; set; }
        /// <summary>
        /// Resolves the destination folder for move and copy; UpdateOutputItemProps reads its
        /// SiteId, and copy reads its drive endpoint.
        /// </summary>
        public SpoManagementHelper targetLocationHelper { get; set; }

        /// <summary>
        /// Resolves site, drive and item ids from a path.
        /// </summary>
        public SiteItemManagement(int tenantId, string siteItemPath)
        {
            InitializeByItemPath(tenantId, siteItemPath);
        }

        /// <summary>
        /// Uses known Graph ids directly, with no path lookup.
        /// </summary>
        public SiteItemManagement(int tenantId, string siteId, string driveId, string itemId)
        {
            Initialize(tenantId, siteId, driveId, itemId);
        }

        public SiteItemManagement(TenantMgmt tenantInfo, string siteId, string driveId, string itemId)
        {
            Initialize(tenantInfo.tenantId, siteId, driveId, itemId);
        }

        /// <summary>
        /// The subsite id is appended to siteId with a comma, not kept separately.
        /// </summary>
        public SiteItemManagement(TenantMgmt tenantInfo, string siteId, string subsiteId, string driveId, string itemId)
        {
            Initialize(tenantInfo.tenantId, siteId, driveId, itemId, subsiteId);
        }

        public SiteItemManagement(TenantMgmt tenantInfo, string siteItemPath)
        {
            InitializeByItemPath(tenantInfo.tenantId, siteItemPath);
        }

        /// <summary>
        /// Copies only the ids and tenant. Path, queued actions and target object are not carried
        /// over, and a combined site,subsite id passes through unchanged.
        /// </summary>
        public SiteItemManagement(SiteItemManagement itemMgmt)
        {
            Initialize(itemMgmt.tenantId, itemMgmt.siteId, itemMgmt.driveId, itemMgmt.itemId);
        }

        /// <summary>
        /// Runs first in every constructor path, because the action methods write into these
        /// dictionaries and objects.
        /// </summary>
        private void GeneralInitialize(int tenantId)
        {
            objectToUpdate = new SiteItem();
            propertiesToBeUpdated = new Dictionary<string, object>();
            this.tenantId = tenantId;
            actionToExecute = new Dictionary<string, object>();
            actionSequenceIdLink = new Dictionary<string, List<string>>();
            spoClientContext = new SPOClientContext(tenantId);
        }


        private void Initialize(int tenantId, string siteId, string driveId, string itemId, string subsiteId = null)
        {
            GeneralInitialize(tenantId);
            this.siteId = siteId;
            // For example, site "A" with subsite "B" gives siteId "A,B".
            if (subsiteId != null)
                this.siteId += "," + subsiteId;
            this.driveId = driveId;
            this.itemId = itemId;
            SpoManagementHelper = new SpoManagementHelper(tenantId, this.siteId, driveId, itemId);
            InitializeEndpoints();
        }

        /// <summary>
        /// The ids are read back from the helper only after it has resolved the path.
        /// </summary>
        private void InitializeByItemPath(int tenantId, string siteItemPath)
        {
            GeneralInitialize(tenantId);
            this.siteItemPath = siteItemPath;
            SpoManagementHelper = new SpoManagementHelper(tenantId, siteItemPath);
            siteId = SpoManagementHelper.SiteId;
            driveId = SpoManagementHelper.DriveId;
            itemId = SpoManagementHelper.ItemId;
            InitializeEndpoints();
        }

        /// <summary>
        /// For example, item endpoint X gives X/permanentDelete, X/restore, X/copy, X/content and
        /// X/children. New folders are created as children of this item.
        /// </summary>
        private void InitializeEndpoints()
        {
            itemEndpoint = SpoManagementHelper.GetItemEndpoint();
            deleteItemPermentlyEndpoint = itemEndpoint + "/permanentDelete";
            restoreItemEndpoint = itemEndpoint + "/restore";
            copyItemEndpoint = itemEndpoint + "/copy";
            downloadItemEndpoint = itemEndpoint + "/content";
            createFolderEndpoint = itemEndpoint + "/children";
        }

        /// <summary>
        /// Get already catches its own errors and returns null; this catch covers anything thrown
        /// outside that.
        /// </summary>
        public bool IsItemExists()
        {
            try
            {
                return Get() != null;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// The empty Folder object marks the item as a folder. DeepCopy snapshots the body, so
        /// later edits to the shared objectToUpdate do not change this queued request.
        /// </summary>
        public void CreateFolder(string folderName)
        {
            action = "CreateFolder";
            CoreGeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.DriveItem:FileName".ToLower(), null, folderName);

            objectToUpdate.Name = folderName;
            objectToUpdate.Folder = new Folder();
            actionToExecute["CreateFolder"] = objectToUpdate.DeepCopy();
        }

        /// <summary>
        /// The old name comes from targetObject when it is set; the PATCH body carries the new
        /// Name.
        /// </summary>
        public void RenameItem(string newName)
        {
            action = "RenameItem";
            CoreGeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.DriveItem:FileName".ToLower(), targetObject?.Name, newName);

            objectToUpdate.Name = newName;
            actionToExecute["RenameItem"] = objectToUpdate.DeepCopy();
        }

        public void DeleteItem()
        {
            action = "DeleteItem";
            CoreGeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            // Context data is added only for path-built instances, so the ids resolved from the
            // path get recorded.
            if (siteItemPath != null)
                ManagementTaskContext.GetCurrentContext()?.AddContextData(new Dictionary<string, object>()
                {
                    {"O365.DriveItem:SiteId".ToLower(), siteId },
                    {"O365.DriveItem:DriveId".ToLower(), driveId },
                    {"O365.DriveItem:ItemId".ToLower(), itemId }
                });

            string webUrl = null;
            try
            {
                // Uses the parent's Graph path, or builds one from the drive and parent id.
                // Trim(':') strips colons at both ends, so "/drives/d/root:" becomes
                // "/drives/d/root". The parent's web URL is only needed for the audit path.
                var itemPath = targetObject.ParentReference.Path ?? "/drives/" + driveId + "/" + targetObject.ParentReference.Id;
                var item = HttpClientUtil.Get<SiteItem>($"https://graph.microsoft.com/beta/sites/{siteId}{itemPath.Trim(':')}", tenantId, true);
                webUrl = item.WebUrl;
            }
            catch (Exception ex)
            {
                // On failure webUrl stays null, and the delete is still queued.
                Log.Exception(ex);
            }

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.DriveItem:FileName".ToLower(), null, targetObject?.Name);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Permission:TargetedPath".ToLower(), null, webUrl);
            // Execute sends a DELETE to itemEndpoint, so no payload is needed.
            actionToExecute["DeleteItem"] = null;
            fileName = webUrl;
        }

        public void DeleteItemPermanently()
        {
            action = "DeleteItemPermanently";
            CoreGeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.DriveItem:FileName".ToLower(), null, targetObject?.Name);
            actionToExecute["DeleteItemPermanently"] = null;
        }

        /// <summary>
        /// deletedItemId is the recycle bin entry id. The restore goes to the site's RestoreByIds
        /// REST endpoint, which is built from the site webUrl fetched through Graph.
        /// </summary>
        public void RestoreItem(string deletedItemId)
        {
            action = "RestoreItem";
            CoreGeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.DriveItem:FileName".ToLower(), null, deletedItemId);

            try
            {
                Dictionary<string, object> siteInfo = HttpClientUtil.Get<Dictionary<string, object>>($"https://graph.microsoft.com/v1.0/sites/{siteId}", tenantId, true);
                restoreItemSPOEndpoint = $"{siteInfo["webUrl"]}/_api/site/RecycleBin/RestoreByIds";
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            // bRenameExistingItems true asks SharePoint to rename an existing item with the same
            // name instead of failing the restore.
            actionToExecute["RestoreItem"] = new Dictionary<string, object>()
            {
                { "ids", new List<string>() {deletedItemId} },
                { "bRenameExistingItems", true }
            };
        }

        /// <summary>
        /// Finds the recycle bin entry to restore by name and original location, for use when a
        /// delete has to be reverted.
        /// </summary>
        public void RestoreItemRevert(string itemName, string location)
        {
            action = "RestoreItemRevert";
            CoreGeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.DriveItem:FileName".ToLower(), null, itemName);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Permission:TargetedPath".ToLower(), null, location);
            string deletedItemId = null;

            try
            {
                var items = HttpClientUtil.Get<GraphResponse<DeletedItem>>($"https://graph.microsoft.com/beta/sites/{siteId}/recyclebin/items", tenantId, true).value;
                // An entry matches when either its name or its title equals itemName.
                var deletedItemList = items.FindAll((DeletedItem item) => item.name == itemName || item.title == itemName);
                if (deletedItemList.Count > 0)
                {
                    foreach (var deletedItem in deletedItemList)
                    {
                        // Compares the URL-decoded deleted-from location with the part of location
                        // from "sites/" or "personal/" onward. For example,
                        // ".../sites/Team/Shared%20Documents" becomes "sites/Team/Shared
                        // Documents". The first match wins.
                        if (WebUtility.UrlDecode(deletedItem.deletedFromLocation) == WebUtility.UrlDecode(Regex.Match(location, @"(sites|personal)/.*").Value))
                        {
                            deletedItemId = deletedItem.id;
                            break;
                        }
                    }
                }
                Dictionary<string, object> siteInfo = HttpClientUtil.Get<Dictionary<string, object>>($"https://graph.microsoft.com/v1.0/sites/{siteId}", tenantId, true);
                restoreItemSPOEndpoint = $"{siteInfo["webUrl"]}/_api/site/RecycleBin/RestoreByIds";
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            // If nothing matched or the lookup threw, the ids list holds a single null.
            actionToExecute["RestoreItemRevert"] = new Dictionary<string, object>()
            {
                { "ids", new List<string>() {deletedItemId} },
                { "bRenameExistingItems", true }
            };
        }

        /// <summary>
        /// Moves the item under a folder given by path, using a PATCH of parentReference.
        /// </summary>
        public void MoveItem(string movingLocation)
        {
            action = "MoveItem";
            CoreGeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            string webUrl = null;

            try
            {
                // Same parent lookup as DeleteItem; here the parent's URL is recorded as the old
                // path.
                var itemPath = targetObject.ParentReference.Path ?? "/drives/" + driveId + "/" + targetObject.ParentReference.Id;
                var item = HttpClientUtil.Get<SiteItem>($"https://graph.microsoft.com/beta/sites/{siteId}{itemPath.Trim(':')}", tenantId, true);
                webUrl = item.WebUrl;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.DriveItem:FileName".ToLower(), null, targetObject?.Name);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Permission:TargetedPath".ToLower(), webUrl, movingLocation);

            // The destination helper resolves the target folder. Its item id and drive id become
            // the new parentReference. The body also carries any Name already set on
            // objectToUpdate.
            targetLocationHelper = new SpoManagementHelper(tenantId, movingLocation);
            var newParentItemId = targetLocationHelper.ItemId;
            objectToUpdate.ParentReference = new Mgmt.ManagementObjects.ParentReference();
            objectToUpdate.ParentReference.Id = newParentItemId;
            objectToUpdate.ParentReference.DriveId = targetLocationHelper.DriveId;
            actionToExecute["MoveItem"] = objectToUpdate.DeepCopy();
        }

        /// <summary>
        /// Unlike MoveItem, the old path recorded is the item's own WebUrl rather than its
        /// parent's.
        /// </summary>
        public void CopyItem(string copyLocation)
        {
            action = "CopyItem";
            CoreGeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.DriveItem:FileName".ToLower(), null, targetObject?.Name);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Permission:TargetedPath".ToLower(), targetObject?.WebUrl, copyLocation);

            targetLocationHelper = new SpoManagementHelper(tenantId, copyLocation);
            var newParentItemId = targetLocationHelper.ItemId;
            objectToUpdate.ParentReference = new Mgmt.ManagementObjects.ParentReference();
            objectToUpdate.ParentReference.Id = newParentItemId;
            objectToUpdate.ParentReference.DriveId = targetLocationHelper.DriveId;
            actionToExecute["CopyItem"] = objectToUpdate.DeepCopy();
        }

        /// <summary>
        /// Requires targetObject, because its Name is joined with a backslash. For example, "C:\dl"
        /// and "report.docx" give "C:\dl\report.docx".
        /// </summary>
        public void DownloadItem(string downloadLocation)
        {
            action = "DownloadItem";
            CoreGeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.DriveItem:FileName".ToLower(), null, targetObject?.Name);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Permission:TargetedPath".ToLower(), null, downloadLocation + @"\" + targetObject.Name);

            this.downloadLocation = downloadLocation + @"\" + targetObject.Name;
            actionToExecute["DownloadItem"] = downloadLocation + @"\" + targetObject.Name;
        }

        /// <summary>
        /// The session endpoint is formatted from itemEndpoint and the bare file name, so the
        /// upload lands inside this item. Until Execute posts it, the session data holds only Name.
        /// </summary>
        public void CreateFileUploadSession(string localFilePath)
        {
            action = "CreateFileUploadSession";
            CoreGeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            var fileName = Path.GetFileName(localFilePath);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.DriveItem:FileName".ToLower(), null, fileName);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Permission:TargetedPath".ToLower(), null, localFilePath);

            createUploadSessionEndpoint = SpoManagementHelper.CreateUploadSessionEndpointFormat.FormatWith(itemEndpoint, fileName);
            SpoFileUploadSessionData = new SPOFileUploadSessionData()
            {
                Name = fileName
            };
            actionToExecute["CreateFileUploadSession"] = null;
        }

        /// <summary>
        /// Surrounding quotes are trimmed, so "\"C:\a.txt\"" becomes C:\a.txt. The whole file is
        /// read into memory. The uploadUrl passed here is the current field value, and the real URL
        /// is set when Execute runs the session action.
        /// </summary>
        public void UploadFilesByLocalPath(string localFilePath)
        {
            localFilePath = localFilePath.Trim(new char[] { '"' });
            CreateFileUploadSession(localFilePath);
            UploadFilesByUploadUrl(Path.GetFileName(localFilePath), File.ReadAllBytes(localFilePath), uploadUrl);
        }

        /// <summary>
        /// The stream is converted to bytes up front.
        /// </summary>
        public void UploadFilesByStream(string fileName, Stream fileData)
        {
            UploadFilesByByteContent(fileName, Zalmevan.Common.Utils.FileUtil.StreamToBytes(fileData));
        }

        /// <summary>
        /// The given name doubles as the path for the session, and Path.GetFileName keeps only its
        /// last segment.
        /// </summary>
        public void UploadFilesByByteContent(string fileName, byte[] fileData)
        {
            CreateFileUploadSession(fileName);
            UploadFilesByUploadUrl(fileName, fileData, uploadUrl);
        }

        /// <summary>
        /// Only stores the data; the transfer happens in ExecuteUploadFiles during Execute.
        /// </summary>
        public void UploadFilesByUploadUrl(string fileName, byte[] fileData, string uploadUrl)
        {
            action = "UploadFilesByUploadUrl";
            CoreGeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            this.fileName = fileName;
            this.fileData = fileData;
            this.uploadUrl = uploadUrl;
            actionToExecute["UploadFilesByUploadUrl"] = null;
        }


        /// <summary>
        /// Uploads fileData in chunks of up to 60 MB until a response carries an item Id. For
        /// example, a 157286400-byte file is sent as 0-62914559, then 62914560-125829119, then
        /// 125829120-157286399, with the last end clamped to the file length. Errors are logged and
        /// rethrown so Execute marks the action failed.
        /// </summary>
        private SPOFileUploadStatusInfo ExecuteUploadFiles()
        {
            try
            {
                var chunkSize = 60 * 1024 * 1024; // 60MB size should be default
                var fileLength = fileData.Length;
                SPOFileUploadStatusInfo spoFileUploadStatusInfo = null;
                var fileContentInfo = new Zalmevan.ProductCore.Utils.FileInfo(fileName, fileData);
                int offset = 0;
                int end = fileLength < chunkSize ? (fileLength - 1) : (chunkSize - 1);
                while (spoFileUploadStatusInfo == null || spoFileUploadStatusInfo.Id == null)
                {
                    if (spoFileUploadStatusInfo != null)
                    {
                        // The server's first next-expected range, such as "62914560-", sets the
                        // next start offset. When no range is given, the same range is sent again.
                        var nextExpectedRange = spoFileUploadStatusInfo.NextExpectedRanges.FirstOrDefault();
                        if (!string.IsNullOrEmpty(nextExpectedRange))
                        {
                            var ranges = nextExpectedRange.Split('-');
                            offset = int.Parse(ranges[0]);
                            end = offset + chunkSize - 1;
                            if (end >= fileLength)
                            {
                                end = fileLength - 1;
                            }
                        }
                    }
                    var length = end - offset + 1;
                    var contentRange = $"bytes {offset}-{end}/{fileLength}";
                    var chunkFileHeaders = new Dictionary<string, object>()
                        {
                            { "Content-Length", length },
                            { "Content-Range", contentRange }
                        };
                    // ByteRange tells the HTTP helper which slice of fileData to send with these
                    // headers.
                    fileContentInfo.ByteRange = new KeyValuePair<int, int>(offset, end);
                    fileContentInfo.ContentHeaders = chunkFileHeaders;
                    spoFileUploadStatusInfo = HttpClientUtil.Put<SPOFileUploadStatusInfo>(uploadUrl, tenantId, fileInfo: fileContentInfo);
                }
                return spoFileUploadStatusInfo;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                throw;
            }
        }


        /// <summary>
        /// Reports success or failure to the execution status under this function id and returns
        /// null on failure instead of throwing.
        /// </summary>
        public SiteItem Get()
        {
            var functionId = ManagementFunctionInfo.Get("SiteItemManagement.Get").functionId;
            try
            {
                var siteItem = HttpClientUtil.Get<SiteItem>(itemEndpoint, tenantId, true);
                GeneralHelpers.updateCurrentExecutionStatus(true, functionId, null, "graphapi");
                return siteItem;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                GeneralHelpers.updateCurrentExecutionStatus(false, functionId, ex, "httpRequest");
                return null;
            }
        }

        /// <summary>
        /// Copies the upload URL returned by the posted session so the upload step can use it.
        /// </summary>
        private void UpdateUploadSessionObject()
        {
            uploadUrl = SpoFileUploadSessionData.UploadUrl;
        }

        private void UpdateUploadStatusInfoObject()
        {
            ManagementTaskContext.GetCurrentContext()?.setOutputValues(UploadStatusInfo, outputParams);
        }

        private void UpdateOutputItemData()
        {
            ManagementTaskContext.GetCurrentContext()?.setOutputValues(OutputItem, outputParams);
        }

        /// <summary>
        /// Needs targetLocationHelper.SiteId to have at least three comma-separated parts. For
        /// example, "h,a,b" gives SiteId "h,a" and WebId "b".
        /// </summary>
        private void UpdateOutputItemProps()
        {
            var siteIds = targetLocationHelper.SiteId.Split(',');
            var updateProps = new Dictionary<string, object>();
            updateProps["O365.DriveItem:ItemId".ToLower()] = OutputItem.Id;
            updateProps["O365.DriveItem:WebUrl".ToLower()] = OutputItem.WebUrl;
            updateProps["O365.DriveItem:DriveId".ToLower()] = OutputItem.ParentReference.DriveId;
            updateProps["O365.DriveItem:SiteId".ToLower()] = $"{siteIds[0]},{siteIds[1]}";
            updateProps["O365.DriveItem:WebId".ToLower()] = siteIds[2];

            ManagementTaskContext.GetCurrentContext()?.SetOutputParamValue(updateProps, outputParams);
        }

        private void WriteItemContentToDownloadLocation(Stream stream)
        {
            try
            {
                // File.Create overwrites any existing file at that path.
                using (var fileStream = File.Create(downloadLocation))
                {
                    stream.CopyTo(fileStream);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                throw;
            }
        }

        /// <summary>
        /// Runs each queued action in turn. An action whose sequence ids are not in management mode
        /// is skipped and counts as a failure. Errors are logged and reported per action, and the
        /// loop continues, so the result is true only if every action ran without error.
        /// </summary>
        public bool Execute()
        {
            bool result = true;
            foreach (var action in actionToExecute.Keys)
            {
                try
                {
                    if (actionSequenceIdLink.ContainsKey(action) && !GeneralHelpers.IsManagementModeEnabled(tenantId, actionSequenceIdLink[action]))
                    {
                        result = false; continue;
                    }
                    switch (action)
                    {
                        case "CreateFileUploadSession":
                            SpoFileUploadSessionData = HttpClientUtil.Post<SPOFileUploadSessionData>(createUploadSessionEndpoint, tenantId, SpoFileUploadSessionData);
                            UpdateUploadSessionObject();
                            break;

                        case "UploadFilesByUploadUrl":
                            UploadStatusInfo = ExecuteUploadFiles();
                            UpdateUploadStatusInfoObject();
                            break;

                        case "CreateFolder":
                            OutputItem = HttpClientUtil.Post<SiteItem>(createFolderEndpoint, tenantId, actionToExecute[action]);
                            UpdateOutputItemData();
                            break;

                        case "RenameItem":
                            OutputItem = HttpClientUtil.Patch<SiteItem>(itemEndpoint, tenantId, actionToExecute[action]);
                            UpdateOutputItemData();
                            break;

                        case "DeleteItem":
                            // On a non-success status, the Graph error message is read from the
                            // JSON body and thrown.
                            var response = HttpClientUtil.Delete(itemEndpoint, tenantId);
                            if (!response.IsSuccessStatusCode)
                            {
                                JObject errorResponse = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                                throw new Exception(errorResponse?["error"]?["message"]?.ToString() ?? "Unable to delete item");
                            }
                            break;

                        case "DeleteItemPermanently":
                            // Graph's permanentDelete is a POST with no body.
                            HttpClientUtil.Post<string>(deleteItemPermentlyEndpoint, tenantId);
                            break;

                        case "RestoreItem":
                            // The SharePoint recycle bin restore goes to the site's own REST
                            // endpoint. It uses a certificate token for the admin scope instead of
                            // the service app token of the Graph calls.
                            HttpClientUtil.Post<string>(restoreItemSPOEndpoint, tenantId, actionToExecute[action], null, null, false, new Dictionary<string,object>()
                            {
                                {"Authorization", $"Bearer {ServiceApplicationInfoCache.FetchAccessTokenByCert(tenantId, spoClientContext.AdminSiteFullScope, false)}" },
                                {"Accept", "application/json" }
                            }, true);
                            break;

                        case "MoveItem":
                            OutputItem = HttpClientUtil.Patch<SiteItem>(itemEndpoint, tenantId, actionToExecute[action]);
                            UpdateOutputItemProps();
                            break;

                        case "CopyItem":
                            // Graph copies run asynchronously. The Location header gives a monitor
                            // URL, which is polled every two seconds.
                            var copyResponse = HttpClientUtil.Post(copyItemEndpoint, tenantId, actionToExecute[action]);
                            var monitorUrl = copyResponse.Headers.Location.AbsoluteUri;
                            while (true)
                            {
                                Thread.Sleep(2000);
                                var monitorResponse = HttpClientUtil.Get(monitorUrl, tenantId, headers: new Dictionary<string, object>() {
                                    {"Accept", "application/json" }
                                });
                                JObject monitorResponseResult = JObject.Parse(monitorResponse.Content.ReadAsStringAsync().Result);
                                // "failed" throws the monitor's error message. "completed" fetches
                                // the new item by resourceId from the destination drive. Any
                                // status other than inprogress, notstarted or waiting ends the
                                // polling.
                                if (monitorResponseResult?["status"]?.ToString() == "failed")
                                    throw new Exception(monitorResponseResult?["error"]?["message"]?.ToString());
                                else if (monitorResponseResult?["status"]?.ToString() == "completed")
                                {
                                    OutputItem = HttpClientUtil.Get<SiteItem>(targetLocationHelper.GetDriveEndpoint() + $"/items/{monitorResponseResult["resourceId"]}", tenantId, true);
                                    break;
                                }
                                else if (monitorResponseResult?["status"]?.ToString()?.ToLower() is not ("inprogress" or "notstarted" or "waiting"))
                                    break;
                            }
                            UpdateOutputItemProps();
                            break;

                        case "DownloadItem":
                            var httpResponse = HttpClientUtil.Get(downloadItemEndpoint, tenantId);
                            // AsyncContext.Run blocks until the content stream is available.
                            Stream stream = AsyncContext.Run(() => httpResponse.Content.ReadAsStreamAsync());
                            WriteItemContentToDownloadLocation(stream);
                            break;

                        case "RestoreItemRevert":
                            // Uses the same certificate-token call to the site REST endpoint as
                            // RestoreItem.
                            HttpClientUtil.Post<string>(restoreItemSPOEndpoint, tenantId, actionToExecute[action], null, null, false, new Dictionary<string, object>()
                            {
                                {"Authorization", $"Bearer {ServiceApplicationInfoCache.FetchAccessTokenByCert(tenantId, spoClientContext.AdminSiteFullScope, false)}" },
                                {"Accept", "application/json" }
                            }, true);
                            break;

                        default:
                            break;
                    }
                    // Marks this action's sequence ids as succeeded in the current task context.
                    ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(actionSequenceIdLink[action]);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    // Without a task context, an empty id list is passed instead of the action's
                    // sequence ids.
                    GeneralHelpers.UpdateExectutionError(ex, ManagementTaskContext.GetCurrentContext() != null ? actionSequenceIdLink[action] : new List<string>(), "httprequest");
                    result = false;
                }
            }
            return result;
        }
    }
}
