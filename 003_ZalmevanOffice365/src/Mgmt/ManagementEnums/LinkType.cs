/*
 * Implicit values from None = 0 to AdminDefault = 8; None is the default.
 */
namespace Zalmevan.Office365.Mgmt.ManagementEnums
{
    public enum LinkType
    {
        None = 0,
        View,
        Review,
        Edit,
        Embed,
        BlocksDownload,
        CreateOnly,
        AddressBar,
        AdminDefault
    }
}
