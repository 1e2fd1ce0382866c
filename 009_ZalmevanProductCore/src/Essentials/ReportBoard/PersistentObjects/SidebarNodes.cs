/*
 * Stores sidebar nodes as pairs of node id and path, which together form the whole composite key.
 * The map defines no other columns. Equality needs both values to match, while the hash uses
 * nodeId alone. That stays consistent: equal nodes share a hash, and nodes with one id but
 * different paths only collide.
 */
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects
{
    public class SidebarNodes
    {
        public virtual long nodeId { get; set; }
        public virtual string path { get; set; }
        public override bool Equals(object obj)
        {
            return obj == null || !(obj is SidebarNodes) ? false : ((SidebarNodes)obj).nodeId == this.nodeId && ((SidebarNodes)obj).path==this.path;
        }
        public override int GetHashCode()
        {
            return nodeId.GetHashCode();
        }
    }
    public class SidebarNodesMap : ClassMapping<SidebarNodes>
    {
        public static string tableName = "productcore_reportboard_" + StringUtil.CamelCaseToUnderscroreCase("SidebarNodes");
        public SidebarNodesMap()
        {
            this.Table(tableName);

            this.ComposedId(map =>
            {
                map.Property<long>(x => x.nodeId);
                map.Property<string>(x =>x.path);
            });
        }
    }

}
