/*
 * Holds the string keys that name licensable features and their sub-features, grouped under
 * headings for the common set and for export, filter, alerts, delegation, workflow, reminder,
 * dbBackup, report frequencies, mail templates and filters. Each value is the exact text used as
 * the key, so its casing and punctuation must be kept as they are.
 */
namespace Zalmevan.ProductCore.Essentials.License
{
    /// <summary>
    /// static readonly fields are read at run time rather than copied into calling code as const
    /// values would be. A changed value takes effect without rebuilding callers, but any text
    /// compared against a key must use the new spelling.
    /// </summary>
    public static class FeatureNames
    {
        //common
        public static readonly string ExportFeature = "exportFeature";
        public static readonly string ScheduleFeature = "scheduleFeature";
        public static readonly string AlertsFeature = "alertsFeature";
        public static readonly string Delegation = "delegation";
        public static readonly string GraphicalAnalysis = "graphicalAnalysis";
        public static readonly string DynamicColumn = "dynamicColumn";
        public static readonly string AdvancedView = "advancedView";
        public static readonly string Template = "template";
        public static readonly string SpoStorage = "spoStorage";
        public static readonly string DbBackup = "dbBackup";
        public static readonly string Mail = "mail";
        public static readonly string TeamsBot = "teamsBot";
        public static readonly string Notification = "notification";
        public static readonly string Explorer = "explorer";
        /// <summary>
        /// The value uses an underscore and upper case, unlike the camelCase values around it;
        /// refer to the field rather than retyping the text.
        /// </summary>
        public static readonly string AISearch = "AI_Search";
        public static readonly string WhiteLabel = "whiteLabel";
        public static readonly string Workflow = "workflow";
        public static readonly string Reminder = "reminder";
        public static readonly string  SendReportsNow = "sendReportsNow";
        public static readonly string Management = "management";
        public static readonly string MailEditor = "mailEditor";
        public static readonly string ReportsQueryRuleFilters = "reportsQueryRuleFilters";
        public static readonly string Frequency = "frequency";
        /// <summary>
        /// Mixed underscores and casing here are part of the key.
        /// </summary>
        public static readonly string AggrReportCustomize = "aggr_Report_Customize";
        public static readonly string GlobalSettings = "globalSettings";
        /// <summary>
        /// "filters" differs from the Filter field's "filter" below, and picking one for the other
        /// checks a different key.
        /// </summary>
        public static readonly string Filters = "filters";
        /// <summary>
        /// The hyphen and capitals are part of the key text.
        /// </summary>
        public static readonly string SPODMultiGeo = "SPODMulti-Geo";
        public static readonly string MspPartnerAccount = "mspPartnerAccount";

        //export
        public static readonly string ExportHtml = "exportHTML";
        public static readonly string ExportPdf = "exportPDF";
        public static readonly string ExportCsv = "exportCSV";
        public static readonly string ExportXls = "exportXLS";
        public static readonly string ExportXlsx = "exportXLSX";
        public static readonly string ExportRaw = "exportRaw";
        /// <summary>
        /// A separate key from ExportPdf; one does not imply the other.
        /// </summary>
        public static readonly string ExportAdvancePdf = "exportAdvancePDF";

        //filter
        public static readonly string Filter = "filter";
        public static readonly string IntelligentFilter = "intelligentFilter";

        //alerts
        public static readonly string ColumnCustomize = "columnCustomize";
        public static readonly string Subscribe = "subscribe";
        public static readonly string OnChangeAlerts = "onChangeAlerts";

        //delegation
        public static readonly string TenantDelegate = "tenantDelegate";
        public static readonly string RoleDelegate = "roleDelegate";
        public static readonly string ViewAs = "viewAs";
        /// <summary>
        /// Each delegation sub-feature has its own key, so checks for ViewAs and
        /// VirtualTenantInspect are independent.
        /// </summary>
        public static readonly string VirtualTenantInspect = "virtualTenantInspect";
        public static readonly string ResourceDelegation = "resourceDelegation";

        //workflow
        public static readonly string SingleStageApproval = "singleStageApproval";
        public static readonly string MultiStageApproval = "multiStageApproval";
        public static readonly string EmailUnit = "emailUnit";
        public static readonly string ConditionUnit = "conditionUnit";
        public static readonly string SwitchUnit = "switchUnit";
        public static readonly string AdvancedMailTemplate = "advancedMailTemplate";
        public static readonly string GranularDelegation = "granularDelegation";
        public static readonly string HandleOperation = "handleOperation";
        public static readonly string RevertOperation = "revertOperation";
        public static readonly string Execution = "execution";
        public static readonly string Action = "action";
        public static readonly string BulkApproval = "bulkApproval";
        public static readonly string AiNode = "aiNode";

        //reminder
        public static readonly string MailTemplate = "mailTemplate";
        public static readonly string PolicyTemplates = "policyTemplates";
        public static readonly string FollowUps = "followUps";
        public static readonly string MissedReminders = "missedReminders";
        public static readonly string BulkExecution = "bulkExecution";

        //dbBackup
        public static readonly string UserMailbox = "userMailbox";
        public static readonly string SharedMailbox = "sharedMailbox";
        public static readonly string RetentionLimit = "retentionLimit";
        public static readonly string Encryption = "encryption";
        public static readonly string InstantBackup = "instantBackup";
        public static readonly string HealthCheckup = "healthCheckup";

        //SendReportsNow
        public static readonly string Daily = "daily";
        /// <summary>
        /// With Daily above, these name the run frequencies grouped under SendReportsNow, apart
        /// from the Frequency key in the common group.
        /// </summary>
        public static readonly string Weekly = "weekly";
        public static readonly string Monthly = "monthly";
        public static readonly string Cron = "cron";

        //MailTemplate
        public static readonly string DefaultTemplate = "defaultTemplate";
        /// <summary>
        /// Together with DefaultTemplate, these are distinct from the Template, MailTemplate and
        /// AdvancedMailTemplate keys.
        /// </summary>
        public static readonly string CustomizeTemplate = "customizeTemplate";

        //Filters
        public static readonly string DateTimeFilters = "dateTimeFilters";
        /// <summary>
        /// The value keeps the underscore of the field name: "n_DaysFilter".
        /// </summary>
        public static readonly string N_DaysFilter = "n_DaysFilter";
    }
}
