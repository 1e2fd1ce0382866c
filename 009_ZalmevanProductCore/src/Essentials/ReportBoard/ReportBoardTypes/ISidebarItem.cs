using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;

namespace Zalmevan.ProductCore.Essentials.ReportBoard.ReportBoardTypes
{
    /// <summary>
    /// Decides whether a board item of one feature type may be added for a user; BoardItemAccessChecker keys the handlers by GetFeatureType.
    /// </summary>
    public interface ISidebarItem
    {
        FeatureType GetFeatureType();
        bool CanAddItem(long userId, BoardItem boardItem);
    }
}
