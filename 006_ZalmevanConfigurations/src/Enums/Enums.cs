/*
 * Defines the numeric codes for roles, input modes, task and config states, admin types, modules,
 * submodules, workloads, audit actions, feature kinds, Graph versions, license editions and
 * errors, pack capabilities and severity. Many members carry explicit values and several enums
 * give one number to more than one name, so the stored number, not the member name, is what
 * identifies a value.
 */
using System;
using System.ComponentModel;
using Zalmevan.Common.Extensions;
using Zalmevan.Configurations;

namespace Zalmevan.Configurations.Enums
{
    /// <summary>
    /// These enumerations should not be changed, new enum can be added in last
    /// Future code version needs to map this enumeration
    /// </summary>
    public enum RoleTypeEnum 
    {  
        Reader = 1, 
        /// <summary>
        /// Takes 2, one past Reader.
        /// </summary>
        Manager 
    }
    
    /// <summary>
    /// These enumerations should not be changed, new enum can be added in last
    /// Future code version needs to map this enumeration
    /// </summary>
    [Flags]
    public enum InputType
    {
        /// <summary>
        /// Values are explicit; Normal is 0, the value with no flags set.
        /// </summary>
        Normal = 0,
        ReadOnly = 1, 
        Hidden = 2, 
        Mandatory = 3, 
        Masked = 4
    }

    /// <summary>
    /// These enumerations should not be changed, new enums can be added in last
    /// Future code version needs to map this enumeration
    /// </summary>
    public enum CompletionStatus 
    { 
        None = 0,
        Pending = 1, 
        Succeeded = 2,
        Failed = 3,
        Withdrawn = 4,
        Dismissed = 5
    }

    /// <summary>
    /// These enumerations should not be changed, new enum can be added in last
    /// Future code version needs to map this enumeration
    /// </summary>
    public enum ConfigStatus 
    {
        /// <summary>
        /// NotSet is -1 so the unset state stays apart from Off at 0.
        /// </summary>
        NotSet = -1,
        Off = 0,
        On = 1,
        Enabled = 2,
    }

    public enum AdminTypeEnum
    {
        /// <summary>
        /// Starts at 1, so ProductAdmin, TenantAdmin and DelegatedAdmin are 2, 3 and 4.
        /// </summary>
        SuperAdmin = 1, 
        ProductAdmin, 
        TenantAdmin, 
        DelegatedAdmin
    }

