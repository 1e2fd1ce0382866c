/*
 * Runs an arbitrary static method through the on-demand initializer machinery. The profile carries
 * the MethodInfo and its arguments, and Initialize invokes the method with a null target, which
 * suits only static methods. Profiles of other types are ignored.
 */
using System.Reflection;
using Zalmevan.ProductCore.MicroserviceManagement.Data;

namespace Zalmevan.ProductCore.Essentials.OnDemandAction;

public class OnDemandInitializerDefaultLoader : IOnDemandInitializer, IMicroserviceEnabledOnDemandInitializer
{
    void IOnDemandInitializer.Initialize(OnDemandInitializerContextProfile context)
    {
        if (context is OnDemandInitializerDefaultLoaderContextProfile profile)
        {
            // Exceptions from the invoked method arrive wrapped in TargetInvocationException.
            profile._staticLoadMethodInfo.Invoke(null, profile._parameters);
        }
    }

    void IOnDemandInitializer.StaticInitializer()
    {
    }
}

public class OnDemandInitializerDefaultLoaderContextProfile : OnDemandInitializerContextProfile
{
    public MethodInfo _staticLoadMethodInfo;
    public object[] _parameters;

    public OnDemandInitializerDefaultLoaderContextProfile(string uniqueId, MethodInfo staticLoadMethodInfo,
        object[] parameters) : base(uniqueId, null)
    {
        this._staticLoadMethodInfo = staticLoadMethodInfo;
        this._parameters = parameters;
    }
}
