/*
 * Maps PersistentModelRelation to NHibernate with the two model names as a composite key, so each
 * child-parent pair is one row; parentOrder is a plain column.
 */
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.AutomatedDataCollection{
    public class PersistentModelRelationMap : ClassMapping<PersistentModelRelation>{
        public PersistentModelRelationMap(){
            
            ComposedId( map => {
                map.Property(x => x.persistentModel);
                map.Property(x => x.parentPersistentModel);
            });

            Property(x => x.parentOrder);
        }
    }
}
