/*
 * Holds one product's application settings with defaults set by the constructor. These cover
 * report and dashboard path prefixes, search facet maps, a map from user view field names to
 * integer ids, tenant display strings and tooltips, and per-scope column layouts. Every instance
 * registers itself under key 0 of a static dictionary shared by all instances, so the most
 * recently constructed one occupies key 0. SetAppConfigData stores any instance under a chosen
 * key. All settings are virtual and settable, so callers or subclasses can replace defaults after
 * construction.
 */
namespace Zalmevan.ProductCore.MicroserviceManagement
{
	using System.Collections.Generic;
	public class AppSettingsConfig
	{
		/// <summary>
		/// Process-wide registry shared by every instance. Writes use indexer assignment, so a
		/// repeated key replaces the earlier entry instead of throwing.
		/// </summary>
		public static Dictionary<int, AppSettingsConfig> AppsettingsConfigData = new Dictionary<int, AppSettingsConfig>();
		/// <summary>
		/// "ObejctId" and "UserId" both map to 41, so looking up a name by its number is not
		/// unique.
		/// </summary>
		public virtual Dictionary<string, int> MsolUserView { get; set; }
		public virtual int? DEFAULT_REPORT_ID { get; set; }
		public virtual string ReportConfigPrefix { get; set; }

		public virtual string DashboardConfigPrefix { get; set; }

		/// <summary>
		/// The constructor never assigns this or CUSTOM_DASHBOARD_REPORTS_SEARCH_FACETS_FOR_DEV, so
		/// both stay null unless set later.
		/// </summary>
		public virtual string ManagementActionConfigPrefix { get; set; }

		/// <summary>
		/// Each facet map goes from a facet name (productName, category, type) to the list of
		/// accepted values for that facet.
		/// </summary>
		public virtual Dictionary<string, List<string>> PRODUCT_SEARCH_FACETS { get; set; }

		public virtual Dictionary<string, List<string>> PS_SCHEDULE_REPORTS_SEARCH_FACETS { get; set; }

		public virtual Dictionary<string, List<string>> PS_NOTIFICATION_SEARCH_FACETS { get; set; }
		public virtual Dictionary<string, List<string>> PS_ACTIONS_SEARCH_FACETS { get; set; }

		public virtual Dictionary<string, List<string>> PS_DASHBOARD_SEARCH_FACETS { get; set; }

		public virtual Dictionary<string, List<string>> CUSTOM_DASHBOARD_REPORTS_SEARCH_FACETS_FOR_DEV { get; set; }

		public virtual string AppName { get; set; }
		public virtual int? DefaultScopeType { get; set; }

		public virtual int? LicensedUsers { get; set; }
		public virtual bool? IsActiveDirectory { get; set; }
		/// <summary>
		/// Keyed by scope type. The defaults only hold scope 1, which matches DefaultScopeType, so
		/// a lookup for any other scope finds nothing.
		/// </summary>
		public virtual Dictionary<int, List<DynamicColumnConfig>> DynamicColumnConfigBasedOnScope { get; set; }

		public virtual string TENANT_DISPLAY_STRING { get; set; }
		public virtual string TENANT_DISPLAY_NAME { get; set; }
		public virtual string TENANT_DISPLAY_NAME_PLURAL { get; set; }
		public virtual string TENANT_DISPLAY_PLURAL { get; set; }

		/// <summary>
		/// Keys 0, 1 and 2 select all, one, or several tenants.
		/// </summary>
		public virtual Dictionary<int, string>UserScopeSelectPreferenceToolTipsCache { get; set; }
		public virtual string SearchPaneName { get; set; }
		public virtual string SearchPaneToolTip { get; set; }
		public virtual string SearchPaneDashboardToolTip { get; set; }
		public virtual int? TenantOverviewId { get; set; }
		public virtual string TENANT_GLOBAL_IDENTIFIER { get; set; }
		/// <summary>
		/// One column entry: the globalRef it shows, its priority and its width, all optional.
		/// </summary>
		public class DynamicColumnConfig
		{
			public virtual string globalRef { get; set; }
			public virtual int? priority { get; set; }
			public virtual int? width { get; set; }
		}
		#region "Advanced Reporting"
		public virtual string AdvancedReportingToolTip { get; set; }
		public virtual string LicensedUsersToolTip { get; set; }
		public virtual string LicensedUsersHeading { get; set; }
		public virtual string AdvancedReportingString { get; set; }
		public virtual string AdvancedReportingButtonName { get; set; }
		public virtual string AdvancedReportingButtonValue { get; set; }

