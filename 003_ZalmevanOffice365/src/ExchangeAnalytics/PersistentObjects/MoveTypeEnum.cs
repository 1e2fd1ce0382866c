/*
 * Implicitly numbered from None = 0 to R_DiscoveryHoldsId = 12; the F_ and R_ members are not
 * paired by number, so F_PurgesId = 1 while R_PurgesId = 7.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum MoveTypeEnum
    {
        None = 0,
        F_PurgesId,
        F_DeletionId,
        F_DeletedItemsId,
        F_ArchiveId,
        OtherRestoreMoveId,
        OtherFullChangeId,
        R_PurgesId,
        R_DeletionId,
        R_DeletedItemsId,
        R_ArchiveId,
        F_DiscoveryHoldsId,
        R_DiscoveryHoldsId
    }
}
