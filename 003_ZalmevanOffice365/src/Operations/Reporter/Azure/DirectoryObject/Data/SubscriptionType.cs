/*
 * Subscription kind; Purchased is 0, so unset values read as Purchased.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    public enum SubscriptionType
    {
        Purchased,
        Trial,
        Free
    }
}
