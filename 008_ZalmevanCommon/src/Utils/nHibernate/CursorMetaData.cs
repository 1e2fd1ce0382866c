/*
 * Mutable holder for NHibernate metadata that describes a query's results: entity persister,
 * entity and column aliases, column names, return types, result type, result transformer, session
 * and query parameters. Every property has a public setter, so callers can fill it piece by piece
 * after the parameterless constructor.
 */
using System;
using System.Security.Cryptography;
using NHibernate.Engine;
using NHibernate.Loader;
using NHibernate.Persister.Entity;
using NHibernate.Transform;
using NHibernate.Type;

namespace Zalmevan.Common.Utils.nHibernate
{
    public class CursorMetaData
    {
        public bool isProJectionMetaData { get; set; }

        public IEntityPersister entityPersister { get; set; }
        public IEntityAliases[] entityALias { get; set; }

        public string[] columnALiasNames { get; set; }

        public string[] columnNames { get; set; }
        public IType[] returnTypes { get; set; }

        public Type ResultType { get; set; }
        public ISessionImplementor sessionImpi { get; set; }
        public QueryParameters queryParameters { get; set; }
        public IResultTransformer resultTranformer { get; set; }

        /// <summary>
        /// Fills six of the properties; entityALias, sessionImpi, queryParameters and
        /// isProJectionMetaData stay at their defaults until they are assigned.
        /// </summary>
        public CursorMetaData(IEntityPersister entityPersiter, string[] columnAliasNames,
            string[] columnNames, IType[] returnTypes,
            Type resultType, IResultTransformer resultTransformer = null)
        {
            entityPersister = entityPersiter;
            columnALiasNames = columnAliasNames;
            this.columnNames = columnNames;
            this.returnTypes = returnTypes;
            ResultType = resultType;
            resultTranformer = resultTransformer;
        }

        public CursorMetaData()
        {

        }
    }
}
