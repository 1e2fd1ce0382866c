/*
 * Models per-product delegation settings parsed from a JSON string and answers two access
 * questions about them. Full access decides both checks at once. Otherwise the answer depends on
 * the role ids and virtual scopes in each RolesContainer, where role id 0 is treated specially.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using System.Collections.Generic;
using System.Linq;
using System;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence;

namespace Zalmevan.ProductCore.Authentication.Models;
public class ProductDelegationData
{
    public int productId;
    public bool isEnabled;
    public bool hasFullAccess;
    public int scopeType { get; set; }
    public List<RolesContainer> roleContainers { get; set; }
    public static Guid ProductManagerContainerId = Guid.Parse("00000000-0000-0000-0000-00000000000A");

    public bool HasGranularRole()
    {
        if (hasFullAccess)
            return false;
        // A container counts as plain only when its roles are exactly [0] and it has no virtual
        // scopes. Roles [0] alone give false, while [0, 5], or [0] with virtualScopes [3], give
        // true.
        return roleContainers.Any(x => !(x.roles.Count == 1 && x.roles[0] == 0) || x.virtualScopes.Count > 0);
    }

    public bool HasManagementAccess()
    {
        if (hasFullAccess)
            return true;
        
        // Only roles whose moduleType equals Manager, or exactly Reader combined with Manager,
        // qualify. Role id 0 in any container also grants management access.
        var ManagerRoles = DelegationProfileManager.RoleCache.Values
            .Where(x => x.moduleType == ModuleType.Manager ||
            x.moduleType == (ModuleType.Reader | ModuleType.Manager)).Select(x => x.profileId)
            .ToHashSet();
        foreach (var container in roleContainers)
        {
            if (container.roles.Contains(0) || container.roles.Any(x => ManagerRoles.Contains(x)))
                return true;
        }
        
        return false;
    }
    
    public static Dictionary<int, ProductDelegationData> GetEnabledProductDelegationObject(string delegationInfo)
    {
        // A null deserialization becomes an empty list, and only enabled entries are kept. Two
        // enabled entries with the same productId make ToDictionary throw.
        var productList = delegationInfo.DeserializeFromJson<List<ProductDelegationData>>() ?? new();
        return productList.Where(x => x.isEnabled).ToDictionary(x => x.productId);
    }
    public static List<int> GetEnabledProducts(string delegationInfo)
    {
        return GetEnabledProductDelegationObject(delegationInfo).Keys.ToList();
    }
}

public class RolesContainer
{
    public Guid containerId { get; set; }
    public List<int> virtualScopes { get; set; } = new();
    public List<int> scopes { get; set; } = new();
    public List<int> roles { get; set; } = new();

    public override bool Equals(object obj)
    {
        if (obj == null || !(obj is RolesContainer))
            return false;
        var container = obj as RolesContainer;
        if (container.containerId == containerId && container.virtualScopes.ListEquals(virtualScopes) && container.scopes.ListEquals(scopes) && container.roles.ListEquals(roles))
            return true;
        return false;
    }
}
