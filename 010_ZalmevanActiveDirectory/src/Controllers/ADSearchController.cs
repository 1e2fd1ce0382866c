/*
 * Serves AD user photos under ActiveDirectory/search, one user at a time or in bulk. Both actions
 * pass the ADUsers type and the property names to read (tenant, object GUID, thumbnail columns) to
 * CommonSearchController, which does the lookup.
 */
using System;
using Zalmevan.ProductCore.Essentials.ProductSearch.Controllers;
using Zalmevan.ProductCore.Essentials.Security;
using Microsoft.AspNetCore.Mvc;
using ADUsers = Zalmevan.ActiveDirectory.AD.PersistentObject.ADUsers;

namespace Zalmevan.ActiveDirectory.Controllers
{
    [Route(nameof(ActiveDirectory) + "/search")]
    public class ADSearchController : ControllerBase
    {
        [AcceptVerbs("GET")]
        [Route("getPhoto")]
        [CancelableQuery]
        public object GetPhoto(int tenantId, Guid userGuid)
        {
            // The property names name the tenant filter, the key and the photo column in that
            // order.
            return CommonSearchController.GetPhoto<ADUsers>(tenantId, userGuid, "TenantId", "ObjectGuid", "ThumbnailPhoto");
        }
        
        [AcceptVerbs("POST")]
        [Route("getPhotoBulk")]
        public object GetPhotoBulk([FromBody]CommonSearchController.PhotoBulkRequest dataSource)
        {
            // The bulk form also asks for the 48 and 96 sized thumbnails plus DisplayName and
            // Mail.
            return CommonSearchController.GetPhotoBulk<ADUsers>(dataSource, "TenantId", "ObjectGuid", "ThumbnailPhoto", "ThumbnailPhoto48","ThumbnailPhoto96","DisplayName","Mail");
        }
    }
}
