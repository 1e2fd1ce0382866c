/*
 * Writes property values by name through compiled expression delegates, cached statically per type
 * full name and lowercased property name. The list-taking constructor compiles setters. For dotted
 * names it recursively registers a CompiledSetter for the navigation property's type, without a
 * setter for the navigation property itself. Set walks dotted paths by reading the parent object
 * through CompiledGetter, so the root type must already be registered there. When a cached setter
 * rejects the value's runtime type, Set reads the target type from the cast exception text,
 * converts the value and retries.
 */
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Common.Utils.Runtime;

public sealed class CompiledSetter : Setter
{
    // Cache store property setter actions for each type
    private static Dictionary<string, Dictionary<string, Delegate>> SettersCache = new();

    /// <summary>
    /// Set only when the list constructor receives a non-null type; MayHaveUpdate reads it as the
    /// cache key.
    /// </summary>
    private string TypeFullName { get; set; }

    /// <summary>
    /// Names compared case-sensitively with declared property names during Initialize;
    /// MayHaveUpdate may narrow them to the uncached ones.
    /// </summary>
    private List<string> SetterPropertyNames { get; set; }

    /// <summary>
    /// Navigation names derived from dotted entries; null when no entry has a dot.
    /// </summary>
    private HashSet<string> NestedTypes { get; set; }

    /// <summary>
    ///     Initialize cache
    /// </summary>
    /// <param name="type"></param>
    /// <exception cref="NotImplementedException"></exception>
    public CompiledSetter(Type type)
    {
        // Only checks registration and compiles nothing; a null type passes silently.
        if (type != null &&
            !SettersCache.ContainsKey(type.FullName))
            throw new NotImplementedException($"{type.FullName} is not implemented yet");
    }

    public CompiledSetter(Type type, List<string> setterPropertyNames, bool IsInitial = false)
    {
        SetterPropertyNames = setterPropertyNames;

        if (type != null)
        {
            ComputeNestedProperties(setterPropertyNames);

            TypeFullName = type.FullName;

            // MayHaveUpdate runs only for an already cached type with IsInitial true, so plain
            // calls never extend an existing entry.
            if (!SettersCache.ContainsKey(TypeFullName) ||
                IsInitial && MayHaveUpdate(setterPropertyNames))
                Initialize(type);
        }
    }

    private void ComputeNestedProperties(List<string> setterPropertyNames)
    {
        var result = setterPropertyNames.Where(x => x.Contains('.'))
                                        .Select(x => CompiledAccessorUtils.GetNestedClassPropertyName(x));
        
        if (result.Any())
            NestedTypes = result.ToHashSet();
    }

    /// <summary>
    ///     To check whether new initialization is required based on <see cref="setterPropertyName" />
    /// </summary>
    /// <param name="setterPropertyName"></param>
    /// <returns></returns>
    public bool MayHaveUpdate(List<string> setterPropertyName)
    {
        if (SettersCache.ContainsKey(TypeFullName))
        {
            var initiatedProperties = SettersCache[TypeFullName].Keys;

            // Example: cached {"name"} and requested ["Name", "Email"] leave ["Email"], because
            // the comparison ignores case.
            var notInitiatedProperties = setterPropertyName.Where(item1 =>
                                                               !initiatedProperties.Any(item2 =>
                                                                   string.Equals(item1, item2,
                                                                       StringComparison.OrdinalIgnoreCase)))
                                                           .ToList();

            if (notInitiatedProperties.Any())
            {
                // Restricts the following Initialize to the missing names and recomputes their
                // nested names.
                SetterPropertyNames = notInitiatedProperties;
                ComputeNestedProperties(SetterPropertyNames);
                
                return true;
            }

            return false;
        }

        return false;
    }

    /// <summary>
    ///     Use code generation to create setter for properties in <see cref="SetterPropertyNames" />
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
                    // A navigation name gets no setter of its own, because Set reaches the nested
                    // object through CompiledGetter; only the nested type is registered, with
                    // IsInitial true.
                    var newPropertyNames = CompiledAccessorUtils.GetNestedClassProperties(SetterPropertyNames, propertyName);

