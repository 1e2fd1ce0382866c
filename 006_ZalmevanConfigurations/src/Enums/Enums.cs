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
        /// Values are not separate bits: Mandatory (3) equals ReadOnly | Hidden, so flag tests on
        /// it also match those two.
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
        /// -1 stands for "never configured", so that state is not confused with Off.
        /// </summary>
        NotSet = -1,
        Off = 0,
        On = 1
    }

    public enum AdminTypeEnum
    {
        SuperAdmin = 1, 
        ProductAdmin, 
        TenantAdmin, 
        DelegatedAdmin
    }

    /// <summary>
    /// Values come from position, so inserting a member renumbers every member after it.
    /// </summary>
    public enum ModulesEnum { ProductCore, Office365, WebPortal, ActiveDirectory /*Don't disturb the order*/ }
    public enum SubModulesEnum 
    { 
        None = -1,
        /// <summary>
        /// Values from here on are positional, so new members go at the end.
        /// </summary>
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
        SecurityAlerts
    }

    public enum WorkloadType
    { 
        Overall, Azure, Security, Exchange, Sharepoint, Onedrive, Skype, 
        /// <summary>
        /// Admins is pinned at 17, which leaves 14 to 16 unused. License and ListSchedule follow it
        /// as 18 and 19.
        /// </summary>
        Teams, Yammer, General, Audit, Mail, CreateSchedule, Tenant, Admins = 17, 
        License /*Used for Upgrade module and captures current services license period*/, 
        ListSchedule /*Used for reading all schedules count*/,
        /// <summary>
        /// Fixed values with gaps set these members apart from the positional ones above.
        /// </summary>
        Intune = 40,
        ActiveDirectory = 50,
        ActiveDirectoryAudit = 51
    }

    public enum ActionName
    {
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
        /// <summary>
        /// Bulk actions start at 10000 so that any value at or above 10000 marks a bulk operation.
        /// </summary>
        BulkDelete = 10000,/*Kept more than 10000 to distinguish bulk and single operation*/
        BulkUpdate
    }

    public enum FeatureType
    {
        Undefined, Report, Dashboard, ReportBoard, ReportBoardReport, ReportBoardDashboard, Schedule, Settings, ManagementAction, ManagementObjectTemplateProperty, Notification, 
        /// <summary>
        /// Explicit values leave a gap after Notification (10); 22 is unused.
        /// </summary>
        EntityTracking = 20,
        Explorer = 21,
        ReportGroup = 23,
        CustomReport, AnomalyDashboard, MonitoringActivityConfig, ReportWithDrillDown, ReportView, ExplorerView, ObjectExplorer, ReportId, MONITORING_BULK_GROUP,
        None = Undefined, REPORT = Report, REPORT_TYPE = Report, DASHBOARD_TYPE = Dashboard, Board = ReportBoard, BOARD_TYPE = ReportBoard, EXPLORER_TYPE = Explorer, REPORT_GROUP_TYPE = ReportGroup, ManagementActions = ManagementAction, MANAGEMENT_TOOL_TYPE = ManagementAction, EntityTrackingBoardItem = EntityTracking
    }
}

namespace Zalmevan.Configurations
{
    public enum GraphVersion
    { 
        Version1, Beta 
    }
}

namespace Zalmevan.Configurations.Entities
{
    public enum Severity {High, Medium, Low}

    /// <summary>
    /// These enumerations should not be changed, new enum can be added in last
    /// Future code version needs to map this enumeration
    /// </summary>
    public enum LicenseEdition
    {
        /// <summary>
        /// Values are stored and sent to the licence server as ints, so existing numbers must not
        /// change.
        /// </summary>
        Free = 0,
        Standard,
        Pro,
        ProPlus,
        /// <summary>
        /// Custom and Trial sit far from the ordered editions, so comparisons across them do not
        /// mean a higher tier.
        /// </summary>
        Custom = 49,
        Trial = 99
    }

    public enum LicenseErrorCode
    {
        Success = 1,
        Cancel,
        Fail,
        OnHold
    }
    
    
    public enum PackCapability
    {
        Discover = 1, 
        Management, 
        Report 
    }
    public enum PackType
    {
        None = 0,
        Feature = 1,
    }
}
