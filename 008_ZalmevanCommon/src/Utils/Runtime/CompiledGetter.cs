/*
 * Reads property values by name through compiled expression delegates, which are kept in a static
 * cache keyed by type full name and then by lowercased property name. The list-taking constructor
 * compiles getters for the requested names. For dotted names it also compiles the navigation
 * property and recursively builds a CompiledGetter for that property's type. An existing cache
 * entry is extended only when IsInitial is set and a requested name is still missing. Get resolves
 * dotted paths one segment at a time through these delegates, while the single-argument
 * constructor builds nothing, so a type must be registered through the list constructor first.
 */
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Zalmevan.Common.Utils.Runtime;

public sealed class CompiledGetter : Getter
{
    /// <summary>
    /// Set only when the list constructor receives a non-null type; MayHaveUpdate uses it as the
    /// cache key, so the constructor assigns it before calling MayHaveUpdate.
    /// </summary>
    private string TypeFullName { get; set; }

    /// <summary>
    /// Names that Initialize compiles getters for, compared case-sensitively with declared property
    /// names; MayHaveUpdate may narrow it to the names not yet cached.
    /// </summary>
    private List<string> GetterPropertyNames { get; set; }

    /// <summary>
    /// Navigation property names derived from the dotted entries; stays null when no entry contains
    /// a dot.
    /// </summary>
    private HashSet<string> NestedTypes { get; set; }

    // Cache store property getter actions for each type
    private static Dictionary<string, Dictionary<string, Delegate>> GettersCache = new();

    /// <summary>
    ///     Initialize cache
    /// </summary>
    /// <param name="type"></param>
    /// <exception cref="NotImplementedException"></exception>
    public CompiledGetter(Type type)
    {
        // Only checks registration: throws NotImplementedException when nothing was ever cached
        // for the type, and a null type passes silently. Instances made this way hold no names and
        // just read the shared cache.
        if (type != null &&
            !GettersCache.ContainsKey(type.FullName))
            throw new NotImplementedException($"{type.FullName} is not implemented yet");
    }

    public CompiledGetter(Type type, List<string> getterPropertyNames, bool IsInitial = false)
    {
        GetterPropertyNames = getterPropertyNames;

        if (type != null)
        {
            ComputeNestedProperties(getterPropertyNames);

            TypeFullName = type.FullName;

            // Compiles when the type is not cached yet; otherwise, by short-circuit, MayHaveUpdate
            // runs only when IsInitial is true, so a non-initial call never extends an existing
            // entry.
            if (!GettersCache.ContainsKey(TypeFullName) ||
                IsInitial && MayHaveUpdate(getterPropertyNames))
                Initialize(type);
        }
    }

    private void ComputeNestedProperties(List<string> getterPropertyNames)
    {
        var result = getterPropertyNames.Where(x => x.Contains('.'))
                                        .Select(x => CompiledAccessorUtils.GetNestedClassPropertyName(x));

        // With no dotted names NestedTypes is left as it was, so a value set earlier survives.
        if (result.Any())
            NestedTypes = result.ToHashSet();
    }

    /// <summary>
    ///     To check whether new initialization is required based on <see cref="getterPropertyNames" />
    /// </summary>
    /// <param name="getterPropertyNames"></param>
    /// <returns></returns>
    public bool MayHaveUpdate(List<string> getterPropertyNames)
    {
        if (GettersCache.ContainsKey(TypeFullName))
        {
            var initiatedProperties = GettersCache[TypeFullName].Keys;

            // Example: cached keys {"name", "id"} and requested ["Name", "Age"] leave ["Age"],
            // because the comparison ignores case against the lowercased keys.
            var notInitiatedProperties = getterPropertyNames.Where(item1 =>
                                                                !initiatedProperties.Any(item2 =>
                                                                    string.Equals(item1, item2,
                                                                        StringComparison.OrdinalIgnoreCase)))
                                                            .ToList();

            if (notInitiatedProperties.Any())
            {
                // Narrows this instance's names so that Initialize compiles only the missing ones,
                // and recomputes the nested names from them.
                GetterPropertyNames = notInitiatedProperties;
                ComputeNestedProperties(GetterPropertyNames);
                return true;
            }

            return false;
        }

        return false;
    }

