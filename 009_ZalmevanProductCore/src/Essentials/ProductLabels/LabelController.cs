/*
 * Exposes two GET endpoints under api/label that return label lists from Label's static queries.
 */
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Security;
using Microsoft.AspNetCore.Mvc;

namespace Zalmevan.ProductCore.Essentials.ProductLabels
{
    [ApiController]
    [Route("api/label")]
    public class LabelController : ControllerBase
    {

        [AcceptVerbs("GET")]
        [Route("list/{id}")]
        [CancelableQuery]
        public object GetProductLabels(int id = 0, string searchStr = null)
        {
            // The route id is used as the mask filter, where 0 means no filter. Results are
            // limited to barrier 1 and the request's product.
            return Label.GetModuleLabels(searchStr,id);
        }

        [AcceptVerbs("GET")]
        [Route("barrierSet")]
        [CancelableQuery]
        public object GetLabelsInBarrier(int usageBarrier)
        {
            return Label.GetLabelsInBarrier(usageBarrier);
        }

      
    }
}
