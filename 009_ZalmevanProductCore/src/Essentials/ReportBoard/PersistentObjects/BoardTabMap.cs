/*
 * Maps BoardTab to its table with a three-int key of boardId, serviceId and tabId, the same fields
 * BoardTab.Equals compares. Long text fields get a length above 4000. The category lists and the
 * data dictionary are not mapped, so they are never stored.
 */
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects
{
    /// <summary>
    /// This is used to instruct NHIBERNATE how to map the PersistentObject- BoardTab.
    /// For more information about NHIBERNATE please visit http://www.nhibernate.org
    /// </summary>
    public class BoardTabMap : ClassMapping<BoardTab>
    {
        public static string tableName = "productcore_reportboard_" + StringUtil.CamelCaseToUnderscroreCase("BoardTab");

        public BoardTabMap()
        {
            this.Table(tableName);

            this.ComposedId(map =>
            {
                map.Property<int>(x => x.boardId);
                map.Property<int>(x => x.serviceId);
                map.Property<int>(x => x.tabId);
            });

            this.Property<string>(x => x.name);
            this.Property<string>(x => x.description, mapping => { mapping.Length(4001); });
            this.Property<string>(x => x.icon);
            this.Property<int>(x => x.seqId);
            this.Property<string>(x => x.banner, mapping => { mapping.Length(4001); });
            this.Property<int>(x => x.totalCategories);
            this.Property<int>(x => x.totalItems);
            this.Property<string>(x => x.linkTo);
            this.Property<string>(x => x.linkConfig);
            this.Property<string>(x => x.data_json, mapping => { mapping.Length(4001); });
            this.Property<string>(x => x.color);
        }
    }
}