                    _ = new CompiledSetter(propertyInfo.PropertyType, newPropertyNames, true);
                }
                else if (SetterPropertyNames != null &&
                         SetterPropertyNames.Contains(propertyInfo.Name))
                    GenerateSetter(type, propertyInfo);
            }
    }

    /// <summary>
    ///     generate code for the property and compile, then store it into SettersCache
    /// </summary>
    /// <param name="type"></param>
    /// <param name="propertyInfo"></param>
    private void GenerateSetter(Type type, PropertyInfo propertyInfo)
    {
        if (type != null)
        {
            var propertyName = propertyInfo.Name;
            var propertyType = propertyInfo.PropertyType;

            // Action that sets the property's value(obj, value)
            var param1 = Expression.Parameter(typeof(object), "it");

            // For the assignment(PropertyAssignment), we need to cast the object to our concrete type(Item)
            var converted = Expression.Convert(param1, type);
            var property = Expression.Property(converted, propertyName);

            // and when calling dsetter, we need to cast the parameter (obj) to its type as well.
            // same thing for the second parameter (Value)
            var param2 = Expression.Parameter(typeof(object), propertyName);
            // Converting the object argument to the property type casts or unboxes at call time,
            // so a value of another runtime type, such as a string for a bool property, throws
            // InvalidCastException, which Set handles.
            var setter = Expression.Assign(property, Expression.Convert(param2, propertyType));
            var lambda = Expression.Lambda(typeof(Action<,>).MakeGenericType(typeof(object), typeof(object)), setter, param1, param2);
            var setterFunc = lambda.Compile();
            // Adds a null slot for an unseen type and returns a reference to it, so the ??= below
            // stores the new inner dictionary in the cache.
            ref var classPropertiesRef = ref CollectionsMarshal.GetValueRefOrAddDefault(SettersCache, type.FullName, out var tExitsts);
            classPropertiesRef ??= new Dictionary<string, Delegate>();
            // Lowercased keys let lookups in Set ignore caller casing.
            SettersCache[type.FullName][propertyName.ToLower()] = setterFunc;
        }
    }

    public override void Set(object obj, string propertyName, object value)
    {
        // Example: "Address.City.Name" reads the object at "Address.City" and then sets "Name" on
        // it.
        if (propertyName.Contains('.'))
        {
            var parts = propertyName.Split('.');
            var targetPropertyName = parts[parts.Length - 1];
            var getterPropertyName = string.Join('.', parts[..^1]);
            // Throws NotImplementedException when the root type was never registered with
            // CompiledGetter.
            var getterObj = new CompiledGetter(obj.GetType());
            var getterObjValue = getterObj.Get(obj, getterPropertyName);
            // A null parent object makes this recursive call do nothing, because of the null
            // checks below.
            Set(getterObjValue, targetPropertyName, value);
        }
        else if (obj != null &&
                 propertyName != null &&
                 value != null)
        {
            // The lookup uses obj's runtime type, and a null value or an uncached name leaves the
            // property unchanged.
            if (GetActionFor(obj.GetType().FullName, propertyName.ToLower()) is Action<object, object> action)
                try
                {
                    action(obj, value);
                }
                catch (InvalidCastException ex)
                {
                    // Recovers the source and target type names from the cast message; any other
                    // wording makes ExtractTypesFromExceptionMessage throw
                    // InvalidOperationException out of Set.
                    var types = ExtractTypesFromExceptionMessage(ex.Message);
                    var oldType = Type.GetType(types.Item1);
                    var newType = Type.GetType(types.Item2);
                    var val = value?.ToString().Trim();
                    // If Type.GetType cannot resolve either name, the exception is swallowed and
                    // the property keeps its old value.
                    if (oldType is not null && newType is not null)
                    {
                        if (newType == typeof(string))
                        {
                            action(obj, Convert.ChangeType(val, newType));
                        }
                        else if (newType == typeof(bool))
                        {
                            // Example: the value "1" for a bool property gives a message naming
                            // System.Boolean, ParseBoolean returns true, and true is stored.
                            var boolVal = ParseBoolean(val);
                            action(obj, boolVal);
                        }
                        else if (newType == typeof(Guid))
                        {
                            action(obj, Guid.Parse(val));
                        }
                        else
                        {
                            // Any other target type receives the value's text deserialized by
                            // DeserializeFromJsonUsingType; a failure of this second attempt
                            // propagates to the caller.
                            action(obj, value?.ToString().DeserializeFromJsonUsingType(newType, true, false));
                        }
                    }
                }
        }
    }

    /// <summary>
    /// Empty or whitespace input is false; "true", "1" and "=true()" are true and their false
    /// counterparts are false, in any case; anything else throws FormatException.
    /// </summary>
    private static bool ParseBoolean(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return false;

        input = input.Trim();
        return input.ToLower() switch
        {
            "true" or "1" or "=true()" => true,
            "false" or "0" or "=false()" => false,
            _ => throw new FormatException("Invalid boolean value: " + input)
        };
    }

    private static (string, string) ExtractTypesFromExceptionMessage(string message)
    {
        // Groups 1 and 2 lazily capture the source and target type names up to the next quote.
        var pattern = @"Unable to cast object of type '(.*?)' to type '(.*?)'\.";
        var match = Regex.Match(message, pattern);

        if (match.Success && match.Groups.Count == 3)
        {
            var oldType = match.Groups[1].Value;
            var newType = match.Groups[2].Value;
            return (oldType, newType);
        }

        throw new InvalidOperationException("Unable to extract types from the exception message.");
    }

    private Delegate GetActionFor(string typeFullName, string propertyName)
    {
        // Returns null for an unknown type or name, which the pattern test in Set treats as no
        // setter.
        if (SettersCache.TryGetValue(typeFullName, out var classProperties) && classProperties != null &&
            classProperties.TryGetValue(propertyName, out var action))
            return action;

        return null;
    }
}
