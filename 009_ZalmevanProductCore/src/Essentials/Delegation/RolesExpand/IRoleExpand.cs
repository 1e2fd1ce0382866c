using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Delegation.RolesExpand
{
    /// <summary>
    /// Exposes the management profiles a role expands to.
    /// </summary>
    public interface IRoleExpand
    {
        List<ManagementProfileDetail> managementProfiles { get; }
    }
}
