/*
 * Defines the product's license components as static fields that stay null until Initialize runs.
 * Per-user packs and their Pro editions share one constructor overload, with each Pro pack listing
 * the name of its base pack. Insights and Management use an overload that takes a PackCapability.
 */
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Essentials.License;
using System.Collections.Generic;

namespace Zalmevan.Office365.Configurations
{
    public class O365LicenseModule
    {
        //per user based
        public static LicenseComponent ReportPack = null;
        public static LicenseComponent AuditPack = null;
        public static LicenseComponent AddOnPack = null;

        public static LicenseComponent FeaturePack = null;

        //Pro Packs
        public static LicenseComponent ReportPackPro = null;
        public static LicenseComponent AuditPackPro = null;
        public static LicenseComponent AddOnPackPro = null;

        /// <summary>
        /// These names are passed as the first argument to each component, and the Pro constructors
        /// also reference the base names in their lists.
        /// </summary>
        public static string ReportPackName = "reportPack";
        public static string AuditPackName = "auditPack";
        public static string AddOnPackName = "addOnPack";

        public static string ReportPackProName = "reportPackPro";
        public static string AuditPackProName = "auditPackPro";
        public static string AddOnPackProName = "o365AddOnPackPro";

        /// <summary>
        /// Calling this again replaces every component with a new instance. All static field
        /// initializers, including InsightPackName and ManagementPackName declared after this
        /// method, run before it is first called, so those names are already set here.
        /// </summary>
        public static void Initialize()
        {
            ReportPack = new LicenseComponent(ReportPackName, "Report Pack", "Licensed Users", "Licensed User", LicenseEdition.Enterprise, "User", "Users", "zmdi-file-text");
            AuditPack = new LicenseComponent(AuditPackName, "Audit Pack", "Licensed Users", "Licensed User", LicenseEdition.Enterprise, "User", "Users", "zmdi-search-in-file");
            // The add-on components pass 1 where the per-user packs omit that value or pass 0.
            AddOnPack = new LicenseComponent(AddOnPackName, "Add-on Pack", "Tokens", "Token", LicenseEdition.Enterprise, "Token", "Tokens", "zmdi-accounts-alt", 1);

            // FeaturePack's name is a literal with no matching name field, and several display
            // arguments are empty.
            FeaturePack = new LicenseComponent("featurePack", "Features Pack", "Features", "", LicenseEdition.Enterprise, "", "", "");

            //Pro license
            ReportPackPro = new LicenseComponent(ReportPackProName, "Report Pack Pro", "Licensed Users", "Licensed User", LicenseEdition.PRO, "User", "Users", "zmdi-file-text", 0, new List<string>() { ReportPackName });
            AuditPackPro = new LicenseComponent(AuditPackProName, "Audit Pack Pro", "Licensed Users", "Licensed User", LicenseEdition.PRO, "User", "Users", "zmdi-search-in-file", 0, new List<string>() { AuditPackName });
            AddOnPackPro = new LicenseComponent(AddOnPackProName, "Add-on Pack Pro", "Tokens", "Token", LicenseEdition.PRO, "Token", "Tokens", "zmdi-accounts-alt", 1, new List<string>() { AddOnPackName });

            //subscription based license
            InsightsPack = new LicenseComponent(InsightPackName, "Insights", PackCapability.Report, "users", "Licensed Users", false);
            ManagementPack = new LicenseComponent(ManagementPackName, "Management", PackCapability.Action, "users", "Licensed Users", false);
        }


        //Subscription based license
        public static LicenseComponent InsightsPack = null;

        public static string InsightPackName = "discover";

        public static LicenseComponent ManagementPack = null;

        public static string ManagementPackName = "manage";
    }
}
