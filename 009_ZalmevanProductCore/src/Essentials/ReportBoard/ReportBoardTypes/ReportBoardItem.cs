/*
 * Checker for an item that is itself a board. It loads the linked board and walks every tab,
 * category and sub-menu item, passing each one to SidebarLinks.CanAddItem. Items that are boards
 * are skipped, so the walk never goes into a second board.
 */
using Zalmevan.Configurations.Enums;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;

namespace Zalmevan.ProductCore.Essentials.ReportBoard.ReportBoardTypes
{
    public class ReportBoardItem : ISidebarItem
    {
        public FeatureType GetFeatureType()
        {
            return FeatureType.Board;
        }
        public bool CanAddItem(long userId, BoardItem item)
        {
            if (item.type == (int)GetFeatureType())
            {
                var board = ReportBoardHelper.GetReportBoard(item.id);
                foreach (var eventTabs in board.tabs)
                {
                    foreach (var eventCategories in eventTabs.categoryList)
                    {
                        foreach (var eventModuleItems in eventCategories.subMenu)
                        {
                            // A board inside a board is logged at info level and skipped, which
                            // also keeps the walk from descending into another board.
                            if (eventModuleItems.type == (int)FeatureType.Board)
                            {
                                Log.Info("Nesting board inside board is not supported | " + item.name + " > " +
                                         board.title);
                                continue;
                            }

                            SidebarLinks.CanAddItem(userId, eventModuleItems);
                        }
                    }
                }

                // Once the type matches, the result here is true whatever the nested checks
                // returned.
                return true;
            }
            else
            {
                // An item of another type is logged and refused.
                Log.Error($"Type Id Mismatch {item.type}");
                return false;
            }
        }
    }
}
