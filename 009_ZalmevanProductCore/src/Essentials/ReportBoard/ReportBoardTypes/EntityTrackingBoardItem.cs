/*
 * Checker for entity tracking board items. Every user may add a matching item, since no delegation
 * or per-user condition is tested, and an item of any other type is logged and refused.
 */
using Zalmevan.Configurations.Enums;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;

namespace Zalmevan.ProductCore.Essentials.ReportBoard.ReportBoardTypes
{
    public class EntityTrackingBoardItem : ISidebarItem
    {
        public FeatureType GetFeatureType()
        {
            return FeatureType.EntityTrackingBoardItem;
        }
        public bool CanAddItem(long userId, BoardItem boardItem)
        {
            if (boardItem.type == (int)GetFeatureType())
            {
                return true;
            }
            else
            {
                Log.Error($"Type Id Mismatch {boardItem.type}");
                return false;
            }
        }
    }
}
