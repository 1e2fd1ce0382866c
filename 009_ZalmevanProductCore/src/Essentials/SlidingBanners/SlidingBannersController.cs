/*
 * Serves the banner cache at api/slidesBanner/getSlidesData for both GET and POST. It uses the
 * current call context's installation product id as the service id and returns null when that id
 * has no cached banners.
 */
using Zalmevan.Common.Extensions;
using Microsoft.AspNetCore.Mvc;

namespace Zalmevan.ProductCore.Essentials.SlidingBanners
{
    [ApiController]
    [Route("api/slidesBanner")]
    public class SlidingBannersController : ControllerBase
    {
        [AcceptVerbs("GET", "POST")]
        [Route("getSlidesData")]
        public object getSlidesData()
        {           
            var serviceID = CallContext.MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId();
            return SlidesCache.GetModifyBannerData(serviceID);
        }
    }
}
