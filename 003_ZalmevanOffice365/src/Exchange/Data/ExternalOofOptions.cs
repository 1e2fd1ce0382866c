/*
 * Out-of-office audience option: internal only (0) or also external (1).
 */
namespace Zalmevan.Office365.Exchange.Data
{
    public enum ExternalOofOptions
    {
        InternalOnly,
        External
    }
}
