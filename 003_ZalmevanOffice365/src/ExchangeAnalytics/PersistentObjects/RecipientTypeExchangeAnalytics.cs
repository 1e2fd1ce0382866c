/*
 * Values 1 and 4 match UserMailbox and SharedMailbox in RecipientTypeDetails.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum RecipientTypeExchangeAnalytics
    {
        UserMailbox = 1,
        SharedMailbox = 4
    }
}
