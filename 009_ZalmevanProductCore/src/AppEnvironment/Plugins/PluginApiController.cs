/*
 * Exposes GET endpoints under api/plugin, each marked AllowLocalhostOnly. They pause, resume or
 * check background jobs through PluginManager, or trigger MaintenanceJob, and return plain strings
 * or a bool.
 */
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Maintenance;
using Zalmevan.ProductCore.Essentials.Security;
using Microsoft.AspNetCore.Mvc;

namespace Zalmevan.ProductCore.AppEnvironment.Plugins
{
    [Route("api/plugin")]
    [ApiController]
    public class PluginApiController : ControllerBase
    {
        [Route("pauseAllBackgroundJobs")]
        [HttpGet]
        [AllowLocalhostOnly]
        public string PauseAllJobs()
        {
            // The pause reason includes the display name of the user in the current delegation
            // context. The returned text only reflects the bool from PluginManager.
            bool paused = PluginManager.PauseAllJobs("The job has been paused by user '" + DelegationContext.GetCurrentContext().user.displayName + "'");
            return paused ? "Paused all the background jobs." : "Failed to pause all the background jobs.";
        }

        [Route("resumeAllBackgroundJobs")]
        [HttpGet]
        [AllowLocalhostOnly]
        public string ResumeAllJobs()
        {
            bool resumed = PluginManager.ResumeAllJobs();
            return resumed ? "Resumed all the background jobs." : "Failed to resume all the background jobs.";
        }

        [Route("checkAllBackgroundJobs")]
        [HttpGet]
        [AllowLocalhostOnly]
        public bool HasRunningJobs()
        {
            return PluginManager.HasRunningJobs();
        }

        [Route("runMaintenanceJobs")]
        [HttpGet]
        [AllowLocalhostOnly]
        public string RunMaintenanceJobs()
        {
            // The success text is returned once ExecuteJob returns; any exception it throws is not
            // caught here.
            MaintenanceJob.ExecuteJob();
            return "Executed Successfully";
        }
    }
}
