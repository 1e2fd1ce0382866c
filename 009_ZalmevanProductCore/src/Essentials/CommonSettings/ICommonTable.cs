namespace Zalmevan.ProductCore.Essentials.CommonSettings
{
    /// <summary>
    /// Marks a source table whose rows CommonService copies into the common destination tables.
    /// </summary>
    public interface ICommonTable
    {
    }
}
