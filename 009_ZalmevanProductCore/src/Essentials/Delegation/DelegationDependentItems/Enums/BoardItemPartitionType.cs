namespace Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems.Enums
{
    /// <summary>
    /// Partition of board items used by delegation.
    /// </summary>
    public enum BoardItemPartitionType
    {
        Default=0,
        AllBoardItems=1,
        NotifierTemplate=2,
        ReportGroup=3
    }
}
