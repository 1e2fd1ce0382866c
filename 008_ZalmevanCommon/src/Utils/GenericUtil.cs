/*
 * Reflection helpers that close generic methods or types over Type objects known only at run time,
 * call a method by name, and test whether a type derives from an open generic class. Results come
 * back as object for the caller to cast. Reflection errors propagate, except that an unknown
 * method name is logged and yields null.
 */
using System.Reflection;

namespace Zalmevan.Common.Utils
{
    public class GenericUtil
    {
        public static object? InvokeGenericMethod(MethodInfo methodInfo, Type genericType, object? obj, params object?[]? parameters)
        {
            // methodInfo must be a generic method definition with exactly one type parameter, or
            // MakeGenericMethod throws; pass a null obj for a static method.
            var method = methodInfo.MakeGenericMethod(new Type[] { genericType });
            return method.Invoke(obj, parameters);
        }

        public static object? InvokeGenericMethod(MethodInfo methodInfo, Type[] genericTypes, object? obj, params object?[]? parameters)
        {
            var method = methodInfo.MakeGenericMethod(genericTypes);
            return method.Invoke(obj, parameters);
        }
        // You will have to call GetType on your invoking class and pass that object here
        public static object? InvokeMethod(string methodName, Type methodClassType, object? obj, params object?[]? parameters)
        {
            // Only public methods are found. A null return can mean the name was not found and was
            // logged, or that the invoked method returned null or void.
            var mInfoRef = methodClassType.GetMethod(methodName);
            if (mInfoRef != null)
            {
                return mInfoRef.Invoke(obj, parameters);
            }
            else
            {
                Log.Error("Method info not on " + methodClassType.Name + " type, Method Name:" + methodName);
            }
            return null;
        }
        public static object? CreateGenericInstance(Type toCreateInstanceType, Type[] genericTypes, params object[] parameters)
        {
            var genericType = toCreateInstanceType.MakeGenericType(genericTypes);
            return Activator.CreateInstance(genericType, parameters);
        }
        public static bool IsSubclassOfRawGeneric(Type generic, Type toCheck)
        {
            while (toCheck != null && toCheck != typeof(object))
            {
                // Generic definitions are compared, so a class deriving from List<int> matches
                // typeof(List<>) when the walk reaches List<int> and reduces it to List<>. Only
                // base classes are walked, not interfaces.
                var cur = toCheck.IsGenericType ? toCheck.GetGenericTypeDefinition() : toCheck;
                if (generic == cur)
                {
                    return true;
                }
                toCheck = toCheck.BaseType;
            }
            return false;
        }
    }
}
