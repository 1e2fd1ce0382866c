/*
 * Creates the Essentials add-on license component, named "essentialsAddOn", and keeps it in a
 * static field that EssentialsLicenseComponents reads. Initialize must therefore run before
 * license requirements are defined.
 */
#nullable enable
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Essentials.License;

namespace Zalmevan.ProductCore.Configurations
{
    public class EssentialsLicenseModule
    {
        public static LicenseComponent? EssentialsAddOnPack = null;
        public static string EssentialsAddOnPackName = "essentialsAddOn";
        public static void Initialize()
        {
            EssentialsAddOnPack = new
            (
                EssentialsAddOnPackName,"Essentials Add On Pack", "Tokens","Token",
             LicenseEdition.Premium, "Token", "Tokens", "zmdi-accounts-alt",0
           );
        }
    }
}
