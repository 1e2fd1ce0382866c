/*
 * Registers the `office365/spo` route prefix as an API controller that declares no actions.
 */
using Zalmevan.Office365.Mgmt.Functions.SharePoint;
using Zalmevan.Office365.Mgmt.Functions.SharePoint.Settings;
using Zalmevan.Office365.Operations.SharePointCloudStorage;
using Zalmevan.Office365.Operations.SharePointCloudStorage.Configurations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using System.Diagnostics.CodeAnalysis;

namespace Zalmevan.Office365.Controllers
{
    [Route("office365/spo")]
    [ApiController]
    public class SharePointController : ControllerBase
    {

    }
}
