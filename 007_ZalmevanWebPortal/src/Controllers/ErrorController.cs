/*
 * Renders the error page and the fallback for a database error state. Index picks the title and
 * description from the status code or from the caller's text, logs the last unhandled exception if
 * the pipeline recorded one, and shows the view. App serves the main single-page app only when the
 * database has errored, the plugin is initialized and the user is signed in. Otherwise it sends
 * unauthenticated users to the login retry page, or everyone to the app root.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Persistence;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using System;
using System.IO;
using static Zalmevan.Configurations.AppHostedEnvironment;

namespace Zalmevan.WebPortal.Controllers
{
   [AllowAnonymous]
    public class ErrorController : Controller
	{

		public ActionResult Index(string title,string desc, int status=0)
		{
			ViewBag.status = status;
			// Any positive status other than 404, such as 500, gets the Unauthorized Usage text.
			if(status>0){
			    ViewBag.errorCode = status;
			    if (status == 404)
				{
				    ViewBag.title = "Not Found";
				    ViewBag.desc = "The requested resource is not found";
				}
				else
				{
				    ViewBag.title = "Unauthorized Usage";
				    ViewBag.desc = "Access restricted for requested resource";
				}


            }

		    // If either title or desc is null or empty, the status-based text is overwritten and
		    // the error code is cleared. A null value falls back to the default, but an empty
		    // string stays empty.
		    if (title.IsNullOrEmpty() || desc.IsNullOrEmpty())
			{
			    ViewBag.title = title ?? "Unexpected Error!";
			    ViewBag.desc = desc ?? "An error occurred while processing your request. Please mail to <b>{0}</b> to troubleshoot this error.".FormatWith(WebSiteLink.supportEmail);
			    ViewBag.errorCode = null;
			}
			else
			{
			    ViewBag.title = title;
			    ViewBag.desc = desc;
			}

			ViewBag.support = WebSiteLink.supportUrl;
			ViewBag.home = "/";

            ExceptionUtil.JustTry(() =>
            {
                var exceptionFeature = HttpContext.Features.Get<IExceptionHandlerFeature>();
                Log.Error($"server latest error : {exceptionFeature?.Error.ToJsonString(true)}");
            });

            return View();
		}

		public ActionResult App()
		{
			if (DBService.isOnError && Plugin.Office365.IsInitialized("dirRead.info"))
			{
				var isAuthenticated = HttpContext.User != null && HttpContext.User.Identity.IsAuthenticated;
				if (isAuthenticated)
				{
					var mainFile = Path.Combine(HostEnvironment.ContentRootPath, "wwwroot", "index.html");
					ViewBag.file = mainFile;
					return View("../Home/Index");
				}
				else return RedirectToAction("Retry", "Login", new { errorId = (int)Zalmevan.Office365.Operations.Auth.LoginPageRetryEnum.DbError }); ;
			}
			return this.Redirect("/#/");
		}

	}
}
