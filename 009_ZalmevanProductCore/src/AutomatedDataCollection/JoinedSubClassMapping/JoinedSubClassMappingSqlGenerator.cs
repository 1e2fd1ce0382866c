/*
 * Builds one SQL view per entity that NHibernate maps as a joined subclass. Initialize scans the
 * loaded plugin assemblies for JoinedSubclassMapping types and records each mapped entity's full
 * name. CreateView then joins the subclass table to its base table, or to the base's view, and
 * replaces the view in the database. Both steps share the two public collections, so Initialize
 * must run before CreateView for base-type recursion to work. CreateViewsForAllJoinedSubClasses
 * runs both steps in order and caches the resulting class-to-view map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.ProductCore.AutomatedDataCollection.JoinedSubClassMapping
{
    public class JoinedSubClassMappingSqlGenerator
    {
        /// <summary>
        /// Holds the full names of the entities, not of the mapping classes, found by Initialize.
        /// CreateView reads it to decide whether a base type needs its own view first.
        /// </summary>
        public HashSet<string> joinedSubClassMappingPersistentModel = new HashSet<string>();
        /// <summary>
        /// Maps an entity's full name to its view name. An entry is added only after the view query
        /// succeeds, and it also stops a view from being built twice.
        /// </summary>
        public Dictionary<string,string> joinedSubClassViewsByClassName = new Dictionary<string, string>();

        /// <summary>
        /// Returns false only when something outside CreateView's own query try block throws. A
        /// failed view query is logged and leaves no map entry, but the result stays true.
        /// </summary>
        public bool CreateViewsForAllJoinedSubClasses()
        {
            try
            {
                Initialize();
                foreach (var joinedSubClassMapping in joinedSubClassMappingPersistentModel)
                    CreateView(ReportConfigCache.GetPersistentModelTypeForFullName(joinedSubClassMapping, true));

                // Publishes the whole map, including views built by recursion, under a fixed cache
                // key.
                ProductCore.Essentials.Caching.CacheManager.Put("JoinedSubClassPersistentNameToViewName", joinedSubClassViewsByClassName, true);
                Log.Info("all joinedsubclass views created: Total Initiated CreateView :"+joinedSubClassMappingPersistentModel.Count);
                return true;
            } catch (Exception ex)
            {
                Log.Error("error while creating joinedsubclass views");
                Log.Exception(ex);
                return false;
            }
        }

        public void Initialize()
        {
            foreach (var ass in PluginManager.LoadedAssemblies)
            {
                var types = ass.GetTypes();
                foreach (Type type in types)
                {
                    // Only the direct base class is checked, so a class that derives from another
                    // mapping class is not found. The HashSet drops duplicates, so repeated calls
                    // leave the set unchanged.
                    if (!type.IsInterface && type.BaseType.IsGenericType && type.BaseType.GetGenericTypeDefinition() == typeof(NHibernate.Mapping.ByCode.Conformist.JoinedSubclassMapping<>))
                        joinedSubClassMappingPersistentModel.Add(type.BaseType.GenericTypeArguments[0].FullName);
                }
            }
        }

        public void CreateView(Type type)
        {
            // Makes both repeated and recursive calls no-ops once a view exists.
            if (joinedSubClassViewsByClassName.ContainsKey(type.FullName))
                return;

            NHibernate.ISessionFactory sf = PersistentManager.NHibernatePersistentManager.GetSessionFactory();
            NHibernate.Persister.Entity.IEntityPersister persister = sf.GetClassMetadata(type) as NHibernate.Persister.Entity.IEntityPersister;

            System.Type baseType = persister.EntityMetamodel.SuperclassType;
            if (joinedSubClassMappingPersistentModel.Contains(baseType.FullName) && !joinedSubClassViewsByClassName.ContainsKey(baseType.FullName))
                CreateView(baseType);
            // Here baseTypeIdPropNames holds type's id properties and typeIdPropNames holds
            // baseType's id properties, and the loops below use them in that way.
            string[] baseTypeIdPropNames = PersistentManager.NHibernatePersistentManager.GetIdProperties(type);
            string[] typeIdPropNames = PersistentManager.NHibernatePersistentManager.GetIdProperties(baseType);

            string typeTableName = PersistentManager.NHibernatePersistentManager.GetTableName(type);
            // Falls back to the base table name when the base has no view, either because it is
            // not a joined subclass or because its query failed.
            string baseTypeSqlName = joinedSubClassViewsByClassName.ContainsKey(baseType.FullName) ? joinedSubClassViewsByClassName[baseType.FullName] :PersistentManager.NHibernatePersistentManager.GetTableName(baseType);

            ViewInfo viewInfo = new ViewInfo();
            viewInfo.baseTableName = typeTableName;
            // Uses the CLR base type's name, so Car deriving from Vehicle gives
            // JoinedSubClass_Car_Vehicle_view.
            viewInfo.tableName = "JoinedSubClass_" + type.Name + "_" + type.BaseType.Name  + "_view";
            // With an inner join, only rows present in both sources appear in the view.
            viewInfo.secondaryPersistetModelJoinTypes[baseTypeSqlName] = SqlJoinsEnum.innerJoin;


            NHibernate.Persister.Entity.AbstractEntityPersister persister1 = (NHibernate.Persister.Entity.AbstractEntityPersister)(PersistentManager.NHibernatePersistentManager.GetSessionFactory()).GetClassMetadata(type);
            int i = 0;
            foreach (string propertyName in PersistentManager.NHibernatePersistentManager.GetProperties(type))
            {
                string columnName = "";
                // The index i is kept in step with GetProperties, which assumes both list
                // properties in the same order. The persister then tells whether each column lives
                // in the subclass table or in the base source.
                if (persister1.GetSubclassPropertyTableName(i) == typeTableName)
                    columnName = typeTableName + "." + StringUtil.CamelCaseToUnderscroreCase(propertyName);
                else
                    columnName = baseTypeSqlName + "." + StringUtil.CamelCaseToUnderscroreCase(propertyName);
                viewInfo.normalPropertiesDetails.Add(propertyName,new PropertyDetails() { propertyName= propertyName ,matchingColumnName = columnName });
                i++;
            }

            // Id columns come from the base source. An id name already added above would make Add
            // throw, and the caller would then return false.
            foreach (string propertyName in typeIdPropNames)
                viewInfo.normalPropertiesDetails.Add(propertyName,new PropertyDetails() { propertyName = propertyName, matchingColumnName= baseTypeSqlName + "." + StringUtil.CamelCaseToUnderscroreCase(propertyName) });

            Dictionary<string, JoinComparisionConstraint> joinComparisionConstraints = new Dictionary<string, JoinComparisionConstraint>();

            i = 0;

            foreach (string idPropertyName in PersistentManager.NHibernatePersistentManager.GetIdProperties(type))
            {
                bool ignoreCase = LocalUtil.IsString(type.FullName, idPropertyName);

                string primaryTableColumn = null;
                string secondaryTableColumn = null;

                // The subclass side uses the plain lowercase property name, while the base side
                // uses underscore case. The ith id of each side is paired.
                primaryTableColumn = typeTableName + "." + baseTypeIdPropNames[i].ToLower();
                secondaryTableColumn = baseTypeSqlName + "." + StringUtil.CamelCaseToUnderscroreCase(baseTypeIdPropNames[i]);

                i++;
                JoinComparisionConstraint comparisionConstraint = new JoinComparisionConstraint()
                {
                    ignoreCase = ignoreCase,
                    primaryTableColumn = primaryTableColumn,
                    secondaryTableColumn = secondaryTableColumn
                };
                joinComparisionConstraints.Add(primaryTableColumn, comparisionConstraint);
            }

            viewInfo.allJoinComparisionConstraints.Add(baseTypeSqlName, joinComparisionConstraints);
            ViewQueryGenerator viewQueryGenerator = new ViewQueryGenerator(viewInfo, "");
            viewQueryGenerator.ConstructSQLQuery();
            try
            {
                // Dropping the old view first lets a re-run replace it rather than fail on an
                // existing name.
                DBService.DropView(viewInfo.tableName);
                using (var session = DBService.GetSession(false))
                {
                    session.CreateSQLQuery(viewQueryGenerator.ConstructSQLQuery()).ExecuteUpdate();
                }
                // Reached only on success. On failure the error is logged and swallowed, and
                // subclasses then join to this type's table instead.
                joinedSubClassViewsByClassName.Add(type.FullName, viewInfo.tableName);
            } catch (Exception ex)
            {
                Log.Exception(ex, "error while executing joinedsubclass based mapping's view creation query");
            }
        }
    }
}
