/*
 * Carries the result of an upload: the success flag, the folder URL and a link for each file.
 * GetSPOFileInfoList turns these into SPOFileInfo entries with full web locations.
 */
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Notification.Schema;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Operation;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.SharePoint;

namespace Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config;

public class SpoUploaderResponse
{
    public bool IsSuccess { get; set; }
    public string UploadUrl { get; set; } = string.Empty;
    public Dictionary<string, SharingLinkCreationResponse> SharingLinkCreationResponseWithFileName { get; set; } =
        new Dictionary<string, SharingLinkCreationResponse>();
    /// <summary>
    /// Maps each uploaded file name to its sharing link; the first constructor derives it.
    /// </summary>
    public Dictionary<string, string> FileInfos { get; set; } = new Dictionary<string, string>();
    public string SharingLinkPassword { get; set; } = string.Empty;
    public string SharingLinkPasswordHint { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;


    /// <summary>
    /// Parameters left out set UploadUrl and the password fields to null, replacing the
    /// empty-string initializers. Only the sharing-link dictionary falls back to an empty one.
    /// </summary>
    public SpoUploaderResponse(bool success, string statusMessage, string uploadUrl = null,
        Dictionary<string, SharingLinkCreationResponse> sharingLinkCreationResponseWithFileName = null,
        string sharingLinkPassword = null, string sharingLinkPasswordHint = null)
    {
        IsSuccess = success;
        StatusMessage = statusMessage;
        UploadUrl = uploadUrl;
        SharingLinkCreationResponseWithFileName = sharingLinkCreationResponseWithFileName ?? new Dictionary<string, SharingLinkCreationResponse>();
        // Each entry keeps only the Link of its response; a file "a.xlsx" with link L becomes
        // "a.xlsx" mapped to L.
        FileInfos = SharingLinkCreationResponseWithFileName?.ToDictionary(entry => entry.Key, entry => entry.Value.Link)
                    ?? new Dictionary<string, string>();
        SharingLinkPassword = sharingLinkPassword;
        SharingLinkPasswordHint = sharingLinkPasswordHint;
    }

    /// <summary>
    /// Leaves every other member at its initializer, so the dictionaries are empty and the strings
    /// are empty.
    /// </summary>
    public SpoUploaderResponse(bool success)
    {
        IsSuccess = success;
    }

    /// <summary>
    /// Builds one entry per file as "{SiteUrl}/{UploadUrl}/{file name}". GetId must be supplied
    /// whenever tenantId is not 0, because it is then called for every file; with tenantId 0, Id is
    /// empty.
    /// </summary>
    public List<SPOFileInfo> GetSPOFileInfoList(int tenantId = 0,
    System.Func<int, string, string> GetId = null)
    {
    	List<SPOFileInfo> sPOFileInfoList = new List<SPOFileInfo>();
    	foreach(var FileInfo in FileInfos)
    	{
            // Uses the URL of the tenant's site the files went to, or the product site when no
            // tenant is given; throws if no handler is registered.
            var webLocation = $"{(tenantId == 0 ? SpoUploadOperationHandler.GetProductSpoSiteInfo() : SpoUploadOperationHandler.GetSpoSiteInfo(tenantId)).SiteUrl}/{UploadUrl}/{FileInfo.Key}";
    		SPOFileInfo sPOFile = new SPOFileInfo{ Name = FileInfo.Key,
    												SharingLink = FileInfo.Value,
    												WebLocation = webLocation,
                                                    Id = tenantId ==0 ? string.Empty : GetId(tenantId, webLocation),
    												SharingLinkPassword = SharingLinkPassword,
    												SharingLinkPasswordHint = SharingLinkPasswordHint };
    		sPOFileInfoList.Add(sPOFile);
    	}
        return sPOFileInfoList;
    }
}
