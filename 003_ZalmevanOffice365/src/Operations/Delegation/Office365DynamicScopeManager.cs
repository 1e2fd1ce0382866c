/*
 * Registers a Tenant delegation scope with DynamicScopeManager, passing the scope key, its name
 * and two TenantInfo property names. It also supplies a criteria provider that limits TenantId to
 * tenants that are enabled and not scheduled for deletion.
 */
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.Office365.Operations.Setup.Tenant;

namespace Zalmevan.Office365.Operations.Delegation;

public class Office365DynamicScopeManager
{
    public static void Initialize()
    {
        // Each call builds a new criterion meaning TenantId IN (select TenantId from TenantInfo
        // where IsDeleteScheduled = false and IsEnabled = true). The property names come from
        // nameof, so they follow any renames in TenantInfo.
        Func<NHibernate.Criterion.ICriterion> criteriaProvider = () =>
        {

            var isTenantDeleteScheduled = NHibernate.Criterion.Restrictions.Eq(nameof(TenantInfo.IsDeleteScheduled), false);
            var isTenantEnabled = NHibernate.Criterion.Restrictions.Eq(nameof(TenantInfo.IsEnabled), true);
            var tenantRestriction = NHibernate.Criterion.Restrictions.And(isTenantDeleteScheduled, isTenantEnabled);

            return NHibernate.Criterion.Subqueries.PropertyIn(
                nameof(TenantInfo.TenantId),
                NHibernate.Criterion.DetachedCriteria
                    .For<TenantInfo>()
                    .SetProjection(NHibernate.Criterion.Projections.Property(nameof(TenantInfo.TenantId)))
                    .Add(tenantRestriction)
                );
        };

        DynamicScopeManager.RegisterScope(
            Office365DelegationControl.Tenant,
            nameof(Office365DelegationControl.Tenant),
            nameof(TenantInfo.TenantFriendlyName),
            nameof(TenantInfo.TenantName),
            criteriaProvider
        );
    }
}