		#endregion
		/// <summary>
		/// Fills every default and then publishes the instance under key 0 as its last step.
		/// </summary>
		public AppSettingsConfig()
		{
			AppName = "office365";
			this.DEFAULT_REPORT_ID = 1;
			this.ReportConfigPrefix = "O365/Reports/";
			this.DashboardConfigPrefix = "O365/Dashboards/";
			this.MsolUserView = new Dictionary<string, int>()
			{
				{"Department", 7 },
				{"DisplayName",9 },
				{"GivenName",11 },
				{"JobTitle",13 },
				{"Mail",15 },
				{"Surname",31 },
				{"UPN",34 },
				{"ObejctId",41 },
				{"HasPhoto",60 },
				{"Photo48",61 },
				{"TenantId", 132 },
				{"UserId",41 }
			};

			// The single default column for scope 1 uses the same reference as
			// TENANT_GLOBAL_IDENTIFIER, with priority 1 and width 250.
			this.DynamicColumnConfigBasedOnScope = new Dictionary<int, List<DynamicColumnConfig>>
			{
				{1,new List<DynamicColumnConfig>{
					new DynamicColumnConfig{
						globalRef  = "o365.tenant:id"
						,priority = 1
						,width =     250
					}
				} }
			};

			// Uses Add, so a repeated facet key here would throw. The general facet set lists
			// three categories, and the sets below each narrow the category to one.
			this.PRODUCT_SEARCH_FACETS = new Dictionary<string, List<string>>();
			this.PRODUCT_SEARCH_FACETS.Add("productName", new List<string> { "O365" });
			this.PRODUCT_SEARCH_FACETS.Add("category", new List<string> { "Reports", "Dashboards", "ManagementActions" });
			this.PRODUCT_SEARCH_FACETS.Add("type", new List<string> { "External" });
			this.PS_SCHEDULE_REPORTS_SEARCH_FACETS = new Dictionary<string, List<string>>();
			this.PS_SCHEDULE_REPORTS_SEARCH_FACETS.Add("productName", new List<string> { "O365" });
			this.PS_SCHEDULE_REPORTS_SEARCH_FACETS.Add("category", new List<string> { "Reports" });
			this.PS_SCHEDULE_REPORTS_SEARCH_FACETS.Add("type", new List<string> { "External" });

			this.PS_NOTIFICATION_SEARCH_FACETS = new Dictionary<string, List<string>>();
			this.PS_NOTIFICATION_SEARCH_FACETS.Add("productName", new List<string> { "O365" });
			this.PS_NOTIFICATION_SEARCH_FACETS.Add("category", new List<string> { "NotificationProperty" });
			this.PS_NOTIFICATION_SEARCH_FACETS.Add("type", new List<string> { "External" });

			this.PS_ACTIONS_SEARCH_FACETS = new Dictionary<string, List<string>>();
			this.PS_ACTIONS_SEARCH_FACETS.Add("productName", new List<string> { "O365" });
			this.PS_ACTIONS_SEARCH_FACETS.Add("category", new List<string> { "ManagementActions" });
			this.PS_ACTIONS_SEARCH_FACETS.Add("type", new List<string> { "External" });

			this.PS_DASHBOARD_SEARCH_FACETS = new Dictionary<string, List<string>>();
			this.PS_DASHBOARD_SEARCH_FACETS.Add("productName", new List<string> { "O365" });
			this.PS_DASHBOARD_SEARCH_FACETS.Add("category", new List<string> { "Dashboards" });
			this.PS_DASHBOARD_SEARCH_FACETS.Add("type", new List<string> { "External" });

			this.DefaultScopeType = 1;
			this.LicensedUsers = 8;
			this.IsActiveDirectory = false;
			this.TENANT_GLOBAL_IDENTIFIER = "o365.tenant:id";
			this.TENANT_DISPLAY_STRING = "Tenant";
			this.TENANT_DISPLAY_NAME = "tenant";
			this.TENANT_DISPLAY_NAME_PLURAL = "tenants";
			this.TENANT_DISPLAY_PLURAL = "Tenants";
			this.UserScopeSelectPreferenceToolTipsCache = new Dictionary<int, string> {
				{1, "Select single tenant"},
				{2, "Select multiple tenants"},
				{0,"Select all tenants" },
			};
			this.SearchPaneName = "Microsoft 365";
			this.SearchPaneToolTip = "Shows Reports and Audit Reports on various Microsoft 365 services such as Entra, Exchange Online, SharePoint, etc.";
			this.SearchPaneDashboardToolTip = "Shows Dashboards tailor-made by ZalmeVan based on your Microsoft 365 tenant data.";
			this.TenantOverviewId = 14;
			this.AdvancedReportingToolTip = "Indicates if the tenant is set up for 'Insights' to view reports or 'Management' to perform actions. ";
			this.LicensedUsersToolTip = "Licensed users refer to the users assigned with an Microsoft 365 license.";
			this.LicensedUsersHeading = "Licensed Users";
			this.AdvancedReportingString = "Capability ";
			this.AdvancedReportingButtonName = "Enable Now";
			this.AdvancedReportingButtonValue = "Management";
			// In a derived class, that constructor's body runs after this line, so the stored
			// object is registered before the derived assignments run.
			AppsettingsConfigData[0] = this;
		}
		/// <summary>
		/// Although this is an instance method, it writes the shared static map. Passing key 0
		/// replaces the constructor's registration, and a null data value is stored as is.
		/// </summary>
		public void SetAppConfigData(AppSettingsConfig data, int key)
		{
			AppsettingsConfigData[key] = data;
		}
	}
}