    public enum ModulesEnum { ProductCore, Office365, WebPortal, ActiveDirectory /*Don't disturb the order*/,
        /// <summary>
        /// Members after the first four are numbered implicitly from 4, so inserting one anywhere
        /// shifts every later value. Names that differ only in case, such as Essentials and
        /// essentials or O365 and o365, are separate members with separate values.
        /// </summary>
        ADMIN_SECURITY,
        AccessControl,
        AccountMgmt,
        Active_Directory,
        Administrator,
        Alert,
        Alerting,
        Common,
        Config,
        ConfigurationManagement,
        Core,
        DEFAULT,
        DNASL,
        Dashboard,
        Essentials,
        Maintenance,
        ManageAlert,
        OTHERS,
        Product,
        REPORTS,
        ReportViewer,
        Reporting,
        Reports,
        SAM_CLOUD,
        Settings,
        System,
        USER_MANAGEMENT,
        Users,
        Workflow,
        essentials,
        ADProvision,
        AccountProfileManagement,
        AdSetup,
        Audit,
        Azure,
        Configurations,
        Email,
        Exchange,
        General,
        Home,
        Mailing,
        ManageEngine,
        O365,
        O365AzureActiveDirectory,
        O365Modules,
        OFFICE365,
        OFFICE_365_RELATED,
        ONEDRIVE_FOR_BUSINESS,
        ProductSettings,
        SHAREPOINT_ONLINE,
        SITE,
        Search,
        SetUp,
        Teams,
        TeamsActivity,
        TeamsBotReport,
        Tools,
        UserManagement,
        UserSetting,
        o365,
        office365, }
    public enum SubModulesEnum 
    { 
        /// <summary>
        /// None is -1 and AccountManagement 0; the implicit run ends with SecurityAlerts at 38.
        /// </summary>
        None = -1,
        AccountManagement = 0/*Don't disturb the order*/, 
        ScheduleReports, 
        ReportsFilter, 
        Office365, 
        Reports, 
        Maintenance, 
        Retention, 
        TenantManagement, 
        ServiceAccountManagement,
        DelegationManagement, 
        ProductSettings/*Instead of Zalmevan Settings catergory*/,
        ///For Configuration module - Don't disturb the order
        EmailSettings,
        //For Alert module - Don't disturb the order
        AlertPolicy, 
        AlertLabel, 
        Alerts, 
        ReportBoard, 
        ReportBoardReports,
        ScheduleReportBoardReports, 
        AccountImpersonation, 
        RoleImpersonation,
        ScopeDelegation,
        EntityTracking,
        Backup,
        Restore,
        Upgrade,
        TeamsBot,
        ActiveDirectory,
        Mail,
        Reminder,
        Notify,
        SharePointCloud,
        ProductAccess,
        VirtualScopeDelegation,
        ManagementSingleAction,
        ManagementBulkAction,
        ManagementRevertAction,
        ManagementWorkflow,
        AdministratorReports,
        SecurityAlerts,
        /// <summary>
        /// From here values are explicit and restart at 1, so 1 to 38 each belong to two names,
        /// e.g. 1 is both ScheduleReports and Account_Policy and 26 is both ActiveDirectory and
        /// SESSION; ToString on such a value may return either name. 39 to 55 each have a single
        /// name.
        /// </summary>
        Account_Policy = 1,
        Admin = 2,
        Alert = 3,
        AlertRecord = 4,
        BulkManagementTask = 5,
        Common = 6,
        ConfigurationEntityTracking = 7,
        CustomReports = 8,
        DBUPGRADE = 9,
        DatabaseBackupandRestore = 10,
        DatabaseRestore = 11,
        Delegations = 12,
        DiskWatchDog = 13,
        IntimationMails = 14,
        ManagementTask = 15,
        ProductSelection = 16,
        REPORTBOARD = 17,
        REPORT_NOTIFICATION = 18,
        REPORT_SCHEDULING = 19,
        REPORT_SCHEDULING_BACKUP = 20,
        REVERT_EXECUTION = 21,
        ROLES = 22,
        ReportViewer = 23,
        Role = 24,
        Roles = 25,
        SESSION = 26,
        Scope = 27,
        Technician = 28,
        TempAlertPolicy = 29,
        VirtualScope = 30,
        WORKFLOW_AUTOMATION = 31,
        WORKFLOW_EXECUTIONS = 32,
        alerts = 33,
        COMMON_IMPERSONATION_ACCOUNT = 34,
        COMMON_IMPERSONATION_ROLE = 35,
        DBLibrary = 36,
        Account = 37,
        Audit_Settings = 38,
        Email = 39,
        Product = 40,
        REPORT_BOARD = 41,
        SHAREPOINT_CLOUD_STORAGE = 42,
        SHAREPOINT_ONLINE_CLOUD_STORAGE = 43,
        SHAREPOINT_ONLINE_SUMMARY_REPORT = 44,
        SHAREPOINT_ONLINE_TRACKS = 45,
        SHAREPOINT_SITE_MANAGEMENT = 46,
        Scheduler = 47,
        Send = 48,
        Settings_DirectoryProfile = 49,
        Setup = 50,
        SharePointCloudStorage = 51,
        TeamsBotReports = 52,
        TeamsBotUpload = 53,
        Tenant = 54,
        account = 55,
    }

    public enum WorkloadType
    { 
        /// <summary>
        /// Overall through Tenant run 0 to 13; Admins jumps to 17, so License and ListSchedule are
        /// 18 and 19, and no member has 14 to 16.
        /// </summary>
        Overall, Azure, Security, Exchange, Sharepoint, Onedrive, Skype, 
        Teams, Yammer, General, Audit, Mail, CreateSchedule, Tenant, Admins = 17, 
        License /*Used for Upgrade module and captures current services license period*/, 
        ListSchedule /*Used for reading all schedules count*/,
        /// <summary>
        /// Later workloads use fixed values from 40 and 50 upward.
        /// </summary>
        Intune = 40,
        ActiveDirectory = 50,
        ActiveDirectoryAudit = 51,
        SharepointOnline = 52,
        SkypeForBusiness = 53,
    }

