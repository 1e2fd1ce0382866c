using Zalmevan.Configurations.Entities;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Entity.Costing;

/// <summary>
/// Disabled is 0, Enabled 1 and OnHold 2. The other names are the same states as CostableEntityLicenser
/// sets them (COSTING_INITIATED: not yet enabled, or disabled) and as IsEnabled and the add-on counts read them.
/// </summary>
public enum CostingStatus
{
    Disabled = 0,
    Enabled,
    OnHold,
    COSTING_ENABLED = Enabled,
    COSTING_INITIATED = Disabled,
    COSTING_ON_HOLD = OnHold,
    COSTING_REMOVED = 4,
    ENABLED = Enabled,
    Enable = Enabled,
}

/// <summary>
/// An entity whose enabling uses tokens, with hooks and checks for each status change.
/// </summary>
public interface ICostableEntity : IEntity, Persistence.Extensions.DynamicUpdate.IDynamicUpdatable
{
    /// <summary>
    /// Holds a CostingStatus number; CostingOnHoldReason likewise holds a CostingOnHoldReason
    /// number.
    /// </summary>
    int CostingStatus { get; set; } // must backed by internal enum
    int CostingOnHoldReason { get; set; }
    bool IsFreeUnit { get; set; }
    float RequiredTokens { get; set; } 
    float ConsumedTokens { get; set; } 
    System.DateTime LicenseModifiedDateTime { get; set; }
    System.DateTime RecentlyEnabledDateTime { get; set; }
    int EnabledCount { get; set; }
    Dictionary<string, int> SettingsChangedCount { get; set; }
    List<System.Guid> TransactionIds { get; set; }
    void OnEnable();
    (bool, string) CanEnable(); // out should some kind of key available for DescriptionCache.localized_strings
    void OnDisable();
    (bool, string) CanDisable();
    void OnOnHold();
}
