/*
 * Exposes a POST endpoint that turns off concealed-name display in usage reporting for one tenant.
 */
using System;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Reporter.MicrosoftGraph;
using Microsoft.AspNetCore.Mvc;

namespace Zalmevan.Office365.Controllers;

[Route("office365/reports")]
[ApiController]
public class O365ReportsController : ControllerBase
{

    [Microsoft.AspNetCore.Mvc.Route("disableDisplayConcealedNames")]
    [Microsoft.AspNetCore.Mvc.AcceptVerbs("POST")]
    public bool DisableDisplayConcealedNames(int tenantId)
    {
        try
        {
            // A thrown exception is logged and turned into false, so callers see failure the same
            // way as a false result from the call.
            var usageReportingSettings = new UsageReportingSettings(tenantId);
            return usageReportingSettings.DisableDisplayConcealedName();
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
        return false;
    }

}
