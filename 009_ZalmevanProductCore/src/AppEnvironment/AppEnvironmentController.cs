/*
 * Exposes anonymous GET endpoints that report environment state: plugin load progress, internet
 * reachability, update resumption, the current action and database progress. Each endpoint takes
 * no input and passes straight through to a static helper, so its result reflects shared process
 * state.
 */
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.ProductAutoUpdate;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.Configurations.Hooks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Zalmevan.ProductCore.DataBase.Pgsql.Backup;
using Zalmevan.ProductCore.DataBase.Pgsql;
using Zalmevan.ProductCore.Filters.Encode;

namespace Zalmevan.ProductCore.AppEnvironment;

[Route("api/appEnvironment")]
[ApiController]
[AllowAnonymous]
[SkipResponseTransform]
public class AppEnvironmentController : ControllerBase
{
    [Route("loadStatus")]
    [AcceptVerbs("GET")]
    [AllowAnonymous]
    public Dictionary<string, dynamic> getLoadStatus()
    {
        return PluginStateController.GetLoadProgress();
    }

    [Route("wwwEnabled")]
    [AcceptVerbs("GET")]
    public bool IsInternetConnectionEnabled()
    {
        return NetworkUtil.CheckForInternetConnection();
    }

    [Route("resumeUpdate")]
    [AcceptVerbs("GET")]
    public bool resumeUpdate()
    {
        return UpdateChecker.Resume();
    }

    [Route("actionInfo")]
    [AcceptVerbs("GET")]
    public dynamic GetActionInfo()
    {
        return ActionInfo.GetRegisteredAction();
    }

    /// <summary>
    /// Clears only the configured action, so a runtime action set through SetRuntimeAction is still
    /// returned by actionInfo.
    /// </summary>
    [Route("resetActionInfo")]
    [AcceptVerbs("GET")]
    public bool Clear()
    {
        ActionInfo.Clear();
        return true;
    }
    
    /// <summary>
    /// Returns null while no PostgreSQL progress tracker is active. Otherwise it combines the
    /// tracker's stage, percentage and completion flag with the registered action's title.
    /// </summary>
    [Route("progressInfo")]
    [AcceptVerbs("GET")]
    public dynamic GetProgressInfo()
    {
        PgsqlProgressTracker tracker = PgSqlMonitor.CurrentProgressTracker;
        if (tracker == null)
            return null;

        var info = new Dictionary<string, dynamic>()
        {
            {"progressTitle", ActionInfo.GetRegisteredAction().Title},
            {"currentStage", tracker.GetCurrentStage()},
            {"progressPercentage", tracker.GetProgressPercentage()},
            {"completionStatus", tracker.IsCompleted}
        };

        return info;
    }
}
