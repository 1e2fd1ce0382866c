/*
 * Serves user photos for the Office 365 search pages by handing fixed `User` property names to the
 * shared generic helpers in `CommonSearchController`. `GetPhoto` returns one user's photo, picked
 * by tenant id and object GUID. `GetPhotoBulk` handles a posted batch request. The controller
 * keeps no state, so each request only chooses which fields the helper reads.
 */
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.Essentials.ProductSearch.Controllers;
using Zalmevan.ProductCore.Essentials.Security;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Newtonsoft.Json;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;

namespace Zalmevan.Office365.Controllers
{
    [Route("office365/search")]
    [ApiController]
    public class SearchController : ControllerBase
    {
        [AcceptVerbs("GET")]
        [Route("getPhoto")]
        [CancelableQuery]
        public dynamic GetPhoto(int tenantId, Guid userGuid)
        {
            // These three names are passed to `GetPhoto<User>` in this order: tenant field,
            // object-id field, photo field. The single-photo call reads the 96-size field
            // `photo96`.
            var userPropertyTenantIdField = "tenantId";
            var userPropertyObjectIdField = "objectId";
            var userPropertyPhotoField = "photo96";

            return CommonSearchController.GetPhoto<User>(tenantId, userGuid, userPropertyTenantIdField, userPropertyObjectIdField, userPropertyPhotoField);
        }

        [AcceptVerbs("POST")]
        [Route("getPhotoBulk")]
        public dynamic GetPhotoBulk([FromBody] CommonSearchController.PhotoBulkRequest dataSource)
        {
            // The bulk call also names the has-photo flag, the 48-size photo, the 96-size tile,
            // the display name and the mail field, so the helper can fill in more than the image
            // for each entry.
            var userPropertyTenantIdField = "tenantId";
            var userPropertyObjectIdField = "objectId";
            var userPropertyHasPhotoField = "hasPhoto";
            var userPropertyPhotoUriField = "photo48";
            var userPropertyTile96Field = "photo96";
            var userPropertyDisplayNameField = "displayName";
            var userPropertyEmailField = "mail";


            // The argument order must match the helper's parameters. Swapping two of these strings
            // would make the helper read the wrong `User` property without any compile error.
            return CommonSearchController.GetPhotoBulk<User>(dataSource, userPropertyTenantIdField, userPropertyObjectIdField,
                userPropertyHasPhotoField, userPropertyPhotoUriField, userPropertyTile96Field, userPropertyDisplayNameField, userPropertyEmailField);
        }
    }
}
