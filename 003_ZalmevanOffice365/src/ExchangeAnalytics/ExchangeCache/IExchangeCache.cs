/*
 * Implementers expose a settable string id, declared with an explicit public modifier.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.ExchangeCache
{
    public interface IExchangeCache
    {
        public string id { get; set; }
    }
}
