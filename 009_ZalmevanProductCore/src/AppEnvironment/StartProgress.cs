/*
 * Describes the product-start action to the action registry and reports whether it is configured.
 * isConfigured is static, so every instance reports the value last set by Configure. Configure
 * leaves that value unchanged during initial setup.
 */
using Zalmevan.Common;

namespace Zalmevan.ProductCore.AppEnvironment
{
    public class StartProgress : IActionRegistry
    {
        private static bool isConfigured = false;

        public ActionInfo GetActionInfo()
        {
            ActionInfo actionInfo = new ActionInfo
            {
                Name = "Product Start",
                Title = "We are Starting  the Product",
                action = ConfiguredAction.ProductStart,
                Description = "performing patch work",
                HasProgress = false
            };
            return actionInfo;
        }

        public static void Configure(bool value)
        {
            if (ProductBase.IsInitialSetup())
                return;
            isConfigured = value;
        }

        public bool IsConfigured()
        {
            return isConfigured;
        }
    }
}
