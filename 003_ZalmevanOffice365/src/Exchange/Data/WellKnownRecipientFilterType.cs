/*
 * Explicit values 0 to 3, with Unknown as the default.
 */
namespace Zalmevan.Office365.Exchange.Data
{
    public enum WellKnownRecipientFilterType
    {
        Unknown = 0,
        Custom = 1,
        Precanned = 2,
        Legacy = 3
    }
}
