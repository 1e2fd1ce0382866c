/*
 * Runs NHibernate criteria queries for reports and wraps each page in a PagedList; the paging
 * methods first apply partition and delegation rules to the criteria. The total row count is found
 * in one of several ways: it runs in the same round trip as the page, comes from listing all
 * grouped rows, follows from a short page, or is deferred to a background task. A deferred count
 * is stored in CountBag under a negative ticket, and callers read it once through CountRequest.
 * When CursorContext allows it, pages are read instead from a server-side cursor, which
 * FetchFromCursor disposes once a short batch arrives. Failures are logged and turned into an
 * empty PagedList or null, and isCancelQueryException keeps cancelled queries out of the error
 * path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Utils.nHibernate;
using Zalmevan.ProductCore.AI;
using Zalmevan.ProductCore.Cursor.Impl;
using Zalmevan.ProductCore.Cursor.Interface;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Engine;
using NHibernate.Impl;
using NHibernate.Loader.Criteria;
using NHibernate.Loader.Custom.Sql;
using NHibernate.Loader.Custom;
using NHibernate.Persister.Entity;
using NHibernate.Transform;
using NHibernate.Type;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.DataSync.DefaultStores;
using Zalmevan.Common.Utils.nHibernate.Cursor;
using System.Diagnostics;
using Npgsql;
using System.Linq;
using Zalmevan.Configurations.Enums;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Reflection;


namespace Zalmevan.ProductCore.Persistence.Extensions.Paging {
    public static class PagingExtension
    {
        /// <summary>
        /// Holds background counts keyed by the negative ticket handed out as a page's totalCount.
        /// It is shared across threads and written from background tasks, so every access locks it.
        /// </summary>
        private static Dictionary<long, long> CountBag = new Dictionary<long, long>();
        /// <summary>
        /// Source of count tickets. Each deferred count decrements this value and uses the result,
        /// so the first ticket is -3, then -4 and so on. Staying below -1 keeps tickets apart from
        /// -1, which AsyncPagedList leaves when the count is unknown, and from real non-negative
        /// counts.
        /// </summary>
        private static long CountId = -2;
        /// <summary>
        /// Key under which a snapshot of CountBag is mirrored to KeyValueStore after each change.
        /// </summary>
        private static string storeKey = "zalmevan.core.countStore";

        /// <summary>
        /// Reads one page and its total count in one of three ways. A grouped query is listed in
        /// full and its rows are counted. Otherwise a row-count projection runs with the page in
        /// one multi-criteria round trip. When a column name is given, the distinct values of that
        /// column are counted instead.
        /// </summary>
        public static PagedList<T> PagedList<T>(this ICriteria criteria, ISession session, int reportId, int pageIndex, int pageSize, bool transform = true, int uniqueResultForAttributeId = 0, string uniqueResultForAttributeName = null, int filterId = 0, ReportDetails reportDetails = null) where T : class
        {
            try
            {
                using (FeatureContext.Create(FeatureType.Report, reportId))
                {

                    // A negative page would give a negative first-result offset, so it is treated
                    // as the first page.
                    if (pageIndex < 0)
                        pageIndex = 0;

                    // The rules go into criteria before it is cloned, so the count query and the
                    // page query filter the same rows.
                    PartitionRecordManager.UpdatePartitionIdInCriteria<T>(criteria);
                    DelegationRuleManager.UpdateDelegationRules(criteria);
                    criteria = ICriteriaTransFormer.getTranformedCriteria(criteria, true);

                    PagedList<T> pagedList;

                    // The clone is taken before any first-result or max-results is set, so
                    // counting it covers all matching rows and not only one page.
                    ICriteria countCriteria = (ICriteria)criteria.Clone();
                    // The SQL is rendered without running it (see GetSql), only to detect a GROUP
                    // BY.
                    string sql = countCriteria.GetSql();

                    if (uniqueResultForAttributeName == null)
                    {
                        // Grouped queries are counted by listing the whole cloned query and taking
                        // the number of rows it returns; for example, 12 groups give a totalCount
                        // of 12.
                        if (sql.Contains("GROUP BY"))
                        {
                            criteria = ICriteriaTransFormer.getTranformedCriteria(criteria, true);

                            var totalCount = countCriteria.List().Count;

                            // The offset is pageIndex * pageSize; page 2 with pageSize 25 reads
                            // rows 50 to 74.
                            var results = criteria.SetFirstResult(pageIndex * pageSize).SetMaxResults(pageSize).List<T>();

                            pagedList = new PagedList<T>(results, reportId, totalCount, pageIndex, pageSize, transform, null, filterId, reportDetails);
                        }
                        else
                        {
                            // Ordering has no effect on a count, so it is dropped before the
                            // projection replaces the select list with a single 64-bit row count.
                            countCriteria.ClearOrders();
                            countCriteria.SetProjection(
                                Projections.RowCountInt64()
                            );

                            countCriteria = ICriteriaTransFormer.getTranformedCriteria(countCriteria, false);

                            // Both queries run in one multi-criteria batch. results[0] holds the
                            // count list and results[1] holds the page rows, in the order they
                            // were added.
                            var results = session.CreateMultiCriteria().Add<long>(countCriteria)
                            .Add<T>(criteria.SetFirstResult(pageIndex * pageSize).SetMaxResults(pageSize)).List();

                            long totalCount = ((IList<long>)results[0])[0];

                            pagedList = new PagedList<T>(((IList<T>)results[1]), reportId, totalCount, pageIndex, pageSize, transform, null, 0, reportDetails);

                        }

                    }
                    else
                    {
                        // The select list is replaced with the distinct values of the named
                        // column, sorted case-insensitively through lower(). The total is the
                        // number of distinct values, found by listing them all before the page is
                        // read.
                        criteria.ClearOrders();
                        criteria.SetProjection(
                            Projections.GroupProperty(
                                Projections.Property(uniqueResultForAttributeName)
                            )
                        );

                        var groupExpression = Projections.SqlFunction("lower", NHibernateUtil.String, Projections.Property(uniqueResultForAttributeName));

                        criteria.AddOrder(Order.Asc(groupExpression));

                        var totalCount = criteria.List().Count;
                        var results = criteria.SetFirstResult(pageIndex * pageSize).SetMaxResults(pageSize).List<object>();

                        pagedList = new PagedList<T>(results, reportId, totalCount, pageIndex, pageSize, uniqueResultForAttributeId, uniqueResultForAttributeName, reportDetails);
                    }

                    DBService.PostSuccessfulDbOperation();
                    return pagedList;
                }
            }
            catch (Exception e)
            {
                // Cancelled queries are neither verified nor logged as errors. In either case the
                // caller gets an empty PagedList instead of an exception.
                if (!isCancelQueryException(session, e, $"for {reportId}"))
                {
                    DBService.VerifyException(e);
                    Log.Exception(e);
                }
                return new PagedList<T>();
            }

        }

        /// <summary>
        /// Applies the same rules as the paging methods but returns raw results: an object list
        /// when a projection list is given, otherwise a PagedList of T. A pageIndex of 0 leaves the
        /// offset unset, a pageSize of -1 sets no row limit, and null is returned on failure.
        /// </summary>
        public static object GetResultList<T>(ICriteria criteria, ISession session, int reportId, int pageIndex, int pageSize, ProjectionList projectionList = null) where T : class
        {
            try
            {
                using (FeatureContext.Create(FeatureType.Report, reportId))
                {
                    PartitionRecordManager.UpdatePartitionIdInCriteria<T>(criteria);
                    DelegationRuleManager.UpdateDelegationRules(criteria);

                    ICriteria countCriteria = (ICriteria)criteria.Clone();
                    if (pageIndex > 0)
                    {
                        criteria.SetFirstResult(pageIndex * pageSize);
                    }
                    if (!(pageSize == -1))
                    {
                        criteria.SetMaxResults(pageSize);
                    }

                    if (projectionList != null)
                    {
                        var results = criteria.List<object>();
                        return results;
                    }
                    else
                    {
                        var results = criteria.List<T>();
                        // No count is run here, so -1 is passed as totalCount.
                        var pagedList = new PagedList<T>(results, reportId, -1, 1, 20, true);
                        return pagedList;
                    }

                }
            }
            catch (Exception e)
            {
                if (!isCancelQueryException(session, e, $"for {reportId}"))
                {
                    DBService.VerifyException(e);
                    Log.Exception(e);
                }
                return null;
            }

        }
        /// <summary>
        /// Lists one page of the distinct values of a report column, looked up in AttributesCache
        /// by attributeId. String columns are grouped and sorted case-insensitively. For JSON
        /// list-of-string columns with optionType "item", each stored array is split, so the page
        /// holds individual items instead of whole lists.
        /// </summary>
        public static PagedList<T> GetUniqueValuesInColumn<T>(this ICriteria criteria, ISession session, int reportId, int attributeId, int pageIndex, int pageSize, string optionType = "row") where T : class
        {
            try
            {
                if (pageIndex < 0)
                    pageIndex = 0;

                PartitionRecordManager.UpdatePartitionIdInCriteria<T>(criteria);
                var criteriaImpl = criteria as CriteriaImpl;
                // The root entity's full type name is the key for the attribute lookup below.
                var entityName = criteriaImpl.GetRootEntityTypeIfAvailable().FullName;

                var attribute = AttributesCache.GetAttributeInfo(entityName, attributeId);
                
                var propertyName = attribute.attributeName;

                criteria.ClearOrders();
                criteria.SetProjection(
                    Projections.GroupProperty(
                        Projections.Property(propertyName)
                    )
                );
                DelegationRuleManager.UpdateDelegationRules(criteria);

                // For strings the projection becomes two grouped columns, the value and
                // lower(value), so the lower() expression used for ordering is itself grouped, as
                // a grouped query needs for its ORDER BY. Each row then comes back as an object[]
                // whose first item is the value.
                if (attribute.dataType.Equals("string"))
                {
                    var groupExpression = Projections.SqlFunction("lower", NHibernateUtil.String, Projections.Property(propertyName));
                    criteria.AddOrder(Order.Asc(groupExpression));

                    var projectionList = Projections.ProjectionList();
                    projectionList.Add(Projections.GroupProperty(propertyName));
                    projectionList.Add(Projections.GroupProperty(Projections.SqlFunction("lower", NHibernateUtil.String, Projections.Property(propertyName))));
                    criteria.SetProjection(projectionList);
                }
                criteria = ICriteriaTransFormer.getTranformedCriteria(criteria, false);
                var results = new List<object>();
                var indexOptions = new HashSet<string>();

                // The offset is again pageIndex * pageSize, applied after the criteria transform.
                var projections = criteria.SetFirstResult(pageIndex * pageSize).SetMaxResults(pageSize).List<object>();

                // Times only the shaping of rows after the query has run.
                var stopwatch = Stopwatch.StartNew();
                if (attribute.dataType.Equals("string"))
                {
                    // Each row's value is a JSON array. The arrays are deserialized by at most
                    // five parallel workers and flattened into a set, so duplicates across rows
                    // collapse: rows ["a","b"] and ["b","c"] give {a, b, c}. Null or empty values
                    // contribute nothing.
                    if (attribute.jsonStoredType == JsonStoredType.ListOfString && optionType == "item")
                        indexOptions = projections.AsParallel().WithDegreeOfParallelism(5)
                            .SelectMany(obj =>
                            {
                                // Safely cast and access the nested array
                                object[] tuple = (object[])obj;
                                if (tuple.Length == 0 || tuple[0] == null)
                                    return Array.Empty<string>();

                                string firstValue = tuple[0] as string;
                                if (string.IsNullOrEmpty(firstValue))
                                    return Array.Empty<string>();

                                // Deserialize JSON string into a string array
                                string[] values = firstValue.DeserializeFromJson<string[]>();
                                // A null deserialization result counts as an empty array.
                                return values ?? Array.Empty<string>();
                            }
                            )
                            .ToHashSet();

                    else
                    {
                        // Keeps only the original value from each (value, lower(value)) pair.
                        foreach (object[] obj in projections)
                        {
                            results.Add(obj[0]);
                        }
                    }
                }
                else
                    results = (List<object>)(object)projections;

                PagedList<T> pagedList;
                // The item set goes through a different constructor, whose last argument is true.
                // A HashSet does not keep the lower() ordering of the rows it came from.
                if (attribute.jsonStoredType == JsonStoredType.ListOfString && optionType == "item")
                    pagedList = new PagedList<T>(indexOptions, reportId, -1, pageIndex, pageSize, attributeId, propertyName, null, true);
                else
                    pagedList = new PagedList<T>(results, reportId, -1, pageIndex, pageSize, attributeId, propertyName);

                stopwatch.Stop();
                Log.Info($"options loading time: {stopwatch.ElapsedMilliseconds}");

                DBService.PostSuccessfulDbOperation();
                return pagedList;
            }
            catch (Exception e)
            {
                if (!isCancelQueryException(session, e, $"for {reportId}"))
                {
                    DBService.VerifyException(e);
                    Log.Exception(e);
                }
                return new PagedList<T>();
            }

        }
        /// <summary>
        /// Reads one page without running a count up front. The page comes from a cursor when
        /// CursorContext allows one, from SQL composed by IntelligentSqlComposer when
        /// customReportInfo is given, and otherwise from the criteria itself. The total follows
        /// from a short page; when the page is full and returnCount is set, a negative ticket is
        /// returned as totalCount and the real count is computed in the background.
        /// </summary>
        public static PagedList<T> AsyncPagedList<T>(this ICriteria criteria, ISession session, int reportId, int pageIndex, int pageSize, bool transform, bool returnCount = false, CustomReportInfo customReportInfo = null, int filterId = 0, ReportDetails reportDetails = null) where T : class
        {
            // Set only when a ticket is handed out; the finally block then starts the background
            // count.
            var close = false;

            string describedTable = null;
            IntelligentSqlComposer reportDataResult = null;
            Type DynamicTypeFromSql = null;
            PagedList<T> pagedList;
            long totalCount = -1;
            ICriteria saveCriteriaForCount = null;
            try
            {
                using (FeatureContext.Create(FeatureType.Report, reportId))
                {

                    if (pageIndex < 0)
                        pageIndex = 0;

                    PartitionRecordManager.UpdatePartitionIdInCriteria<T>(criteria);
                    DelegationRuleManager.UpdateDelegationRules(criteria);
                    // Cloned after the rules are applied and before any paging is set, so the
                    // background count covers every matching row.
                    saveCriteriaForCount = (ICriteria)criteria.Clone();
                    // A cursor is used when a cursor context exists and either a cursor is already
                    // open or one more may be opened without passing the active-cursor limit.
                    if (CursorContext.GetContext() != null && (CursorContext.GetCurrentCursor() != null || !CursorContext.isReachedMaximumActiveCursorCount(true)))
                    {
                        return GetResultFromCursor<T>(criteria, reportId, transform, pageIndex, pageSize);
                    }


                    IList results = null;

                    if (customReportInfo != null)
                    {
                        criteria.SetFirstResult(pageIndex * pageSize).SetMaxResults(pageSize);
                        // GetReportData is looked up by name on the type that ReportConfigCache
                        // returns for "IntelligentSqlComposer". It is invoked as a static method
                        // with the paged criteria and the report id, and its modifiedSql and
                        // parameters drive the query below.
                        reportDataResult = (IntelligentSqlComposer)ReportConfigCache
                        .GetPersistentModelType("IntelligentSqlComposer")
                        .GetMethod("GetReportData")
                        .Invoke(null, new object[] { criteria, customReportInfo.Id });


                        describedTable = reportDataResult.modifiedSql;

                        // The composed SQL runs on a separate session, which is disposed once the
                        // page is read.
                        using (ISession session2 = DBService.GetSession())
                        {
                            var query = session2.CreateSQLQuery(describedTable);
                            // SQL that ends in its own LIMIT, such as "... ORDER BY name LIMIT
                            // 100", keeps that limit and gets no paging. Any other SQL gets
                            // pageSize rows from offset pageIndex * pageSize.
                            bool containsLimit = Regex.IsMatch(describedTable, @"\sLIMIT\s+\d+\s*$", RegexOptions.IgnoreCase);

                            if (!containsLimit)
                            {
                                query = (ISQLQuery)query.SetMaxResults(pageSize)
                                .SetFirstResult(pageIndex * pageSize);
                            }
                                
                            query.setPrameters(reportDataResult.parameters);
                            // Aggregated results map onto the dynamic type the composer built.
                            // Otherwise every id and mapped property of T is declared as a scalar,
                            // so the rows can be mapped onto T by alias.
                            if (reportDataResult.hasAggregateFunc)
                            {
                                DynamicTypeFromSql = reportDataResult.DynamicType;
                                results = query.SetResultTransformer(
                               new AliasToCustomClassResultTransformer(DynamicTypeFromSql))
                               .List();
                            }
                            else
                            {
                                var identityProperties = PersistentManager.NHibernatePersistentManager.GetIdProperties(typeof(T));
                                var properties = PersistentManager.NHibernatePersistentManager.GetProperties(typeof(T));

                                foreach (var property in identityProperties.Concat(properties))
                                {
                                    var type = PersistentManager.NHibernatePersistentManager.GetPropertyType(typeof(T), property);
                                    // Among custom-typed properties, only those whose user type is
                                    // BitArrayUserType are declared as scalars.
                                    if (type is CustomType customType)
                                    {
                                        if (customType.UserType is BitArrayUserType)
                                            query.AddScalar(property, NHibernateUtil.Custom(typeof(BitArrayUserType)));
                                    }
                                    else
                                    {
                                        query.AddScalar(property, type);
                                    }
                                }

                                results = query.SetResultTransformer(
                                                          new AliasToCustomClassResultTransformer<T>())
                                                        .List();
                            }
                        }
                    }
                    else
                    {
                        // The criteria path runs the page alone in a multi-criteria batch and
                        // takes its only result list.
                        criteria = ICriteriaTransFormer.getTranformedCriteria(criteria, true);
                        var projections = session.CreateMultiCriteria().Add<T>(criteria.SetFirstResult(pageIndex * pageSize).SetMaxResults(pageSize)).List();
                        results = (IList)projections[0];
                    }


                    // A page shorter than pageSize is the last one, so the total follows from it:
                    // pageIndex 2, pageSize 20 and 7 rows give 47, and an empty first page gives
                    // 0. An empty later page or a full page says nothing about the total, so
                    // totalCount stays -1 unless returnCount asks for a ticket.
                    if (pageSize > results.Count && (results.Count != 0 || (results.Count == 0 && pageIndex == 0)))
                    {
                        totalCount = pageIndex * pageSize + results.Count;
                    }
                    else if (returnCount)
                    {
                        // The ticket is returned as totalCount, and the caller later exchanges it
                        // for the real count through CountRequest.
                        totalCount = System.Threading.Interlocked.Decrement(ref CountId);
                        close = true;
                    }
                    pagedList = new PagedList<T>(results, reportId, totalCount, pageIndex, pageSize, transform, DynamicTypeFromSql, filterId, reportDetails);

                    if(customReportInfo != null)
                        reportDataResult.PrepareTextResponse(pagedList);

                    DBService.PostSuccessfulDbOperation();
                    return pagedList;
                }
            }
            catch (Exception e)
            {
                if (!isCancelQueryException(session, e, $"for {reportId}"))
                {
                    DBService.VerifyException(e);
                    Log.Exception(e);
                    Log.Info($"Exception occurred in report {reportId}");
                }

                return new PagedList<T>();
            }

            finally
            {
                // Runs whether the page was built or an exception was caught. The started task
                // stores its count in CountBag under this ticket.
                if (close)
                    ScheduleCount(saveCriteriaForCount, totalCount, reportDataResult).Start();
            }
        }
        /// <summary>
        /// Decides whether an exception comes from a query the session itself cancelled. Only a
        /// CustomISessionImpl with its cancel flag set can qualify. Its inner exception must then
        /// be a Postgres query_canceled error (SQL state 57014), NHibernate's disconnected-session
        /// error, or a null reference raised while executing the data reader. Any other exception
        /// on a cancelled session is logged and reported as false, so the caller treats it as a
        /// normal failure.
        /// </summary>
        public static bool isCancelQueryException(ISession session, Exception exception = null, object param = null)
        {

            if (!(session is CustomISessionImpl customSession && customSession.isCancelTrigered))
                return false;
            
            // Only the inner exception is matched, never the exception passed in.
            var exceptionIfAny = exception?.InnerException;
            if ((exceptionIfAny is PostgresException pgEx && (pgEx.SqlState?.Equals("57014")??false))
                    || (exceptionIfAny is HibernateException hibernateEx && (hibernateEx.Message?.Equals("Session is currently disconnected", StringComparison.OrdinalIgnoreCase)??false))
                    || (exceptionIfAny is NullReferenceException nullReferenceEx && nullReferenceEx.StackTrace?.Contains("ExecuteDbDataReader") is true))
            {
                Log.Info("Query is Cancelled " + ((param != null ? param.ToJsonString() : null) ?? "null"));
                // The full exception is logged only in debug or dev mode.
                if (AppConfig.IsDebugMode || AppConfig.IsDevMode)
                    Log.Exception(exceptionIfAny);
                return true;
            }
            else
            {
                Log.Exception(exceptionIfAny, "Query Cancelled but not expected exception");
                return false;
            }
        }
        /// <summary>
        /// Builds the task without starting it; AsyncPagedList starts it from its finally block.
        /// The task counts the saved criteria with GetCount; when config is given, it replaces that
        /// count with a COUNT(*) over the composer's SQL. It then stores the result under the
        /// ticket, or -1 on failure.
        /// </summary>
        private static Task ScheduleCount(ICriteria criteria, long totalCount, IntelligentSqlComposer config)
        {
            var _totalCount = totalCount;
            Task task = new Task(() =>
            {
                try
                {
                    long count = GetCount(criteria);
                    if (config != null)
                    {
                        // Lazily matches the first select list between "SELECT " and " FROM", and
                        // the replace count of 1 swaps only that one: "SELECT a, b FROM t WHERE x
                        // > 0" becomes "SELECT COUNT(*) FROM t WHERE x > 0". The composer's
                        // parameters are bound again, so the count sees the same filters.
                        Regex regex = new Regex(@"(?<=SELECT\s)(.*?)(?=\sFROM)", RegexOptions.IgnoreCase);
                        string newSql = regex.Replace(config.modifiedSql, match => "COUNT(*)", 1);

                        using (var countSession = DBService.GetSession())
                        {
                            var query = countSession.CreateSQLQuery(newSql);
                            query.setPrameters(config.parameters);

                            count = query.UniqueResult<long>();
                        }

                    }
                    // The store receives a copy made inside the lock, so it holds a consistent
                    // snapshot that later changes to CountBag do not reach.
                    lock (CountBag)
                    {
                        CountBag[_totalCount] = count;
                        KeyValueStore.Add(storeKey, new Dictionary<long, long>(CountBag));
                    }

                }
                catch (Exception e)
                {
                    Log.Exception(e);
                    lock (CountBag)
                    {
                        // A stored -1 tells the caller that the count failed; it is the same value
                        // CountRequest returns for an unknown ticket.
                        CountBag[_totalCount] = -1;
                        KeyValueStore.Add(storeKey, new Dictionary<long, long>(CountBag));
                    }

                }
            });

            return task;
        }
        /// <summary>
        /// Uses the open cursor from CursorContext, or opens one for criteria, and reads the next
        /// batch from it. Any failure is logged and yields an empty PagedList.
        /// </summary>
        public static PagedList<T> GetResultFromCursor<T>(ICriteria criteria, int reportId, bool transform, int pageIndex, int pageSize) where T : class
        {
            PagedList<T> list = new PagedList<T>();
            try
            {
                // get the cursor form the cursor context or create a new cursor
                ICursor cursor = CursorContext.GetCurrentCursor();
                cursor = cursor != null ? cursor : CreateCursorFromCriteriaQuery<T>(criteria, pageIndex, pageSize);
                list = FetchFromCursor<T>(cursor, reportId, pageIndex, pageSize, transform);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return list;
        }
        /// <summary>
        /// Opens a CriteriaCursor on a new session, with the export page size as its batch size and
        /// partition ids applied. It is stored as the current cursor so that later page requests
        /// reuse it; null is returned on failure.
        /// </summary>
        public static ICursor CreateCursorFromCriteriaQuery<T>(ICriteria criteria, long pageIndex = 1, long pageSize = 1) where T : class
        {
            try
            {

                ICursor cursor = new CriteriaCursor(ReportHelper.GetPageSizeForExport(), criteria, DBService.GetSession(), pageIndex, pageSize, usePartitionId: true);
                CursorContext.setCurrentCursor(cursor);

                return cursor;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }

        /// <summary>
        /// Runs query to create the cursor inside a transaction on the session's Npgsql connection.
        /// It returns a CursorLoader that fetches the next export-page-size rows from
        /// CursorContext.cursorName on each call. The still-open transaction and the backend
        /// process id are handed to the loader.
        /// </summary>
        public static CursorLoader createCursor(ISession session, CursorMetaData metaDataForCursor, ISQLQuery query)
        {
            Stopwatch stopwatch = new Stopwatch();

            int pid = 0;
            try
            {
                var transaction = session.BeginTransaction();
                // The process id identifies this connection's backend, so a slow cursor query can
                // be cancelled later.
                pid = ((NpgsqlConnection)session.Connection).ProcessID;

                // Ends the transaction before the declaration (a cursor "with hold" outlives it).
                // Npgsql 6 and later refuse commands in a transaction ended by a plain "Commit"
                // statement, so it is ended through the transaction itself, and a new one keeps
                // the session on this connection, where the cursor lives, until the cursor closes.
                transaction.Commit();
                transaction = session.BeginTransaction();
                stopwatch.Start();
                Log.Info("the cursor creation is stared");
                // List() only runs the statement; its rows are not used.
                query.SetTimeout(CursorContext.cursorTimeout).List();
                Log.Info("the cursor creation is created");

                stopwatch.Stop();
                var sessionImpl = (NHibernate.Impl.SessionImpl)session;
                var pageSize = ReportHelper.GetPageSizeForExport();
                var myQuery = (NHibernate.Impl.SqlQueryImpl)(session.CreateSQLQuery($"fetch forward {pageSize} from {CursorContext.cursorName}"));
                var namedParameters = new Dictionary<string, TypedValue>();
                var specification = myQuery.GenerateQuerySpecification(namedParameters);
                var customQuery = new SQLCustomQuery(
                        specification.SqlQueryReturns,
                        specification.QueryString,
                        specification.QuerySpaces,
                        sessionImpl.Factory
                    );

                // The fetch takes no parameters (NHibernate 5.4 and later compute a query's
                // parameters only when it runs, so GetQueryParameters fails here).
                return new CursorLoader(
                    customQuery, sessionImpl, metaDataForCursor, pid, transaction,
                    new QueryParameters()
                );
            }
            catch (Exception e)
            {
                Log.Exception(e);
                // If the query ran for at least cursorTimeout seconds, the backend query is
                // cancelled by process id; a zero timeout skips this. The active-cursor count is
                // then lowered and the session disposed, since no loader will own them.
                if (stopwatch.IsRunning)
                {
                    stopwatch.Stop();
                    if (CursorContext.cursorTimeout != 0 && stopwatch.Elapsed.TotalSeconds >= CursorContext.cursorTimeout)
                        CursorContext.cancelCursorQuery(pid);
                }
                CursorContext.SubstractActiveCursorCount();
                if (session.IsOpen) session.Dispose();
            }
            return null;
        }


        /// <summary>
        /// Reads the cursor's next batch. The total counts every row up to the end of this batch;
        /// for example, pageIndex 3, pageSize 50 and 12 rows give 162. A batch shorter than the
        /// export page size means the cursor is exhausted, so it is disposed and the context
        /// cleared. An exception does the same and returns an empty list.
        /// </summary>
        public static PagedList<T> FetchFromCursor<T>(ICursor cursor, int reportId, int pageIndex, int pageSize, bool transform = true, Guid sessionId = default, TaskInfo taskInfo = null, long profileId = 0, ReportDetails reportDetails = null) where T : class
        {
            var close = false;
            PagedList<T> result = new PagedList<T>();
            try
            {
                IList<T> list = cursor.FetchForward<T>();
                var totalCount = pageIndex * pageSize + list.Count;
                result = new PagedList<T>(list, reportId, totalCount, pageIndex, pageSize, transform);
                if (list.Count < ReportHelper.GetPageSizeForExport())
                {
                    close = true;
                }
            }
            catch (Exception e)
            {
                close = true;
                Log.Exception(e);
            }
            if (close)
            {
                cursor?.Dispose();
                CursorContext.clearContext();
            }
            return result;
        }
        private static void closeCursor(ISession session)
        {
            try
            {
                Log.Info("the close cursor is triggered");
                session.CreateSQLQuery("close " + CursorContext.cursorName).List();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            CursorContext.SubstractActiveCursorCount();
            if (session.IsOpen) session.Dispose();
        }

        /// <summary>
        /// Counts all rows of the criteria on new sessions and returns -1 on failure. A grouped
        /// projection is counted by listing every group row. Otherwise the orders of the criteria
        /// passed in are dropped and its projection is replaced by a 64-bit row count.
        /// </summary>
        private static long GetCount(ICriteria criteria)
        {
            var count = (long)-1;
            try
            {
                var criteriaImpl = (CriteriaImpl)criteria;

                if (criteriaImpl.Projection is not null && criteriaImpl.Projection.IsGrouped)
                {

                    var _detachedCriteria = new ConvertedDetachedCriteria(criteria);
                    // The session obtained here is disposed, as in the other branch.
                    using (var session = DBService.GetSession())
                    {
                        count = _detachedCriteria.GetExecutableCriteria(session).List().Count;
                    }

                }
                else
                {
                    using (var session = DBService.GetSession())
                    {
                        criteria.ClearOrders();
                        var _detachedCriteria = new ConvertedDetachedCriteria(criteria.SetProjection(Projections.RowCountInt64()));
                        ICriteria ecriteria = _detachedCriteria.GetExecutableCriteria(session);
                        ecriteria = ICriteriaTransFormer.getTranformedCriteria(ecriteria, false);

                        count = Convert.ToInt64(ecriteria.List<long>()[0]);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return count;
        }
        /// <summary>
        /// Hands out a finished background count only once. The entry is removed as it is read, so
        /// a second call with the same ticket returns -1, as does a ticket whose count is still
        /// running; a stored -1 means the count failed. When updateStore is set, the reduced bag is
        /// mirrored to KeyValueStore.
        /// </summary>
        public static long CountRequest(long countId, bool cancelRequest, bool updateStore)
        {

            long result = (long)-1;
            lock (CountBag)
            {
                if (CountBag.ContainsKey(countId))
                {
                    long res = CountBag[countId];
                    CountBag.Remove(countId);
                    result = res;
                }

                if (updateStore)
                {
                    KeyValueStore.Add(storeKey, new Dictionary<long, long>(CountBag));
                }
            }

            return result;
        }

        /// <summary>
        /// Renders the SQL that a criteria would run without executing it. It builds a
        /// CriteriaLoader for the first implementor of the criteria's entity, using the session's
        /// enabled filters. The criteria must be a CriteriaImpl opened on a SessionImpl.
        /// </summary>
        public static string GetSql(this ICriteria criteria)
        {
            var criteriaImpl = (CriteriaImpl)criteria;
            var sessionImpl = (NHibernate.Impl.SessionImpl)criteriaImpl.Session;
            var factory = (NHibernate.Impl.SessionFactoryImpl)sessionImpl.SessionFactory;
            var implementors = factory.GetImplementors(criteriaImpl.EntityOrClassName);

            var loader = new CriteriaLoader((IOuterJoinLoadable)factory.GetEntityPersister(implementors[0]), factory, criteriaImpl, implementors[0], sessionImpl.EnabledFilters);


            var sqlString = loader.SqlString.ToString();
            return sqlString;
        }
    }
}
