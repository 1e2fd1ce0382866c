/*
 * Builds and runs partial column updates for NHibernate-mapped entities. UpdateData gets the
 * entity's mapped property names from GetProps, which joins simple properties with the identifier
 * names from GetIdProperties. It keeps the requested properties, and GetUpdateString adds one
 * "column = value, " pair for each non-null value. The trimmed text is then passed to
 * criteria.Update. MarkAsDeleted builds an id-restricted criteria in its own session and updates
 * only isDeleted.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Persister.Entity;
using NHibernate.Type;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions
{
    public class MyDBService
    {
        public Type type { get; set; }
        public object Object { get; set; }
        public string updateString { get; set; }

        /// <summary>
        /// Returns false only when an exception is caught and logged, and true otherwise, even when
        /// nothing was written. With include true only the listed properties are written; with
        /// include false every mapped property except them. If sProps and properties are both null,
        /// properties.Count throws, so the result is false.
        /// </summary>
        public static bool UpdateData<T>(T data, ICriteria criteria, string sProps = null, List<string> properties = null, bool include = true) where T : class
        {
            try
            {
                string updateString = null;
                Type type = data.GetType();
                string className = data.GetType().Name;

                var presetProps = MyDBService.GetProps(className);
                if (sProps != null)
                    properties = sProps.Split(',').ToList();

                // When the requested list is as long as the mapped list, the whole entity is saved
                // through DBService.Update first, and the per-column update below still runs.
                if (presetProps.Count == properties.Count)
                    DBService.Update(data, true);

                // run foreach on each properties declared in the class 
                foreach (var prop in presetProps)
                {
                    // if include, update property if only it is declared
                    if (include && properties.Contains(prop))
                        updateString = GetUpdateString(prop, type, data, updateString);
                    // if not include, update property if only it is not declared
                    if (!include && !properties.Contains(prop))
                        updateString = GetUpdateString(prop, type, data, updateString);
                }
                // Stays null when no selected property had a non-null value, because
                // GetUpdateString skips nulls.
                if (updateString != null)
                {
                    // Removes the comma of the final ", ", so "a = 1, b = 2, " becomes "a = 1, b =
                    // 2 ".
                    updateString = updateString.Remove(updateString.Length - 2, 1);
                    criteria.Update(updateString);
                }
                else
                {
                    Log.Warn($"Update operation cannot be performed because the properties '{sProps}' have null value(s).");
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Returns updateString unchanged for a null value. DateTime values become quoted
        /// yyyy-MM-dd HH:mm:ss text. Strings are quoted with inner single quotes doubled, so it's
        /// becomes 'it''s'. Guids are quoted, and other types use their default string form.
        /// </summary>
        public static string GetUpdateString(string property, Type type, object Object, string updateString)
        {
            var value = type.GetProperty(property).GetValue(Object);
            var propertyType = type.GetProperty(property).PropertyType;
            if (value != null)
            {
                if (propertyType == typeof(DateTime) || propertyType == typeof(DateTime?))
                    value = $" '{value:yyyy-MM-dd HH:mm:ss}'";
                else if (propertyType.Name.Equals(typeof(string).Name))
                    value = $"'{value.ToString().Replace("'", "''")}'";
                else if (propertyType == typeof(Guid) || propertyType == typeof(Guid?))
                    value = $"'{value}'";

                updateString += $"{StringUtil.CamelCaseToUnderscroreCase(property)} = {value}, ";
            }
            return updateString;
        }

        /// <summary>
        /// Looks up className only in the first loaded plugin assembly, and returns simple
        /// properties followed by identifier properties.
        /// </summary>
        public static List<string> GetProps(string className)
        {
            #region props
            var assembly = PluginManager.LoadedAssemblies.First();
            var type = DotNetUtil.LoadType(assembly, className, null, true);
            var SimpleProps = PersistentManager.NHibernatePersistentManager.GetProperties(type);
            var idProperties = GetIdProperties(type);
            var arr = new string[SimpleProps.Length + idProperties.Length];
            SimpleProps.CopyTo(arr, 0);
            idProperties.CopyTo(arr, SimpleProps.Length);
            return arr.ToList();
            #endregion
        }

        /// <summary>
        /// A named identifier gives its single name; an unnamed one is read as a composite and
        /// gives its component property names.
        /// </summary>
        public static string[] GetIdProperties(Type type)
        {
            AbstractEntityPersister cm = (AbstractEntityPersister)PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(type);
            if (cm.EntityMetamodel.IdentifierProperty.Name != null)
            {
                return new string[] { cm.EntityMetamodel.IdentifierProperty.Name };
            }
            else
            {
                var componentType = (ComponentType)cm.EntityMetamodel.IdentifierProperty.Type;
                return componentType.PropertyNames;
            }
        }

        /// <summary>
        /// Always returns true, whatever UpdateData reports. T needs a readable property named
        /// exactly id, which is also the property the restriction filters on.
        /// </summary>
        public static bool MarkAsDeleted<T>(T data) where T : class
        {
            using (var session = DBService.GetSession())
            {
                string sProps = "isDeleted";
                ICriteria myCriteria = session.CreateCriteria<T>();
                var id = data.GetType().GetProperty("id").GetValue(data);
                myCriteria.Add(Restrictions.Eq("id", id));
                MyDBService.UpdateData(data, myCriteria, sProps, null, true);
            }
            return true;
        }
    }

}
