/*
 * Lists the cached sub-scope entries and updates one of them, delegating both to the static
 * `SubScopeCacheListModel`.
 */
using Zalmevan.ProductCore.Essentials.SubScope;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using System.Collections.Generic;

namespace Zalmevan.Office365.Controllers
{
    [Route("subScope")]
    [ApiController]
    public class SubScopeController : ControllerBase
    {
        [AcceptVerbs("GET")]
        [Route("getSubScopeCacheList")]
        public List<SubScopeCacheObject> GetSubScopeCacheList()
        {
            return SubScopeCacheListModel.GetCacheList();
        }

        [AcceptVerbs("GET", "POST")]
        [Route("updateSubScopeValue")]
        public void UpdateSubScopeValue(string id, string scopeData, [FromBody] SubScopeValueBody updateData)
        {
            // `id` and `scopeData` come from the query string, while the new value comes from the
            // `objValue` property of the JSON body.
            SubScopeCacheListModel.UpdateSubScope(id, scopeData, updateData.objValue);
        }

        /// <summary>
        /// Body model that lets the new value arrive as JSON instead of in the URL.
        /// </summary>
        public class SubScopeValueBody
        {
            public string objValue { get; set; }
        }
    }
}
