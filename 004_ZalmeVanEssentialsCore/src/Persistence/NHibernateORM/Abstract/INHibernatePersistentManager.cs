/*
 * Declares an NHibernate persistence manager. It builds a Configuration from assemblies,
 * initializes and exposes the session factory, and creates or updates the schema. It also answers
 * mapping queries: table names for types and classes for table names, id and property names,
 * per-property NHibernate and SQL types, and a column's latest sequence value.
 */
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Mapping.ByCode;
using NHibernate.SqlTypes;
using NHibernate.Type;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ZalmeVan.Essentials.Core.Persistence.NHibernateORM.Abstract {
    public interface INHibernatePersistentManager {
        string GetTableNameFromClassMappings(Type type);
        string GetClassForTableName(string tableName);
        /// <summary>
        /// Passing false for isSessionFactoryInitialize skips session factory initialization after
        /// the update.
        /// </summary>
        void Update(Assembly assembly, bool isSessionFactoryInitialize = true);

        Configuration CreateConfiguration(List<Assembly> assemblies);

        void Initialize(List<Assembly> assemblies);

        int GetConnectionTimeout();

        void InitializeSessionFactory(bool retry = false);

        ISessionFactory GetSessionFactory();

        string GetTableNameFormat(string assemblyPrefix, Type type);

        string GetColumnNameFormat(PropertyPath propertyPath);

        void CreateTables();

        void UpdateSchema();

        /// <summary>
        /// The configurationFromParam argument defaults to null, so callers may omit it.
        /// </summary>
        void UpdateSchema(List<Assembly> assemblies, Configuration configurationFromParam = null);
        string[] GetIdProperties(Type type);
        string[] GetProperties(Type type);
        string GetTableName(Type type);
        IType GetPropertyType(Type type, string propertyName);
        SqlType GetSqlTypeForProperty(Type type, string propertyName);
        int GetLatestSequenceValue(Type type, string columnName);

        Configuration GetConfiguration();

        bool IsActive { get; }
    }
}
