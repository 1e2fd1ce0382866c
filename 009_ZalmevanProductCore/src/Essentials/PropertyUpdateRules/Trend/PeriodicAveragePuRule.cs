/*
 * Builds and runs one INSERT ... SELECT statement that rebuilds a combination table from a
 * property-update rule table, grouping its rows on the combination's primary attributes.
 * PreparePeriodicAverageSqlString clears the target table first. It then walks the periodic
 * average attributes registered for the combination table. For each non-key attribute it appends
 * one target column to the INSERT list and one matching projection to the SELECT list: MAX, MIN,
 * SUM, a per-period row count, a ratio of two period counts, or the raw column.
 * ExecutePeriodicAverage runs that text as native SQL inside an NHibernate session and
 * transaction.
 */
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.Common.Utils;
using Newtonsoft.Json.Linq;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zalmevan.Common.Constants;
using AttributeClone = Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Reporting;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend
{
    public class PeriodicAveragePuRule
    {
        /// <summary>
        /// Returns the statement text without running it, but empties the combination table along
        /// the way. Result shape with placeholders: INSERT INTO T (k1,k2,a,b) SELECT
        /// k1,k2,MAX(x),SUM(y) FROM P GROUP BY k1,k2, where k1,k2 come from the primary attributes
        /// and a,b from the attribute loop.
        /// </summary>
        public static string PreparePeriodicAverageSqlString(PuRuleTableConfig tableConfig, PrimaryKeyCombinationTableConfig periodicAvgConfig)
        {
            List<string> columns = periodicAvgConfig.primaryAttributes.Select(pk => StringUtil.CamelCaseToUnderscroreCase(pk)).ToList();

            // Pu rule table(ad_dc_pu) to system table
            string puRuleTableSystemName = PersistentManager.NHibernatePersistentManager.GetTableName(ReportConfigCache.GetPersistentModelType(tableConfig.puRuleTableName));
            // Both logical names are mapped through their persistent model types to physical table
            // names, because the statement is native SQL rather than HQL.
            string combinationPersistentModelSystemName = PersistentManager.NHibernatePersistentManager.GetTableName(ReportConfigCache.GetPersistentModelType(periodicAvgConfig.tableName));
            // Delete from combination table before Aggregate data
            DBService.Delete(combinationPersistentModelSystemName, null);

            StringBuilder insertSql = new StringBuilder();
            insertSql.Append($"INSERT INTO {combinationPersistentModelSystemName} ({columns.Join(",")}");
            StringBuilder puRuleTablePeriodicAvgAggreSqlQuery = new StringBuilder($"SELECT {columns.Join(",")}");

            //  For all period average attributes,
            string separator = ",";
            foreach (PeriodicAverageAttributes attributes in PeriodicAverageAttributes.periodicAverageAttributesByTableName[periodicAvgConfig.tableName])
            {
                PuRuleTableAttributes puRuleAttribute = PuRulesCache.puRuleTableNameByRuleAttributes[periodicAvgConfig.tableName][attributes.attributeName];
                // Key attributes already head both lists and form the GROUP BY, so adding them
                // here would duplicate columns.
                if (periodicAvgConfig.primaryAttributes.Contains(puRuleAttribute.attributeName))
                {
                    continue;
                }
                // Each handled branch below appends this target column and exactly one projection,
                // which keeps INSERT and SELECT positions aligned. The target uses the rule
                // attribute name, while the projection reads the mapped source column.
                var separatedAttribute = separator + StringUtil.CamelCaseToUnderscroreCase(puRuleAttribute.attributeName);
                if (puRuleAttribute.aggregation == AggregationOperation.Max)
                {
                    insertSql.Append(separatedAttribute);
                    string maxProjection = "MAX(" + StringUtil.CamelCaseToUnderscroreCase(attributes.mappedAttributeName) + ")";
                    puRuleTablePeriodicAvgAggreSqlQuery.Append(separator + maxProjection);
                }
                else if (puRuleAttribute.aggregation == AggregationOperation.Min)
                {
                    insertSql.Append(separatedAttribute);
                    string minProjection = "MIN(" + StringUtil.CamelCaseToUnderscroreCase(attributes.mappedAttributeName) + ")";
                    puRuleTablePeriodicAvgAggreSqlQuery.Append(separator + minProjection);
                }
                else if (puRuleAttribute.aggregation == AggregationOperation.Sum)
                {
                    insertSql.Append(separatedAttribute);
                    switch (attributes.aggPeriodType)
                    {
                        case PeriodType.None:
                            {
                                string sumOfAverage = "SUM(" + StringUtil.CamelCaseToUnderscroreCase(attributes.mappedAttributeName) + ")";
                                puRuleTablePeriodicAvgAggreSqlQuery.Append(separator + sumOfAverage);
                                continue;
                            }
                        default:
                            {
                                // Counts source rows whose units column equals the period type:
                                // CASE without ELSE yields NULL, and COUNT skips NULLs. The mapped
                                // column is not read in this case.
                                string sumOfAverage = $"COUNT(CASE WHEN {PuRuleTableCreator.UNITS_COLUMN_NAME} = {(int)attributes.aggPeriodType} THEN 1 END)";
                                puRuleTablePeriodicAvgAggreSqlQuery.Append(separator + sumOfAverage);
                                break;
                            }
                    }
                }
                else if (puRuleAttribute.aggregation == AggregationOperation.PeriodicAverage)
                {
                    insertSql.Append(separatedAttribute);
                    // Divides the count of rows in averagePeriod by the count in averagePeriodFor,
                    // e.g. 6 and 3 give 6/3. NULLIF turns a zero count into NULL so no division by
                    // zero runs, and COALESCE then yields 0, as it also does when the numerator
                    // count is 0.
                    string periodicAvg = $"COALESCE(NULLIF(SUM(CASE WHEN {PuRuleTableCreator.UNITS_COLUMN_NAME} = {(int)attributes.averagePeriod} THEN 1 ELSE 0 END), 0) " +
                        $"/ NULLIF(SUM(CASE WHEN {PuRuleTableCreator.UNITS_COLUMN_NAME} = {(int)attributes.averagePeriodFor} THEN 1 ELSE 0 END), 0), 0)";
                    puRuleTablePeriodicAvgAggreSqlQuery.Append(separator + periodicAvg);
                }
                else if (puRuleAttribute.aggregation == AggregationOperation.Same)
                {
                    insertSql.Append(separatedAttribute);
                    puRuleTablePeriodicAvgAggreSqlQuery.Append(separator + StringUtil.CamelCaseToUnderscroreCase(attributes.mappedAttributeName));
                }
                else
                {
                    // Unsupported aggregations are only logged and add nothing to either list, so
                    // the column counts still match.
                    Log.PuruleError("invalid projection for periodicAverage for attribute " + puRuleAttribute.attributeName + " in puRuleTable : " + tableConfig.puRuleTableName);
                }
            }
            insertSql.Append($") {puRuleTablePeriodicAvgAggreSqlQuery.ToString()}");
            insertSql.Append($" FROM {puRuleTableSystemName}");
            insertSql.Append($" GROUP BY {columns.Join(",")}");
            string sqlQuery = insertSql.ToString();
            return sqlQuery;
        }
        public static void ExecutePeriodicAverage(PuRuleTableConfig puRuleTableConfig, PrimaryKeyCombinationTableConfig config)
        {
            // If building or executing the SQL throws, Commit is skipped and the transaction is
            // disposed uncommitted, which NHibernate rolls back.
            using (ISession session = DBService.GetSession())
            using (ITransaction transaction = session.BeginTransaction())
            {
                string query = PreparePeriodicAverageSqlString(puRuleTableConfig, config);
                session.CreateSQLQuery(query).ExecuteUpdate();
                transaction.Commit();
            }
        }
    }
}
