/*
 * NotJunk and Not_Junk are both 2; Phish and Phishing are both 3.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum ReportSumbissionCategory
    {
        Junk = 1,
        NotJunk,
        Phish,
        Not_Junk = 2,
        Phishing = 3,
    }
}
