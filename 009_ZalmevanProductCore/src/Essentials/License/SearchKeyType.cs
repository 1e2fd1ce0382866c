namespace Zalmevan.ProductCore.Essentials.License
{
    /// <summary>
    /// Report is the zero value.
    /// </summary>
    public enum SearchKeyType
    {
        Report = 0, FeatureName = 1
    }
}
