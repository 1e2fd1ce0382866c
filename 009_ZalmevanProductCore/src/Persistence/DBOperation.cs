namespace Zalmevan.ProductCore.Persistence
{
    /// <summary>
    /// What a write did to a row: DBService.TryInsertOrUpdateUsingEntityState tells an insert from
    /// an update, and the rule engines keep, per table, which of the two a dump has done.
    /// </summary>
    public enum DBOperation
    {
        None,
        Insert,
        Update
    }
}
