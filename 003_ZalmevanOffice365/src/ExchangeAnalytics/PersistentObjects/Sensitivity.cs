/*
 * The implicit values are 1 to 4, and each capitalized member repeats one of them, e.g.
 * Confidential = 2 equals personal.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum Sensitivity
    {
        normal = 1,
        personal,
        Private,
        confidential,
        Confidential = 2,
        Normal = 3,
        Personal = 4,
    }
}
