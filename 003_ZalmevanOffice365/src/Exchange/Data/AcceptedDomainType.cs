/*
 * Exchange accepted domain kind; Authoritative is 0 and is the default.
 */
namespace Zalmevan.Office365.Exchange.Data
{
    public enum AcceptedDomainType
    {
        Authoritative=0,
        ExternalRelay=1,
        InternalRelay=2
    }
}
