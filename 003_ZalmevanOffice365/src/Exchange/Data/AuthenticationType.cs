/*
 * Exchange authentication kind; Managed is 0 and the default, Federated is 1.
 */
namespace Zalmevan.Office365.Exchange.Data
{
    public enum AuthenticationType
    {
        Managed,
        Federated
    }
}
