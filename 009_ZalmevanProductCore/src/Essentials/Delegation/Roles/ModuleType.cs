using System;

namespace Zalmevan.ProductCore.Essentials.Delegation.Roles
{
    /// <summary>
    /// Values are powers of two, so a role can combine several modules.
    /// </summary>
    [Flags]
    public enum ModuleType
    {
        Resources = 1,
        Reader = 2,
        Manager =4,
        ModelItem =8,
        AdvancedDelegation = 16,
        TenantScopingMigration = 32,
        Azure = 64,
        Exchange = 128,
    }
}
