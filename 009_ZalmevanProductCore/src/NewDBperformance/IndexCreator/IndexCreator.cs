/*
 * Builds and runs partial B-tree CREATE INDEX statements for reports: the report's sort options
 * become the index columns and its rules and filters become the WHERE predicate.
 * createIndexDynamically picks a view or table comparer from the first sort option and keeps only
 * the sort columns that comparer recognises. processReportRule turns the rules into an NHibernate
 * criterion, and NHibernate's criteria translator renders it as WHERE text. Each ? placeholder in
 * that text is then replaced with a literal from sanitizeAndConvertToCorrectFormatInput. The
 * static indexQueries cache is checked for an identical statement before the new index is cached,
 * persisted as IndexMetaData and executed.
 */
using NHibernate;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using NHibernate.Loader.Criteria;
using NHibernate.Impl;
using NHibernate.Criterion;
using System.Globalization;
using NHibernate.Engine;
using System.Text.RegularExpressions;
using NHibernate.Persister.Entity;
using NHibernate.SqlCommand;
using NHibernate.SqlTypes;
using Zalmevan.ProductCore.DataBase.Pgsql;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation;
using NHibernate.Type;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;

using static Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.CommonUtils;
using static Zalmevan.ProductCore.NewDbperformace.DbPerformance;

namespace Zalmevan.ProductCore.NewDBperformance.IndexCreator
{
    public class IndexCreator
    {
        /// <summary>
        /// In-memory cache of created indexes, keyed by entity type name and shared by every call
        /// in the process. Only createIndexDynamically reads or adds to it, and nothing shown loads
        /// it from the persisted IndexMetaData rows.
        /// </summary>
        static IDictionary<string, List<IndexMetaData>> indexQueries = new Dictionary<string, List<IndexMetaData>>();
        /// <summary>
        /// Returns the executed CREATE INDEX statement, or a message string when the report is
        /// grouped or aggregated, has no sort options, or an identical index is already cached.
        /// </summary>
        public static string createIndexDynamically(int reportId, ReportDetails reportDetails, Type classType)
        {
            // we are skipping the indexing for group by or aggregate reports since it's very in efficient.
            if (isGroupOrAggregateReports(reportId, reportDetails))
            {
                // Returns before any lookup or session work, so no metadata is recorded for these
                // reports.
                return "can't do index for grouped and aggregate reports since they are in  efficient";
            }
            string query = null;
            // The same cached config supplies the fallback class type, the fallback sortBy and the
            // extra filters further down.
            ReportConfig reportConfig = ReportConfigCache.Get(reportId, 0);

            // A null classType is how createIndexDynamicallyForDefaultReport asks for the report's
            // configured type.
            if (classType == null)
            {
                classType = reportConfig.classType;
            }
            // This choice decides whether ViewEntityComparer or TablePropertyComparer maps sort
            // and rule properties to a real table.
            bool isView = checkIsView(classType.Name);
            IDictionary<string, int> columnsToBeIndexed = new Dictionary<string, int>();
            IEntityPropertyComaparer classTypeComparer = null;
            //adding default sort options if it is not available in the user input ( we cannot take all sort options as it will be  in efficient since he sequence of the columns
            // needs to be taken care)
            reportDetails.sortOptions = ((reportDetails.sortOptions == null || reportDetails.sortOptions.Count <= 0) ? ReportConfigCache.Get(reportId, 0).sortBy : reportDetails.sortOptions);
            // This is checked again after the fallback, because the configured sortBy may also be
            // null or empty.
            if (reportDetails.sortOptions == null || reportDetails.sortOptions.Count <= 0)
            {
                return "can't do index for reports without sort options";
            }
            foreach (KeyValuePair<string, int> sortOption in reportDetails.sortOptions)
            {
                // The comparer is built once, from the first sort option, which acts as the
                // priority column. Every later option is checked against that same comparer, so
                // options that belong to another table or inheritance level are skipped.
                if (classTypeComparer == null)
                {
                    classTypeComparer = (isView) ?
                                        new ViewEntityComparer(sortOption.Key, classType) :
                                        new TablePropertyComparer(classType, sortOption.Key);
                }
                string alternativePropertyName = "";
                // Unrecognised options are dropped without notice. Assigning by key means a
                // repeated property keeps the last direction seen; 1 becomes ASC and any other
                // value DESC.
                if (classTypeComparer.isPropertyExists(sortOption.Key, out alternativePropertyName))
                {
                    columnsToBeIndexed[alternativePropertyName] = sortOption.Value;
                }
            }
            // The same Guid serves as the quoted index name and as the IndexMetaData id, so the
            // row and the database index can be matched.
            Guid guid = Guid.NewGuid();
            string indexName = guid.ToString();
            // The table name comes from the comparer's entity type, which can be a superclass or
            // the view's underlying table rather than classType.
            string prefixString = $"Create Index {("\"" + guid.ToString() + "\"")} on{" "}{PersistentManager.NHibernatePersistentManager.GetTableName(classTypeComparer.getEntityType())} ";
            // At this point query holds only the column list. The WHERE text is appended to it,
            // and the whole becomes sufixString, the part compared for duplicates.
            query = getSortKeysForBtree(columnsToBeIndexed);

