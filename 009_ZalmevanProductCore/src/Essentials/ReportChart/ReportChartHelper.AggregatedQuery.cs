/*
 * Builds and runs an aggregated report query through NHibernate criteria and returns the projected
 * rows with a flag. The flag is true only when the failure carries PostgreSQL state 57014, which
 * the code treats as a timeout. GetAggregatedRawDataHelper first picks the class to query: the
 * generic type, the report's registered persistent model on the legacy path, or a recomputed
 * intermediate model. It folds report filters, computed, unsaved, mandatory and sub-scope rules,
 * default filters and a search disjunction into one conjunction, then adds ordering, paging,
 * delegation and partition restrictions. Reports with an AI-composed configuration run through
 * PrepareSqlForAIReport, which renders the criteria to SQL and splices in that configuration's
 * condition; other reports run in a transaction with a local statement timeout. A lock taken while
 * recomputing the intermediate model is released in the finally block.
 */
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Zalmevan.Common.Constants;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Persistence;
using System.Collections.Concurrent;
using Zalmevan.ProductCore.Persistence.Utils;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources;
using Zalmevan.Common.Utils.nHibernate;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;
using Zalmevan.ProductCore.Utils;
using Zalmevan.ProductCore.AI;
using System.Data.Common;
using System.Reflection;
using System.Data;
using Npgsql;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine;
using static Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine.ICriteriaTransFormer;
using AppSettings = Zalmevan.ProductCore.AppEnvironment.AppSettings;


