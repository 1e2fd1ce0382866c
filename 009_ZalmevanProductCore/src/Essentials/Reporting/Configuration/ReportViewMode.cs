namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    /// <summary>
    /// How a report is shown, stored as an int in ReportDetails.reportViewMode and passed on to the headless
    /// export as the "reportViewMode" query value. No file of this source names a member: the web client reads
    /// the values from the static data (api/staticData).
    /// </summary>
    public enum ReportViewMode
    {
    }
}
