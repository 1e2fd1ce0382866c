/*
 * Builds a single AppSettingsConfig describing the Active Directory app and writes it for the
 * current installation product. The configuration covers report, dashboard and management-action
 * config prefixes, the mapping of MSOL user fields to report ids, the dynamic column shown for
 * domain scope, search facets for each search area, tenant display wording, scope-selection
 * tooltips and advanced-reporting labels. A separate empty AppSettingsConfig instance performs the
 * write.
 */
using System.Collections.Generic;
using Zalmevan.ActiveDirectory.Helpers;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Configurations;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.MicroserviceManagement;
using NHibernate;
using static Zalmevan.ProductCore.MicroserviceManagement.AppSettingsConfig;

namespace Zalmevan.ActiveDirectory.Helpers
{
    public class InitializeADSettings
    {
        public static void Initialize()
        {
            // In MsolUserView, several keys share one report id: DisplayName, GivenName, Surname
            // and UPN share MS_USR_DP_NME, HasPhoto and Photo48 share MS_USR_HAP_PHO, and ObejctId
            // and UserId share MS_USR_OBJ_ID. Keys are matched exactly as written. Each facet set
            // filters on productName, category and type. Only
            // CUSTOM_DASHBOARD_REPORTS_SEARCH_FACETS_FOR_DEV admits both External and Internal
            // types; every other set admits only External.
            AppSettingsConfig appSettingsConfig = new AppSettingsConfig
            {
                AppName = "ActiveDirectory",
                DEFAULT_REPORT_ID = 5000000,
                ReportConfigPrefix = "ActiveDirectory/Reports/",
                DashboardConfigPrefix = "ActiveDirectory/Dashboards/",
                ManagementActionConfigPrefix = "ActiveDirectory/ManagementActions/",
                MsolUserView = new Dictionary<string, int>
                {
                    { "Department", (int) MsolUserReports.MS_USR_DEPT},
                    { "DisplayName", (int) MsolUserReports.MS_USR_DP_NME},
                    { "GivenName", (int) MsolUserReports.MS_USR_DP_NME},
                    { "JobTitle", (int) MsolUserReports.MS_USR_JB_TL},
                    { "Mail", (int) MsolUserReports.MS_USR_EML_AD},
                    { "Surname", (int) MsolUserReports.MS_USR_DP_NME},
                    { "UPN", (int) MsolUserReports.MS_USR_DP_NME},
                    { "ObejctId", (int) MsolUserReports.MS_USR_OBJ_ID},
                    { "HasPhoto", (int) MsolUserReports.MS_USR_HAP_PHO},
                    { "Photo48", (int) MsolUserReports.MS_USR_HAP_PHO},
                    { "TenantId", (int) MsolUserReports.MS_USR_TNT_ID},
                    { "UserId", (int) MsolUserReports.MS_USR_OBJ_ID},
                },
                DynamicColumnConfigBasedOnScope = new Dictionary<int, List<DynamicColumnConfig>>
                {
                    {
                        (int)ScopeType.AD_DOMAIN,
                        new List<DynamicColumnConfig>
                                {
                                    new DynamicColumnConfig
                                    {
                                        // This is the same string as TENANT_GLOBAL_IDENTIFIER
                                        // further down, so the domain-scope column refers to the
                                        // tenant id.
                                        globalRef = "activedirectory.tenant:id",
                                        priority = 1,
                                        width = 250
                                    }
                                }

                    }
                },
                PRODUCT_SEARCH_FACETS = new Dictionary<string, List<string>>
                {
                    {"productName", new List<string> {"ActiveDirectory"}},
                    {"category", new List<string> {"Reports", "Dashboards", "ManagementActions", "Settings", "ProductFeature" }},
                    {"type",new List<string> {"External"}}
                },
                PS_SCHEDULE_REPORTS_SEARCH_FACETS = new Dictionary<string, List<string>>
                {
                    {"productName", new List<string> {"ActiveDirectory"}},
                    {"category", new List<string> {"Reports"}},
                    { "type", new List<string> { "External" } }
                },
                PS_NOTIFICATION_SEARCH_FACETS = new Dictionary<string, List<string>>
                {
                    {"productName", new List<string> {"ActiveDirectory"}},
                    {"category", new List<string> {"NotificationProperty"}},
                    { "type", new List<string> { "External" } }
                },
                PS_ACTIONS_SEARCH_FACETS = new Dictionary<string, List<string>>
                {
                    {"productName", new List<string> {"ActiveDirectory"}},
                    {"category", new List<string> {"ManagementActions" }},
                    { "type", new List<string> { "External" } }
                },
                PS_DASHBOARD_SEARCH_FACETS = new Dictionary<string, List<string>>
                {
                    {"productName", new List<string> {"ActiveDirectory"}},
                    {"category", new List<string> {"Dashboards" }},
                    { "type", new List<string> { "External" } }
                },
                CUSTOM_DASHBOARD_REPORTS_SEARCH_FACETS_FOR_DEV = new Dictionary<string, List<string>>
                {
                    {"productName", new List<string> {"ActiveDirectory"}},
                    {"category", new List<string> { "Reports" }},
                    { "type", new List<string> { "External", "Internal"  } }
                },


                DefaultScopeType = (int)ScopeType.AD_DOMAIN,
                IsActiveDirectory = true,
                LicensedUsers =5000005,
                TENANT_GLOBAL_IDENTIFIER = "activedirectory.tenant:id",
                TENANT_DISPLAY_STRING = "Domain",
                TENANT_DISPLAY_NAME = "domain",
                TENANT_DISPLAY_NAME_PLURAL = "domains",
                TENANT_DISPLAY_PLURAL = "Domains",
                UserScopeSelectPreferenceToolTipsCache = new Dictionary<int, string>()
                {
                {(int)Zalmevan.ProductCore.Essentials.Delegation.DynamicScope.UserScopeSelectPreference.SINGLE , "Select single domain"},
                {(int)Zalmevan.ProductCore.Essentials.Delegation.DynamicScope.UserScopeSelectPreference.MULTIPLE , "Select multiple domains"},
                {(int)Zalmevan.ProductCore.Essentials.Delegation.DynamicScope.UserScopeSelectPreference.DEFAULT , "Select all domains"}
                },
                SearchPaneName= "Active Directory",
                SearchPaneToolTip= "Shows Reports and Audit Reports on various Active Directory services such as User, Group, Computer, etc.",
                SearchPaneDashboardToolTip= "Shows Dashboards tailor-made by ZalmeVan based on your Active Directory domain data.",
                TenantOverviewId= (int)ActiveDirTenantsReports.DOMAIN_OVERVIEW,
                AdvancedReportingToolTip= "Indicates if the domain is set up for 'Insights' to view reports or 'Management' to perform actions. ",
                LicensedUsersToolTip= "Enabled users refer to the users enabled in Active Directory.",
                LicensedUsersHeading= "Enabled Users",
                AdvancedReportingString= "Capability ",
                AdvancedReportingButtonName= "Enable Now",
                AdvancedReportingButtonValue= "Management"
            };
            // The writer starts empty; the configuration it writes is the appSettingsConfig built
            // above, passed as an argument.
            AppSettingsConfig appConfigWriter = new AppSettingsConfig();
            int productId;
            // This lookup has no try/catch, so a failure here propagates to the caller and nothing
            // is written.
            productId = MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId();
            // The configuration is stored under the current or default installation product id.
            appConfigWriter.SetAppConfigData(appSettingsConfig, productId);
        }
    }
}
