namespace Zalmevan.ProductCore.Essentials.Reporting.Util
{
    /// <summary>
    /// A row of a table that is loaded in batches: partitionId names the batch the row belongs to,
    /// and PartitionRecordManager keeps the batch state per table name.
    /// </summary>
    public interface IPartitionRecord
    {
        long partitionId { get; set; }

        string GetTableName();
    }
}
