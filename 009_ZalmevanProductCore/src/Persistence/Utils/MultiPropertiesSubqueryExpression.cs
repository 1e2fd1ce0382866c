/*
 * Builds NHibernate subquery criteria whose left side is a parenthesised list of several columns,
 * optionally wrapped in lower(), and rewrites such criteria for an alternative data source.
 * ToLeftSqlString produces the column tuple, and the base SubqueryExpression adds the operator and
 * the subquery SQL. The two static converters use reflection to read private fields of the base
 * class. Each one maps property names to alternative columns through the source mapper and builds
 * a replacement criterion on a ConvertedDetachedCriteria that wraps the subquery. They report the
 * outcome in a CriterionOutput, and any exception gives a failed output with canConvertToFilter
 * false.
 */
using Zalmevan.Common.Utils.nHibernate;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using System.Reflection;
using System.Text;

namespace Zalmevan.ProductCore.Persistence.Utils
{
    [Serializable]
    public class MultiPropertiesSubqueryExpression : NHibernate.Criterion.SubqueryExpression
    {
        /// <summary>
        /// Properties listed on the left side, in order. Their column count must match the
        /// subquery's select list for a row-value comparison to be valid SQL.
        /// </summary>
        private readonly string[] _propertyNames;
        private readonly bool _isCaseInsenstive;
        /// <summary>
        /// The base receives null as its property name, because ToLeftSqlString builds the left
        /// side from _propertyNames.
        /// </summary>
        public MultiPropertiesSubqueryExpression(string[] propertyNames, string op, DetachedCriteria dc, bool isCaseInsenstive=false)
            : base(op, null, dc)
        {
            this._propertyNames = propertyNames;
            _isCaseInsenstive = isCaseInsenstive;
        }

        /// <summary>
        /// Properties are joined with ", ", and so are the columns of a property that maps to more
        /// than one column. Only string-typed properties are lowered. For example, Name (string)
        /// and Code (int) with case-insensitivity on give "(lower(name_col), code_col)".
        /// </summary>
        protected override SqlString ToLeftSqlString(ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            var sqlBuilder = new StringBuilder();

            // Loop through the property names to create the left side of the expression.
            for (int i = 0; i < _propertyNames.Length; i++)
            {
                string propertyName = _propertyNames[i];
                if (i != 0) sqlBuilder.Append(", ");
                bool isLowerCase = false;
                Type type = criteriaQuery.GetType(criteria, propertyName).ReturnedClass;
                // The type test is an exact match on the property's returned CLR type, so only
                // properties reported as System.String are lowered.
                if (_isCaseInsenstive && typeof(string)==type) isLowerCase = true;

                string[] cols = criteriaQuery.GetColumns(criteria, propertyName);
                for (int j = 0; j < cols.Length; j++)
                {
                    if(isLowerCase) sqlBuilder.Append($"lower({cols[j]})");
                    else sqlBuilder.Append(cols[j]);
                    if (j != cols.Length - 1)
                        sqlBuilder.Append(", ");
                }
            }
            return new SqlString("(" + sqlBuilder.ToString() + ")");

        }

        /// <summary>
        /// Always builds an "in" comparison with case-insensitivity on.
        /// </summary>
        public static MultiPropertiesSubqueryExpression PropertiesInWithCaseInsensitive(List<string> propertyNames, Type targetType, DetachedCriteria detachedCriteria)
        {
            return new MultiPropertiesSubqueryExpression(propertyNames.ToArray(), "in", detachedCriteria, true);
        }


