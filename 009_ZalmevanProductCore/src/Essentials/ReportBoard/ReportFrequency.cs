namespace Zalmevan.ProductCore.Essentials.ReportBoard
{
    public enum ReportFrequency
    {
        Daily_Report,
        Weekly_Report,
        Monthly_Any,
        Share_report_as_email
    }
}
