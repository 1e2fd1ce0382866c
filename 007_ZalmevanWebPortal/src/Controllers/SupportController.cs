/*
 * Anonymous-access controller bound to the api/support route, with no actions declared.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Zalmevan.WebPortal.Controllers
{
    [Route("api/support")]
    [ApiController]
    [AllowAnonymous]
    public class SupportController : Controller
    {
    }
}
