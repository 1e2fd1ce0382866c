/*
 * Public-field holder for report condition mapping results: config, details, rules, unique
 * attribute id and criteria, without session or base type.
 */
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using NHibernate;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Engine
{
    public class ReportConditionMapperOutput
    {
       public ReportConfig reportConfig;
        public ReportDetails reportDetails;
        public List<ReportRule> reportRules;
        public int uniqueAttributeId;
        public ICriteria criteria;
    }
}
