/*
 * Extracts the member named by a selector lambda such as x => x.Name. It also unwraps the Convert
 * node that appears when a value-type member is boxed to object.
 */
using System.Linq.Expressions;
using System.Reflection;
using Log = Zalmevan.Common.Utils.Log;

namespace Zalmevan.Common.Extensions;

public static class ExpressionExtensions
{
    public static MemberInfo DecodeMember<TEntity, TProperty>(this Expression<Func<TEntity, TProperty>> expression)
    {
        try
        {
            if (expression.Body.NodeType == ExpressionType.MemberAccess)
            {
                return ((MemberExpression) expression.Body).Member;
            }
            else if (expression.Body.NodeType == ExpressionType.Convert)
            {
                return ((MemberExpression)((UnaryExpression)expression.Body).Operand).Member;
            }

            // Any other body shape is rejected here.
            throw new ArgumentException($"Invalid expression type: Expected ExpressionType.MemberAccess, Found {expression.Body.NodeType}", nameof(expression));
        }
        catch (Exception ex)
        {
            // The error is logged and null is returned, which also covers a Convert node whose
            // operand is not a member access.
            Log.Exception(ex, null);
            return null;
        }
    }
}
