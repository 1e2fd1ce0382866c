/*
 * Pairs one condition unit with a list of action units; it holds data only and adds no behaviour
 * of its own.
 */
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Mgmt.Action;
using Zalmevan.ProductCore.Essentials.QueryBuilder;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units
{
    internal class CompactUnit
    {
        public virtual ConditionUnit conditionUnit { get; set; }
        public virtual List<ActionUnit> actionUnit { get; set; }
    }
}
