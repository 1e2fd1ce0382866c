/*
 * Builds the Office 365 product's application settings in a single object initializer and
 * registers them for the installation product taken from the current call context. The config
 * holds display strings and tooltips, search-facet filters for each catalog area, path prefixes
 * for reports, dashboards and management actions, and lookup tables that pair names with integers.
 * Initialize takes no arguments and keeps no state of its own. Its only output is the
 * SetAppConfigData call at the end.
 */
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.MicroserviceManagement;
using System.Collections.Generic;

namespace Zalmevan.Office365.Helpers
{
    public class InitializeO365Settings
    {
        public static void Initialize()
        {
            // All the facet dictionaries share productName O365 and type External and differ only
            // in their category lists. The exception is the developer custom-dashboard one, which
            // also admits Internal. In the tooltip cache, keys 1, 2 and 0 hold the texts for
            // choosing one tenant, several tenants or all tenants.
            var activeProductConfig = new AppSettingsConfig
            {
                AppName = "office365",
                DEFAULT_REPORT_ID = 1,
                ReportConfigPrefix = "O365/Reports/",
                DashboardConfigPrefix = "O365/Dashboards/",
                ManagementActionConfigPrefix = "O365/ManagementActions/",
                MsolUserView = new Dictionary<string, int> {
                    { "Department", 7 },
                    { "DisplayName", 9 },
                    { "GivenName", 11 },
                    { "JobTitle", 13 },
                    { "Mail", 15 },
                    { "Surname", 31 },
                    { "UPN", 34 },
                    { "ObejctId", 41 },
                    { "HasPhoto", 60 },
                    { "Photo48", 61 },
                    { "TenantId", 132 },
                    { "UserId", 41 },
                },
                DynamicColumnConfigBasedOnScope = new Dictionary<int, List<AppSettingsConfig.DynamicColumnConfig>>
                {
                    {
                        1, new List<AppSettingsConfig.DynamicColumnConfig>
                        {
                            new AppSettingsConfig.DynamicColumnConfig {
                                // This globalRef is the same string as TENANT_GLOBAL_IDENTIFIER
                                // below. Its list sits under key 1, the same value as
                                // DefaultScopeType, so the default scope gets one tenant-id column
                                // of width 250 at priority 1.
                                globalRef = "o365.tenant:id",
                                priority = 1,
                                width = 250
                            }
                        }
                    }
                },
                PRODUCT_SEARCH_FACETS = new Dictionary<string, List<string>>
                {
                    { "productName", new List<string>{ "O365"}},
                    { "category", new List<string>{ "Reports", "Dashboards", "ManagementActions", "Settings", "ProductFeature" }},
                    { "type", new List<string>{ "External" }}
                },
                PS_SCHEDULE_REPORTS_SEARCH_FACETS = new Dictionary<string, List<string>>
                {
                    { "productName", new List<string>{ "O365"}},
                    { "category", new List<string>{ "Reports" }},
                    { "type", new List<string>{ "External" }}
                },
                PS_NOTIFICATION_SEARCH_FACETS = new Dictionary<string, List<string>>
                {
                    { "productName", new List<string>{ "O365"}},
                    { "category", new List<string>{ "NotificationProperty" }},
                    { "type", new List<string>{ "External" }}
                },
                PS_ACTIONS_SEARCH_FACETS = new Dictionary<string, List<string>>
                {
                    { "productName", new List<string>{ "O365"}},
                    { "category", new List<string>{ "ManagementActions" }},
                    { "type", new List<string>{ "External" }}
                },
                PS_DASHBOARD_SEARCH_FACETS = new Dictionary<string, List<string>>
                {
                    { "productName", new List<string>{ "O365"}},
                    { "category", new List<string>{ "Dashboards" }},
                    { "type", new List<string>{ "External" }}
                },

                CUSTOM_DASHBOARD_REPORTS_SEARCH_FACETS_FOR_DEV = new Dictionary<string, List<string>>
                {
                    { "productName", new List<string>{ "O365"}},
                    { "category", new List<string>{ "Reports" }},
                    { "type", new List<string>{ "External", "Internal" }}
                },

                DefaultScopeType = 1,
                LicensedUsers = 8,
                IsActiveDirectory = false,
                TENANT_GLOBAL_IDENTIFIER = "o365.tenant:id",
                TENANT_DISPLAY_STRING = "Tenant",
                TENANT_DISPLAY_NAME = "tenant",
                TENANT_DISPLAY_NAME_PLURAL = "tenants",
                TENANT_DISPLAY_PLURAL = "Tenants",
                UserScopeSelectPreferenceToolTipsCache = new Dictionary<int, string> {
                    { 1, "Select single tenant" },
                    { 2, "Select multiple tenants"},
                    { 0, "Select all tenants"}
                },
                SearchPaneName = "Microsoft 365",
                SearchPaneToolTip = "Shows Reports and Audit Reports on various Microsoft 365 services such as Entra, Exchange Online, SharePoint, etc.",
                SearchPaneDashboardToolTip = "Shows Dashboards tailor-made by ZalmeVan based on your Microsoft 365 tenant data.",
                TenantOverviewId = 14,
                AdvancedReportingToolTip = "Indicates if the tenant is set up for 'Insights' to view reports or 'Management' to perform actions. ",
                LicensedUsersToolTip = "Licensed users refer to the users assigned with an Microsoft 365 license.",
                LicensedUsersHeading = "Licensed Users",
                AdvancedReportingString = "Capability",
                AdvancedReportingButtonName = "Enable Now",
                AdvancedReportingButtonValue = "Management"
            };

            // The product id is read from the microservice call context at run time, so Initialize
            // depends on a current context existing at the moment it is called.
            int productId = ProductCore.Essentials.CallContext.MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId();
            // A new AppSettingsConfig is created only to call SetAppConfigData. The settings
            // themselves travel in activeProductConfig, paired with the product id from the
            // previous step.
            new AppSettingsConfig().SetAppConfigData(activeProductConfig, productId);
        }
    }
}
