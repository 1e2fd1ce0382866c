/*
 * Public-field holder for report condition mapping inputs: report config, details, rules, a unique
 * attribute id, base class type, criteria and session, with no behaviour.
 */
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using NHibernate.Criterion;
using System.Collections.Generic;
using System;
using NHibernate;

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Engine
{
    public class ReportConditionMapperInput
    {
        public ReportConfig reprotConfig;
        public ReportDetails reportDetails;
        public List<ReportRule> reportRules;
        public int uniqueAttributeId;
        public Type baseClassType;
        public ICriteria criteria;
        public ISession session;
    }
}
