namespace Zalmevan.ProductCore.Essentials.Reporting
{
    /// <summary>
    /// Modules that profiled report attributes are kept under (ProfiledReportAttributes.moduleId).
    /// </summary>
    public enum DefaultModules
    {
        Reports = 1
    }
}
