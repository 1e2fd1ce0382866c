/*
 * Returns cached explorer data: the whole explorerCache, or one explorerLHSCache entry by LHS id.
 */
using Zalmevan.ProductCore.Essentials.Explorer;
using Microsoft.AspNetCore.Mvc;
using System;

namespace Zalmevan.Office365.Controllers;

[Route("api/explorer")]
[ApiController]
public class ExplorerController : ControllerBase
{
    [AcceptVerbs("GET")]
    [Route("getExplorerInfo")]
    public Object GetExplorerInfo()
    {
        return Explorer.explorerCache;
    }

    [AcceptVerbs("GET")]
    [Route("getExplorerLhsInfo")]
    public object GetExplorerLhsInfo(int LhsId)
    {
        // LhsId is used as the cache key without any check.
        return Explorer.explorerLHSCache[LhsId];
    }
}
