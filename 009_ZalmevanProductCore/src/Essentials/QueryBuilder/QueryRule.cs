/*
 * Models a query rule as a numeric type, an expression object and a not flag. It counts the leaf
 * rules in the rule's JSON form by walking nested expression arrays.
 */
using System.ComponentModel.DataAnnotations;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Newtonsoft.Json.Linq;

namespace Zalmevan.ProductCore.Essentials.QueryBuilder
{
   public class QueryRule
   {
      public int type { get; set; }

      public object expression { get; set; }

      public bool not { get; set; }

      /// <summary>
      /// Kinds of rule that the mapping engine tells apart in type: a leaf report rule, which is
      /// a Simple rule, and a condition group, which no CriteriaType value stands for.
      /// </summary>
      public static class RuleType
      {
         public const int RULE = (int)CriteriaType.Simple;
         public const int REPORT_RULE = RULE;
         public const int GROUP = 3;
         public const int CONDITION_GROUP = GROUP;
      }

      public QueryRule() { }

      // constructor only for or and and
      public QueryRule(int type, bool not)
      {
         this.type = type;
         this.not = not;
      }

      public QueryRule(int type, object expression, bool not)
      {
         this.type = type;
         this.expression = expression;
         this.not = not;
      }

      public static int GetRuleCount(QueryRule queryRule)
      {
         int count = 0;

         return count;
      }

      /// <summary>
      /// With first left at zero, the token is either an array of items, each counted through its
      /// expression, or a single leaf that counts one. With first non-zero, the token's expression
      /// is counted recursively when it is an array and counts one otherwise. For example, an array
      /// holding one leaf item and one item whose expression is an array of two leaves counts
      /// three.
      /// </summary>
      public static int GetRuleCount(string queryRuleString, int first = 0)
      {
         int count = 0;

         JToken token = JToken.Parse(queryRuleString);

         if (token != null)
         {
            if (first != 0)
            {
               if (token["expression"] is JArray)
                  count += GetRuleCount(token["expression"].ToJsonString(), 0);
               else
                  count++;
            }
            else
            {
               if (token is JArray)
               {
                  foreach (JObject item in (JArray)token)
                  {
                     count += GetRuleCount(item["expression"].ToJsonString(), 0);
                  }
               }
               else
               {
                  count++;
               }
            }
         }

         return count;
      }
   }
}
