/*
 * Reasons an entity's costing is on hold; None is 0 and the default value.
 */
namespace Zalmevan.ProductCore.Entity.Costing;

public enum CostingOnHoldReason
{
    None,
    LicenseExpiry,
    LicenseUnavailable,
    RemovedFromTracking,
    HasNotEnoughTokensToEnable,
    NO_LICENSE,
    NotOnHold,
    InsufficientStock,
    Manual,
    STATIC_LICENSE_EXCEEDED,
}
