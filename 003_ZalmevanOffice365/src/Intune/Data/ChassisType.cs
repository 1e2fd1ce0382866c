/*
 * Explicit values 0 to 8; unknown = 0 is what an uninitialized field holds.
 */
namespace Zalmevan.Office365.Intune.Data
{
    public enum ChassisType
    {
        unknown = 0,
        desktop = 1,
        laptop = 2,
        worksWorkstation = 3,
        enterpriseServer = 4,
        phone = 5,
        tablet = 6,
        mobileOther = 7,
        mobileUnknown = 8
    }
}
