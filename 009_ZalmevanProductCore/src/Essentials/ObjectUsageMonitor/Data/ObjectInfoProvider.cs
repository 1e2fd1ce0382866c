/*
 * Reads identity and display values from persisted objects, using the per-type monitor
 * configuration and reflection, and turns id sets into NHibernate criteria.
 * GetObjectIdsPropertyInfo works out which properties identify a type: it takes the NHibernate id
 * properties first and falls back to properties marked Required. GetObjectIds and
 * GetObjectIdsString read those properties from an instance through the configuration's
 * IdsPropertyInfo. CreateCriterion turns the resulting ObjectIdInfo set back into a query that
 * matches the same object. When an object has no configuration, the readers return null or an
 * empty result.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Config;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Extensions;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Data
{
    public class ObjectInfoProvider
    {
        /// <summary>
        /// Returns null in two cases: when any NHibernate id property cannot be resolved, which
        /// discards the whole set and not just the failing id, or when the type has neither
        /// NHibernate ids nor Required properties.
        /// </summary>
        public static HashSet<PropertyInfo> GetObjectIdsPropertyInfo(Type type)
        {
            HashSet<PropertyInfo> propertyInfos = new HashSet<PropertyInfo>();
            var ids = PersistentManager.NHibernatePersistentManager.GetIdProperties(type);
            if (ids != null)
            {
                foreach (var id in ids)
                {
                    try
                    {
                        propertyInfos.Add(new PropertyInfo(id, ReflectionUtil.GetSafeProperty(type, id).PropertyType));
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e, "Type:" + type.FullName + ", Id:" + id);
                        return null;
                    }
                }
                return propertyInfos;
            }
            else if(type.GetProperties().Any(p => Attribute.IsDefined(p, typeof(System.ComponentModel.DataAnnotations.RequiredAttribute))))
            {
                foreach (var id in type.GetProperties().Where(p => Attribute.IsDefined(p, typeof(System.ComponentModel.DataAnnotations.RequiredAttribute))))
                {
                    propertyInfos.Add(new PropertyInfo(id.Name, id.PropertyType));
                }
                return propertyInfos;
            }
            return null;
        }
        public static string GetObjectDisplayName(object obj)
        {
            var config = ObjectUsageMonitorConfig.GetConfig(obj);
            if (config != null && config.DisplayNameProperty != null)
                return obj.GetType().GetProperty(config.DisplayNameProperty).GetValue(obj, null).ToString();
            return null;
        }
        public static string GetObjectDisplayId(object obj)
        {
            var config = ObjectUsageMonitorConfig.GetConfig(obj);
            if (config != null && config.DisplayIdProperty != null)
                return obj.GetType().GetProperty(config.DisplayIdProperty).GetValue(obj, null).ToString();
            return null;
        }
        /// <summary>
        /// Builds name:value pairs in the order of IdsPropertyInfo and joins them with a pipe, so
        /// ids Id=5 and Version=2 give "Id:5|Version:2". With no configuration, an empty list is
        /// joined.
        /// </summary>
        public static string GetObjectIdsString(object obj)
        {
            var config = ObjectUsageMonitorConfig.GetConfig(obj);
            var ids = new List<string>();
            if (config != null)
            {
                foreach (var id in config.IdsPropertyInfo)
                {
                    var tmpValue = obj.GetType().GetProperty(id.PropertyName).GetValue(obj, null).ToString();
                    ids.Add(id.PropertyName + ":" + tmpValue);
                }
            }
            return ids.Join("|");
        }
        /// <summary>
        /// Values are kept as strings; CreateCriterion converts them back to each property's type.
        /// </summary>
        public static HashSet<ObjectIdInfo> GetObjectIds(object obj)
        {
            ObjectUsageMonitorConfig config = ObjectUsageMonitorConfig.GetConfig(obj);
            HashSet<ObjectIdInfo> usedOnObjectIds = new HashSet<ObjectIdInfo>();
            if (config != null)
            {
                foreach (var id in config.IdsPropertyInfo)
                {
                    var tmpValue = obj.GetType().GetProperty(id.PropertyName).GetValue(obj, null).ToString();
                    usedOnObjectIds.Add(new ObjectIdInfo(id, tmpValue));
                }
            }
            return usedOnObjectIds;
        }
        /// <summary>
        /// Returns the category map for one used-on type from the source type's configuration. The
        /// result is null when the source has no configuration, and also when the source has no
        /// entry for the used-on type; only the second case is logged as a warning.
        /// </summary>
        public static Dictionary<string, UsedOnObjectInfo> GetUsedOnObjectInfo(Type sourceType, Type usedOnObjectType)
        {
            var config = ObjectUsageMonitorConfig.GetConfig(sourceType);
            if (config != null)
            {
                // The lookup key is the used-on type's short Name, not its full name.
                if (config.UsedOnObjectInfoWithTypesAndCategories.ContainsKey(usedOnObjectType.Name))
                    return config.UsedOnObjectInfoWithTypesAndCategories[usedOnObjectType.Name];
                else
                {
                    Log.Warn("UsedOnObjects not found, source:" + sourceType.Name + ", usedOn:" + usedOnObjectType.Name);
                    return null;
                }
            }
            return null;
        }
        /// <summary>
        /// Joins one equality restriction per id with And, so {Id=5, Version=2} becomes Id = 5 AND
        /// Version = 2. An empty set returns null, and callers pass that straight to the fetch.
        /// </summary>
        public static ICriterion CreateCriterion(HashSet<ObjectIdInfo> objectIds)
        {
            ICriterion criterion = null;
            foreach (var objectIdInfo in objectIds)
            {
                // The stored string is converted to the property's declared type, looked up by
                // full name, so the comparison uses the property's own type rather than a string.
                object idValueWithType = ObjectUtil.ConvertToType(objectIdInfo.IdValue, TypeUtil.GetType(objectIdInfo.PropertyInfo.Type.FullName));
                var tmpCriterion = Restrictions.Eq(objectIdInfo.PropertyInfo.PropertyName, idValueWithType);
                if (criterion == null)
                {
                    criterion = tmpCriterion;
                }
                else
                {
                    criterion = Restrictions.And(criterion, tmpCriterion);
                }
            }
            return criterion;
        }
    }
}
