namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Audit
{
    /// <summary>
    /// PostInsert is zero, since values follow position.
    /// </summary>
    public enum CollectionType
    {
        PostInsert,
        PreInsert,
        Organization_Wide,
    }
}
