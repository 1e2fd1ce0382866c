using System.Reflection;
using System.Runtime.Loader;

namespace Zalmevan.ProductCore.AutomatedDataCollection
{
    /// <summary>
    /// A collectible context, so that assemblies loaded into it can be unloaded later.
    /// </summary>
    public class UnloadableAssemblyLoadContext : AssemblyLoadContext
    {
         public UnloadableAssemblyLoadContext() : base(isCollectible: true) { }

         protected override Assembly Load(AssemblyName assemblyName)
         {
             // Returning null lets the runtime resolve dependencies from the default context
             // instead of loading private copies into this one.
             return null; // return null to fall back to Default ALC

         }
    }
}
