namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack
{
    /// <summary>
    /// AttributeHistory is the zero value.
    /// </summary>
    public enum SnapshotTable
    {
        AttributeHistory=0,
        AttributeSummary=1,
        ObjectHistory=2,
        ObjectSummary=3,
        OFFICE365 = 4,
        SourceObject = 5,
    }
}
