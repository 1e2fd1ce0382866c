/*
 * Numbered implicitly from BULK = 1 to BIMP = 16; reordering the members changes every later
 * number.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum CAT
    {
        BULK = 1,
        DIMP,
        GIMP,
        HPHSH,
        HSPM,
        MALW,
        PHSH,
        SPM,
        SPOOF,
        UIMP,
        AMP,
        SAP,
        FTBP,
        OSPM,
        INTOS,
        BIMP
    }
}
