/*
 * Starts a periodic task by type for a tenant through `TaskManager.Run`, passing the current
 * delegated user's id. Both actions catch and log exceptions. `Init` also logs the result as JSON
 * and reports success as a boolean.
 */
using System;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;

namespace Zalmevan.Office365.Controllers
{
    [Route("office365/sync")]
    [ApiController]
    public class SyncController : ControllerBase
    {
        [AcceptVerbs("GET")]
        [Route("init")]
        public bool Init(string type = "AzureSyncJob", int tenantId = 0)
        {

            try
            {

                // With no query values, type is `AzureSyncJob` and tenant id is 0. Both are
                // forwarded unchanged.
                var result = TaskManager.Run(type, tenantId, DelegationContext.GetCurrentContext().userId);

                Log.Info(result.ToJsonString());

                // True means only that `Run` and the logging returned without throwing. Any
                // exception gives false.
                return true;

            }
            catch (Exception e)
            {
                Log.Exception(e, " ");
            }

            return false;
        }

        [AcceptVerbs("GET")]
        [Route("init1")]
        public void Init1(string type = "AzureSyncJob", int tenantId = 0)
        {

            try
            {
                // Unlike `Init`, nothing is returned, so the caller cannot see whether the run
                // failed.
                var result = TaskManager.Run(type, tenantId, DelegationContext.GetCurrentContext().userId);
            }
            catch (Exception e)
            {
                Log.Exception(e, " ");
            }
        }
    }
}
