/*
 * Calls a generic PeriodicAggregatorApi add method through reflection, so the rule table type,
 * known only at run time, can serve as its type argument.
 */
using Zalmevan.ProductCore.Essentials.PeriodicAggregator;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Common.Extensions;
using System;
using System.Reflection;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend
{
    public class TrendAggregatorUtil
    {
        public static void Add(TrendPeriodicColumnDetails trendPeriodicColumnDetails , Type puRuleTableType)
        {
            MethodInfo addMethodInfo = null;
            // With no target table, the one-type-argument method is used. Otherwise the target's
            // model type is resolved from its full name and passed as the second type argument.
            if (trendPeriodicColumnDetails.toTableName.IsNullOrEmpty())
            {
                addMethodInfo = PeriodicAggregatorApi.AddMethodInfo.MakeGenericMethod(puRuleTableType);
            }
            else
            {
                Type trendTableType = ReportConfigCache.GetPersistentModelTypeForFullName(trendPeriodicColumnDetails.toTableName);
                addMethodInfo = PeriodicAggregatorApi.AddMethodInfoWithFT.
                       MakeGenericMethod(puRuleTableType, trendTableType);
            }
            // Invoke gets null as its target, so the chosen method must be static, and this
            // array's order must match its parameter order.
            object[] parameters = { trendPeriodicColumnDetails.dateColumn, trendPeriodicColumnDetails.periodColumn, trendPeriodicColumnDetails.projectionProperties, trendPeriodicColumnDetails.scopeColumn, trendPeriodicColumnDetails.keyName, trendPeriodicColumnDetails.periodTypes };
            addMethodInfo.Invoke(null, parameters);
        }
    }
}
