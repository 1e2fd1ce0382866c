/*
 * Holds read-only product name strings and one service id. Because they are static readonly fields
 * rather than const, they cannot serve as switch case labels or attribute arguments.
 */
namespace Zalmevan.Configurations
{
    public static class ProductNameConstants
    {
        public readonly static string ProductNameCommon = "ZalmevanPortalData";
        public readonly static string ProductNameActiveDirectory = "ActiveDirectory";
        public readonly static string ProductNameAD = "ad";
        public readonly static string ProductNameOffice365 = "office365";
        public readonly static string ProductNameO365 = "O365";
        public readonly static int ProductEssentialsId = 1; // service id of the O365 product (GlobalProductItems.GetAppName(1))
    }
}
