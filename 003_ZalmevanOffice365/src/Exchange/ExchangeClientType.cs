/*
 * Way of reaching Exchange; Default is 0, then PowerShell 1 and RestAPI 2.
 */
namespace Zalmevan.Office365.Exchange
{
    public enum ExchangeClientType
    {
        Default, PowerShell, RestAPI
    }
}
