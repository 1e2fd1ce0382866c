/*
 * A generic base class for a scoped ambient context. Each closed type T gets its own static
 * AsyncLocal slot, and that value follows the current async flow. Creating an instance records the
 * value already in the slot, and Dispose puts it back. Nested scopes must therefore be disposed in
 * the reverse order of their creation.
 */
using System;
using System.Threading;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.CallContext;

public abstract class DroidCallContext<T> : IDisposable where T : class
{
    private static readonly AsyncLocal<T> _droidCallContextTS = new AsyncLocal<T>();
    private T previousScope = default(T);
    public bool IsSet = false;

    public DroidCallContext()
    {
        this.previousScope = DroidCallContext<T>.LogicalGetData();
        this.instantiatedAt = Log.GetMethodInfo(2);
    }

    protected static void LogicalSetData(T context) => DroidCallContext<T>._droidCallContextTS.Value = context;

    protected static T LogicalGetData() => DroidCallContext<T>._droidCallContextTS.Value;

    protected static T GetCurrentContext()
    {
        T context = DroidCallContext<T>.LogicalGetData();
        if (context != null)
            return context;
        // When the slot is empty, a new T is built with its parameterless constructor, but it is
        // not stored in the slot.
        return Activator.CreateInstance<T>();
    }

    public string instantiatedAt;

    public void Dispose() => DroidCallContext<T>.LogicalSetData(this.previousScope);
}
