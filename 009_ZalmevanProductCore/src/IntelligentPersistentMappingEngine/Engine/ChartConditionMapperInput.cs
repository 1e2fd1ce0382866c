/*
 * Plain holder of public fields for chart condition mapping inputs: report config, details and
 * rules, NHibernate projections, a name-to-int sort map, base class type, criteria and session,
 * with no behaviour.
 */
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using NHibernate.Criterion;
using System.Collections.Generic;
using System;
using NHibernate;
namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Engine
{
    public class ChartConditionMapperInput
    {
        public ReportConfig reportConfig;
        public ReportDetails reportDetails;
        public List<ReportRule> reportRules;
        public ProjectionList projectionList;

        public Dictionary<string, int> sortCondition;
        public Type baseClassType;
        public ICriteria criteria;
        public ISession session;
    }
}
