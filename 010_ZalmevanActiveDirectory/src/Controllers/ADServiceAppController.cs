/*
 * Exposes a single endpoint, limited by its attribute to super admins, that enables a module for a
 * tenant by casting the number to ADModuleType and returning what AdTenantInfo.EnableModule
 * returns.
 */
using Zalmevan.ProductCore.Essentials.Security;
using Microsoft.AspNetCore.Mvc;

namespace Zalmevan.ActiveDirectory.Controllers
{
    using Zalmevan.ActiveDirectory.Constants;
    using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
    using Zalmevan.Common.Utils;

    [Route("ActiveDirectory/serviceApps")]
    [ApiController]
    public class ADServiceAppController : ControllerBase
    {
        [AllowSuperAdminOnly]
        [AcceptVerbs("GET", "POST")]
        [Route("enableModule")]
        public bool EnableModule(int tenantId, long module)
        {
            // Casting a long to an enum does not check it, so undefined module numbers are passed
            // on unchanged.
            return AdTenantInfo.EnableModule(tenantId, (ADModuleType) module);
        }
    }
}
