/*
 * Registers the MVC area "office365". A URL such as "office365/Foo/Bar/5" resolves to controller
 * Foo, action Bar, id 5; a missing action defaults to Index, and the id may be left out.
 * Controller lookup is limited to the Zalmevan.Office365.Controllers namespace so that same-named
 * controllers elsewhere do not clash.
 */
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using System.Web.Mvc;

namespace Zalmevan.Office365
{
    public class office365AreaRegistration : AreaRegistration
    {
        public override string AreaName
        {
            get
            {
                return "office365";
            }
        }

        public override void RegisterArea(AreaRegistrationContext context)
        {
            context.MapRoute(
                "office365_default",
                "office365/{controller}/{action}/{id}",
                new { action = "Index", id = UrlParameter.Optional },
                namespaces : new string[] { "Zalmevan.Office365.Controllers" }
            );

            // After the route is mapped, this hands Office365PluginStateController to
            // PluginManager under Plugin.Office365.
            Zalmevan.ProductCore.AppEnvironment.Plugins.PluginManager.Register<Office365PluginStateController>(Plugin.Office365);
        }
    }
}
