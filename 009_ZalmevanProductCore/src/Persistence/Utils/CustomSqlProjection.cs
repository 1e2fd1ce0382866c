/*
 * Lets a raw SQL projection be mapped onto an alternative column name. Every IProjection member
 * passes straight through to the wrapped sqlProjection, so the wrapper never changes the SQL it
 * produces; it only adds a property name. CustomSqlProjectionTransformer takes that name, asks the
 * source mapper in the ProjectionInput for an alternative column, and rebuilds the wrapper around
 * the same inner projection under the new name. It returns an empty ProjectionOutput when no
 * alternative exists or the lookup throws.
 */
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Engine;
using NHibernate.SqlCommand;
using NHibernate.Type;
using System;

namespace Zalmevan.ProductCore.Persistence.Utils
{
    public class CustomSqlProjection : IProjection
    {
        /// <summary>
        /// propertyName is the key the transformer sends to the source mapper. sqlProjection does
        /// all of the SQL work. Both fields are public and writable.
        /// </summary>
        public string propertyName;
        public IProjection sqlProjection;

        public CustomSqlProjection(string propertyName, IProjection sqlProjection)
        {
            this.propertyName = propertyName;
            this.sqlProjection = sqlProjection;
        }

        /// <summary>
        /// From here down, each member forwards to sqlProjection with its arguments unchanged, so
        /// aliases, types, grouping and SQL text all come from the wrapped projection.
        /// </summary>
        public string[] Aliases => sqlProjection.Aliases;

        public bool IsGrouped => sqlProjection.IsGrouped;

        public bool IsAggregate => sqlProjection.IsAggregate;

        public string[] GetColumnAliases(int position, ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            return sqlProjection.GetColumnAliases(position, criteria, criteriaQuery);
        }

        public string[] GetColumnAliases(string alias, int position, ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            return sqlProjection.GetColumnAliases(alias, position, criteria, criteriaQuery);
        }

        public TypedValue[] GetTypedValues(ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            return sqlProjection.GetTypedValues(criteria, criteriaQuery);
        }

        public IType[] GetTypes(ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            return sqlProjection.GetTypes(criteria, criteriaQuery);
        }

        public IType[] GetTypes(string alias, ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            return sqlProjection.GetTypes(alias, criteria, criteriaQuery);
        }

        public SqlString ToGroupSqlString(ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            return sqlProjection.ToGroupSqlString(criteria, criteriaQuery);
        }
        public SqlString ToSqlString(ICriteria criteria, int position, ICriteriaQuery criteriaQuery)
        {
            return sqlProjection.ToSqlString(criteria, position, criteriaQuery);
        }

        /// <summary>
        /// Expects projectionInput.projection to be a CustomSqlProjection; any other type fails the
        /// cast, which is logged, and the empty output is returned.
        /// </summary>
        public static ProjectionOutput CustomSqlProjectionTransformer (ProjectionInput projectionInput)
        {
            try
            {
                var customSqlProjection = (CustomSqlProjection)projectionInput.projection;
                string propName = customSqlProjection.propertyName;
                // By default for sql projections we would add "?", Since the expression is formed using string its introducing "?". 
                // Thus using fake properties always even when the column is not available.

                var alternativeColumnInput = new AlternativeColumnInput(propName.ToString(), AggregationType.SqlFunc, true, projectionInput.isFromCriteria, "") { filter = projectionInput.filter?.setPropertyName(propName.ToString()), value = projectionInput.value };
                // The request uses AggregationType.SqlFunc and carries the input's filter, renamed
                // to the property, along with the input's value. A null result means this property
                // has no alternative column.
                var alternativeColumnObject = projectionInput.abstractSourceMapper.getALternativeColumn(alternativeColumnInput);
                if (alternativeColumnObject != null)
                {
                    var alternateColumnName = alternativeColumnObject.getALtenativeColumnName();
                    // Only the name changes; the inner SQL projection is reused as is. For
                    // example, property "X" mapped to column "Y" yields a wrapper named "Y" around
                    // the same SQL, with aliasColumnName and propertyName still "X".
                    CustomSqlProjection newProjection = new CustomSqlProjection(alternateColumnName, customSqlProjection.sqlProjection);
                    return new ProjectionOutput()
                    {
                        isSucess = true,
                        aliasColumnName = propName.ToString(),
                        propertyName = propName.ToString(),
                        alternativeProjection = newProjection,
                        alternativePropertyName = alternateColumnName,
                        aggregationType = AggregationType.SqlFunc,
                        alternativeAggregation = alternativeColumnObject.getAltenativeAggregationType()
                    };
                }
            }
            catch (Exception ex)
            {
                Common.Utils.Log.Exception(ex);
            }
            // Reached when no alternative column is found or an exception was logged. isSucess is
            // never set here, so it keeps the type's default.
            return new ProjectionOutput() { };
        }

        public override string ToString()
        {
            return sqlProjection.ToString();
        }
    }
}
