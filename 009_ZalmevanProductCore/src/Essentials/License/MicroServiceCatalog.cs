namespace Zalmevan.ProductCore.Essentials.License
{
    /// <summary>
    /// The service ids of the root products (GlobalProductItems.GetAppName).
    /// </summary>
    public enum MicroServiceCatalog
    {
        Office365 = 1,
        ActiveDirectory = 101,
    }
}
