/*
 * Models a conditional step of a workflow built around a query rule. Evaluate writes the rule to
 * JSON and has QueryGenerator parse it against the given source object, with AND as the criteria
 * type. It then compiles the result into a boolean. Parse reads the rule from the props key
 * "conditionUnit" rather than "condition".
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Input;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.States;
using Zalmevan.ProductCore.Essentials.QueryBuilder;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units
{
    public class ConditionUnit : IWorkflowUnit
    {
        public static readonly int timeSaved = 60;
        public virtual QueryRule condition { get; set; }
        public virtual List<RunTimeUserInfo> selectedObjectInfo { get; set; }
        public virtual bool Evaluate(Dictionary<string, object> sourceObject)
        {
            var query = QueryGenerator.ParseExpression(condition.ToJsonString(), sourceObject, CriteriaType.AND);
            var compiledQuery = QueryGenerator.CompileQuery(query);
            return compiledQuery;
        }
        public virtual int GetTimeToBeSaved()
        {
            // Adds 10 per rule to a base of 60: a condition with three rules gives 60 + 3 × 10 =
            // 90.
            return timeSaved + QueryRule.GetRuleCount(condition.ToJsonString()) * 10;
        }
        public static ConditionUnit Parse(Dictionary<string, object> props)
        {
            ConditionUnit parsedCondUnit = new ConditionUnit();
            var condUnit = props["conditionUnit"].ToString();
            var conditionUnit = condUnit.DeserializeFromJson<QueryRule>();
            parsedCondUnit.condition = conditionUnit;
            return parsedCondUnit;
        }
    }
}
