/*
 * Sets an ambient tenant delegation scope that flows along the async call path. Constructing one
 * saves the current context and makes the new one current. Dispose restores the saved context, so
 * nested scopes must be disposed in reverse order of creation. GetCurrentContext returns null
 * outside any scope.
 */
using Zalmevan.Common.CallContext;
using System;
using System.Threading;

namespace Zalmevan.Common.TenantDelegation;

public class TenantDelegationContext : IDisposable
{
    private TenantDelegationModel _model { get; set; }

    private object _previousScope { get; set; }

    public TenantDelegationContext(TenantDelegationModel model)
    {
        _model = model;
        // Throws before the ambient context changes, so a rejected model leaves the current scope
        // untouched.
        if (_model.UserTenant == null)
            throw new ArgumentNullException("UserTenant should not be null");
        _previousScope = _runtimeDelegationContextAccessor.LogicalGetData();
        _runtimeDelegationContextAccessor.LogicalSetData(this);
    }

    /// <summary>
    /// AsyncLocal storage keeps each async flow's current context separate.
    /// </summary>
    private static AsyncLocal<RunTimeCallContextHolder<TenantDelegationContext>> _runTimeCallContext = new();

    private static RunTimeCallContext<TenantDelegationContext> _runtimeDelegationContextAccessor =
        new(() => _runTimeCallContext);

    public static TenantDelegationContext GetCurrentContext()
    {
        var context = _runtimeDelegationContextAccessor.LogicalGetData();
        if (context != null) return context;

        return null;
    }

    public TenantDelegationModel GetModel()
    {
        return _model;
    }

    public void Dispose()
    {
        _runtimeDelegationContextAccessor.LogicalSetData(_previousScope as TenantDelegationContext);
    }
}
