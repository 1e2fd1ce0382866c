namespace Zalmevan.ProductCore.Persistence
{
    /// <summary>
    /// The write a row needed: none yet, an insert of a new row, or an update of an existing one.
    /// </summary>
    public enum DBOperation
    {
        None = 0,
        Insert = 1,
        Update = 2
    }
}
