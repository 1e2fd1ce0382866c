namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    /// <summary>
    /// What a set of profiled (per-user or default) report attributes belongs to; stored as an int
    /// in ProfiledReportAttributes.configType next to the id of that item (configTypeId).
    /// </summary>
    public enum ProfiledAttributesConfigTypes
    {
        None,
        Report,
        View,
        ChildReport,
        ChildView,
        ReportGroup,
        Query,
        AlertsProfile,
        ScheduledReport,
        GenericReport,
        ReportPreferred,
        ReportView,
        DefaultFilters,
        EMBEDED_ATTRIBUTES,
        Default,
        selectedColumns,
        detailedView,
        REPORT,
        Filter,
        GenerationSample,
        HideFromUser,
        UIRead,
        ReportAttribute,
        LastMod,
        TenantId,
        V2,
        SelectedColumns,
    }
}
