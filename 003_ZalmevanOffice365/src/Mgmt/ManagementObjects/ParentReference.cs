/*
 * Locates a drive item's parent by drive type, drive id, item id, path and site id; SiteItem
 * refers to it.
 */
namespace Zalmevan.Office365.Mgmt.ManagementObjects
{
    public class ParentReference
    {
        public string DriveType { get; set; }
        public string DriveId { get; set; }
        public string Id { get; set; }
        public string Path { get; set; }
        public string SiteId { get; set; }
    }
}
