/*
 * Receives change-notification webhook calls on web/notification/Collect. It answers a
 * validationToken request by echoing the token. Otherwise it reads the JSON body into a
 * ChangeNotificationCollection and stores each notification whose tenant GUID is known to
 * ScopeInfoCache, after setting its tenantId.
 */
using System.IO;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.ChangeNotificationInstance.Data;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Text;

namespace Zalmevan.Office365.ChangeNotificationInstance.Controllers
{
    [Route("web/notification")]
    [ApiController]
    public class WebhookNotificationController : ControllerBase
    {
        [AcceptVerbs("GET", "POST")]
        [Route("Collect")]
        public string Collect()
        {
            // When the query string holds validationToken, its value is returned unchanged and the
            // body is not read.
            if (ObjectUtil.GetAsString(HttpContext.Request.QueryString, "validationToken") != null) return ObjectUtil.GetAsString(HttpContext.Request.QueryString, "validationToken");
            try
            {
                var strNotificationData = string.Empty;
                using (MemoryStream memStream = new MemoryStream())
                {
                    // Blocks on the asynchronous copy because the action is synchronous.
                    Request.Body.CopyToAsync(memStream).Wait();
                    strNotificationData = Encoding.UTF8.GetString(memStream.ToArray());
                }

                var notificationCollection = JsonConvert.DeserializeObject<ChangeNotificationCollection>(strNotificationData);

                if (notificationCollection != null && notificationCollection.value.Any(x => x.tenantId != null || true))
                {
                    foreach (var changeNotification in notificationCollection.value)
                    {
                        // A null tenantGuid is treated as Guid.Empty. Notifications for unknown
                        // tenants are dropped without logging.
                        if (ScopeInfoCache<TenantInfo>.HasScopeGuid(changeNotification.tenantGuid ?? Guid.Empty))
                        {
                            var tenantInfo = ScopeInfoCache<TenantInfo>.Get(changeNotification.tenantGuid ?? Guid.Empty);
                            // tenantId is always replaced with the cached TenantInfo value before
                            // insert.
                            changeNotification.tenantId = tenantInfo.TenantId;
                            DBService.Insert(changeNotification);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            // OK is returned even after an exception, so the caller always sees success.
            return "OK";
        }
    }
}
