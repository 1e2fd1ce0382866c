/*
 * Device join kind; NotAvailable is 0 and so is the default value.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    public enum DeviceJoinType
    {
        NotAvailable,
        Workplace,
        AzureAd,
        ServerAd
    }
}