    public enum ActionName
    {
        /// <summary>
        /// Single actions are numbered implicitly from Create at 0 to CreateAuditBackgroundSync at
        /// 35.
        /// </summary>
        Create,
        Edit,
        Delete,
        Login,
        Logout,
        Enable,
        Disable,
        InviteNow,
        RoleChange,
        Access,
        Download,
        Email,
        StatusUpdate,
        TriggerNow,
        LoginFailedUnauthorizedAttempt,
        LoginFailedDisabledUserAttempt,
        WarningDiskUsageConfigChange,
        CriticalDiskUsageConfigChange,
        Pause,
        Resume,
        ForceDelete,
        UnDelete,
        Update,
        RequestSubscribeForScheduler,
        SetDefault,
        Add,
        Remove,
        Setup,
        ReSetup,
        Upload,
        Clone,
        ReportExecution,
        TestExecution,
        Execution,
        Scheduled,
        CreateAuditBackgroundSync,
        BulkDelete = 10000,/*Kept more than 10000 to distinguish bulk and single operation*/
        /// <summary>
        /// BulkUpdate follows BulkDelete at 10001, the value ADD also takes explicitly, so the two
        /// names are equal; every member from BulkDelete onward is 10000 or more.
        /// </summary>
        BulkUpdate,
        /// <summary>
        /// The remaining names carry explicit consecutive values from 10001 to 10081, and case
        /// variants such as DELETE and delete are distinct values.
        /// </summary>
        ADD = 10001,
        Account = 10002,
        Account_Policy_addLabel = 10003,
        AddResource = 10004,
        AddToProduct = 10005,
        BulkDeletedAlert = 10006,
        BulkUpdatedAlertStatus = 10007,
        Cloned = 10008,
        Created = 10009,
        DELETE = 10010,
        DISABLE = 10011,
        DOWNLOADED = 10012,
        DelegateScope = 10013,
        DelegateScopeRemove = 10014,
        DeleteFromProduct = 10015,
        DeletedAlert = 10016,
        Disabled = 10017,
        EDIT = 10018,
        EMAILED = 10019,
        ENABLE = 10020,
        Edited = 10021,
        Enabled = 10022,
        ExecutedAction = 10023,
        Exexcute = 10024,
        Invite = 10025,
        Modify = 10026,
        NONE = 10027,
        New = 10028,
        ON_HOLD = 10029,
        PausedAction = 10030,
        REVERT = 10031,
        RemoveFromTracking = 10032,
        RemoveResource = 10033,
        ResumedAction = 10034,
        Run = 10035,
        RunTest = 10036,
        SIGN_OUT = 10037,
        SaveCriticalNotificationConfig = 10038,
        SaveWarningNotificationConfig = 10039,
        TrackMonitoringEntity = 10040,
        Trigger = 10041,
        UPDATE = 10042,
        UpdateRole = 10043,
        Updated = 10044,
        UpdatedAlertStatus = 10045,
        View = 10046,
        Viewed = 10047,
        IMPERSONATION_SIGNIN = 10048,
        IMPERSONATION_SIGNOUT = 10049,
        ExportSample = 10050,
        ADDED = 10051,
        ADD_TENANT = 10052,
        ActiveTenant = 10053,
        Authorize = 10054,
        DELETED = 10055,
        DeactiveTenant = 10056,
        Default = 10057,
        DeleteTenant = 10058,
        DeleteTenantNow = 10059,
        DisableSync = 10060,
        DisableTenant = 10061,
        DisableTenantSync = 10062,
        EnableSync = 10063,
        EnableTenant = 10064,
        EnableTenantSync = 10065,
        LoginFailed = 10066,
        RESUMED = 10067,
        Report = 10068,
        RetainTenant = 10069,
        Switch = 10070,
        Sync_Start = 10071,
        TRIGGERED_TO_EXECUTE = 10072,
        UPDATED = 10073,
        UnauthorizedLogin = 10074,
        UpdatedEmailSendingType = 10075,
        VIEW_REPORT_BOARD = 10076,
        create = 10077,
        delete = 10078,
        disable = 10079,
        enable = 10080,
        invite = 10081,
    }

