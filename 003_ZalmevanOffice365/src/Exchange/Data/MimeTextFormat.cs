/*
 * Explicitly numbered 0 to 6; TextOnly = 0 is what an uninitialized field holds.
 */
namespace Zalmevan.Office365.Exchange.Data
{
    public enum MimeTextFormat
    {
        TextOnly = 0,
        HtmlOnly = 1,
        HtmlAndTextAlternative = 2,
        TextEnrichedOnly = 3,
        TextEnrichedAndTextAlternative = 4,
        BestBodyFormat = 5,
        Tnef = 6
    }
}
