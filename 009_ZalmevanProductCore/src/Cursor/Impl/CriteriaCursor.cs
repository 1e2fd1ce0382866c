using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using NHibernate;
using NHibernate.Engine;
using NHibernate.Impl;
using NHibernate.Loader;
using NHibernate.Loader.Criteria;
using NHibernate.Loader.Custom.Sql;
using NHibernate.Persister.Entity;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Utils.nHibernate;
using Zalmevan.Common.Utils.nHibernate.Cursor;
using Zalmevan.ProductCore.Cursor.Interface;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;

namespace Zalmevan.ProductCore.Cursor.Impl
{
    /// <summary>
    /// A PostgreSQL server-side cursor over the SQL of a criteria query. The cursor is declared by
    /// PagingExtension.createCursor on the given session, which it then owns: closing the cursor
    /// disposes the session. Rows come back as the criteria would give them: root entities, or the
    /// projected values through the criteria's result transformer.
    /// </summary>
    public class CriteriaCursor : ICursor
    {
        private static readonly PropertyInfo entityAliasesProperty =
            typeof(Loader).GetProperty("EntityAliases", BindingFlags.Instance | BindingFlags.NonPublic);

        private readonly int fetchSize;
        private readonly bool isUsePagedCursorFetching;
        private readonly ISession session;
        private readonly CursorLoader loader;
        private readonly Dictionary<int, CursorLoader> fetchLoaders = new Dictionary<int, CursorLoader>();
        private readonly Queue<object> fetched = new Queue<object>();

        public bool IsClosed { get; private set; } = true;

        /// <param name="fetchSize">rows read by FetchForward()</param>
        /// <param name="pageIndex">with pageSize, the page the cursor starts at</param>
        /// <param name="usePartitionId">adds the restriction to the active partition of the root entity</param>
        /// <param name="isUsePagedCursorFetching">false reads all remaining rows in each fetch</param>
        public CriteriaCursor(int fetchSize, ICriteria criteria, ISession session, long pageIndex = 0, long pageSize = 0,
            bool usePartitionId = false, bool isUsePagedCursorFetching = true)
        {
            this.fetchSize = fetchSize;
            this.session = session;
            this.isUsePagedCursorFetching = isUsePagedCursorFetching;

            if (usePartitionId)
                PartitionRecordManager.UpdatePartitionId(criteria);

            var criteriaImpl = (CriteriaImpl)criteria;
            var factory = criteriaImpl.Session.Factory;
            var persister = (IOuterJoinLoadable)factory.GetEntityPersister(criteriaImpl.EntityOrClassName);
            var criteriaLoader = new CriteriaLoader(persister, factory, criteriaImpl, criteriaImpl.EntityOrClassName,
                criteriaImpl.Session.EnabledFilters);

            // The criteria's parameters are named ones of the translator ("cp0", ...); each
            // placeholder of the SQL points back to its parameter.
            var values = criteriaLoader.Translator.GetQueryParameters().NamedParameters;
            var sql = new StringBuilder($"declare {CursorContext.cursorName} no scroll cursor with hold for ");
            var parameterNames = new List<string>();
            foreach (var part in criteriaLoader.SqlString)
            {
                if (part is Parameter parameter)
                {
                    var name = GetParameterName(parameter, values);
                    sql.Append(':').Append(name);
                    parameterNames.Add(name);
                }
                else
                {
                    sql.Append(part);
                }
            }

            long offset = pageIndex * pageSize;
            if (offset > 0)
                sql.Append(" offset ").Append(offset);

            var query = session.CreateSQLQuery(sql.ToString());
            foreach (var name in parameterNames.Distinct())
            {
                var value = values[name];
                query.SetParameter(name, value.Value, value.Type);
            }

            CursorContext.AddActiveCursorCount();
            // createCursor releases the count and the session itself when it fails.
            loader = PagingExtension.createCursor(session, GetMetaData(criteriaLoader, persister, criteriaImpl), query);
            IsClosed = loader == null;
        }

