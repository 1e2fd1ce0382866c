/*
 * Maps VersionManager to a table named productcore_ followed by the converted class name, with
 * classType, userId and serviceID as a composite key and profileId as the one other column.
 */
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.Caching
{
    public class VersionManagerMap : ClassMapping<VersionManager>
    {

        public static string tableName = "productcore_" + Common.Utils.StringUtil.CamelCaseToUnderscroreCase(typeof(VersionManager).Name);
        public VersionManagerMap()
        {
            Table(tableName);

            this.ComposedId(Map =>
            {
                Map.Property(x => x.classType);
                Map.Property(x => x.userId);
                Map.Property(x => x.serviceID);
            });

            Property(x => x.profileId);

        }
    }
}
