/*
 * Stores app catalog entries with NHibernate, keyed by the pair of id and applicationIdentityType,
 * with displayName as the only other column. Equals and GetHashCode use that same pair, so
 * instances line up with the composed id of the mapping.
 */
using NHibernate;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using System.Linq.Expressions;
using NHibernate.Mapping.ByCode;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class TeamApp
    {
        public virtual string id { get; set; }
        public virtual string displayName { get; set; }
        public virtual string applicationIdentityType { get; set; }

        public virtual string GetTableName()
        {
            return TeamAppCatalogMap.tableName;
        }

        public override bool Equals(object obj)
        {

            if (obj == null)
                return false;

            TeamApp otherObj = (TeamApp)obj;

            // Only the two key fields take part; displayName is ignored when comparing.
            if(this.id==otherObj.id && this.applicationIdentityType == otherObj.applicationIdentityType)
                return true;
            return false;
        }
        public override int GetHashCode()
        {
            // The hash wraps the two key fields in pipes, so id "x" with type "y" hashes the
            // string "|x|y|".
            return ("|" + this.id + "|" + this.applicationIdentityType + "|").GetHashCode();
        }
    }
    public class TeamAppCatalogMap : NHibernate.Mapping.ByCode.Conformist.ClassMapping<TeamApp>
    {
        /// <summary>
        /// The table name is the shared prefix followed by the underscore form of the class name,
        /// and GetTableName returns it.
        /// </summary>
        public static string tableName = BaseObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(nameof(TeamApp));
        public TeamAppCatalogMap()
        {
            Table(tableName);
            ComposedId(map =>
            {
                map.Property(x => x.id);
                map.Property(x => x.applicationIdentityType);
            });

            Property(x => x.displayName);
        }
    }
}
