/*
 * Builds paged, sorted and filtered report data with NHibernate criteria queries driven by a
 * cached ReportConfig, and stores the saved filters users can apply to a report. GetReport works
 * out the filter rules, either from a browser tab cache or from a saved filter row, adds the
 * caller's rules, and calls the generic GetPagedList through reflection, because the entity type
 * is only known at runtime. GetPagedList merges sort orders, mandatory filters, sub-queries,
 * custom rules and a search-string clause into one query. When the report groups or aggregates,
 * that query is projected back into T objects. GetRestriction turns each ComparisonOperator into
 * an NHibernate criterion for both GetPagedList and GetFilterCriteria. The other methods export a
 * report through the scheduled report job, and list, create, update and delete saved filters.
 */
namespace Zalmevan.Office365.Operations.Reporting
{
    using Zalmevan.Configurations;
    using Common.Constants;
    using Common.Extensions;
    using Common.Utils;
    using ProductCore.Essentials.Configurations.Attributes;
    using ProductCore.Essentials.Reporting.Configuration;
    using NHibernate;
    using NHibernate.Criterion;
    using NHibernate.Transform;
    using ProductCore.Persistence;
    using ProductCore.Persistence.Extensions.Paging;
    using Scheduler;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Reflection;
    using PersistentObjects;
    using ProductCore.Essentials.Caching;
    using ProductCore.Essentials.Reporting.Configuration.Tabular;

    /// <summary>
    /// Returned by GetReport when returnPagedListAlone is false; it bundles one page of rows with
    /// the column selection, saved filters, resolved filter rules and effective sort options that
    /// the client shows beside it.
    /// </summary>
    public class ReportsResult
    {
        /// <summary>
        /// GetReport replaces a null search string with "" before storing it here.
        /// </summary>
        public string searchStr = "";
        public dynamic selectedColumnList;
        public int reportId;
        public dynamic pagedList;
        public List<ReportsToFilterForClient> reportsToFiltersForClient;
        /// <summary>
        /// Holds the filter rules as they stood before the caller's customFilters were appended in
        /// GetReport.
        /// </summary>
        public List<ReportRule> filters;

        /// <summary>
        /// Maps a property name to a direction: a value above 0 sorts ascending, and 0 or below
        /// sorts descending (see GetPagedList).
        /// </summary>
        public Dictionary<string, int> sortOptions;
    }


    public class ReportHelper
    {
        /// <summary>
        /// Reflection handle to the public static GetPagedList&lt;T&gt;; GetReport closes it over
        /// ReportConfig.classType. If that method is renamed or stops being public and static,
        /// GetMethod yields null and every GetReport call fails.
        /// </summary>
        public static readonly MethodInfo GetPagedListMethodInfo = typeof(ReportHelper).GetMethod("GetPagedList", BindingFlags.Static | BindingFlags.Public);