        /// <summary>
        /// This function was defined to convert subqueries on the properties.
        /// NOTE: When this is concat in ==>f(P1)+f(P2)=(i1,i2) and + is applied on property that is handled seperately. f should evaluate exacty what was done for p1/p2. Complex
        /// NOTE: example (P1,P2/P3)=(x1,x2) -->p2/p3 will be done as if they are seperate one and that is are transformed as if f works only on them 
        /// </summary>
        public static CriterionOutput MultiPropertiesSubquery(CriterionInput criterionInput)
        {

            try
            {
                // NonPublic is needed because the base SubqueryExpression keeps its subquery and
                // operator in private fields, and they are read by name below.
                var publicBindingFlags = BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.GetField;

                var criterion = (MultiPropertiesSubqueryExpression)criterionInput.criterion;
                // Reads the subquery out of the base class. If NHibernate renames the field,
                // GetField returns null, the call throws, and the catch returns the failed output.
                var subquery = (NHibernate.Impl.CriteriaImpl)typeof(NHibernate.Criterion.SubqueryExpression).GetField("criteriaImpl", publicBindingFlags).GetValue(criterion);
                // quantifier : for in situations - all, some -useless inn our case PrefixOp : stuff that can come before the op - usually for a "some" expression or an "exists" expression When its "all/some", op is (<=>)
                // we are reusing the subquery.
                var quantifier = typeof(NHibernate.Criterion.SubqueryExpression).GetField("quantifier", publicBindingFlags).GetValue(criterion);
                var op = typeof(NHibernate.Criterion.SubqueryExpression).GetField("op", publicBindingFlags).GetValue(criterion);
                var prefixOp = typeof(NHibernate.Criterion.SubqueryExpression).GetField("prefixOp", publicBindingFlags).GetValue(criterion);
                Type rootEntityType = subquery.GetRootEntityTypeIfAvailable();

                string[] propertyNames = criterion._propertyNames;

                List<string> alternativeColumns = new List<string>();

                // A subquery rooted at the mapper's source type is itself transformed first.
                // Because this happens before the wrapper below is built, the
                // ConvertedDetachedCriteria wraps the transformed subquery.
                if (subquery.GetRootEntityTypeIfAvailable().Equals(criterionInput.criteriaTransformer.abstractSourceMapper.getSourceType()))
                {
                    subquery = (NHibernate.Impl.CriteriaImpl)Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine.ICriteriaTransFormer.getTranformedCriteria(subquery);
                }

                var criteria = new Zalmevan.ProductCore.Persistence.Extensions.Paging.ConvertedDetachedCriteria(subquery);
                // Each property is looked up as a filter column. The loop stops at the first
                // property with no alternative, so alternativeColumns stays in the same order as
                // propertyNames.
                foreach (var prop in propertyNames)
                {
                    AlternativeColumnInput alterntiveInput = new AlternativeColumnInput(prop.ToString(), AggregationType.Filter, false, true, "");
                    var validProp = criterionInput.criteriaTransformer.abstractSourceMapper.getALternativeColumn(alterntiveInput);
                    // Without isSucess, the output still carries the subquery's root type, the
                    // original names joined by commas (for example "A,B") and the operator.
                    if (validProp == null)
                    {
                        return new CriterionOutput()
                        {
                            value = subquery.GetRootEntityTypeIfAvailable(),
                            actualPropertyName = String.Join(",", propertyNames.ToArray()),
                            Operator = op.ToString()

                        };
                    }
                    alternativeColumns.Add(validProp.getALtenativeColumnName());
                }
                // The replacement always uses "in" and case-insensitive comparison, whatever the
                // original operator was. Operator below still reports the original one. For
                // example, A and B mapped to a2 and b2 give alternativePropertyName "a2,b2" and
                // actualPropertyName "A,B".
                var trasnformedCriteria = PropertiesInWithCaseInsensitive(alternativeColumns, criterionInput.criteriaTransformer.abstractSourceMapper.targetType, criteria);
                return new CriterionOutput()
                {
                    alternativeCriteiron = trasnformedCriteria,
                    isSucess = true,
                    value = subquery.GetRootEntityTypeIfAvailable(),
                    alternativePropertyName = String.Join(",", alternativeColumns.ToArray()),
                    actualPropertyName = String.Join(",", propertyNames),
                    Operator = op.ToString()
                };
            }
            catch (Exception ex)
            {

            }

            // Reached only after an exception; both flags are set to false explicitly.
            return new CriterionOutput()
            {
                isSucess = false,
                canConvertToFilter = false
            };
        }


