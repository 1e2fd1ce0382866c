/*
 * Defines the Active Directory license packs and their pack-name strings. The pack fields stay
 * null until Initialize builds them, and ADLicenseComponents.DefineLicenseRequirement then reads
 * them. There are four Standard packs, each with a Pro counterpart, plus three capability-based
 * Insights packs (Report, Audit, Management) created with a different constructor. Each Pro pack
 * is given a one-item list naming its Standard pack.
 */
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.Configurations.Entities;

namespace Zalmevan.ActiveDirectory.Configurations
{
    public class ADLicenseModule
    {
        public static LicenseComponent ReportPack = null;
        public static LicenseComponent AuditPack = null;
        public static LicenseComponent TenantPack = null;
        public static LicenseComponent AddOnPack = null;

        public static LicenseComponent ReportPackPro = null;
        public static LicenseComponent AuditPackPro = null;
        public static LicenseComponent TenantPackPro = null;
        public static LicenseComponent AddOnPackPro = null;

        /// <summary>
        /// These names are the keys passed to the constructors below.
        /// ADLicenseComponents.onTrialActivate matches incoming pack names against the packName of
        /// the Insights packs built from them.
        /// </summary>
        public static string ReportPackName = "reportPack";
        public static string AuditPackName = "auditPack";
        public static string TenantPackName = "tenantPack";
        public static string AddOnPackName = "addOnPack";

        public static string ReportPackProName = "reportPackPro";
        public static string AuditPackProName = "auditPackPro";
        public static string TenantPackProName = "tenantPackPro";
        public static string AddOnPackProName = "addOnPackPro";

        public static LicenseComponent InsightsReportPack = null;
        public static LicenseComponent InsightsAuditPack = null;
        public static LicenseComponent ManagementPack = null;

        public static string InsightsReportPackName = "report";
        public static string InsightsAuditPackName = "audit";
        public static string ManagementPackName = "manage";

        /// <summary>
        /// Builds new instances on every call. Components that already copied the old instances
        /// keep those until they copy again.
        /// </summary>
        public static void Initialize()
        {
            // The two user-counted packs pass 0 as the last constructor argument, while the Tenant
            // and Add-on packs pass 1.
            ReportPack = new LicenseComponent(ReportPackName, "Report Pack Standard",
                                   "Licensed Users", "Licensed User",
                                   LicenseEdition.Standard, "User", "Users", "zmdi-file-text", 0);

            AuditPack = new LicenseComponent(AuditPackName, "Audit Pack Standard",
                                   "Licensed Users", "Licensed User",
                                   LicenseEdition.Standard, "User", "Users", "zmdi-search-in-file", 0);

            TenantPack = new LicenseComponent(TenantPackName, "Tenant Pack Standard",
                                   "Tenants", "Tenant",
                                   LicenseEdition.Standard, "Tenant", "Tenants", "zmdi-globe-alt", 1);

            AddOnPack = new LicenseComponent(AddOnPackName, "Add-on Pack",
                                    "Tokens", "Token",
                                    LicenseEdition.Standard, "Token", "Tokens", "zmdi-accounts-alt", 1);

            // The trailing list names the Standard pack that goes with this Pro pack.
            ReportPackPro = new LicenseComponent(ReportPackProName, "Report Pack Pro",
                                  "Licensed Users", "Licensed User",
                                  LicenseEdition.Pro, "User", "Users", "zmdi-file-text", 0, new List<string> { ReportPackName });

            AuditPackPro = new LicenseComponent(AuditPackProName, "Audit Pack Pro",
                                    "Licensed Users", "Licensed User",
                                    LicenseEdition.Pro, "User", "Users", "zmdi-search-in-file", 0, new List<string> { AuditPackName });

            TenantPackPro = new LicenseComponent(TenantPackProName, "Tenant Pack Pro",
                                    "Tenants", "Tenant",
                                    LicenseEdition.Pro, "Tenant", "Tenants", "zmdi-globe-alt", 1, new List<string> { TenantPackName });

            AddOnPackPro = new LicenseComponent(AddOnPackProName, "Add-on Pack Pro",
                                    "Tokens", "Token",
                                    LicenseEdition.Pro, "Token", "Tokens", "zmdi-accounts-alt", 1, new List<string> { AddOnPackName });

            // The Insights packs take a capability and count "users", labelled "Enabled Users".
            // Only the Report pack passes true as the final flag.
            InsightsReportPack = new LicenseComponent(InsightsReportPackName, "Report",
                PackCapability.Report, "users", "Enabled Users", true);

            InsightsAuditPack = new LicenseComponent(InsightsAuditPackName, "Audit",
                PackCapability.Audit, "users", "Enabled Users", false);

            ManagementPack = new LicenseComponent(ManagementPackName, "Management",
                PackCapability.Management, "users", "Enabled Users", false);
        }
    }
}