        /// <summary>
        /// pageSize is both input and output: the requested size goes in, and on return it holds
        /// the query's TotalCount, not the page size. Returns the bare PagedList when
        /// returnPagedListAlone is set, otherwise a ReportsResult. Exceptions are logged and
        /// rethrown unchanged.
        /// </summary>
        internal static dynamic GetReport(int reportId, int pageNumber, ref long pageSize, Dictionary<string, int> sortOptions, bool isAscending, List<ReportRule> customFilters, string filterId, string tabGUID, string searchStr, bool returnPagedListAlone = false, bool getCompactData = true, long profileId = 0)
        {
            List<ReportRule> filters = new List<ReportRule>();
            try
            {
                // With a tabGUID the rules come from the per-tab cache; without one, filterId must
                // parse as an integer naming a saved filter whose JSON is deserialized. A
                // non-numeric id or an id with no saved row throws inside the inner try, is
                // logged, and leaves the rule list empty.
                if (filterId != null && filterId != "")
                {
                    if (tabGUID != null && tabGUID != "")
                    {
                        dynamic cachedFilter = BrowserTabCache.Get(tabGUID, filterId);
                        if (cachedFilter != null)
                        {
                            // A cache miss is only logged, and the report then runs with no saved
                            // rules.
                            filters = cachedFilter;
                        }
                        else
                        {
                            LogUtil.DebugWriter(Logger.Util, $" filter is null for tabGUID {tabGUID} and filterId {filterId} - This should not happen");
                        }
                    }
                    else
                    {
                        try
                        {
                            filters = getFilter(Convert.ToInt32(filterId)).filters.DeserializeFromJson<List<ReportRule>>();
                        }
                        catch (Exception ignored)
                        {
                            LogUtil.ExceptionWriter(Logger.Util, ignored, $"User provided filterId '{filterId}' which supposed to be integer", true);
                        }
                    }
                }

                // Taken before customFilters are appended; this is the list reported back in
                // ReportsResult.filters.
                var clonedCustomFilters = filters.DeepCopy(); //for client side
                if (customFilters != null && customFilters.Count > 0)
                {
                    filters.AddRange(customFilters);
                }

                ReportConfig reportInfo = ReportConfigCache.Get(reportId);
                // Mandatory filters from the report definition are always applied, whatever the
                // caller sends.
                Dictionary<string, List<dynamic>> mandatoryFilters = reportInfo.filters;
                if (sortOptions == null || sortOptions.Count == 0)
                {
                    // An empty or null sort map falls back to the report's default sortBy.
                    sortOptions = reportInfo.sortBy;
                }

                var method = GetPagedListMethodInfo.MakeGenericMethod(reportInfo.classType);
                // The element order must match GetPagedList's parameter order exactly, because
                // MethodInfo.Invoke binds by position. pageSize is narrowed from long to int here.
                var parameters = new object[] { pageNumber, (int)pageSize, sortOptions, isAscending, mandatoryFilters, filters, reportInfo, searchStr };
                if (returnPagedListAlone)
                {
                    dynamic pagedListData = method.Invoke(null, parameters);
                    // TotalCount is read by reflection because the closed PagedList<T> type is not
                    // known at compile time; the total row count overwrites the caller's pageSize.
                    pageSize = pagedListData.GetType().GetProperty("TotalCount").GetValue(pagedListData, null);
                    return pagedListData;
                }

                ReportsResult reportsResult = new ReportsResult();
                reportsResult.reportId = reportId;

                if (searchStr == null)
                {
                    searchStr = "";
                }
                reportsResult.searchStr = searchStr;

                reportsResult.selectedColumnList = (List<Dictionary<string, object>>)ProductCore.Essentials.Reporting.Configration.ProfiledReportAttributesCache.TryGetForUser(profileId, 1, (int)reportId);
                reportsResult.reportsToFiltersForClient = GetReportsToFilters(reportId);
                reportsResult.filters = clonedCustomFilters;
                reportsResult.sortOptions = sortOptions;
                // The query runs only after the column selection and saved filter list have been
                // loaded.
                reportsResult.pagedList = method.Invoke(null, parameters);
                pageSize = reportsResult.pagedList.GetType().GetProperty("TotalCount").GetValue(reportsResult.pagedList, null);
                return reportsResult;
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex, null, true);
                // A bare throw keeps the original stack trace after logging.
                throw;
            }
        }

