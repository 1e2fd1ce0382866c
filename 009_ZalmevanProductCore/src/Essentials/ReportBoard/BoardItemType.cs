using Zalmevan.Configurations.Enums;

namespace Zalmevan.ProductCore.Essentials.ReportBoard
{
    /// <summary>
    /// Kinds of sidebar entries (BoardItem.type). BoardItem.type holds the FeatureType that the
    /// ISidebarItem handlers compare it with; an entry of undefined type is a route whose url is its
    /// path, and links and add-on pages come after the feature types.
    /// </summary>
    public enum BoardItemType
    {
        Route = FeatureType.Undefined,
        Report = FeatureType.Report,
        Dashboard = FeatureType.Dashboard,
        ReportBoard = FeatureType.ReportBoard,
        Board = ReportBoard,
        MANAGEMENT_FUNCTION = FeatureType.ManagementAction,
        Axon = FeatureType.Explorer,
        Link = FeatureType.MONITORING_BULK_GROUP + 1,
        IPA
    }

    /// <summary>
    /// Names of the board columns that the board tables are filtered by.
    /// </summary>
    public static class ReportBoardColumnConstants
    {
        public const string serviceId = "serviceId";
        public const string boardId = "boardId";
    }
}
