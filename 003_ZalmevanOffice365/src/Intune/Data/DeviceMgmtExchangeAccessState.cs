/*
 * none = 0 is the default and is separate from unknown = 1.
 */
namespace Zalmevan.Office365.Intune.Data
{
    public enum DeviceMgmtExchangeAccessState
    {
        none = 0,
        unknown = 1,
        allowed = 2,
        blocked = 3,
        quarantined = 4
    }
}