    public enum FeatureType
    {
        /// <summary>
        /// Undefined through Notification are 0 to 10, EntityTracking and Explorer are 20 and 21,
        /// and ReportGroup is 23, so CustomReport through MONITORING_BULK_GROUP run 24 to 32.
        /// </summary>
        Undefined, Report, Dashboard, ReportBoard, ReportBoardReport, ReportBoardDashboard, Schedule, Settings, ManagementAction, ManagementObjectTemplateProperty, Notification, 
        EntityTracking = 20,
        Explorer = 21,
        ReportGroup = 23,
        CustomReport, AnomalyDashboard, MonitoringActivityConfig, ReportWithDrillDown, ReportView, ExplorerView, ObjectExplorer, ReportId, MONITORING_BULK_GROUP,
        /// <summary>
        /// Aliases share the value of the member they name, e.g. REPORT_TYPE equals Report (1) and
        /// MANAGEMENT_TOOL_TYPE equals ManagementAction (8).
        /// </summary>
        None = Undefined, REPORT = Report, REPORT_TYPE = Report, DASHBOARD_TYPE = Dashboard, Board = ReportBoard, BOARD_TYPE = ReportBoard, EXPLORER_TYPE = Explorer, REPORT_GROUP_TYPE = ReportGroup, ManagementActions = ManagementAction, MANAGEMENT_TOOL_TYPE = ManagementAction, EntityTrackingBoardItem = EntityTracking,
        /// <summary>
        /// These explicit values overlap the implicit run above: ACTION_BOARD_ITEM equals
        /// CustomReport (24), Alerts equals MonitoringActivityConfig (26) and Workflow equals
        /// ReportId (31).
        /// </summary>
        ACTION_BOARD_ITEM = 24,
        ACTION_FEATURE = 25,
        Alerts = 26,
        CPI = 27,
        MGMT_OBJECT = 28,
        PredefinedReport = 29,
        REPORT_BOARD = 30,
        Workflow = 31,
    }
}

namespace Zalmevan.Configurations
{
    public enum GraphVersion
    { 
        /// <summary>
        /// Version1, Beta, V10 and v1 are 0 to 3; V10 and v1 are separate values.
        /// </summary>
        Version1, Beta,
        V10,
        v1, 
    }
}

namespace Zalmevan.Configurations.Entities
{
    /// <summary>
    /// Implicit values: High 0, Medium 1, Low 2.
    /// </summary>
    public enum Severity {High, Medium, Low}

    /// <summary>
    /// These enumerations should not be changed, new enum can be added in last
    /// Future code version needs to map this enumeration
    /// </summary>
    public enum LicenseEdition
    {
        /// <summary>
        /// Free to ProPlus are 0 to 3, the only editions EditionName.GetEditionName maps to pack
        /// keys; PRO at 104 is a separate value from Pro at 2, as Enterprise at 102 is from
        /// ENTERPRISE at 101.
        /// </summary>
        Free = 0,
        Standard,
        Pro,
        ProPlus,
        Custom = 49,
        Trial = 99,
        DIRECTORY_STANDARD = 100,
        ENTERPRISE = 101,
        Enterprise = 102,
        Premium = 103,
        PRO = 104,
    }

    public enum LicenseErrorCode
    {
        /// <summary>
        /// Starts at 1, so Cancel, Fail and OnHold are 2, 3 and 4, and 0 matches no member.
        /// </summary>
        Success = 1,
        Cancel,
        Fail,
        OnHold
    }
    
    
    public enum PackCapability
    {
        /// <summary>
        /// Management and Alert both equal 2, and Report and None both equal 3, because Management
        /// and Report follow Discover implicitly while Alert and None are explicit.
        /// </summary>
        Discover = 1, 
        Management, 
        Report,
        Alert = 2,
        None = 3,
        Action = 4,
        Audit = 5, 
    }
    public enum PackType
    {
        None = 0,
        Feature = 1,
    }
}
