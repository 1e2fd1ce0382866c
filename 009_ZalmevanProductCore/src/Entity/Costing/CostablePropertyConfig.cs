/*
 * Holds one cost rule: when an entity satisfies Rule, RequiredToken is added to its token total.
 */
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.ProductCore.Entity.Costing
{
    public class CostablePropertyConfig
    {
        public int CostableEntityConfigId { get; set; }
        public int Id { get; set; }
        public ReportRule Rule { get; set; }
        public int RequiredToken { get; set; }
    }
}
