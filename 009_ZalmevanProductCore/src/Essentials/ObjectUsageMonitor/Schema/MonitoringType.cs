namespace Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema
{
    /// <summary>
    /// None is the zero value.
    /// </summary>
    public enum MonitoringType
    {
        None = 0, Manual = 1, OnObjectUpdate = 2, Auto = 3, PatchAndManual = 4, PatchAndAuto = 5
    }
}
