using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;

namespace Zalmevan.Office365.ExchangeAnalytics.Sync_Data
{
    /// <summary>
    /// MoveTypeEnum values that FolderSync writes to the messages of a folder it finds permanently
    /// deleted. PermanentlyDeleted follows the last MoveTypeEnum member, so it is neither None (which
    /// MessageAsync.postSyncEmailProcessing skips) nor a purge or discovery-holds restore (which it
    /// logs as MFA removed): those messages are then marked hard deleted.
    /// </summary>
    public static class RetentionFilterConditions
    {
        public enum MoveTypeEnumValues
        {
            PermanentlyDeleted = MoveTypeEnum.R_DiscoveryHoldsId + 1
        }
    }
}
