/*
 * UserSubmissions = 1, SubmissionNotices = 2; 0 is unnamed.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum ReportedEmailType
    {
        UserSubmissions = 1,
        SubmissionNotices
    }
}
