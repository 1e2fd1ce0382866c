using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;

namespace Zalmevan.ProductCore.Essentials.ReportBoard.ReportBoardTypes
{
    /// <summary>
    /// Handler of one kind of sidebar (board) item: the feature type it answers for, and whether a
    /// user may see an item of that type. BoardItemAccessChecker registers every implementation.
    /// </summary>
    public interface ISidebarItem
    {
        FeatureType GetFeatureType();

        bool CanAddItem(long userId, BoardItem boardItem);
    }
}
