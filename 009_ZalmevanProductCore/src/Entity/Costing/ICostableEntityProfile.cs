/*
 * Costing profile contract: the covered entity model, its scope type and id, and an optional token
 * limit.
 */
namespace Zalmevan.ProductCore.Entity.Costing;

public interface ICostableEntityProfile
{
    string CostableEntityModel { get; set; }
    int ScopeType { get; set; }
    int ScopeId { get; set; }
    int TokenConsumptionLimit { get; set; }
    bool HasTokenConsumptionLimit { get; set; }
}
