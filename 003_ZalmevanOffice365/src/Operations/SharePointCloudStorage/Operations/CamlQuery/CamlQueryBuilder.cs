/*
 * Builds CAML query XML for SharePoint list lookups by appending fragments to one StringBuilder.
 * The constructor opens View, Query and Where, the condition methods append comparison elements,
 * and BuildQuery closes the three tags and returns the text. Criterion objects hold a field name
 * and value and, when applied, call the matching builder method, so a query can be described as an
 * object tree and rendered later. AndCriterion and OrCriterion wrap their children in nested And
 * or Or pairs. Calls must follow document order: open a group, add its children, close it, and
 * call BuildQuery last.
 */
namespace Zalmevan.Office365.Operations.SharePointCloudStorage.Operations.CamlQuery
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Security;
    using System.Text;

    /// <summary>
    /// Appends in call order without any checks, so the caller keeps And/Or openings and closings
    /// balanced; one instance yields one query.
    /// </summary>
    public class CamlQueryBuilder
    {
        /// <summary>
        /// Holds the whole query text; every public method appends to it and none removes text.
        /// </summary>
        private StringBuilder queryBuilder = new StringBuilder();

        public CamlQueryBuilder()
        {
            // Opening tags are written at construction, so the condition methods only ever append
            // inside Where.
            this.queryBuilder.Append("<View><Query><Where>");
        }

        /// <summary>
        /// Pairs with CloseAnd; whatever conditions are appended between the two calls become the
        /// And's children, which AndCriterion arranges for any number of children.
        /// </summary>
        public void AddAnd()
        {
            this.queryBuilder.Append("<And>");
        }

        public void AddOr()
        {
            this.queryBuilder.Append("<Or>");
        }

        public void CloseAnd()
        {
            this.queryBuilder.Append("</And>");
        }

        public void CloseOr()
        {
            this.queryBuilder.Append("</Or>");
        }

        /// <summary>
        /// Double dispatch: the criterion decides which builder methods to call, so composite
        /// criteria can emit their own grouping tags around their children.
        /// </summary>
        public void AddCriterion(ICamlQueryCriterion criterion)
        {
            criterion.ApplyCriteria(this);
        }

        /// <summary>
        /// The Value Type attribute comes from the runtime type of value via
        /// SharePointListGenerator, so value must be non-null here; the text goes through Escape.
        /// The other comparison methods below follow the same pattern with a different element
        /// name.
        /// </summary>
        public void AddEqualityCondition(string fieldName, object value)
        {
            this.queryBuilder.Append($"<Eq><FieldRef Name='{fieldName}' /><Value Type='{SharePointListGenerator.GetSharePointColumnType(value.GetType())}'>{Escape(value)}</Value></Eq>");
        }

        public void AddInequalityCondition(string fieldName, object value)
        {
            this.queryBuilder.Append($"<Neq><FieldRef Name='{fieldName}' /><Value Type='{SharePointListGenerator.GetSharePointColumnType(value.GetType())}'>{Escape(value)}</Value></Neq>");
        }

        public void AddGreaterThanCondition(string fieldName, object value)
        {
            this.queryBuilder.Append($"<Gt><FieldRef Name='{fieldName}' /><Value Type='{SharePointListGenerator.GetSharePointColumnType(value.GetType())}'>{Escape(value)}</Value></Gt>");
        }

        public void AddLessThanCondition(string fieldName, object value)
        {
            this.queryBuilder.Append($"<Lt><FieldRef Name='{fieldName}' /><Value Type='{SharePointListGenerator.GetSharePointColumnType(value.GetType())}'>{Escape(value)}</Value></Lt>");
        }

        public void AddGreaterThanOrEqualCondition(string fieldName, object value)
        {
            this.queryBuilder.Append($"<Geq><FieldRef Name='{fieldName}' /><Value Type='{SharePointListGenerator.GetSharePointColumnType(value.GetType())}'>{Escape(value)}</Value></Geq>");
        }

        public void AddLessThanOrEqualCondition(string fieldName, object value)
        {
            this.queryBuilder.Append($"<Leq><FieldRef Name='{fieldName}' /><Value Type='{SharePointListGenerator.GetSharePointColumnType(value.GetType())}'>{Escape(value)}</Value></Leq>");
        }

        /// <summary>
        /// Has no Value element, so it needs neither a type nor escaping.
        /// </summary>
        public void AddIsNullCondition(string fieldName)
        {
            this.queryBuilder.Append($"<IsNull><FieldRef Name='{fieldName}' /></IsNull>");
        }

        /// <summary>
        /// Type is fixed to Text because the value is a string; a null value renders as empty text
        /// through Escape.
        /// </summary>
        public void AddBeginsWithCondition(string fieldName, string value)
        {
            this.queryBuilder.Append($"<BeginsWith><FieldRef Name='{fieldName}' /><Value Type='Text'>{Escape(value)}</Value></BeginsWith>");
        }

        public void AddContainsCondition(string fieldName, string value)
        {
            this.queryBuilder.Append($"<Contains><FieldRef Name='{fieldName}' /><Value Type='Text'>{Escape(value)}</Value></Contains>");
        }

        /// <summary>
        /// DateTime values use the invariant sortable pattern yyyy-MM-ddTHH:mm:ss, so the query
        /// text does not depend on the current culture; other values use ToString.
        /// SecurityElement.Escape then replaces &lt;, &gt;, &amp;, quote and apostrophe with XML
        /// entities, so a&amp;b becomes a&amp;amp;b and cannot break the surrounding element.
        /// </summary>
        private static string Escape(object value)
        {
            var text = value is DateTime date ? date.ToString("s", CultureInfo.InvariantCulture) : value?.ToString();
            return SecurityElement.Escape(text ?? string.Empty);
        }

        /// <summary>
        /// Appends the closing tags on every call, so call it once after all conditions; with no
        /// conditions the result holds an empty Where element.
        /// </summary>
        public string BuildQuery()
        {
            this.queryBuilder.Append("</Where></Query></View>");
            return this.queryBuilder.ToString();
        }

        /// <summary>
        /// Criteria are applied in array order and appended side by side without an enclosing And
        /// or Or, so conditions meant to be combined should be passed inside a single AndCriterion
        /// or OrCriterion.
        /// </summary>
        public static CamlQueryBuilder CreateBuilder(params ICamlQueryCriterion[] criteria)
        {
            var builder = new CamlQueryBuilder();
            foreach (var criterion in criteria)
            {
                builder.AddCriterion(criterion);
            }
            return builder;
        }
    }

    /// <summary>
    /// Captures field and value at construction and forwards them to AddEqualityCondition each time
    /// it is applied, so one instance can feed several builders. The single-condition criteria
    /// below share this shape.
    /// </summary>
    public class EqualityCriterion : ICamlQueryCriterion
    {
        private string fieldName;
        private object value;

        public EqualityCriterion(string fieldName, object value)
        {
            this.fieldName = fieldName;
            this.value = value;
        }

        public void ApplyCriteria(CamlQueryBuilder builder)
        {
            builder.AddEqualityCondition(fieldName, value);
        }
    }

    public class InequalityCriterion : ICamlQueryCriterion
    {
        private string fieldName;
        private object value;

        public InequalityCriterion(string fieldName, object value)
        {
            this.fieldName = fieldName;
            this.value = value;
        }

        public void ApplyCriteria(CamlQueryBuilder builder)
        {
            builder.AddInequalityCondition(fieldName, value);
        }
    }

    public class GreaterThanCriterion : ICamlQueryCriterion
    {
        private string fieldName;
        private object value;

        public GreaterThanCriterion(string fieldName, object value)
        {
            this.fieldName = fieldName;
            this.value = value;
        }

        public void ApplyCriteria(CamlQueryBuilder builder)
        {
            builder.AddGreaterThanCondition(fieldName, value);
        }
    }

    public class LessThanCriterion : ICamlQueryCriterion
    {
        private string fieldName;
        private object value;

        public LessThanCriterion(string fieldName, object value)
        {
            this.fieldName = fieldName;
            this.value = value;
        }

        public void ApplyCriteria(CamlQueryBuilder builder)
        {
            builder.AddLessThanCondition(fieldName, value);
        }
    }

    public class GreaterThanOrEqualCriterion : ICamlQueryCriterion
    {
        private string fieldName;
        private object value;

        public GreaterThanOrEqualCriterion(string fieldName, object value)
        {
            this.fieldName = fieldName;
            this.value = value;
        }

        public void ApplyCriteria(CamlQueryBuilder builder)
        {
            builder.AddGreaterThanOrEqualCondition(fieldName, value);
        }
    }

    public class LessThanOrEqualCriterion : ICamlQueryCriterion
    {
        private string fieldName;
        private object value;

        public LessThanOrEqualCriterion(string fieldName, object value)
        {
            this.fieldName = fieldName;
            this.value = value;
        }

        public void ApplyCriteria(CamlQueryBuilder builder)
        {
            builder.AddLessThanOrEqualCondition(fieldName, value);
        }
    }

    /// <summary>
    /// Stores only a field name because the null test takes no value.
    /// </summary>
    public class IsNullCriterion : ICamlQueryCriterion
    {
        private string fieldName;

        public IsNullCriterion(string fieldName)
        {
            this.fieldName = fieldName;
        }

        public void ApplyCriteria(CamlQueryBuilder builder)
        {
            builder.AddIsNullCondition(fieldName);
        }
    }

    /// <summary>
    /// Takes a string value, matching the Text-typed Value element the builder writes.
    /// </summary>
    public class BeginsWithCriterion : ICamlQueryCriterion
    {
        private string fieldName;
        private string value;

        public BeginsWithCriterion(string fieldName, string value)
        {
            this.fieldName = fieldName;
            this.value = value;
        }

        public void ApplyCriteria(CamlQueryBuilder builder)
        {
            builder.AddBeginsWithCondition(fieldName, value);
        }
    }

    public class ContainsCriterion : ICamlQueryCriterion
    {
        private string fieldName;
        private string value;

        public ContainsCriterion(string fieldName, string value)
        {
            this.fieldName = fieldName;
            this.value = value;
        }

        public void ApplyCriteria(CamlQueryBuilder builder)
        {
            builder.AddContainsCondition(fieldName, value);
        }
    }


    /// <summary>
    /// Combines any number of children into right-nested And pairs, each And enclosing one child
    /// and the group formed by the rest.
    /// </summary>
    public class AndCriterion : ICamlQueryCriterion
    {
        private List<ICamlQueryCriterion> criteria;

        public AndCriterion(params ICamlQueryCriterion[] criteria)
        {
            // The params array is copied to a list at construction.
            this.criteria = criteria.ToList();
        }

        public void ApplyCriteria(CamlQueryBuilder builder)
        {
            // Starts the recursion at the first child.
            ApplyCriteria(builder, 0);
        }

        private void ApplyCriteria(CamlQueryBuilder builder, int index)
        {
            // An empty list writes nothing, leaving the enclosing element without this operand.
            if (criteria.Count == 0)
                return;

            // The last remaining child is written bare, which ends the recursion; a single-child
            // list therefore emits no And tags at all.
            if (criteria.Count - index == 1)
            {
                criteria[index].ApplyCriteria(builder);
            }
            else
            {
                // Example with A, B, C: index 0 writes <And> and A, index 1 writes <And> and B,
                // index 2 writes C, then two CloseAnd calls give <And>A<And>BC</And></And>.
                builder.AddAnd();
                criteria[index].ApplyCriteria(builder);
                ApplyCriteria(builder, index + 1);
                builder.CloseAnd();
            }
        }
    }

    /// <summary>
    /// Mirrors AndCriterion with Or tags, nesting children as right-leaning Or pairs.
    /// </summary>
    public class OrCriterion : ICamlQueryCriterion
    {
        private List<ICamlQueryCriterion> criteria;

        public OrCriterion(params ICamlQueryCriterion[] criteria)
        {
            this.criteria = criteria.ToList();
        }

        public void ApplyCriteria(CamlQueryBuilder builder)
        {
            ApplyCriteria(builder, 0);
        }

        private void ApplyCriteria(CamlQueryBuilder builder, int index)
        {
            // Same rules as AndCriterion: an empty list adds nothing and a single child adds no Or
            // tags.
            if (criteria.Count == 0)
                return;

            if (criteria.Count - index == 1)
            {
                criteria[index].ApplyCriteria(builder);
            }
            else
            {
                builder.AddOr();
                criteria[index].ApplyCriteria(builder);
                ApplyCriteria(builder, index + 1);
                builder.CloseOr();
            }
        }
    }
}
