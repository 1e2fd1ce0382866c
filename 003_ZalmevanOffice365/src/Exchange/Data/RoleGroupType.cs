/*
 * Implicit values 0 to 2; Standard is the default.
 */
namespace Zalmevan.Office365.Exchange.Data
{
    public enum RoleGroupType
    {
        Standard,
        Linked,
        PartnerLinked
    }
}
