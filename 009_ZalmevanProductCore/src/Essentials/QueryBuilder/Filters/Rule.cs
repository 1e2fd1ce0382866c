using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;

namespace Zalmevan.ProductCore.Essentials.QueryBuilder.Filters
{
    public class Rule
    {
        public Rule()
        {
        }

        public string Field { get; set; }
        public RuleOperator Operator { get; set; }
        public string Data { get; set; }

        /// <summary>
        /// Field may be a dotted path walked one segment at a time: "Owner.Name" becomes
        /// p.Owner.Name. Each segment must be a public property, or propertyInfo ends up null and
        /// building the constant throws. Returns null for an operator not handled below.
        /// </summary>
        public Expression ToExpression(Type parameterType, ParameterExpression param)
        {
            PropertyInfo propertyInfo = null;
            MemberExpression property = null;
            // get the property from type
            if (Field.Contains("."))
            {
                foreach (string str in Field.Split(".".ToCharArray()))
                {
                    if (propertyInfo == null)
                    {
                        propertyInfo = parameterType.GetProperty(str);
                        property = Expression.PropertyOrField(param, str);
                    }
                    else
                    {
                        propertyInfo = propertyInfo.PropertyType.GetProperty(str);
                        property = Expression.PropertyOrField(property, str);
                    }
                }
            }
            else
            {
                propertyInfo = parameterType.GetProperty(Field);
                property = Expression.PropertyOrField(param, Field);
            }

            // get the constant expression from the target type
            var constant = (Operator == RuleOperator.IsNull || Operator == RuleOperator.NotNull) ? 
               Expression.Constant(null, propertyInfo.PropertyType) :
               Expression.Constant(CastDataAs(propertyInfo.PropertyType), propertyInfo.PropertyType);

            // create our conditional expression based on the rule operator
            switch (Operator)
            {
                case RuleOperator.Equals:
                case RuleOperator.IsNull:
                    // IsNull shares Equal, and NotNull shares negated Equal, relying on the null
                    // constant above.
                    return Expression.Equal(property, constant);

                case RuleOperator.NotEqual:
                case RuleOperator.NotNull:
                    return Expression.Not(Expression.Equal(property, constant));

                case RuleOperator.LessThan:
                    return Expression.LessThan(property, constant);

                case RuleOperator.LessOrEqual:
                    return Expression.LessThanOrEqual(property, constant);

                case RuleOperator.GraterThan:
                    return Expression.GreaterThan(property, constant);

                case RuleOperator.GraterOrEqual:
                    return Expression.GreaterThanOrEqual(property, constant);

                // StartsWith, EndsWith and Contains bind to string methods, so Expression.Call
                // throws unless the property is a string.
                case RuleOperator.StartsWith:
                    return Expression.Call(property, typeof(string).GetMethod("StartsWith", new[] { typeof(string) }), constant);

                case RuleOperator.EndsWith:
                    return Expression.Call(property, typeof(string).GetMethod("EndsWith", new[] { typeof(string) }), constant);

                case RuleOperator.Contains:
                    return Expression.Call(property, typeof(string).GetMethod("Contains", new[] { typeof(string) }), constant);
            }

            return null;
        }

        /// <summary>
        /// Exact string, int, float, decimal and DateTime are converted, using the current
        /// culture, and bad text throws FormatException. Any other value type, including nullable
        /// forms, enums and Guid, is converted by its type converter, also in the current culture.
        /// Any other type gets the raw string, which Expression.Constant then accepts only if it
        /// is assignable to that type.
        /// </summary>
        protected object CastDataAs(Type t)
        {
            if(t == typeof(string))
                return Data;
            else if(t == typeof(int))
                return int.Parse(Data);
            else if(t == typeof(float))
                return float.Parse(Data);
            else if(t == typeof(decimal))
                return decimal.Parse(Data);
            else if (t == typeof(DateTime))
                return DateTime.Parse(Data);
            else if (t.IsValueType)
                return TypeDescriptor.GetConverter(t).ConvertFromString(Data);
            else
                return Data;
        }
    }
}
