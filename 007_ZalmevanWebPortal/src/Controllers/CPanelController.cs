/*
 * Shows the control panel view to signed-in users with the dashboard.html path, and redirects
 * everyone else to the login page.
 */
using System.IO;
using static Zalmevan.Configurations.AppHostedEnvironment;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;

namespace Zalmevan.WebPortal.Controllers
{
    [AllowAnonymous]
    public class CPanelController : Controller
    {
        /// <summary>
        /// The path is built once, on first use of the class, so HostEnvironment must already be
        /// set by then.
        /// </summary>
        private static string cpanelFile= Path.Combine(HostEnvironment.ContentRootPath, "wwwroot", "dashboard.html");

        public ActionResult Index()
        {

            var isAuthenticated = HttpContext.User != null && HttpContext.User.Identity.IsAuthenticated;
            if (isAuthenticated)
            {
                ViewBag.file= cpanelFile ;
                return View();
            }

            return RedirectToAction("Index", "Login");
        }
    }
}