            // Rules given with the request are combined with the report's configured filters,
            // converted for classType's name.
            List<ReportRule> reportRules = reportDetails.GetComputedReportRules();
            if (reportConfig.filters != null && reportConfig.filters.Count() > 0)
            {
                reportRules.AddRange(ConvertFitlersToReportRule(reportConfig.filters, classType.Name));
            }

            using (ISession session = DBService.GetSession(false))
            {

                ICriteria criteria = session.CreateCriteria(classTypeComparer.getEntityType());
                CriteriaImpl criteriaImpl = criteria as CriteriaImpl;
                // Only rules whose property the comparer recognises reach the criterion; with no
                // rules the result is an empty conjunction.
                ICriterion criterions = processReportRule(reportRules, classTypeComparer);
                criteriaImpl.Add(criterions);

                ISessionFactoryImplementor implementor = criteriaImpl.Session.Factory;
                string[] implementors = implementor.GetImplementors(criteriaImpl.EntityOrClassName);
                // The empty root alias differs from the RootSqlAlias that getWhereCondition passes
                // to the translator.
                CriteriaQueryTranslator translator = new CriteriaQueryTranslator(criteriaImpl.Session.Factory, criteriaImpl, implementors[0], "");
                CriteriaLoader loader = new CriteriaLoader((IOuterJoinLoadable)implementor.GetEntityPersister(implementor.GetImplementors(criteriaImpl.EntityOrClassName)[0]), implementor, criteriaImpl, implementors[0], criteriaImpl.Session.EnabledFilters);
                object[] values = loader.Translator.GetQueryParameters().NamedParameters.Select(x => x.Value.Value).ToArray();

                IDictionary<string, TypedValue> hi = loader.Translator.GetQueryParameters().NamedParameters;

                Regex rgx = new Regex(@"\?");
                int count = 0;
                SqlString sqlStrings = translator.GetWhereCondition();
                string wherePartWithSubValues = sqlStrings.ToString();
                List<TypedValue> parameterValues = hi.Values.ToList();
                // Placeholders are filled in order with the named parameter values, so correctness
                // relies on the dictionary order matching the order of the placeholders. For
                // example, "age > ? and name = ?" with 30 and bob becomes "age > 30 and name =
                // 'bob'". If there are more placeholders than values, each extra one becomes ":p"
                // plus its position, such as ":p2".
                string wherePart = rgx.Replace(wherePartWithSubValues, m => count < parameterValues.Count ? sanitizeAndConvertToCorrectFormatInput(parameterValues[count++]) : ":p" + count++);
                query += " Where " + wherePart;

                // Duplicate detection compares only the column-plus-WHERE suffix, ignoring case,
                // within the same entity name. On a match the method returns without touching the
                // database.
                if (indexQueries.ContainsKey(classTypeComparer.getEntityType().Name))
                {
                    var entityName = classTypeComparer.getEntityType().Name;
                    var indexQueriesForType = indexQueries[entityName].Where(x => x.sufixString.Equals(query, StringComparison.OrdinalIgnoreCase));
                    if (indexQueriesForType.Count() != 0) return "Index already exists";
                }

                // The metadata is built before the statement runs and records both halves of the
                // statement separately.
                IndexMetaData indexMetaData = new IndexMetaData()
                {
                    id = guid,
                    indexName = guid.ToString(),
                    createdTime = DateTime.Now,
                    actualTableName = PersistentManager.NHibernatePersistentManager.GetTableName(classTypeComparer.getEntityType()).ToLower(),
                    // this will be helpful to identify since the same report can have different indexes based on the different sort options user have given
                    // hence clearing all the indexes associated with one reports
                    // we can identify the associated index by searching the index data with report id from table
                    associatedReport = reportId,
                    associatedFilterId = reportDetails.filterId,
                    indexQuery = prefixString + query,
                    prefixString = prefixString,
                    sufixString = query,
                    peristantName = classTypeComparer.getEntityType().Name

                };

                query = prefixString + query;
                var realQuery = session.CreateSQLQuery(query);
                // The cache entry and the persisted row are added before List() executes the
                // CREATE INDEX, so if execution throws, both records remain.
                if(!indexQueries.ContainsKey(classTypeComparer.getEntityType().Name)) indexQueries[classTypeComparer.getEntityType().Name] = new List<IndexMetaData>();
                indexQueries[classTypeComparer.getEntityType().Name].Add(indexMetaData);
                DBService.Insert(indexMetaData, false);
                realQuery.List();
            }
            // By this point query holds the full statement, prefix included, and the same string
            // is returned.
            Log.Info("index query for the report :  "+query);
            return query;
        }

        /// <summary>
        /// Unlike createIndexDynamically, the index name is not quoted here.
        /// </summary>
        private static string getPrefixIndexQuery(string indexName)
        {
            return "Create Index " + indexName + " on ";
        }
        /// <summary>
        /// Converts the rules through processReportRule, then delegates to the criterion overload.
        /// </summary>
        public static string getWhereCondition(IList<ReportRule> reportRules, IEntityPropertyComaparer entityPropertyComaparer)
        {
            return getWhereCondition(processReportRule(reportRules, entityPropertyComaparer), entityPropertyComaparer.getEntityType());
        }

        /// <summary>
        /// Returns " Where " followed by the predicate, with a leading space, ready to append to a
        /// statement. Placeholders are filled the same way as in createIndexDynamically.
        /// </summary>
        public static string getWhereCondition(ICriterion criterions, Type entityType)
        {
            using (ISession session = DBService.GetSession(false))
            {
                StringBuilder wherePart = new StringBuilder();

                ICriteria criteria = session.CreateCriteria(entityType);
                CriteriaImpl criteriaImpl = criteria as CriteriaImpl;
                criteriaImpl.Add(criterions);
                // Whatever UpdateDelegationRules adds to the criteria before translation also
                // appears in the returned WHERE text.
                DelegationRuleManager.UpdateDelegationRules(criteriaImpl, true);

                ISessionFactoryImplementor implementor = criteriaImpl.Session.Factory;
                string[] implementors = implementor.GetImplementors(criteriaImpl.EntityOrClassName);
                CriteriaQueryTranslator translator = new CriteriaQueryTranslator(criteriaImpl.Session.Factory, criteriaImpl, implementors[0], CriteriaQueryTranslator.RootSqlAlias);
                CriteriaLoader loader = new CriteriaLoader((IOuterJoinLoadable)implementor.GetEntityPersister(implementor.GetImplementors(criteriaImpl.EntityOrClassName)[0]), implementor, criteriaImpl, implementors[0], criteriaImpl.Session.EnabledFilters);
                object[] values = loader.Translator.GetQueryParameters().NamedParameters.Select(x => x.Value.Value).ToArray();

                IDictionary<string, TypedValue> allSubValues = loader.Translator.GetQueryParameters().NamedParameters;

                Regex rgx = new Regex(@"\?");
                int count = 0;
                SqlString sqlStrings = translator.GetWhereCondition();
                string wherePartWithSubValues = sqlStrings.ToString();
                List<TypedValue> subValues = allSubValues.Values.ToList();
                string wherePartWithDynamicReplacement = rgx.Replace(wherePartWithSubValues, m => count < subValues.Count ? sanitizeAndConvertToCorrectFormatInput(subValues[count++]) : ":p" + count++);
                wherePart.Append(" Where " + wherePartWithDynamicReplacement);
                return wherePart.ToString();
            }
        }

        /// <summary>
        /// The table name is followed directly by the column list. When reportRules is null the
        /// statement has no WHERE clause; an empty list still goes through getWhereCondition.
        /// </summary>
        public static string createBTreeIndexQuery(string indexName, IEntityPropertyComaparer entityPropertyComaparer, IDictionary<string, int> sortColumns, List<ReportRule> reportRules)
        {
            StringBuilder indexQuery = new StringBuilder();
            indexQuery.Append(getPrefixIndexQuery(indexName));
            indexQuery.Append(PersistentManager.NHibernatePersistentManager.GetTableName(entityPropertyComaparer.getEntityType()));
            indexQuery.Append(getSortKeysForBtree(sortColumns));
            if (reportRules != null) indexQuery.Append(getWhereCondition(reportRules, entityPropertyComaparer));
            return indexQuery.ToString();
        }

        /// <summary>
        /// Produces e.g. "(name ASC , age DESC )" for {name:1, age:0}; the column names are
        /// comma-separated.
        /// </summary>
        public static string getSortKeysForBtree(IDictionary<string, int> sortColumns)
        {
            StringBuilder sortColumnKeys = new StringBuilder();
            sortColumnKeys.Append("(");
            foreach (var sortColumn in sortColumns)
            {
                if (sortColumnKeys.Length > 1)
                    sortColumnKeys.Append(", ");
                sortColumnKeys.Append(ConvertIntoColumnName(sortColumn.Key));
                if (sortColumn.Value == 1)
                    sortColumnKeys.Append(" ASC ");
                else
                    sortColumnKeys.Append(" DESC ");
            }
            sortColumnKeys.Append(")");
            return sortColumnKeys.ToString();
        }

        /// <summary>
        /// The empty ReportDetails and the null type make createIndexDynamically use the configured
        /// class type, and the configured sortBy if the new details carry no sort options.
        /// </summary>
        public static string createIndexDynamicallyForDefaultReport(int reportId)
        {
            return createIndexDynamically(reportId, new ReportDetails(), null);
        }

        /// <summary>
        /// Produces the SQL literal that replaces one ? placeholder in a WHERE text.
        /// </summary>
        public static string sanitizeAndConvertToCorrectFormatInput(TypedValue typedValue)
        {
            object value = typedValue.Value;
            // A DateTime is formatted with the invariant culture as a 12-hour clock with an AM/PM
            // designator, then quoted as a string literal through the PostgreSQL dialect.
            if (typedValue.Value != null && typedValue.Value.GetType().Equals(typeof(DateTime)))
            {
                return new MyPostgreSQL82Dialect().ToStringLiteral(((DateTime)value).ToString("yyyy/MM/dd hh:mm:ss tt", CultureInfo.InvariantCulture), SqlTypeFactory.GetAnsiString(50));
            }
            else if (typedValue.Type is ILiteralType)
            {
                ILiteralType literalType = (ILiteralType)typedValue.Type;
                return literalType.ObjectToSQLString(value, new MyPostgreSQL82Dialect());
            }
            // Values whose type is neither DateTime nor an ILiteralType yield null.
            return null;
        }


        /// <summary>
        /// Compares against the NHibernateUtil singletons by reference: true only for the Int16,
        /// Int32, Int64 and Boolean types.
        /// </summary>
        public static bool checkIsPrimitiveType(IType type)
        {
            if (type == NHibernateUtil.Int16 || type == NHibernateUtil.Int32 || type == NHibernateUtil.Int64) return true;
            else if (type == NHibernateUtil.Boolean) return true;
            return false;
        }

        public static bool isGroupOrAggregateReports(int reportId, ReportDetails reportDetails = null)
        {
            ReportConfig reportConfig = ReportConfigCache.Get(reportId, 0);
            // Each null-conditional chain that hits null compares as null > 0, which is false. A
            // missing details object or config therefore counts as having no grouping.
            if (reportDetails?.groupBy?.Count > 0 || reportDetails?.aggreagateColumns?.Count > 0 || reportConfig?.groupBy?.Count > 0 || reportConfig?.aggreagateColumns?.Count > 0) return true;
            return false;
        }


        public static ICriterion processReportRule(IList<ReportRule> reportRules, IEntityPropertyComaparer entityPropertyComaparer)
        {
            Conjunction denyCriterion = new Conjunction();
            // A null rule list yields an empty conjunction; an empty list reaches the same result
            // through SetCustomFilterCriteria.
            if (reportRules == null) return denyCriterion;
            List<ReportRule> alternativeReportRules = new List<ReportRule>();
            foreach (var reportrule in reportRules)
            {
                // The attribute name is resolved from the rule id using the comparer's entity type
                // name, not the report's class type.
                string propertyName = AttributesCache.GetAttributeInfo(entityPropertyComaparer.getEntityType().Name, reportrule.id).attributeName;
                string alternateString = "";
                if (entityPropertyComaparer.isPropertyExists(propertyName, out alternateString))
                {
                    var rule = new ReportRule();
                    // The id is looked up again from the name the comparer returned, so a view
                    // column is re-targeted to the underlying table's attribute.
                    rule.id = AttributesCache.GetAttributeInfo(entityPropertyComaparer.getEntityType().Name, alternateString, false).attributeId;
                    rule.value = reportrule.value;
                    rule.condition = reportrule.condition;
                    alternativeReportRules.Add(rule);
                }
            }
            CustomFilterHelper.SetCustomFilterCriteria(alternativeReportRules, PropertyDescriptorCollectionCache.Get(entityPropertyComaparer.getEntityType()), denyCriterion, entityPropertyComaparer.getEntityType(), null, true);
            return denyCriterion;
        }

        public static void PushIndexProgress()
        {
            DateTime time = DateTime.Now;
            TaskInfo taskInfo = TaskInfo.CreateTempTask<ScheduledReportJob>(0).PrepareNew(AppAuthenticator.GetLoggedInUserId());
            // Sends the same fixed message pair about once a second for 30 seconds, roughly 30
            // updates, and blocks the calling thread throughout.
            while (time.AddSeconds(30) > DateTime.Now)
            {
                taskInfo.UpdateClients("Dummy message", "newDummy");
                Thread.Sleep(1000);
            }
        }
    }
}
