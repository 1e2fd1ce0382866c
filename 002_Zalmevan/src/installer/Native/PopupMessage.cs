/*
 * Pairs a message text with a title for a popup and provides one shared instance for a failed
 * plugin download.
 */
namespace installer.Native
{
    public class PopupMessage
    {
        public string Message { get; set; }

        public string Title { get; set; }

        public static PopupMessage DownloadFailed = new()
        {
            Message = "Plugins download failed , may some functionalities won't work. Please contact our support at support@vendor.example.",
            Title = "Download Failed"
        };
    }
}
