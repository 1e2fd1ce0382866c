/*
 * Exposes one endpoint that checks a shared mailbox email for a given user tenant through
 * `SharedMailboxSettings.CheckSharedMailboxValidation` and returns its `ApiResponse` unchanged.
 */
using Zalmevan.Configurations.Entities;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Newtonsoft.Json.Linq;
using System.Diagnostics.CodeAnalysis;


namespace Zalmevan.Office365.Controllers
{
    [Route("office365/sharedmbx")]
    [ApiController]
    public class SharedMailboxController : ControllerBase
    {
        [AcceptVerbs("GET")]
        [Route("validateSharedMailbox")]
        public ApiResponse ValidateSharedMailbox(string sharedMailboxEmail, int userTenantId, bool enableAdvancedReporting = false)
        {
            // `enableAdvancedReporting` defaults to false when it is left out, and is forwarded so
            // that the check can take advanced reporting into account.
            var response = SharedMailboxSettings.CheckSharedMailboxValidation(sharedMailboxEmail, userTenantId, enableAdvancedReporting);
            return response;
        }
    }
}
