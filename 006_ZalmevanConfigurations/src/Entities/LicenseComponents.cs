/*
 * Holds per-pack purchase counts for a license and derives from them the licensed user count, the
 * admin and tenant counts, and whether a users pack was bought. PurchaseUnits.GetFromExistingLCs
 * fills an instance from LicenseDetails.licenseComponents and uses these helpers to choose an
 * edition. AllPacksEmptyHash gives display defaults for a license with no counts.
 */
using System.Collections.Generic;
using NHibernate.Mapping.ByCode.Impl;
using Newtonsoft.Json;

namespace Zalmevan.Configurations.Entities
{
    public class LicenseComponents
    {
        public static string PRO_PACK_GROUP_NAME = "proPackGroup";
        public static string SUFFIX_BASIC_EDITION_DISPLAY = "Basic";
        public static LicensePack AdminPack = new LicensePack("adminPack");
        public static LicensePack ReportPack = new LicensePack("reportPack");
        public static LicensePack AuditPack = new LicensePack("auditPack");
        public static LicensePack TenantPack = new LicensePack("tenantPack");
        public static LicensePack AddOnPack = new LicensePack("addOnPack");

        public static LicensePack AdminPackPro = new LicensePack("adminPackPro");
        public static LicensePack ReportPackPro = new LicensePack("reportPackPro");
        public static LicensePack AuditPackPro = new LicensePack("auditPackPro");
        public static LicensePack TenantPackPro = new LicensePack("tenantPackPro");
        public static LicensePack ProPack = new LicensePack("proPack");
        public static LicensePack AddOnPackPro = new LicensePack("addOnPackPro");

        public int adminPack { get; set; }
        public int reportPack { get; set; }
        public int auditPack { get; set; }
        public int tenantPack { get; set; }

        public int adminPackPro { get; set; }
        public int reportPackPro { get; set; }
        public int auditPackPro { get; set; }
        public int tenantPackPro { get; set; }

        public int addOnPack { get; set; }

        /// <summary>
        /// Returns the first positive count in the order reportPack, reportPackPro, auditPack,
        /// auditPackPro, so a report count wins over an audit one; e.g. reportPack 0, reportPackPro
        /// 0, auditPack 50 gives 50, and all zero gives 0.
        /// </summary>
        public int GetLicensedUsersCount()
        { 
            if (reportPack > 0) return reportPack; 
            else if (reportPackPro > 0) return reportPackPro;
            else if (auditPack > 0) return auditPack;
            else if (auditPackPro > 0) return auditPackPro;
            else return 0;
        }

        /// <summary>
        /// Falls back to 1, not 0, when neither admin count is positive, matching the count of 1 in
        /// AllPacksEmptyHash; e.g. adminPack 0 and adminPackPro 3 gives 3.
        /// </summary>
        public int GetAdminPackCount()
        {
            return adminPack > 0 ? adminPack : adminPackPro > 0 ? adminPackPro : 1;
        }
        
        public int GetTenantPackCount()
        {
            return tenantPack > 0 ? tenantPack : tenantPackPro > 0 ? tenantPackPro : 1;
        }

        public bool IsLicensedUsersPackPurchased()
        {
            return reportPack > 0 || auditPack > 0 || reportPackPro > 0 || auditPackPro > 0;
        }

        /// <summary>
        /// Any Pro report or audit count makes this false; otherwise it is true whenever the report
        /// and audit counts differ, e.g. 100 and 0 gives true, while 100 and 100 or 0 and 0 gives
        /// false.
        /// </summary>
        public bool IsSinglePackPurchased()
        {
            if ((reportPackPro > 0) || (auditPackPro > 0)) 
                return false;
            
            return reportPack != auditPack;
        }

        /// <summary>
        /// Default display rows keyed by pack: user packs start at 0 and admin and tenant packs at
        /// 1, the same fallbacks the count getters use.
        /// </summary>
        public static Dictionary<string, Dictionary<string, object>> AllPacksEmptyHash = new Dictionary<string, Dictionary<string, object>>
        {
            { "reportPack", new Dictionary<string, object>{ ["packName"] = "Report Pack", ["count"] = 0, ["text"] = "Licensed Users" }},
            { "auditPack", new Dictionary<string, object> { ["packName"] = "Audit Pack", ["count"] = 0, ["text"] = "Licensed Users" } },
            { "adminPack", new Dictionary<string, object> { ["packName"] = "Admin Pack", ["count"] = 1, ["text"] = "Product Admins" } },
            { "tenantPack", new Dictionary<string, object> { ["packName"] = "Tenant Pack", ["count"] = 1, ["text"] = "Tenants" } }
        };

    }
}