        /// <summary>
        /// Builds and runs one criteria query over T. Any exception is logged and an empty
        /// PagedList is returned instead, so GetReport cannot tell a failed query from an empty
        /// report.
        /// </summary>
        public static PagedList<T> GetPagedList<T>(int pageNumber
            , int pageSize
            , Dictionary<string, int> sortOptions
            , bool isAscending
            , Dictionary<string, List<dynamic>> reportMandatoryFilters
            , List<ReportRule> customFilters
            , ReportConfig reportInfo
            , string searchStr) where T : class
        {
            try
            {
                // A negative page number is treated as the first page.
                if (pageNumber < 0)
                    pageNumber = 0;

                if (pageSize < 0 || pageSize > 100)
                    pageSize = 2000;

                // The session is disposed when the block ends, so the paged query must run inside
                // it.
                using (var session = DBService.GetSession())
                {
                    var criteria = session.CreateCriteria(typeof(T));
                    var persistentModel = typeof(T);

                    // Null unless the report defines grouping or aggregate columns; it is applied
                    // after all restrictions are added.
                    var projectionList = GetProjectionList(reportInfo);


                    // Each sort key is looked up in the report's property descriptors; an unknown
                    // key is logged and skipped. Orders apply in dictionary enumeration order, so
                    // {"name":1,"size":-1} sorts by name ascending, then by size descending.
                    if (sortOptions?.Count > 0)
                    {
                        foreach (var item in sortOptions)
                        {
                            var propertyDescriptor = reportInfo.propertyInfo[item.Key];
                            if (propertyDescriptor != null)
                            {
                                string name = item.Key;
                                Order order;

                                // For a grouped column the order is built on a projection, with
                                // SQL lower() applied to strings. This gives the case-insensitive
                                // ordering that IgnoreCase provides on the plain path below.
                                if (reportInfo.groupBy != null && reportInfo.groupBy.Contains(name))
                                {
                                    IProjection lowerName;
                                    if (propertyDescriptor.PropertyType == typeof(String))
                                    {
                                        lowerName = Projections.SqlFunction("lower", NHibernateUtil.String, Projections.Property(name));
                                    }
                                    else
                                    {
                                        lowerName = Projections.Property(name);
                                    }

                                    order = item.Value > 0 ? Order.Asc(lowerName) : Order.Desc(lowerName);
                                }
                                else
                                {
                                    order = item.Value > 0 ? Order.Asc(name) : Order.Desc(name);
                                    if (propertyDescriptor.PropertyType == typeof(String))
                                    {
                                        order = order.IgnoreCase();
                                    }
                                }

                                criteria.AddOrder(order);
                            }
                            else
                            {
                                LogUtil.DebugWriter(Logger.Util, $@"Sort Error : property '{item.Key}' not found in type '{persistentModel}'");
                            }
                        }
                    }

                    // Mandatory and custom filter restrictions are combined with AND in this
                    // conjunction; sub-query restrictions go straight onto the criteria.
                    var conjunction = new Conjunction();

                    if (reportMandatoryFilters != null && reportMandatoryFilters.Count > 0)
                    {
                        GetFilterCriteria(reportInfo, conjunction, reportMandatoryFilters);
                    }

                    // Each entry maps a property to [aggregate type, aggregated property] and
                    // keeps only rows whose property is in that aggregate computed over all of T.
                    // For example, ("size", ["max","size"]) keeps the rows with the largest size.
                    // Each list needs at least two items.
                    if (reportInfo.subQuery != null && reportInfo.subQuery.Count > 0)
                    {
                        foreach (KeyValuePair<string, List<object>> item in reportInfo.subQuery)
                        {
                            String propertyName = item.Key;

                            var objProjection = GetProjection(item.Value[0].ToString(), item.Value[1].ToString());

                            var detachedCriteria = DetachedCriteria.For(typeof(T))
                                .SetProjection(objProjection);

                            criteria.Add(Subqueries.PropertyIn(propertyName, detachedCriteria));
                        }
                    }

                    // A rule's id is an attribute code translated to a property name, and its
                    // condition is cast to ComparisonOperator. A rule on an unknown property is
                    // logged and skipped.
                    if (customFilters != null && customFilters.Count > 0)
                    {
                        foreach (var customFilter in customFilters)
                        {
                            var fieldCode = customFilter.id;
                            var fieldOperation = customFilter.condition;
                            var value = customFilter.value;
                            string property = AttributesCache.GetAttributeseName(fieldCode);
                            var propertyInfo = reportInfo.propertyInfo[property];
                            if (propertyInfo != null)
                            {
                                var operation = (ComparisonOperator)fieldOperation;
                                // Dates are parsed with RoundtripKind, so "2020-01-01T00:00:00Z"
                                // stays UTC. Other types go through Convert.ChangeType, which
                                // throws on unconvertible text; the outer catch then turns the
                                // whole call into an empty page.
                                object convertedValue = propertyInfo.PropertyType == typeof(DateTime) ? DateTime.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind) : Convert.ChangeType(value, propertyInfo.PropertyType);
                                var restriction = GetRestriction(property, operation, convertedValue);
                                if (restriction != null)
                                {
                                    conjunction.Add(restriction);
                                }
                            }
                            else
                            {
                                LogUtil.DebugWriter(Logger.Util, $@"CustomFilter Error : property '{fieldCode}' not found in type '{typeof(T)}'");
                            }
                        }
                    }

                    // The search string is matched case-insensitively as a substring, with the
                    // columns ORed together. That OR group is then ANDed with the other filters.
                    // An empty string still adds the clause, with the pattern %%.
                    if (searchStr != null && reportInfo.searchColumns != null && reportInfo.searchColumns.Count > 0)
                    {
                        Dictionary<string, List<dynamic>> searchFilters = new Dictionary<string, List<dynamic>>();
                        foreach (var searchColumn in reportInfo.searchColumns)
                        {
                            string conditionOperator = null;
                            if (reportInfo.propertyInfo[searchColumn] != null)
                            {
                                Type type = reportInfo.propertyInfo[searchColumn].PropertyType;

                                if (type == typeof(string))
                                {
                                    // The operator is stored as its numeric text because
                                    // GetFilterCriteria reads every filter list as [operator,
                                    // value] pairs and converts the operator with Convert.ToInt32.
                                    conditionOperator = ((int)ComparisonOperator.ICCONTAINS).ToString("D");
                                }
                                else
                                {
                                    LogUtil.ErrorWriter(Logger.Util, $"No Condition Operator Genarated for Default Filter '{searchColumn}(type:{reportInfo.propertyInfo[searchColumn].PropertyType})' in report '{reportInfo.reportName}' ");
                                }
                                List<dynamic> temp = new List<dynamic>();
                                temp.Add(conditionOperator);
                                temp.Add(searchStr);
                                searchFilters.Add(searchColumn, temp);
                            }
                            else
                            {
                                LogUtil.ErrorWriter(Logger.Util, $"Default Filter Generation: Property '{searchColumn}' not found in type '{reportInfo.persistentModel}' ");
                            }
                        }
                        var disjunction = new Disjunction();
                        GetFilterCriteria(reportInfo, disjunction, searchFilters);
                        // Conjunction.Add returns the conjunction itself, so one combined
                        // criterion is added holding both the AND filters and the search OR group.
                        criteria.Add(conjunction.Add(disjunction));
                    }
                    else
                    {
                        // Even with no rules at all, an empty conjunction is added; it does not
                        // restrict any rows.
                        criteria.Add(conjunction);
                    }

                    if (projectionList != null)
                        criteria.SetProjection(projectionList).SetResultTransformer(Transformers.AliasToBean<T>());

                    return criteria.PagedList<T>(session, pageNumber, pageSize);
                }
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex, "pageNumber:{0} pageSize:{1} sortBy:{2} isAscend:{3} reportMandatoryFilters:{4} customFilters:{5}".FormatWith(pageNumber, pageSize, sortOptions != null ? sortOptions.ToJsonString() : null, isAscending, reportMandatoryFilters, customFilters), true);
            }

            // Reached only after a caught exception.
            return new PagedList<T>();
        }


        /// <summary>
        /// Each value list is read as pairs: [operator, value, operator, value, ...]. For example,
        /// ["5", 10, "7", 20] adds two restrictions on the same property. Restrictions go into the
        /// given junction, so a Conjunction ANDs them and a Disjunction ORs them. The same junction
        /// is returned.
        /// </summary>
        static Junction GetFilterCriteria(ReportConfig reportInfo, Junction criterion, Dictionary<string, List<dynamic>> filters)
        {
            foreach (KeyValuePair<string, List<dynamic>> filter in filters)
            {
                string property = filter.Key;
                var propertyInfo = reportInfo.propertyInfo[property];
                if (propertyInfo != null)
                {
                    var filterClauses = filter.Value;

                    for (int i = 0; i < filterClauses.Count; i = i + 2)
                    {
                        ComparisonOperator operation = (ComparisonOperator)(Convert.ToInt32(filterClauses[i]));

                        // An IN value is passed unconverted because it is a collection; any other
                        // value is converted to the property's type.
                        object value = operation == ComparisonOperator.IN ? filterClauses[i + 1] : Convert.ChangeType(filterClauses[i + 1], propertyInfo.PropertyType);

                        var restriction = GetRestriction(property, operation, value);
                        if (restriction != null)
                        {
                            criterion.Add(restriction);
                        }
                    }
                }
                else
                {
                    LogUtil.DebugWriter(Logger.Util, $@"Filter Error : property '{filter.Key}' not found in type '{reportInfo.persistentModel}'");
                }
            }

            return criterion;
        }

        /// <summary>
        /// Properties named in the aggregate map are projected as that aggregate, and those in
        /// groupBy as group keys, each under its own name as alias. The aggregate map is checked
        /// first. Properties in neither are left out of the select.
        /// </summary>
        static ProjectionList GetProjectionList(ReportConfig reportInfo)
        {
            if (reportInfo.groupBy == null & reportInfo.aggreagateColumns == null)
                return null;

            ProjectionList projectionList = Projections.ProjectionList();
            foreach (PropertyDescriptor element in reportInfo.propertyInfo)
            {
                if (reportInfo.aggreagateColumns.ContainsKey(element.Name))
                {
                    projectionList.Add(Projections.Alias(GetProjection(reportInfo.aggreagateColumns[element.Name], element.Name), element.Name));
                }
                else if (reportInfo.groupBy.Contains(element.Name))
                {
                    projectionList.Add(Projections.Alias(Projections.GroupProperty(element.Name), element.Name));
                }
            }
            return projectionList;
        }

        /// <summary>
        /// Returns null for an unhandled operator after logging; both callers skip a null
        /// restriction. In the LIKE-based cases the value is placed inside the pattern as is, so
        /// its own % or _ characters act as wildcards. ICEQ is InsensitiveLike without added
        /// wildcards.
        /// </summary>
        static AbstractCriterion GetRestriction(string property, ComparisonOperator operation, object value)
        {
            switch (operation)
            {
                case ComparisonOperator.EQ:
                    return Restrictions.Eq(property, value);

                case ComparisonOperator.ICEQ:
                    return Restrictions.InsensitiveLike(property, value);

                case ComparisonOperator.CONTAINS:
                    return Restrictions.Like(property, $@"%{value}%");

                case ComparisonOperator.ICCONTAINS:
                    return Restrictions.InsensitiveLike(property, $@"%{value}%");

                case ComparisonOperator.START_WITH:
                    return Restrictions.Like(property, $@"{value}%");

                case ComparisonOperator.END_WITH:
                    return Restrictions.Like(property, $@"%{value}");

                case ComparisonOperator.ICSTART_WITH:
                    return Restrictions.InsensitiveLike(property, $@"{value}%");

                case ComparisonOperator.ICEND_WITH:
                    return Restrictions.InsensitiveLike(property, $@"%{value}");

                case ComparisonOperator.GT:
                    return Restrictions.Gt(property, value);

                case ComparisonOperator.GE:
                    return Restrictions.Ge(property, value);

                case ComparisonOperator.LT:
                    return Restrictions.Lt(property, value);

                case ComparisonOperator.LE:
                    return Restrictions.Le(property, value);

                case ComparisonOperator.NE:
                    return Restrictions.Not(Restrictions.Eq(property, value));

                case ComparisonOperator.ICNEQ:
                    return Restrictions.Not(Restrictions.InsensitiveLike(property, value));

                case ComparisonOperator.AND:
                // Matches when every bit of the value is set in the column. For value 6, a column
                // of 7 gives 7&6=6 and matches, while 4 gives 4 and does not. The column name is
                // derived from the property name by converting camel case to underscore case.
                case ComparisonOperator.FLAG:
                    
                    string underscoreProperty = StringUtil.CamelCaseToUnderscroreCase(property);
                    return Restrictions.Eq(Projections.SqlProjection($@"({underscoreProperty} & {Convert.ToInt64(value)}) as bitWiseAndResult", new[] { $@"bitWiseAndResult" }, new[] { NHibernateUtil.Int32 }), value);

                case ComparisonOperator.OR:
                    string underscoreProperty1 = StringUtil.CamelCaseToUnderscroreCase(property);
                    // Matches when the column has no bits outside the value. For value 6, a column
                    // of 2 gives 6 and matches, while 1 gives 7 and does not.
                    return Restrictions.Eq(Projections.SqlProjection($@"({{alias}}.{underscoreProperty1} | {Convert.ToInt64(value)}) as bitWiseOrResult", new[] { $@"bitWiseOrResult" }, new[] { NHibernateUtil.Int32 }) , value);

                case ComparisonOperator.IN:
                    // The collection is enumerated into an object array for the SQL IN list.
                    var ienums = (value as System.Collections.IEnumerable).Cast<object>().Select(x => x).ToArray();
                    return Restrictions.In(property, ienums);

                case ComparisonOperator.NOT_CONTAINS:
                    return Restrictions.Not(Restrictions.Like(property, $@"%{value}%"));

                case ComparisonOperator.NOT_ICCONTAINS:
                    return Restrictions.Not(Restrictions.InsensitiveLike(property, $@"%{value}%"));

                case ComparisonOperator.IS_NULL:
                    return Restrictions.IsNull(property);

                case ComparisonOperator.IS_NOT_NULL:
                    return Restrictions.IsNotNull(property);

                case ComparisonOperator.IS_FLAG:
                    string underscoreProperty3 = StringUtil.CamelCaseToUnderscroreCase(property);
                    // Matches when any bit of the value is set in the column. For value 6, a
                    // column of 4 gives 4, which is at least 1.
                    return Restrictions.Ge(Projections.SqlProjection($@"({underscoreProperty3} & {Convert.ToInt64(value)}) as bitWiseAndResult", new[] { $@"bitWiseAndResult" }, new[] { NHibernateUtil.Int32 }), 1);

                default:
                    LogUtil.ErrorWriter(Logger.Util, "No handler for the operation {0} for property '{1}' on type '{2}'".FormatWith(operation, property, value));
                    break;
            }

            return null;
        }

        /// <summary>
        /// Exact, case-sensitive names only: "max", "sum", "avg" and "min". Anything else, such as
        /// "Max", is logged and returns null.
        /// </summary>
        static AggregateProjection GetProjection(string projectionType, string property)
        {
            if (projectionType.Equals("max"))
            {
                return Projections.Max(property);
            }
            else if (projectionType.Equals("sum"))
            {
                return Projections.Sum(property);
            }
            else if (projectionType.Equals("avg"))
            {
                return Projections.Avg(property);
            }
            else if (projectionType.Equals("min"))
            {
                return Projections.Min(property);
            }

            LogUtil.ErrorWriter(Logger.Util, $@"No projection type is handled for '{projectionType}'");
            return null;
        }

        /// <summary>
        /// Exports one report immediately through the scheduled-report job, into the temp root
        /// under a random GUID name. The report id is wrapped as "[id]" and custom rules are
        /// serialized to JSON only when non-empty. Any failure is logged and returns null.
        /// </summary>
        public static ScheduledReportFileInfo DownloadReport(long profileId, int reportId, int exportType, List<ReportRule> customFilters, string filterId, string tabGUID, string searchStr, string sortOptions)
        {
            try
            {
                ScheduledReportInfo reportData = new ScheduledReportInfo();
                reportData.reportIds = $"[{reportId}]";
                reportData.exportLocation = ProductFolder.tempRoot;
                reportData.name = RandomUtil.GuidAsString();
                reportData.exportFormat = exportType;

                if (customFilters != null && customFilters.Count > 0)
                {
                    reportData.filter = customFilters.ToJsonString();
                }

                var result =  ScheduledReportJob.ExportNow(reportData, filterId, tabGUID, searchStr, sortOptions, profileId);
                // Only the first exported file's info is returned.
                return result.Result[0];
            }
            catch (Exception ex1)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex1, " ", true);
                return null;
            }
        }

        /// <summary>
        /// Loads the saved filters linked to a report. It queries the link rows first, then opens a
        /// separate session for each link to fetch its filter row, so one report with n links costs
        /// n+1 queries.
        /// </summary>
        public static List<ReportsToFilterForClient> GetReportsToFilters(int reportId)
        {
            List<ReportsToFilterForClient> reportToFilterClientList = new List<ReportsToFilterForClient>();

            IList<ReportsToFilter> reportsToFilterList;
            using (var session = DBService.GetSession())
            {
                using (var tran = session.BeginTransaction())
                {
                    reportsToFilterList = session.CreateCriteria<ReportsToFilter>().Add(Restrictions.Eq("reportId", reportId)).List<ReportsToFilter>();
                    tran.Commit();
                }
            }
            if (reportsToFilterList.Count > 0)
            {
                foreach (ReportsToFilter rtf in reportsToFilterList)
                {
                    ReportsToFilterForClient rtfc = new ReportsToFilterForClient();
                    rtfc.reportId = rtf.reportId;
                    rtfc.filterId = rtf.filterId;

                    IList<ReportsFilter> _filters;
                    using (var session = DBService.GetSession())
                    {
                        using (var tran = session.BeginTransaction())
                        {
                            _filters = session.CreateCriteria<ReportsFilter>().Add(Restrictions.Eq("filterId", rtfc.filterId)).List<ReportsFilter>();
                            tran.Commit();
                        }
                    }

                    // Only the first matching filter row is copied; a link without a row is still
                    // returned, with only its ids set.
                    if (_filters.Count > 0)
                    {
                        rtfc.filters = _filters[0].filters;
                        rtfc.filterName = _filters[0].filterName;
                        rtfc.description = _filters[0].description;
                    }

                    reportToFilterClientList.Add(rtfc);
                }
            }
            return reportToFilterClientList;
        }

        /// <summary>
        /// Returns the first filter row with this id, or null when none exists; GetReport relies on
        /// this when no tab GUID is given.
        /// </summary>
        public static ReportsFilter getFilter(int filterId)
        {
            ReportsFilter reportsFilter = null;
            IList<ReportsFilter> filterList;
            using (var session = DBService.GetSession())
            {
                filterList = session.CreateCriteria<ReportsFilter>().Add(Restrictions.Eq("filterId", filterId)).List<ReportsFilter>();
            }
            if (filterList != null && filterList.Count > 0)
            {
                reportsFilter = filterList.First<ReportsFilter>();
            }

            return reportsFilter;
        }

        /// <summary>
        /// Inserts the filter row, then a link row whose filterId is read from the filter object
        /// after the first insert. A failure in either insert is only logged, and the object is
        /// returned in both cases, so the caller cannot detect a failure from the return value.
        /// </summary>
        public static ReportsFilter createReportFilter(int reportId, string filterName, string description, string filters, long addedBy)
        {
            ReportsFilter reportsFilter = new ReportsFilter(filterName, description, filters, addedBy);

            try
            {
                DBService.Insert(reportsFilter, false);
                DBService.Insert(new ReportsToFilter() { reportId = reportId, filterId = reportsFilter.filterId }, false);
            }
            catch (Exception ex1)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex1, " Exception on saving filters.", true);
            }

            return reportsFilter;
        }

        /// <summary>
        /// Overwrites the stored filter with a new object carrying the given id and values. Errors
        /// are logged, and the object is returned either way.
        /// </summary>
        public static ReportsFilter updateReportFilter(int reportId, int filterId, string filterName, string description, string filters, long addedBy)
        {
            ReportsFilter reportsFilter = new ReportsFilter(filterId, filterName, description, filters, addedBy);

            try
            {
                DBService.Update(reportsFilter);
            }
            catch (Exception ex1)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex1, " Exception on saving filters.", true);
            }

            return reportsFilter;
        }

        /// <summary>
        /// Deletes the filter row through an object holding only its id, then deletes the link row.
        /// Returns 1 on success and 0 on any exception. If the second delete fails, the filter row
        /// is already gone even though 0 is returned.
        /// </summary>
        public static int deleteReportFilter(int reportId, int filterId)
        {
            try
            {
                var reportsFilter = new ReportsFilter();
                reportsFilter.filterId = filterId;

                DBService.Delete(reportsFilter);
                DBService.Delete(new ReportsToFilter() { reportId = reportId, filterId = reportsFilter.filterId });
            }
            catch (Exception ex1)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex1, $" Exception on deleteing filter.${filterId}", true);
                return 0;
            }
            return 1;
        }
    }
}
