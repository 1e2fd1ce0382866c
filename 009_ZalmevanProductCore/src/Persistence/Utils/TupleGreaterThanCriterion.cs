/*
 * NHibernate criterion for an SQL row-value comparison: it renders "(col1, col2, ...) > (?, ?,
 * ...)", with one property column and one bound parameter for each position. GetTypedValues pairs
 * each property's type with its value, and ToSqlString turns those pairs into the query parameters
 * on the right side, so both sides come from the same order.
 */
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Engine;
using NHibernate.SqlCommand;

namespace Zalmevan.ProductCore.Persistence.Utils
{
    public class TupleGreaterThanCriterion : AbstractCriterion
    {
        private readonly string[] _propertyNames;
        private readonly object[] _values;

        public TupleGreaterThanCriterion(string[] propertyNames, object[] values)
        {
            // Names and values are matched by index, so the counts must be equal. A null array
            // fails on .Length before this check.
            if (propertyNames.Length != values.Length)
            {
                throw new ArgumentException("The number of property names must match the number of values.");
            }

            _propertyNames = propertyNames;
            _values = values;
        }

        public override SqlString ToSqlString(ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            SqlStringBuilder builder = new SqlStringBuilder();

            // The left side of the tuple, e.g., (p.Property1, p.Property2, ...)
            builder.Add("(");
            for (int i = 0; i < _propertyNames.Length; i++)
            {
                if (i > 0)
                {
                    builder.Add(", ");
                }

                string column = criteriaQuery.GetColumn(criteria, _propertyNames[i]);
                builder.Add(column);
            }
            builder.Add(") > (");

            // The right side of the tuple, e.g., (value1, value2, ...)
            Parameter[] parameters = GetTypedValues(criteria, criteriaQuery).SelectMany(t => criteriaQuery.NewQueryParameter(t)).ToArray();
            for (int i = 0; i < parameters.Length; i++)
            {
                if (i > 0)
                {
                    builder.Add(", ");
                }

                builder.Add(parameters[i]);
            }
            builder.Add(")");


            return builder.ToSqlString();
        }

        public override TypedValue[] GetTypedValues(ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            var typedValues = new List<TypedValue>();

            // Add a typed value for each property and its corresponding value
            for (int i = 0; i < _propertyNames.Length; i++)
            {
                // The type is resolved through the criteria query, so values are bound using the
                // mapped type of their property.
                typedValues.Add(new TypedValue(criteriaQuery.GetTypeUsingProjection(criteria, _propertyNames[i]), _values[i]));
            }

            return typedValues.ToArray();
        }

        public override IProjection[] GetProjections()
        {
            return null;
        }

        /// <summary>
        /// Text for display only: it lists each pair as "name &gt; value" joined by " AND ", for
        /// example "A &gt; 5 AND B &gt; x".
        /// </summary>
        public override string ToString()
        {
            var expressions = _propertyNames.Select((name, index) => $"{name} > {_values[index]}");
            return string.Join(" AND ", expressions);
        }
    }
}
