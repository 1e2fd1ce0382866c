/*
 * Endpoint under ActiveDirectory/authorize that always answers true whatever id and module are
 * passed, with the response transform skipped.
 */
using Microsoft.AspNetCore.Mvc;
using Zalmevan.ProductCore.Filters.Encode;

namespace Zalmevan.ActiveDirectory.Controllers
{
    [Route("ActiveDirectory/authorize")]
    [ApiController]
    [SkipResponseTransform]
    public class ADAuthorizeController : ControllerBase
    {

        [AcceptVerbs("GET")]
        [Route("getDelegatedAppAuthStatus")]
        public bool GetDelegatedAppAuthStatus(long id, long module)
        {
            return true;
        }
    }
}
