/*
 * Subscription billing kind; Purchased is 0, so it is the default.
 */
namespace Zalmevan.Office365.Azure.Msol.Data
{
    public enum SubscriptionType
    {
        Purchased= 0,
        Trial= 1,
        Free = 2
    }
}
