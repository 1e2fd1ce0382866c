/*
 * Describes one alternative column for an IAlternativeColumn consumer: the alternative column
 * string and the class it belongs to, plus the base class, column, attribute id, aggregation type
 * and alias it stands in for. Each getter returns its field as stored, except the alternative
 * attribute id, which is looked up from the column name.
 */
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using NHibernate.Criterion;
using System.Collections.Generic;
using System;

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Engine
{
    class PuRuleAlternaiveColumns : IAlternativeColumn
    {
        public string alternativeColumn;
        public string puRuleClassName;
        public string baseClassName;
        public string baseColumnName;
        public int baseAttributeId;
        public string baseColumnAggregationType;
        public string baseClassALiasName;
        public Dictionary<string, IProjection> projectionALternatives;

        public int getAlernativeColumnAtributeId()
        {
            // Only the text before the first ':' is used as the attribute name, so "Amount:sum"
            // looks up "Amount" within puRuleClassName; alternativeColumn must be set before this
            // is called.
            return AttributesCache.GetAttributeInfo(puRuleClassName, getAlternativeColumnName().Split(':')[0]).attributeId;
        }

        public string getAlternatieveColumnClassName()
        {
            return puRuleClassName;
        }

        public string getAlternativeColumnName()
        {
            return alternativeColumn;
        }

        public string getBaseClassName()
        {
            return baseClassName;
        }

        public string getBaseColumnAggregationType()
        {
            return baseColumnAggregationType;
        }

        public int getBaseColumnAttributeId()
        {
            return baseAttributeId;
        }

        public string getBaseColumnName()
        {
            return baseColumnName;
        }

        public void setAlternativeColumnName(object alterntiveColumn)
        {
            // The ToString of the given object is stored; a null argument leaves the column null.
            this.alternativeColumn = alterntiveColumn?.ToString();
        }
    }
}
