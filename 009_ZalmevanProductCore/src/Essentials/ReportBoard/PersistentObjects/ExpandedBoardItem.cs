/*
 * Stores a flattened copy of each board item, tagged with the board id that the owning
 * microservice's config gives. InsertDynamicBoardItems walks a board's tabs, then their
 * categories, then each category's subMenu items. It turns each item into a row through Create and
 * inserts it. DeleteByBoardId removes the rows of one board for one service.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects
{
    public class ExpandedBoardItem
    {
        /// <summary>
        /// Board id taken from the microservice config at insert time. It is part of the key, so
        /// one item copied under different source boards gives separate rows.
        /// </summary>
        public virtual int sourceBoardId { get; set; }
        public virtual int boardId { get; set; }
        public virtual int serviceId { get; set; }
        public virtual int categoryId { get; set; }
        public virtual int tabId { get; set; }
        public virtual int id { get; set; }
        public virtual string name { get; set; }
        public virtual int type { get; set; }
        public virtual int seqId { get; set; }
        public virtual string filters { get; set; }
        public virtual int viewId { get; set; }
        public virtual string data_json { get; set; }

        /// <summary>
        /// Compares six fields: serviceId and tabId are not among them, though the table key
        /// includes them.
        /// </summary>
        public override bool Equals(object obj)
        {

            if (obj == null || !(obj is ExpandedBoardItem))
                return false;
            else
            {
                ExpandedBoardItem toCompare = (ExpandedBoardItem)obj;
                if (toCompare.boardId == boardId && toCompare.categoryId == categoryId && toCompare.id == id && toCompare.type == type && toCompare.seqId == seqId && toCompare.sourceBoardId == sourceBoardId)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Joins the same six fields that Equals uses with "|". For example, the values 1,2,3,4,5,6
        /// hash the string "1|2|3|4|5|6".
        /// </summary>
        public override int GetHashCode()
        {
            return (boardId.ToString() + "|" + categoryId.ToString() + "|" + id.ToString() + "|" + type.ToString() + "|" + seqId.ToString() + "|" + sourceBoardId.ToString()).GetHashCode();
        }

        /// <summary>
        /// Copies only the key, name, filter, view and data fields. Display fields of the item such
        /// as icon, description, linkTo and color are not carried over.
        /// </summary>
        public static ExpandedBoardItem Create(int sourceId, BoardItem item)
        {
            ExpandedBoardItem expandedBoardItem = new ExpandedBoardItem();
            expandedBoardItem.sourceBoardId = sourceId;
            expandedBoardItem.boardId = item.boardId;
            expandedBoardItem.serviceId = item.serviceId;
            expandedBoardItem.categoryId = item.categoryId;
            expandedBoardItem.tabId = item.tabId;
            expandedBoardItem.id = item.id;
            expandedBoardItem.name = item.name;
            expandedBoardItem.type = item.type;
            expandedBoardItem.seqId = item.seqId;
            expandedBoardItem.filters = item.filters;
            expandedBoardItem.viewId = item.viewId;
            expandedBoardItem.data_json = item.data_json;

            return expandedBoardItem;
        }

        /// <summary>
        /// board.tabs, each categoryList and each subMenu must be non-null, or the foreach throws a
        /// NullReferenceException. The microservice must also be found in MicroserviceConfigCache.
        /// </summary>
        public static void InsertDynamicBoardItems(int serviceId, Board board)
        {
            Log.Info($"Insert dynamic items. ServiceId : {serviceId}, BoardId : {board.boardId}");
            // Looked up once and used as sourceBoardId on every row this call inserts.
            int sourceId = MicroserviceConfigCache.GetMicroserviceById(serviceId).boardId;

            foreach (var tab in board.tabs)
            {
                foreach (var category in tab.categoryList)
                {
                    foreach (var subMenu in category.subMenu)
                    {
                        ExpandedBoardItem expandedBoardItem = Create(sourceId, subMenu);
                        // One insert per item, so the row count equals the total number of subMenu
                        // entries across all categories.
                        DBService.Insert(expandedBoardItem, false);
                    }
                }
            }
        }


        public static void DeleteByBoardId(int serviceId, int boardId)
        {
            // The strings must match the property names "serviceId" and "boardId". Rows for that
            // board are removed whatever their sourceBoardId.
            DBService.DeleteDatabaseItems<ExpandedBoardItem>(Restrictions.And(Restrictions.Eq("serviceId", serviceId), Restrictions.Eq("boardId", boardId)));
        }
    }
}
