/*
 * Reports, for GET or POST, whether setup has finished by checking whether the first tenant's name
 * can be read; a null name or any logged exception yields false.
 */
using System;
using Zalmevan.Common.Utils;
using Microsoft.AspNetCore.Mvc;

namespace Zalmevan.ActiveDirectory.Controllers
{
    [Route("ActiveDirectory/init")]
    public class InitActiveDirectoryController : ControllerBase
    {
        [AcceptVerbs("POST","GET")]
        [Route("hasSetupFinished")]
        public bool hasSetupFinished()
        {
            try
            {
                if (Operations.Setup.Tenant.AdTenantInfo.GetTenantName(Operations.Setup.Tenant.AdTenantInfo.FirstTenantId, true) == null) return false;
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
    }
}