namespace Zalmevan.ProductCore.Essentials.ReportChart
{
    public partial class ReportChartHelper
    {
        /// <summary>
        /// T is the model the caller asks for. Each sortOptions key is "property" or
        /// "first:second", and a value above 0 sorts ascending, anything else descending. A
        /// resCount of -1 turns paging off. The audit filter is used unless its condition is -1.
        /// The result is (rows, false) on success, (null, true) on a 57014 failure and (null,
        /// false) on any other failure.
        /// </summary>
        public static (IList<Object[]>, bool) GetAggregatedRawDataHelper<T>(ProjectionList projection, ReportConfig reportInfo, ReportDetails reportDetails, Dictionary<string, int> sortOptions = null, int startingNumber = 0, int resCount = -1, ReportRule auditChartPreparationDateFilter = null) where T : class
        {
            // These three are declared outside the try so that catch and finally can read them:
            // the session for the cancel check, the lock pair for release.
            var isLocked = false;
            object lockObject = null;
            ISession session = null;
            // This starts as an empty list so that the audit filter can still be added and the
            // catch block can still serialize it when no rules are computed.
            var rulesAppliedToCalculatingAggregations = new List<ReportRule>();
            try
            {
                using (var __tracker = FeatureContext.Create(FeatureType.ReportView, reportInfo.reportId))
                {
                    // The session is also stored in the outer variable for the catch block. By
                    // then the using has already disposed it.
                    using (session = DBService.GetSession())
                    {
                        var isOldData = false;
                        {
                            // This is the legacy path: aggregated customization is not licensed
                            // and the report groups by at least one column. For example, groupBy
                            // ["region"] without the licence gives true, while an empty groupBy
                            // list gives false.
                            isOldData = ((!LicenseManagement.CheckIsFeatureAllowed(FeatureNames.AggrReportCustomize)) && ((reportInfo.groupBy != null && reportInfo.groupBy.Count > 0)));
                            if ((!isOldData) && IntermediateViewTrackerCache.IsAggregatePersistentModel(typeof(T).FullName))
                            {
                                // The alternative projection may switch the call onto the legacy
                                // path through the out argument.
                                projection = IntermediateViewToParentPersistantSourceMapper.getAlternativeProjectionList(projection, reportDetails, reportInfo, typeof(T), out isOldData);
                            }
                        }

                        var classType = typeof(T);
                        var conjunction = new Conjunction();
                        if (reportDetails is not null)
                            rulesAppliedToCalculatingAggregations = reportDetails.GetComputedReportRules();
                        else
                            Log.Error("ReportDetails can't be null. Since this method can be used only when there is ReportDetails data. Except reportAPI call from client for viewing reports, other places(SendMail,Download,scheduler export) we are using this.  ");
                        // The audit filter is appended to the same rule list that the later
                        // filtering reads.
                        if (auditChartPreparationDateFilter is not null && auditChartPreparationDateFilter.condition != -1)
                        {
                            rulesAppliedToCalculatingAggregations.Add(auditChartPreparationDateFilter);
                            if (isOldData == false && reportInfo.groupBy is not null)
                            {
                                // Recomputing the intermediate model may take a lock and reports
                                // it through isLocked and lockObject. The finally block releases
                                // that lock.
                                IntermediateViewGenerator.CommonComputationPartForIntermediatePersistentModel(reportInfo.reportId, reportDetails, out isLocked, out lockObject, true); ;
                                // The config is fetched again for these report details so that
                                // classType points at the recomputed model's class.
                                reportInfo = ReportConfigCache.GetByReportDetails(reportDetails, -1);
                                classType = reportInfo.classType;
                            }
                        }
                        // On the legacy path the query targets the persistent model registered for
                        // the report, not T.
                        classType = isOldData ? ReportConfigCache.GetPersistentModelTypeForFullName(ReportConfigCache.GetPersistentModel(reportInfo.reportId), true) : classType;
                        var criteria = session.CreateCriteria(classType);
                        var configPersistentModel = reportInfo.persistentModel;
                        // This working copy is what gets applied as filters. Rules can be dropped
                        // from it while the original list stays intact for the catch log.
                        var computedReportRuleWithoutScopeFilterRule = new List<ReportRule>();
                        computedReportRuleWithoutScopeFilterRule.AddRange(rulesAppliedToCalculatingAggregations);

                        if ((reportInfo.groupBy is not null || (!configPersistentModel.IsNullOrEmpty() && IntermediateViewTrackerCache.IsAggregatePersistentModel(configPersistentModel)))
                            && isOldData == false)
                        {
                            // The rule source is the report itself when it has no configured
                            // persistent model. Otherwise it is the config of the first report
                            // linked to that model's intermediate model.
                            var idPPModelInfo = (configPersistentModel.IsNullOrEmpty()) ? reportInfo : ReportConfigCache.Get(IntermediateViewTrackerCache.GetIntermediatePersistentModelInfo(IntermediateViewTrackerCache.GetIntermediatePersistentModelWithKnownPersistentModel(configPersistentModel)).reports.First());
                            foreach (ReportRule rule in IntermediateViewTrackerCache.RemoveGroupByColumns(rulesAppliedToCalculatingAggregations, idPPModelInfo, true))
                            {
                                // Each rule yielded for group-by columns is dropped from the
                                // working copy, so it is not turned into a criterion here.
                                computedReportRuleWithoutScopeFilterRule.Remove(rule);
                            }
                        }

                        if (reportInfo.filters is not null && reportInfo.filters.Count > 0)
                        {
                            if (isOldData)
                            {

                                var oldClasstype = reportInfo.classType;
                                // GetFilterCriteria resolves properties through persistentModel,
                                // so persistentModel is pointed at the queried class for the call.
                                // Afterwards it is set to reportInfo.classType's full name.
                                reportInfo.persistentModel = classType.FullName!;
                                ReportHelper.GetFilterCriteria(reportInfo, conjunction, reportInfo.filters);
                                reportInfo.persistentModel = oldClasstype.FullName!;
                            }
                            else
                            {
                                Dictionary<string, List<object>> filters = null;
                                if (reportInfo.groupBy is not null || IntermediateViewTrackerCache.IsAggregatePersistentModel(reportInfo.persistentModel))
                                {
                                    // For grouped or aggregate models, only the filter keyed by
                                    // the tenant attribute name is kept. When no tenant attribute
                                    // is found, filters stays null.
                                    var tenantAttributeInfo = GlobalAttributeReference.Get(reportInfo.classType, AppSettings.DelegationControlNameForTenant(classType)!);
                                    filters = tenantAttributeInfo is not null ? reportInfo.filters.Where(dict => dict.Key.Equals(tenantAttributeInfo.attributeName)).ToDictionary(dict => dict.Key, dict => dict.Value) : null;
                                }
                                else
                                    filters = reportInfo.filters;

                                ReportHelper.GetFilterCriteria(reportInfo, conjunction, filters);
                            }

                        }

                        // Each subQuery entry maps a property name to a pair whose first two
                        // values build its projection. The outer query then requires the tuple of
                        // those properties to be IN the subquery.
                        if (reportInfo.subQuery is not null && reportInfo.subQuery.Count > 0)
                        {
                            var properties = new List<String>();
                            var subProjections = Projections.ProjectionList();
                            foreach (var subQueryReportConfig in reportInfo.subQuery as Dictionary<string, List<object>>)
                            {
                                var property = subQueryReportConfig.Key;
                                properties.Add(property);
                                subProjections.Add(ReportHelper.GetProjection(subQueryReportConfig.Value[0].ToString()!, subQueryReportConfig.Value[1].ToString()!, null));
                            }
                            var detachedSubCriteria = DetachedCriteria.For(classType).SetProjection(subProjections);
                            // The copy is a snapshot of the conjunction at this point, so only the
                            // report filters added above reach the subquery. Rules, search and
                            // default filters added below constrain only the outer query.
                            var conjunctionForsub = conjunction.DeepCopy<Conjunction>();
                            detachedSubCriteria.Add(conjunctionForsub);

                            MultiPropertiesSubqueryExpression expression = new MultiPropertiesSubqueryExpression(properties.ToArray()!, "in", detachedSubCriteria, false);


                            // This executable criteria is used only to add partition and
                            // delegation restrictions to the detached subquery. It is bound to the
                            // using session.
                            var subCriteria = detachedSubCriteria.GetExecutableCriteria(session);
                            PartitionRecordManager.UpdatePartitionIdInCriteria<T>(subCriteria!);
                            DelegationRuleManager.UpdateDelegationRules(subCriteria, true);

                            criteria.Add(expression);
                        }
                        // IN rules are split into one rule per array element. For example, value
                        // ["a","b"] yields two copies with values "a" and "b". Any exception while
                        // parsing or iterating keeps the original rule as it is.
                        var rulesAppliedToCalculatingAggregationsBackup = new List<ReportRule>();
                        if (rulesAppliedToCalculatingAggregations is not null)
                        {
                            foreach (ReportRule rule in computedReportRuleWithoutScopeFilterRule)
                            {
                                if (rule.condition == (int)ComparisonOperator.IN)
                                {
                                    try
                                    {
                                        var arrayValue = JsonConvert.DeserializeObject<JArray>(rule.value);

                                        foreach (var item in arrayValue!)
                                        {
                                            if (item is not null)
                                            {
                                                var val = (string)item;
                                                var newRule = rule.DeepCopy<ReportRule>();
                                                newRule.value = val;
                                                rulesAppliedToCalculatingAggregationsBackup.Add(newRule);
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        rulesAppliedToCalculatingAggregationsBackup.Add(rule);
                                    }
                                }
                                else
                                {
                                    rulesAppliedToCalculatingAggregationsBackup.Add(rule);
                                }
                            }
                        }

                        // The expanded rules are checked against the cached property descriptors
                        // of the class actually queried.
                        if (rulesAppliedToCalculatingAggregationsBackup is not null && rulesAppliedToCalculatingAggregationsBackup.Count > 0)
                            CustomFilterHelper.SetCustomFilterCriteria(rulesAppliedToCalculatingAggregationsBackup, PropertyDescriptorCollectionCache.Get(classType), conjunction, classType);

                        // Unsaved, mandatory and sub-scope rules go through the trailing
                        // parameter, with a null rule list. All of them are added to the same
                        // conjunction, so they hold together with the filters before them.
                        if (reportDetails.unsavedQueryRules is not null)
                        {
                            CustomFilterHelper.SetCustomFilterCriteria(null!, PropertyDescriptorCollectionCache.Get(classType), conjunction, classType, reportDetails.unsavedQueryRules);
                        }
                        if (reportDetails.mandatoryQueryRules is not null)
                        {
                            CustomFilterHelper.SetCustomFilterCriteria(null!, PropertyDescriptorCollectionCache.Get(classType), conjunction, classType, reportDetails.mandatoryQueryRules);
                        }
                        if (reportDetails.subScopeFilters is not null)
                        {
                            CustomFilterHelper.SetCustomFilterCriteria(null!, PropertyDescriptorCollectionCache.Get(classType), conjunction, classType, reportDetails.subScopeFilters);
                        }

                        if (reportInfo.queryRuleDefaultFilters is not null)
                        {
                            ReportHelper.GetFilterCriteria(reportInfo, conjunction, null, reportInfo.queryRuleDefaultFilters);
                        }
                        // Search runs only with a non-empty search string and at least one search
                        // column. Each column gets a [condition, searchStr] pair. A column without
                        // property info is only logged.
                        if (!reportDetails.searchStr.IsNullOrEmpty() && reportInfo.searchColumns != null && reportInfo.searchColumns.Count > 0)
                        {
                            Dictionary<string, List<object>> searchString = new Dictionary<string, List<object>>();
                            foreach (var aggr in reportInfo.searchColumns)
                            {
                                string? condition = null;
                                if (reportInfo.propertyInfo[aggr] is not null)
                                {
                                    // Only string search columns get a case-insensitive contains,
                                    // as in the report's own search. Other types are still added,
                                    // with a null condition.
                                    if (reportInfo.propertyInfo[aggr].PropertyType == typeof(string))
                                        condition = ((int)ComparisonOperator.CONTAIN_IC).ToString("D");
                                    else
                                        Log.Error($"No Condition Operator Genarated for Default Filter '{aggr}(type:{reportInfo.propertyInfo[aggr].PropertyType})' in report '{reportInfo.reportName}' ");

                                    List<object> searchParamList = new List<object>();
                                    searchParamList.Add(condition!);
                                    searchParamList.Add(reportDetails.searchStr!);
                                    searchString.Add(aggr, searchParamList);

                                }
                                else
                                    Log.Error($"Default Filter Generation: Property '{aggr}' not found in type '{reportInfo.persistentModel}' ");
                            }
                            var disjunction = new Disjunction();
                            // This is the same temporary persistentModel switch as in the filter
                            // step above, done for the legacy path.
                            if (isOldData)
                            {

                                var oldClasstype = reportInfo.classType;
                                reportInfo.persistentModel = classType.FullName!;
                                ReportHelper.GetFilterCriteria(reportInfo, disjunction, searchString);
                                reportInfo.persistentModel = oldClasstype.FullName!;
                            }
                            else
                                ReportHelper.GetFilterCriteria(reportInfo, disjunction, searchString);
                            // The search terms go into a disjunction, meaning any column may
                            // match.
                            criteria.Add((conjunction).Add(disjunction));
                        }
                        else
                            criteria.Add(conjunction);
                        // The projection, which may have been replaced above, is set only after
                        // every restriction is in place.
                        criteria.SetProjection(projection);



                        // Orders are added in the dictionary's enumeration order, which decides
                        // their priority. The part before the first ':' is the name ordered by.
                        if (sortOptions?.Count > 0)
                        {
                            foreach (var item in sortOptions)
                            {
                                string aggregateProperty = item.Key.Split(':')[0];
                                // Aggregate aliases sort by name directly. For example, the key
                                // "_sum:amount" orders by "_sum".
                                if (aggregateProperty.EqualsAnyOf(new string[] { "_min", "_max", "_avg", "_sum", "_count" }))
                                {
                                    Order sortexprs = item.Value > 0 ? Order.Asc(aggregateProperty) : Order.Desc(aggregateProperty);
                                    criteria.AddOrder(sortexprs);
                                }
                                else
                                {
                                    // Property info is looked up by the part after ':' when there
                                    // is one, otherwise by the whole key.
                                    string propertyforAlias = (item.Key.Split(':').Count() > 1) ? item.Key.Split(':')[1] : item.Key;
                                    var propertyInfo = reportInfo.propertyInfo[propertyforAlias];
                                    if (propertyInfo is not null)
                                    {
                                        var isString = propertyInfo.PropertyType == typeof(string);
                                        IProjection? defaultSortOrderProjection = null;
                                        // A string column sorts by lower() of the name, so sorting
                                        // ignores case. For example, the key "region" for a string
                                        // property orders by lower(region). A group-by column
                                        // sorts by its property projection.
                                        if ((reportInfo.groupBy is not null && reportInfo.groupBy.Contains(aggregateProperty)) || isString)
                                        {
                                            if (isString)
                                                defaultSortOrderProjection = Projections.SqlFunction("lower", NHibernateUtil.String, Projections.Property(aggregateProperty));
                                            else
                                                defaultSortOrderProjection = Projections.Property(aggregateProperty);
                                            Order sortexprs = item.Value > 0 ? Order.Asc(defaultSortOrderProjection) : Order.Desc(defaultSortOrderProjection);
                                            criteria.AddOrder(sortexprs);
                                        }
                                        else
                                        {
                                            Order sortexprs = item.Value > 0 ? Order.Asc(aggregateProperty) : Order.Desc(aggregateProperty);
                                            criteria.AddOrder(sortexprs);
                                        }
                                    }
                                    else
                                        Log.Enabled($"Sort Error : property '{item.Key}' not found in type '{classType}'");
                                }
                            }
                        }

                        IList<Object[]> list = new List<Object[]>();

                        // Applying pagination
                        if (resCount > -1)
                        {
                            // startingNumber is a zero-based offset. For example, 20 and 10 return
                            // rows 21 to 30.
                            criteria.SetFirstResult(startingNumber).SetMaxResults(resCount);
                        }

                        // Delegation and partition restrictions go in last, after all filters and
                        // paging. On the AI path this puts them into the SQL that is rendered from
                        // this criteria.
                        DelegationRuleManager.UpdateDelegationRules(criteria, true);
                        PartitionRecordManager.UpdatePartitionIdInCriteria<T>(criteria);

                        if (reportDetails.customReportInfo is not null)
                        {
                            // The AI configuration is found in the composer cache by the custom
                            // report's Id.
                            var config = IntelligentSqlComposer.cache[reportDetails.customReportInfo.Id];
                            var comoundQuery = PrepareSqlForAIReport<T>(criteria, config);
                            if (resCount > -1)
                            {
                                // Paging is set again on the SQL query with the same bounds. If
                                // PrepareSqlForAIReport returned null, this dereference throws and
                                // the catch block returns (null, false).
                                comoundQuery!.SetFirstResult(startingNumber).SetMaxResults(resCount);
                            }
                            list = comoundQuery!.List<object[]>();
                            // BitArray columns in the raw rows are converted using T and the
                            // projection.
                            list = ConvertBitArray(typeof(T), list, projection);
                        }
                        else
                        {
                            // The criteria is transformed before it runs. The AI path above skips
                            // this step.
                            criteria = Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine.ICriteriaTransFormer.getTranformedCriteria(criteria);
                            using (var transaction = session.BeginTransaction())
                            {
                                // SET LOCAL lasts only until this transaction ends, so it must run
                                // inside it and before the list call. statement_timeout takes
                                // milliseconds, so a setting of 30 becomes 30000.
                                var command = session.CreateSQLQuery($@"SET LOCAL statement_timeout = {(AppConfig.ReportChartQueryTimeout * 1000)}");
                                command.ExecuteUpdate();

                                list = criteria.List<Object[]>();
                                transaction.Commit();
                            }
                        }

                        // False means the query did not time out.
                        return (list, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // When the exception counts as a cancelled query, nothing is logged and the result
                // is (null, false).
                if (!PagingExtension.isCancelQueryException(session, ex, $"for chart for  reportId {reportInfo?.reportId}"))
                {
                    Log.Exception(ex, " reportMandatoryFilters:{0} customFilters:{1}".FormatWith(reportInfo?.filters?.ToJsonString(), (rulesAppliedToCalculatingAggregations != null ? rulesAppliedToCalculatingAggregations.ToJsonString() : null)));
                    // PostgreSQL state 57014 marks a cancelled statement, which includes one
                    // stopped by statement_timeout.
                    if ((ex?.InnerException is PostgresException postgresException) && postgresException.SqlState?.Equals("57014") == true)
                    {
                        // Return that query has been timed out
                        Log.Info($"Chart query timed out for reportId {reportInfo?.reportId}");
                        return (null!, true);
                    }
                }
                return (null!, false);
            }
            finally
            {
                // Monitor locks are re-entrant, so Exit is called until the current thread no
                // longer holds the lock. Each Exit undoes one Enter.
                if (isLocked && lockObject != null)
                {
                    while (Monitor.IsEntered(lockObject))
                        Monitor.Exit(lockObject);
                }
            }
        }

        /// <summary>
        /// Returns a native SQL query with typed scalars for the criteria's projected columns. Any
        /// exception is logged and gives null.
        /// </summary>
        private static ISQLQuery? PrepareSqlForAIReport<T>(ICriteria criteria, IntelligentSqlComposer config) where T : class
        {
            try
            {
                // Get the property names in the projection in order.
                var projectionsOrder = new List<string>();
                // The projection is read from the criteria object's non-public instance field
                // named "projection". If that field is missing, the null result makes the cast
                // throw and the method returns null.
                var projectionField = criteria.GetType().GetField("projection", BindingFlags.NonPublic | BindingFlags.Instance)!;
                var projection = (IProjection)projectionField!.GetValue(criteria)!;
                var projectionList = projection as ProjectionList;
                // Column order is known only for a ProjectionList. Any other projection leaves the
                // order empty, so no scalars are registered.
                if (projectionList is not null)
                {
                    for (int i = 0; i < projectionList!.Length; i++)
                    {
                        // Only the first property name reported for each projection item is used.
                        var eachProjectionProperty = getProjectionDetails(projectionList[i], typeof(T))[0].propertyName;
                        projectionsOrder.Add(eachProjectionProperty);
                    }
                }

                var criteriaParameters = new List<object>();
                // The rendered SQL comes back as text. Its positional values fill
                // criteriaParameters in order.
                var querySql = NHibernateHelper.GetGeneratedSql(criteria, criteriaParameters);
                // The generated WHERE text up to GROUP BY, or up to ORDER BY when there is no
                // GROUP BY, is kept and joined with AND to the AI report's own condition clause.
                // The criteria's values are bound with names c0, c1 and so on, the condition's
                // with p0, p1 and so on. If neither pattern matches, the generated SQL runs
                // without the condition.
                var pattern = @"this_\sWHERE\s(.*?)(?=\s\bGROUP BY\b)";
                var pattern2 = @"this_\sWHERE\s(.*?)(?=\s\bORDER BY\b)";
                // The GROUP BY pattern wins when both could match. The lazy group stops at the
                // first GROUP BY. The whole match, including the leading "this_ WHERE", is
                // replaced, so the condition clause text takes its place.
                if (Regex.IsMatch(querySql, pattern))
                {
                    if (config.conditionClause != null)
                        querySql = Regex.Replace(querySql, pattern, match => config.conditionClause + " AND (" + match.Groups[1].Value + ") ");
                }
                else if (Regex.IsMatch(querySql, pattern2))
                {
                    if (config.conditionClause != null)
                        querySql = Regex.Replace(querySql, pattern2, match => config.conditionClause + " AND (" + match.Groups[1].Value + ") ");
                }
                // The query is created on a session obtained here, not on the criteria's session.
                var query = DBService.GetSession().CreateSQLQuery(querySql);
                query.setPrameters(criteriaParameters.ToArray(), "c{0}");
                if (config.conditionClause != null)
                    query.setPrameters(config.parameters!, "p{0}");
                var idProperties = PersistentManager.NHibernatePersistentManager.GetIdProperties(typeof(T));
                var properties = PersistentManager.NHibernatePersistentManager.GetProperties(typeof(T));
                // The j-th projected column is read through the alias y{j}_. For example, [region,
                // *] gives y0_ typed as region's mapped type and y1_ as Int64.
                var j = 0;
                foreach (var eachColumnsInOrder in projectionsOrder)
                {
                    // just to have a prefix for query instead of numeric value
                    var aliasNameinQuery = $"y{j++}_";
                    // Only mapped id or ordinary properties and "*" get a scalar. Other names are
                    // skipped.
                    if ((idProperties.Concat(properties).Contains(eachColumnsInOrder)))
                    {
                        var propertyType = PersistentManager.NHibernatePersistentManager.GetPropertyType(typeof(T), eachColumnsInOrder);
                        // Among custom types, only BitArrayUserType gets a scalar. Other
                        // custom-typed properties get none.
                        if (propertyType is NHibernate.Type.CustomType propertyType2)
                        {
                            if (propertyType2.UserType is BitArrayUserType)
                                query.AddScalar(aliasNameinQuery, NHibernateUtil.Custom(typeof(BitArrayUserType)));
                        }
                        else
                        {
                            query.AddScalar(aliasNameinQuery, propertyType);
                        }
                    }
                    else if (eachColumnsInOrder.Equals("*"))
                    {
                        query.AddScalar(aliasNameinQuery, NHibernateUtil.Int64);
                    }
                }
                return query;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }
    }
}
