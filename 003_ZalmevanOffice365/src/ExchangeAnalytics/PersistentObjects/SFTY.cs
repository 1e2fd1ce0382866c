/*
 * UserImpersonation is implicitly 920; values 921 to 924 are unnamed.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum SFTY
    {
        DomainImpersonation = 919,
        UserImpersonation,
        FirstContactSafetyTip = 925
    }
}
