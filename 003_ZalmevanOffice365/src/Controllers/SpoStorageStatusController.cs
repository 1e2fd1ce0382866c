/*
 * Reports SharePoint storage status: the stored storage info for a tenant, and the upload log of
 * one file-upload task execution.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Zalmevan.Office365.Operations.SharePointCloudStorage;
using Zalmevan.ProductCore.Essentials.CloudStorage;

namespace Zalmevan.Office365.Controllers
{
    [Route("office365/spoStorageStatus")]
    [ApiController]
    public class SpoStorageStatusController : ControllerBase
    {
        [AcceptVerbs("GET")]
        [Route("getSpoStorageInfo")]
        public dynamic GetSpoStorageInfo(int tenantId = 0)
        {
            // An omitted tenant id becomes 0 and is swapped for the product-level storage site id,
            // the same fallback the setup controller uses.
            tenantId = tenantId == 0 ? SpoStorageHelper.GetProductLevelSiteCloudStorageId() : tenantId;
            return SpoStorageHelper.GetSpoStorageInfo(tenantId);
        }

        [AcceptVerbs("GET")]
        [Route("getSpoFileUploadTaskHistory")]
        public dynamic GetSpoFileUploadTaskHistory(long taskExecutionId)
        {
            // The platform is fixed to SharePoint, so only SharePoint upload logs are looked up
            // for the given execution id.
            return FileUploaderExecutionLog.Get(taskExecutionId, CloudPlatform.SharePoint);
        }
    }
}
