/*
 * Focused = 1, Others = 2; the default 0 is unnamed.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum InferenceClassification
    {
        Focused = 1,
        Others
    }
}
