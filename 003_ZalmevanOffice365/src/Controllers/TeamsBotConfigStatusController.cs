/*
 * Read-only endpoints for Teams bot configuration: basic bot details, the config status of all
 * tenants, or the status of one tenant.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Zalmevan.Office365.Operations.TeamsBot.Config;

namespace Zalmevan.Office365.Controllers
{
    [Route("office365/teamsbotConfigStatus")]
    [ApiController]
    public class TeamsBotConfigStatusController : ControllerBase
    {
        [AcceptVerbs("GET")]
        [Route("getBasicBotConfigDetails")]
        public dynamic GetBasicBotConfigDetails()
        {
            // Takes no tenant id; the result comes straight from `BotConfigDetails`.
            return BotConfigDetails.GetBasicBotConfigDetails();
        }

        [AcceptVerbs("GET")]
        [Route("getAllBotTenantConfigStatus")]
        public dynamic GetAllBotTenantConfigStatus()
        {
            // Returns every tenant's status in one response.
            return BotTenantConfigStatus.GetAll();
        }
        
        [AcceptVerbs("GET")]
        [Route("getBotTenantConfigStatus")]
        public dynamic GetBotTenantConfigStatus(int tenantId)
        {
            // The tenant id is forwarded unchanged, with no special handling for 0.
            return BotTenantConfigStatus.Get(tenantId);
        }
    }
}
