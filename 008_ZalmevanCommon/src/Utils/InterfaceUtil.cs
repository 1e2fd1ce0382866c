/*
 * Uses reflection to find types in the loaded assemblies that implement a given interface,
 * including open generic interfaces matched against their closed forms. GetImplementedClasses
 * filters assemblies by a name prefix and types by a namespace prefix. It reads each assembly's
 * types through GetLoadableTypes, so a partly unloadable assembly still yields the types it can.
 * Each match goes to AddTypeIfAllowed, which can limit results to types that declare the interface
 * themselves. Only assemblies already loaded into the AppDomain are searched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zalmevan.Common.Utils;

public class InterfaceUtil
{
    /// <summary>
    /// With the default filter, the assembly prefix is the first segment of this class's namespace,
    /// "Zalmevan", so only assemblies whose full name starts with it are scanned. If a reflection
    /// error escapes, it is logged and the types found so far are returned.
    /// </summary>
    public static IEnumerable<Type> GetImplementedClasses(Type interfaceType, string assemblyFilter = null,
        string namespaceFilter = null, bool getOnlyDirectImplementedTypes = false, bool nonAbstractOnly = true)
    {
        if (assemblyFilter == null)
        {
            assemblyFilter = typeof(InterfaceUtil).Namespace.Split('.').First();
        }

        var types = new List<Type>();
        try
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            var filteredAssemblies = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.FullName.StartsWith(assemblyFilter));

            foreach (var assembly in filteredAssemblies)
            {
                foreach (var type in GetLoadableTypes(assembly))
                {
                    // namespaceFilter is compared with the full type name as a plain prefix, so it
                    // can match part of a namespace segment.
                    if (namespaceFilter != null && !type.FullName.StartsWith(namespaceFilter))
                    {
                        continue;
                    }

                    // Interfaces, abstract types (while nonAbstractOnly is true) and the interface
                    // type itself are skipped.
                    if (!type.IsInterface && (!nonAbstractOnly || !type.IsAbstract) && type.FullName != interfaceType.FullName)
                    {
                        // Normal case: check if type implements the interface
                        if (interfaceType.IsAssignableFrom(type))
                        {
                            AddTypeIfAllowed(types, type, interfaceType, getOnlyDirectImplementedTypes);
                        }
                        // Generic interface case: check if type implements a closed generic interface
                        else if (interfaceType.IsGenericTypeDefinition)
                        {
                            // IsAssignableFrom is false for an open generic definition, so closed
                            // implementations are found by comparing the generic definition of
                            // each implemented interface.
                            var implementedInterfaces = type.GetInterfaces();
                            if (implementedInterfaces.Any(i =>
                                    i.IsGenericType && i.GetGenericTypeDefinition() == interfaceType))
                            {
                                AddTypeIfAllowed(types, type, interfaceType, getOnlyDirectImplementedTypes);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }

        return types;
    }

    internal static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            Log.Error(string.Join(Environment.NewLine,
                ex.LoaderExceptions.Where(e => e != null).Select(e => e.Message)));
            // Types that failed to load appear as null in ex.Types and are dropped; the loader
            // messages are logged once for each such assembly.
            return ex.Types.Where(t => t != null);
        }
    }

    /// <summary>
    /// With getOnlyDirectImplementedTypes, a type is kept only if its base class does not already
    /// supply the interface. For example, with class B : A where A implements the interface, A is
    /// kept and B is dropped.
    /// </summary>
    private static void AddTypeIfAllowed(List<Type> types, Type type, Type interfaceType,
        bool getOnlyDirectImplementedTypes)
    {
        if (getOnlyDirectImplementedTypes)
        {
            // Get interfaces directly implemented by this type, excluding those from base types
            var directInterfaces = type.GetInterfaces().Except(type.BaseType?.GetInterfaces() ?? Enumerable.Empty<Type>());
            if (!directInterfaces.Any(i => i == interfaceType ||
                                           (i.IsGenericType && i.GetGenericTypeDefinition() == interfaceType)))
            {
                return;
            }
        }

        types.Add(type);
    }
}
