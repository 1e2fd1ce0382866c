namespace Zalmevan.ProductCore.Essentials.License
{
    /// <summary>
    /// Values start at 1, so zero is not a defined category.
    /// </summary>
    public enum MigrationCategory
    {
        Report = 1, Feature = 2, Other = 3
    }
}
