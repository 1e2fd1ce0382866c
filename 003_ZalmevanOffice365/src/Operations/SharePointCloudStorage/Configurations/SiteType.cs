/*
 * Site choice with explicit numbers: New 0 is the default, Existing is 1.
 */
namespace Zalmevan.Office365.Operations.SharePointCloudStorage.Configurations
{
    public enum SiteType
    {
        New = 0,
        Existing = 1
    }
}
