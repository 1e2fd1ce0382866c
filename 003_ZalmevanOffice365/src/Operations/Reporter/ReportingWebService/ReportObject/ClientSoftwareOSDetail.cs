/*
 * Adds nothing to ClientSoftwareDetail; ClientSoftwareOsDetailMap gives it its own table.
 */
namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class ClientSoftwareOSDetail : ClientSoftwareDetail
    {

    }
}