        /// <summary>
        /// Does the same conversion for a single-property CaseInsensitiveIn criterion. It reads the
        /// property name through reflection, maps it to an alternative filter column, and rebuilds
        /// the criterion with CaseInsensitiveIn.PropertiesIn on the wrapped subquery.
        /// </summary>
        public static CriterionOutput caseInsetiveInCriterion(CriterionInput criterionInput)
        {
            try
            {
                var publicBindingFlags = BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.GetField;
                var criterion = (CaseInsensitiveIn)criterionInput.criterion;
                var subquery = (NHibernate.Impl.CriteriaImpl)typeof(NHibernate.Criterion.SubqueryExpression).GetField("criteriaImpl", publicBindingFlags).GetValue(criterion);
                //quantifier : for in situations - all, some -useless inn our case PrefixOp : stuff that can come before the op - usually for a "some" expression or an "exists" expression
                var quantifier = typeof(NHibernate.Criterion.SubqueryExpression).GetField("quantifier", publicBindingFlags).GetValue(criterion);
                var op = typeof(NHibernate.Criterion.SubqueryExpression).GetField("op", publicBindingFlags).GetValue(criterion);
                var prefixOp = typeof(NHibernate.Criterion.SubqueryExpression).GetField("prefixOp", publicBindingFlags).GetValue(criterion);
                Type rootEntityType = subquery.GetRootEntityTypeIfAvailable();
                var criteria = new Zalmevan.ProductCore.Persistence.Extensions.Paging.ConvertedDetachedCriteria(subquery);
                var value = criterion.GetType().GetField("_propertyName;", publicBindingFlags).GetValue(criterion);
                AlternativeColumnInput alterntiveInput = new AlternativeColumnInput(value.ToString(), AggregationType.Filter, false, true, "");
                // A null result means the property has no alternative column, and the else branch
                // below runs.
                var validPropertyName = criterionInput.criteriaTransformer.abstractSourceMapper.getALternativeColumn(alterntiveInput);

                if (subquery.GetRootEntityTypeIfAvailable().Equals(criterionInput.criteriaTransformer.abstractSourceMapper.getSourceType()))
                {
                    subquery = (NHibernate.Impl.CriteriaImpl)Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine.ICriteriaTransFormer.getTranformedCriteria(subquery);
                }

                if (validPropertyName != null)
                {
                    var newPropertyName = validPropertyName.getALtenativeColumnName();
                    var constructSubquery = typeof(PropertySubqueryExpression).GetConstructor(publicBindingFlags, null, new Type[] { typeof(string), typeof(string), typeof(string), typeof(DetachedCriteria) }, null);
                    var expression = CaseInsensitiveIn.PropertiesIn(newPropertyName, criteria);
                    // The "lower" prefix marks the operator as case-insensitive; an op of "in" is
                    // reported as "lowerin".
                    return new CriterionOutput()
                    {
                        alternativeCriteiron = expression,
                        isSucess = true,
                        Operator = "lower" + op.ToString(),
                        actualPropertyName = value.ToString(),
                        value = subquery.GetRootEntityTypeIfAvailable(),
                        alternativePropertyName = newPropertyName
                    };
                }
                else
                {
                    // This is the no-mapping result. It has no alternative criterion and isSucess
                    // is not set, but it still reports the property, root type and operator.
                    return new CriterionOutput()
                    {
                        Operator = "lower" + op.ToString(),
                        value = subquery.GetRootEntityTypeIfAvailable(),
                        actualPropertyName = value.ToString()
                    };
                }

            }
            catch (Exception ex)
            {

            }

            return new CriterionOutput()
            {
                isSucess = false,
                canConvertToFilter = false
            };
        }
    }
}
