/*
 * Registers a "Tenant" dynamic scope with DynamicScopeManager. Its criterion limits TenantId to
 * tenants in AdTenantInfo that are enabled and not scheduled for deletion.
 */
using System;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using System.Linq.Expressions;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using NHibernate.Criterion;
using Zalmevan.Common.Utils;

namespace Zalmevan.ActiveDirectory.Operations.Delegation;

public class ActiveDirectoryDynamicScopeManager
{
    /// <summary>
    /// Initialize ActiveDirectorydynamic criteria
    /// </summary>
    public static void Initialize()
    {
        Log.Info("Initializing...");
        // The criterion is built anew on each call of the delegate, as a subquery that projects
        // TenantId from the AdTenantInfo rows passing both restrictions.
        Func<ICriterion> tenantCriteria = delegate ()
        {
            var baseCriteria = Restrictions.And(Restrictions.Eq("IsDeleteScheduled", false),
                                                  Restrictions.Eq("IsEnabled", true));
            return Subqueries.PropertyIn("TenantId", DetachedCriteria.For<AdTenantInfo>()
                                         .SetProjection(Projections.Property("TenantId"))
                                         .Add(baseCriteria));
        };
        DynamicScopeManager.RegisterScope(global::ActiveDirectory.Operations.Delegation.ActiveDirectoryDelegationControl.Tenant, "Tenant", "TenantFriendlyName", "TenantName", tenantCriteria);
    }
}
