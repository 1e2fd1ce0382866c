using System;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    /// <summary>
    /// Entity that records when its costing status last changed.
    /// </summary>
    public interface IPuRuleCostableEntity
    {
        DateTime CostingStatusChangeDateTime { get; set; }
    }
}
