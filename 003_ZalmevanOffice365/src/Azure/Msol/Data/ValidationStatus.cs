/*
 * Validation outcome where 0, the default, means no status is available.
 */
namespace Zalmevan.Office365.Azure.Msol.Data
{
    public enum ValidationStatus
    {
        NotAvailable = 0,
        Healthy = 1,
        Error = 2
    }
}
