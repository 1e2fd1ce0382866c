/*
 * Carries the outcome of creating one sharing link; Link and StatusMessage default to empty
 * strings.
 */
namespace Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config;

public class SharingLinkCreationResponse
{
    public bool IsSuccess { get; set; } 
    public string Link { get; set; }= string.Empty;
        public string StatusMessage { get; set; } = string.Empty;

        public SharingLinkCreationResponse() { }
        public SharingLinkCreationResponse(bool isSuccess, string link,string statusMessage)
        {
         IsSuccess=isSuccess;
        Link=link;
        StatusMessage = statusMessage;
        }
}
