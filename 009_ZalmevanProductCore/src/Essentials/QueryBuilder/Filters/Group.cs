/*
 * Turns a tree of filter groups and rules into a predicate expression over a type. Each group
 * joins its child groups first and then its own rules, using its single And or Or operator.
 * Children that yield no expression are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Zalmevan.ProductCore.Essentials.QueryBuilder.Filters
{
   public class Group
   {
      public Group()
      {
         Groups = new List<Group>();
         Rules = new List<Rule>();
      }

      public GroupOperator Operator { get; set; }
      public List<Rule> Rules { get; set; }
      public List<Group> Groups { get; set; }

      public Expression<Func<T, bool>> ToExpressionTree<T>()
      {
         var parameterType = typeof(T);
         var param = Expression.Parameter(parameterType, "p");
         var exp = GetExpressionFromSubgroup(this, parameterType, param);

         // A group tree with no usable rule anywhere yields no expression, so the caller gets null
         // instead of a lambda.
         if (exp == null)
            return null;

         return Expression.Lambda<Func<T, bool>>(exp, param);
      }

      /// <summary>
      /// Joins from left to right, so with Or, a child group G and rules R1 and R2 give (G Or R1)
      /// Or R2. Expression.And and Expression.Or on booleans evaluate both sides rather than
      /// short-circuiting.
      /// </summary>
      protected Expression GetExpressionFromSubgroup(Group subgroup, Type parameterType, ParameterExpression param)
      {
         Expression expressionTree = null;

         // start with subgroups
         foreach (var group in subgroup.Groups)
         {
            var exp = GetExpressionFromSubgroup(group, parameterType, param);

            if (exp == null)
               continue;

            if (expressionTree == null)
               expressionTree = exp;
            else
            {
               if (subgroup.Operator == GroupOperator.And)
                  expressionTree = Expression.And(expressionTree, exp);
               else
                  expressionTree = Expression.Or(expressionTree, exp);
            }
         }

         // then process rules
         foreach (var rule in subgroup.Rules)
         {
            var exp = rule.ToExpression(parameterType, param);

            if (exp == null)
               continue;

            if (expressionTree == null)
               expressionTree = exp;
            else
            {
               if (subgroup.Operator == GroupOperator.And)
                  expressionTree = Expression.And(expressionTree, exp);
               else
                  expressionTree = Expression.Or(expressionTree, exp);
            }
         }

         return expressionTree;
      }
   }
}
