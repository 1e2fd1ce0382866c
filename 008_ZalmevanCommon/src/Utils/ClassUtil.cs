/*
 * Scans the loaded assemblies whose full name starts with a prefix for non-interface types related
 * to a given class. By default the prefix is the first segment of InterfaceUtil's namespace. A
 * type matches when its direct base type comes from the same generic definition as a generic
 * classType, or when it can be assigned to classType and is not classType itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zalmevan.Common.Utils
{
    public class ClassUtil
    {
        public static IEnumerable<Type> GetInheritedClasses(Type classType, string namespaceFilter = null)
        {
            if (classType != null && classType.IsInterface)
            {
                Log.Error($"The given type : {classType} is not a class");
                return Enumerable.Empty<Type>();
            }
            namespaceFilter = namespaceFilter ?? typeof(InterfaceUtil).Namespace.Split('.')[0];
            var isGenericType = classType.IsGenericType;

            var genericDefinitionType = isGenericType ? classType.GetGenericTypeDefinition() : null;
            var namespaceClassess = new List<Type>();
            try
            {
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => a.FullName.StartsWith(namespaceFilter)))
                {
                    foreach (var type in InterfaceUtil.GetLoadableTypes(assembly))
                    {
                        if (!type.IsInterface)
                        {
                            // The generic test looks only at the direct base type, so with
                            // classType Base<string>, a class deriving from Base<int> matches, but
                            // a class two levels below it does not.
                            if ((isGenericType && type.BaseType.IsGenericType && genericDefinitionType == type.BaseType.GetGenericTypeDefinition()) ||
                                (classType.IsAssignableFrom(type) && type.FullName != classType.FullName))
                                namespaceClassess.Add(type);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // When an exception occurs, it is logged and the types gathered before it are
                // still returned.
                Log.Exception(ex);
            }
            return namespaceClassess;
        }
    }
}
