/*
 * Public-field holder for chart condition mapping results: report config, details, rules,
 * projections, criteria and sort map, without the input's session or base class type.
 */
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using NHibernate;
using NHibernate.Criterion;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Engine
{
    public class ChartConditionMapperOutPut
    {
        public ReportConfig reportConfig;
        public ReportDetails reportDetails;
        public List<ReportRule> reportRules;
        public ProjectionList projections;
        public ICriteria criteria;
        public Dictionary<string, int> sortCondition;
    }
}
