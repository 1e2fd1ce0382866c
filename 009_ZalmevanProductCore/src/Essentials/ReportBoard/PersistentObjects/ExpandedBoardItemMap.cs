/*
 * Maps ExpandedBoardItem to its table. The eight-column key adds sourceBoardId to a BoardItem's
 * identifying fields, so the same item can appear once for each source board. The remaining fields
 * are ordinary columns.
 */
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects
{
    public class ExpandedBoardItemMap : ClassMapping<ExpandedBoardItem>
    {
        public static string tableName = "productcore_reportboard_" + StringUtil.CamelCaseToUnderscroreCase("ExpandedBoardItem");

        public ExpandedBoardItemMap()
        {
            this.Table(tableName);

            this.ComposedId(map =>
            {
                map.Property<int>(x => x.sourceBoardId);
                map.Property<int>(x => x.boardId);
                map.Property<int>(x => x.serviceId);
                map.Property<int>(x => x.categoryId);
                map.Property<int>(x => x.tabId);
                map.Property<int>(x => x.id);
                map.Property<int>(x => x.type);
                map.Property<int>(x => x.seqId);
            });

            // seqId is also one of the key columns above.
            this.Property<int>(x => x.seqId);
            this.Property<string>(x => x.name);
            this.Property<string>(x => x.filters);
            this.Property<int>(x => x.viewId);
            // A length above 4000 avoids the short default string length for this column.
            this.Property<string>(x => x.data_json, mapping => { mapping.Length(4001); });
        }
    }
}
