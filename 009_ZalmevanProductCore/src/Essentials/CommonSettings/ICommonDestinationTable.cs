namespace Zalmevan.ProductCore.Essentials.CommonSettings
{
    /// <summary>
    /// Destination table whose user data source is set by id.
    /// </summary>
    public interface ICommonDestinationTable
    {
        void SetUserDataSource(int dataSourceId);

        dynamic AdditionalProperties { get; set; }
    }
}
