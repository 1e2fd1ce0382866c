/*
 * Adds no members to ClientSoftwareSummary; ClientSoftwareOsSummaryMap gives it its own table.
 */
namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class ClientSoftwareOSSummary : ClientSoftwareSummary
    {
    }
}
