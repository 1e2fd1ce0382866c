using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate;

namespace Zalmevan.Common.Utils.nHibernate
{
    /// <summary>
    /// In expression constructed from a <see cref="DetachedCriteria"/>.
    /// </summary>
    [Serializable]
    public class CaseInsensitiveIn : SubqueryExpression
    {
        private readonly string _propertyName;

        /// <summary>
        /// Initializes a new instance of the <see cref="CaseInsensitiveIn"/> class.
        /// </summary>
        /// <param name="propertyName">The name of the property.</param>
        /// <param name="op">The SQL operator prefix.</param>
        /// <param name="dc">The detached criteria producing the SQL statement.</param>
        public CaseInsensitiveIn(string propertyName, string op, DetachedCriteria dc) : base(op, null, dc)
        {
            _propertyName = propertyName;
        }

        /// <inheritdoc cref="SubqueryExpression.ToLeftSqlString" />
        protected override SqlString ToLeftSqlString(ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            // Only the first mapped column is used, so multi-column properties compare just that
            // column.
            return new SqlString(
                "(lower(",
                criteriaQuery.GetColumns(criteria, _propertyName)[0],
                "))");
        }

        /// <summary>
        /// Create a <see cref="CaseInsensitiveIn" />.
        /// </summary>
        /// <param name="propertyName">The sql clause to appear before the 'in (...)'.</param>
        /// <param name="detachedCriteria">The <see cref="DetachedCriteria"/> producing the subquery.</param>
        /// <returns> A <see cref="CaseInsensitiveIn" />. </returns>
        public static CaseInsensitiveIn PropertiesIn(string propertyName, DetachedCriteria detachedCriteria)
        {
            return new CaseInsensitiveIn(propertyName, "in", detachedCriteria);
        }
    }
}
