/*
 * Looks up and caches, per entity type, the names of its identifier properties as reported by the
 * NHibernate persistent manager, together with the type's property descriptors, then uses them to
 * read identifier values from entity instances. HasIdProperties is the only method that fills the
 * caches. Every other method calls it first, so the dictionary lookups that follow can index the
 * caches directly. Types reported with no identifiers are remembered in a separate list so the
 * manager is not asked about them again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Entity
{
    public static class EntityExtension
    {
        /// <summary>
        /// Identifier property names per type, written only together with the descriptor cache
        /// below and only when at least one name exists.
        /// </summary>
        private static ConcurrentDictionary<Type, string[]> _entityIdPropertiesCache = new ConcurrentDictionary<Type, string[]>();
        private static ConcurrentDictionary<Type, PropertyDescriptorCollection> _entityPropertyDescriptorCollectionCache = new ConcurrentDictionary<Type, PropertyDescriptorCollection>();
        /// <summary>
        /// Types for which the manager returned null or no names, kept so such types do not trigger
        /// another lookup.
        /// </summary>
        private static List<Type> _entityTypesWithoutIdPropertiesCache = new List<Type>(); 
        
        public static bool HasIdProperties(this Zalmevan.Configurations.Entities.IEntity entity)
        {
            return HasIdProperties(entity.GetType());
        }

        public static bool HasIdProperties(Type entityType)
        {
            // A type seen before sits in one of the three caches and skips the manager call; the
            // else branches then answer from the identifier cache alone.
            if(_entityIdPropertiesCache.ContainsKey(entityType) == false &&
                    _entityPropertyDescriptorCollectionCache.ContainsKey(entityType) == false &&
                    _entityTypesWithoutIdPropertiesCache.Contains(entityType) == false)
            {
                string[] idProps = PersistentManager.NHibernatePersistentManager.GetIdProperties(entityType);

                if(idProps != null && idProps.Count() > 0)
                {
                    _entityIdPropertiesCache[entityType] = idProps;
                    _entityPropertyDescriptorCollectionCache[entityType] = TypeDescriptor.GetProperties(entityType);
                    
                    return true;
                }
                else
                {
                    _entityTypesWithoutIdPropertiesCache.Add(entityType);
                    
                    return false;
                }
            }
            else if(_entityIdPropertiesCache.ContainsKey(entityType))
                return true;
            else
                return false;
        }

        public static string[] GetIdProperties(Type entityType)
        {
            // Unknown or identifier-less types yield an empty array rather than null.
            return HasIdProperties(entityType) ? _entityIdPropertiesCache[entityType] : new string[]{};
        }

        public static bool IsIdProperty(Type entityType, string propertyName)
        {
            return HasIdProperties(entityType) ? _entityIdPropertiesCache[entityType].Contains(propertyName) : false;
        }

        /// <summary>
        /// Builds a name-to-value map of the entity's identifiers, reads the values through the
        /// cached descriptors and serializes the map with ToJsonString. Returns null when the
        /// runtime type has no identifiers.
        /// </summary>
        public static string Ids(this Zalmevan.Configurations.Entities.IEntity entity)
        {
            Type entityType = entity.GetType();

            if(HasIdProperties(entityType)){
                var eids = new Dictionary<string, object>();
                foreach(string ip in _entityIdPropertiesCache[entityType])
                    eids[ip] = _entityPropertyDescriptorCollectionCache[entityType][ip].GetValue(entity);

                return eids.ToJsonString();
            }else
                return null;
        }

        public static List<object> GetIdValues<T>(this T entity) where T : class, Zalmevan.Configurations.Entities.IEntity
        {
            // Uses the static type T, not entity.GetType(), so an instance passed through a
            // base-typed variable is read with the base type's identifier list.
            Type entityType = typeof(T);

            var eids = new List<object>();
            if(HasIdProperties(entityType)){
                foreach(string idp in GetIdProperties(entityType))
                {
                    eids.Add(_entityPropertyDescriptorCollectionCache[entityType][idp].GetValue(entity));
                }   
            }
            
            return eids;
        }

        /// <summary>
        /// Maps each identifier name to its cached descriptor so callers can learn an identifier's
        /// PropertyType; the map is empty for types without identifiers.
        /// </summary>
        public static Dictionary<string, PropertyDescriptor> GetIdPropertiesDictionary(Type entityType)
        {
            var propIdDescriptor = new Dictionary<string, PropertyDescriptor>();
            
            if(HasIdProperties(entityType)){
                foreach(string ip in GetIdProperties(entityType))
                    propIdDescriptor.Add(ip, _entityPropertyDescriptorCollectionCache[entityType][ip]);
            }
            
            return propIdDescriptor;
        }
    }
}
