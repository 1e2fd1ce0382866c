/*
 * Finds which level of an NHibernate entity's inheritance chain owns a given priority property,
 * and answers membership questions for that level only. The constructor calls getStarAnd to get a
 * start and end position within the entity's property-name array, plus the owning type. It keeps
 * that slice as propertyNames. isPropertyExists then matches names inside the slice, and
 * getEntityType returns the owning type whose table the index is built on.
 */
using System;
using System.Linq;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.NewDBperformance.IndexCreator
{
    public class TablePropertyComparer : IEntityPropertyComaparer
    {
        Type entityType;
        Type actualEntityType;
        public ArraySegment<string> propertyNames { get; private set; }

        /// <summary>
        /// Walks up the superclasses until one lacks propertyName. It then returns (superclass
        /// property count, current level's property count, current type). For example, with Base
        /// [a,b] and Derived [a,b,c,d]: "c" gives (2,4,Derived), while "a" climbs to Base, which
        /// has no superclass, and gives (0,2,Base). With the default empty name it stops at the
        /// first superclass.
        /// </summary>
        public static (int,int, Type) getStarAnd(Type type, string propertyName = "")
        {
            var classMetadata = PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(type);
            var abstractPersisteter = classMetadata as NHibernate.Persister.Entity.AbstractEntityPersister;
            var entityMetamodel = abstractPersisteter.EntityMetamodel;
            var entityPersister = abstractPersisteter;
            var startIndex = 0;
            while (entityMetamodel.Superclass != null)
            {
                var superClassMetadata = PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(entityMetamodel.Superclass);
                var superPersisteter = superClassMetadata as NHibernate.Persister.Entity.AbstractEntityPersister;
               
                if (!superPersisteter.PropertyNames.Contains(propertyName))
                {
                    return (superPersisteter.PropertyNames.Length, entityPersister.PropertyNames.Length,type);
                };
                startIndex = superPersisteter.PropertyNames.Length;
                entityPersister = superPersisteter;
                type = entityMetamodel.SuperclassType;
                entityMetamodel = superPersisteter.EntityMetamodel;
            }
            if (entityMetamodel.Superclass == null) return (0, entityPersister.PropertyNames.Length, type);

            return (-1, -1, type);
        }
         
        public static string[] getPropertyNames(Type type)
        {
            var classMetadata = PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(type);
            return classMetadata.PropertyNames;
        }


        public TablePropertyComparer(Type entityType, string  priorityColumn)
        {
            actualEntityType = entityType;
            var returnedTupple = getStarAnd(entityType, priorityColumn);
            string[] entirePropertyNames = getPropertyNames(entityType);
            int index = 0;
            for (int i = 0; i < entirePropertyNames.Length; i++)
            {
                if (entirePropertyNames[i].Equals(priorityColumn))
                {
                    index = i;
                    break;
                }
            }

            // The slice is taken from the original entity's full property array. This relies on
            // inherited properties coming first in that array, in the same order as in the
            // superclass.
            this.propertyNames = new ArraySegment<string>(getPropertyNames(entityType), returnedTupple.Item1, returnedTupple.Item2 - returnedTupple.Item1);
            
            this.entityType = returnedTupple.Item3;
        }

        /// <summary>
        /// Names that belong to another inheritance level fall outside the slice, so they return
        /// false with a null alternative name.
        /// </summary>
        public bool isPropertyExists(string propertyName, out string alternativePropertyName)
        {
            alternativePropertyName = null;
            for (int i = 0; i < propertyNames.Count; i++)
            {
                // This is an exact name match;
                // the name returned is the one the caller passed in.
                if (propertyNames[i].Equals(propertyName))
                {
                    alternativePropertyName = propertyName;
                    return true;
                }
            }
            return false;
        }

        public Type getEntityType()
        {
            return entityType;
        }
    }
}
