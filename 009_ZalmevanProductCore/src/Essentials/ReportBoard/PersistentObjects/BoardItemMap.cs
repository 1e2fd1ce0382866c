/*
 * Maps BoardItem to its table with NHibernate. The table name is a fixed prefix plus a converted
 * form of the class name, and the key is made of seven int columns. Every other field is an
 * ordinary column.
 */
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects
{
    /// <summary>
    /// This is used to instruct NHIBERNATE how to map the PersistentObject- BoardItem.
    /// For more information about NHIBERNATE please visit http://www.nhibernate.org
    /// </summary>
    public class BoardItemMap : ClassMapping<BoardItem>
    {
        /// <summary>
        /// Computed once, when the class is first used. It is public and static so other code can
        /// read the same name.
        /// </summary>
        public static string tableName = "productcore_reportboard_" + StringUtil.CamelCaseToUnderscroreCase("BoardItem");

        public BoardItemMap()
        {
            this.Table(tableName);

            // A row is unique only on all seven values together, so two items with the same id but
            // a different type or category are separate rows.
            this.ComposedId(map =>
            {
                map.Property<int>(x => x.boardId);
                map.Property<int>(x => x.serviceId);
                map.Property<int>(x => x.categoryId);
                map.Property<int>(x => x.tabId);
                map.Property<int>(x => x.id);
                map.Property<int>(x => x.type);
                map.Property<int>(x => x.seqId);                
            });

            this.Property<string>(x => x.icon);
            this.Property<int>(x => x.seqId);
            this.Property<string>(x => x.name);
            this.Property<string>(x => x.description);
            this.Property<string>(x => x.filters);
            this.Property<int>(x => x.viewId);
            // A length above 4000 keeps this column from getting NHibernate's short default string
            // length.
            this.Property<string>(x => x.data_json, mapping => { mapping.Length(4001); });
            this.Property<string>(x => x.linkTo);
            this.Property<string>(x => x.linkConfig);
            this.Property<string>(x => x.color);
            this.Property<int>(x => x.delegationType);
        }
    }
}
