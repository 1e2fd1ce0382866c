/*
 * Maps an entity type onto itself, so nothing is translated: the source and target types are the
 * same, a requested alternative column comes back with the same name and aggregation, no filters
 * are added, removed or required, and the integrity check passes. The type comes either from the
 * Type constructor or from an ICriteria's root entity type.
 */
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Impl;
using System;
using System.Collections.Generic;
namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine
{
    public class EmptyAbstractSourceMapper : AbstractSourceMapper
    {
        public Type baseClassType;
        public Type alternativeClassType;
        public EmptyAbstractSourceMapper(Type baseClassType):base(baseClassType, baseClassType) {
            this.baseClassType = baseClassType;
            this.alternativeClassType = baseClassType;
        }
        /// <summary>
        /// The base constructor receives the runtime type of the criteria implementation, while the
        /// fields hold the root entity type; a criteria that is not a CriteriaImpl makes the cast
        /// null, and GetType throws before the body runs.
        /// </summary>
        public EmptyAbstractSourceMapper(NHibernate.ICriteria criteria):base((criteria as CriteriaImpl).GetType(), (criteria as CriteriaImpl).GetType()) {
            Type targetClass = criteria.GetRootEntityTypeIfAvailable();
            this.baseClassType = targetClass;
            this.alternativeClassType = targetClass;
        }

        public override Type getTargetType()
        {
            return alternativeClassType;
        }


        public override IAlterntiveColumn getALternativeColumn(IAlternativeColumnInput alternativeColumnInput)
        {
            return new AlterntiveColumnOutput()
            {
                baseClassType = baseClassType,
                targetColumnName = alternativeColumnInput.getColumnName(),
                alternativeAggregationType=alternativeColumnInput.getAggregationType()
            };
        } 

        public override Type getSourceType()
        {
            return baseClassType;
        }

        public override List<ICriterion> getFilersToBeAdded()
        {
            // Null, not an empty list, means no filters here and in the two getters below, so
            // callers have to accept null.
            return null;
        }

        public override List<ICriterion> getFilersTobeRemoved()
        {
            return null;
        }

        public override bool checkIntegrity()
        {
            return true;
        }

        public override List<ICriterion> getFiltersShouldBePresent()
        {
            return null;
        }
    }
}
