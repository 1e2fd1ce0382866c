/*
 * Account kinds are numbered 0 to 11 in declaration order; only appending keeps existing numbers
 * unchanged.
 */
namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public enum UserType
    {
        Regular,
        Reserved,
        Admin,
        DcAdmin,
        System,
        Application,
        ServicePrincipal,
        CustomPolicy,
        SystemPolicy,
        PartnerTechnician,
        Guest,
        AdminAndGuest
    }
}
