/*
 * Whether a SKU targets users or the company; 0 is NotAvailable.
 */
namespace Zalmevan.Office365.Azure.Msol.Data
{
    public enum SkuTargetClass
    {
        NotAvailable = 0,
        User = 1,
        Company = 2
    }
}
