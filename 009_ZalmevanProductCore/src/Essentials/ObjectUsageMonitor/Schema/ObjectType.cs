namespace Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema
{
    /// <summary>
    /// None is the zero value.
    /// </summary>
    public enum ObjectType
    {
        None = 0,
        Source = 1,
        UsedOn = 2
    }
}