    /// <summary>
    ///     Use code generation to create getter for properties in <see cref="GetterPropertyNames" />
    /// </summary>
    /// <param name="type"></param>
    public void Initialize(Type type)
    {
        if (type != null)
            foreach (var propertyInfo in type.GetProperties(BindingFlags.GetProperty |
                                                            BindingFlags.SetProperty |
                                                            BindingFlags.Instance |
                                                            BindingFlags.Public))
            {
                var propertyName = propertyInfo.Name;

                // Computed types contain nested type, initialize nested type
                if (NestedTypes != null &&
                    NestedTypes.Contains(propertyName))
                {
                    // The navigation property itself gets a getter so that Get can fetch the
                    // intermediate object before recursing.
                    GenerateGetter(type, propertyInfo);

                    var newPropertyNames = CompiledAccessorUtils.GetNestedClassProperties(GetterPropertyNames, propertyName);

                    // Registers the property's declared type recursively with IsInitial true, so
                    // an already cached nested type is extended with any missing names; the
                    // instance is discarded because its work lands in the static cache.
                    _ = new CompiledGetter(propertyInfo.PropertyType, newPropertyNames, true);
                }

                if (GettersCache != null &&
                    GetterPropertyNames.Contains(propertyInfo.Name))
                    GenerateGetter(type, propertyInfo);
            }
    }

    /// <summary>
    ///     generate code for the property and compile, then store it into GettersCache
    /// </summary>
    /// <param name="type"></param>
    /// <param name="propertyInfo"></param>
    private void GenerateGetter(Type type, PropertyInfo propertyInfo)
    {
        if (type != null)
        {
            var propertyName = propertyInfo.Name;

            // Builds it => (object)((T)it).Property; the final conversion to object boxes
            // value-typed results.
            var obj = Expression.Parameter(typeof(object), "it");
            var unboxed = Expression.Convert(obj, type);
            var getProperty = Expression.Property(unboxed, propertyName);
            var castedResult = Expression.Convert(getProperty, typeof(object));
            var lambda = Expression.Lambda(typeof(Func<,>).MakeGenericType(typeof(object), typeof(object)), castedResult, obj);
            var getterFunc = lambda.Compile();
            // For an unseen type this adds a null slot and returns a reference to it, so the ??=
            // below stores the new inner dictionary straight into the cache.
            ref var classPropertiesRef = ref CollectionsMarshal.GetValueRefOrAddDefault(GettersCache, type.FullName, out var exists);
            classPropertiesRef ??= new Dictionary<string, Delegate>();
            // Lowercased keys let GetObject lookups and MayHaveUpdate comparisons ignore caller
            // casing.
            GettersCache[type.FullName][propertyName.ToLower()] = getterFunc;
        }
    }


    /// <summary>
    ///     Using cached custom getter delegate to do initialized type getter
    /// </summary>
    /// <param name="obj">record</param>
    /// <param name="propertyName"></param>
    /// <returns></returns>
    public override object Get(object obj, string propertyName)
    {
        // A null object or name yields null instead of throwing.
        if (obj != null &&
            propertyName != null)
        {
            // Return the specific nested property value
            if (propertyName.Contains('.'))
            {
                var nestedPropertyName = CompiledAccessorUtils.GetNestedClassPropertyName(propertyName);

                // If the intermediate object is null, the recursive Get below returns null for the
                // whole path.
                var nestedObj = GetObject(obj, nestedPropertyName.ToLower());
                propertyName = CompiledAccessorUtils.GetMemberAccessor(propertyName);

                return Get(nestedObj, propertyName);
            }

            return GetObject(obj, propertyName);
        }

        return null;
    }

    private object GetObject(object obj, string propertyName)
    {
        // The lookup uses obj's runtime type, so an instance of a derived type does not find
        // getters cached under its base type; a missing type or name yields null.
        if (GetActionFor(obj.GetType().FullName, propertyName.ToLower()) is Func<object, object> action)
            return action(obj);

        return null;
    }

    private Delegate GetActionFor(string typeFullName, string propertyName)
    {
        if (GettersCache.TryGetValue(typeFullName, out var classProperties) && classProperties != null &&
            classProperties.TryGetValue(propertyName, out var action))
            return action;

        return null;
    }
}