        private static string GetParameterName(Parameter parameter, IDictionary<string, TypedValue> values)
        {
            // A back track is "<crnh-", the parameter name, "_span", the column index and ">".
            var backTrack = parameter.BackTrack?.ToString() ?? throw new QueryException("criteria parameter without a name");
            if (values.ContainsKey(backTrack)) return backTrack;
            var name = backTrack.Trim('<', '>');
            name = name.StartsWith("crnh-") ? name.Substring(5) : name;
            int cut = name.LastIndexOf("_span");
            name = cut > 0 ? name.Substring(0, cut) : name;
            if (!values.ContainsKey(name)) throw new QueryException($"no value for criteria parameter {backTrack}");
            return name;
        }

        private static CursorMetaData GetMetaData(CriteriaLoader criteriaLoader, IOuterJoinLoadable persister, CriteriaImpl criteriaImpl)
        {
            var translator = criteriaLoader.Translator;
            if (translator.HasProjection)
            {
                return new CursorMetaData(persister, translator.ProjectedColumnAliases, translator.ProjectedAliases,
                    translator.ProjectedTypes, criteriaImpl.GetRootEntityTypeIfAvailable(),
                    criteriaImpl.ResultTransformer ?? new PassThroughResultTransformer())
                {
                    isProJectionMetaData = true
                };
            }

            // Only the columns of the root entity are read; it is the loader's persister of that entity.
            var aliases = (IEntityAliases[])entityAliasesProperty.GetValue(criteriaLoader);
            int rootIndex = Array.IndexOf(criteriaLoader.EntityPersisters, persister);
            return new CursorMetaData
            {
                isProJectionMetaData = false,
                entityPersister = persister,
                entityALias = new[] { aliases[rootIndex < 0 ? aliases.Length - 1 : rootIndex] },
                ResultType = criteriaImpl.GetRootEntityTypeIfAvailable()
            };
        }

        /// <summary>
        /// A loader that reads size rows (0: all remaining rows) from the cursor.
        /// </summary>
        private CursorLoader GetFetchLoader(int size)
        {
            if (fetchLoaders.TryGetValue(size, out var fetchLoader)) return fetchLoader;
            var sessionImpl = (SessionImpl)session;
            var fetchQuery = (SqlQueryImpl)session.CreateSQLQuery(size > 0
                ? $"fetch forward {size} from {CursorContext.cursorName}"
                : $"fetch all from {CursorContext.cursorName}");
            var namedParameters = new Dictionary<string, TypedValue>();
            var specification = fetchQuery.GenerateQuerySpecification(namedParameters);
            var customQuery = new SQLCustomQuery(specification.SqlQueryReturns, specification.QueryString,
                specification.QuerySpaces, sessionImpl.Factory);
            fetchLoader = new CursorLoader(customQuery, sessionImpl, loader.metaDataForCursor, loader.processId,
                loader.transaction, new QueryParameters());
            fetchLoaders[size] = fetchLoader;
            return fetchLoader;
        }

        public T FetchNext<T>(out bool hasNext)
        {
            if (fetched.Count == 0 && !IsClosed)
            {
                foreach (var item in FetchForward<object>(fetchSize))
                    fetched.Enqueue(item);
            }

            hasNext = fetched.Count > 0;
            return hasNext ? (T)fetched.Dequeue() : default;
        }

        public IList<T> FetchForward<T>() => FetchForward<T>(fetchSize);

        public IList<T> FetchForward<T>(int size)
        {
            if (IsClosed) return new List<T>();
            return GetFetchLoader(isUsePagedCursorFetching ? size : 0).List<T>();
        }

        public IEnumerable<T> Fetch<T>()
        {
            IList<T> batch;
            do
            {
                batch = FetchForward<T>();
                foreach (var item in batch)
                    yield return item;
            } while (isUsePagedCursorFetching && fetchSize > 0 && batch.Count == fetchSize);
        }

        public bool closeCursor()
        {
            if (IsClosed) return false;
            IsClosed = true;
            try
            {
                session.CreateSQLQuery("close " + CursorContext.cursorName).List();
                loader.transaction?.Dispose();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            finally
            {
                CursorContext.SubstractActiveCursorCount();
                if (session.IsOpen) session.Dispose();
            }

            return true;
        }

        public void Dispose() => closeCursor();
    }
}
