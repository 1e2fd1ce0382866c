/*
 * Carries six string fields about one file: its id, name, location, and a sharing link with that
 * link's password and hint.
 */
namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.SharePoint
{
    public class SPOFileInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string WebLocation { get; set; }
        public string SharingLink { get; set; }
        public string SharingLinkPassword { get; set; }
        public string SharingLinkPasswordHint { get; set; }
    }
}
