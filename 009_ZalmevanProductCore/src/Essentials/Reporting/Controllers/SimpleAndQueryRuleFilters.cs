/*
 * Carries a query-rule filter and a list of simple report-rule filters together.
 */
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.ProductCore.Essentials.Reporting.Controllers
{
    public class SimpleAndQueryRuleFilters
    {
        public QueryBuilder.QueryRule queryRuleFilters;
        public List<ReportRule> simpleFilters;
    }
}
