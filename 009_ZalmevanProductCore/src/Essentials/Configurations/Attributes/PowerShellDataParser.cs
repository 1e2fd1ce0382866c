using System.Reflection;
using System.Linq;
using System.Collections.ObjectModel;
using System.Management.Automation;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using System.ComponentModel;
using Zalmevan.Common.Extensions;
using Newtonsoft.Json;
using Zalmevan.ProductCore.AppEnvironment;

namespace Zalmevan.ProductCore.Essentials.Configurations.Attributes;
/// <summary>
/// Converts PowerShell result objects into typed instances, picking a conversion per property from
/// the type string in AttributesCache.
/// </summary>
public class PowerShellDataParser
{
    /// <summary>
    /// The type strings (attribute dataTransformationType) that pick the conversion of a PowerShell
    /// property value; compared by name.
    /// </summary>
    public enum DataTransformationType
    {
        String, JsonArray, JsonObject, TrueJsonObject, TrueJsonArray, Guid, Boolean, Bool, Int, Int32, Int64,
        UInt, UInt32, DateTime, Flag, ByteQuantifiedSize, EnhancedTimeSpan, BaseObject, BaseObject_EmptyList, SKIP
    }

    static MethodInfo CollectMethodInfo;
    static MethodInfo ParseEnumFlagMethodInfo;
    static MethodInfo ParseLongEnumFlagMethodInfo;
    static MethodInfo ParseEnumMethodInfo;

    /// <summary>
    /// Looked up once by name so the enum parsers can be invoked with an enum type known only at
    /// run time; they must stay public and static or these lookups fail.
    /// </summary>
    static PowerShellDataParser()
    {
        ParseEnumMethodInfo = typeof(PowerShellDataParser).GetMethod(nameof(ParseEnum), BindingFlags.Static | BindingFlags.Public);
        ParseEnumFlagMethodInfo = typeof(PowerShellDataParser).GetMethod(nameof(ParseEnumFlag), BindingFlags.Static | BindingFlags.Public);
        ParseLongEnumFlagMethodInfo = typeof(PowerShellDataParser).GetMethod(nameof(ParseLongEnumFlag), BindingFlags.Static | BindingFlags.Public);
    }

    public static List<T> ProcessObjects<T>(PropertyDescriptorCollection propertyInfo, Collection<PSObject> psObjects, bool utcTime = true) where T : new()
    {
        List<T> result = new List<T>();
        foreach(PSObject psObject in psObjects)
        {
            T obj = ProcessObject<T>(propertyInfo, psObject, utcTime);
            result.Add(obj);
        }
        return result;
    }

    /// <summary>
    /// Lazy: descriptors are read once, but each object is converted only as the sequence is
    /// enumerated.
    /// </summary>
    public static IEnumerable<T> ProcessObjects<T>(IEnumerable<PSObject> psObjects, bool utcTime = true) where T : new()
    {
        var propertyInfo = TypeDescriptor.GetProperties(typeof(T));
        foreach(PSObject psObject in psObjects)
            yield return ProcessObject<T>(propertyInfo, psObject, utcTime);
    }

    /// <summary>
    /// Returns an instance even when conversion fails; a property that throws is logged and left at
    /// its default, and later properties are still processed.
    /// </summary>
    public static T ProcessObject<T>(PropertyDescriptorCollection propertyInfo, PSObject psObjectData, bool utcTime = true) where T: new()
    {
        T instance = new T();
        try
        {
            foreach (var property in psObjectData.Properties)
            {
                var transformationInfo = AttributesCache.GetAttributeInfo<T>(property.Name);
                // Properties without cached transformation info are not copied onto the instance.
                if (transformationInfo == null)
                {
                    continue;
                }

                try
                {
                    string psPropertyValue = Convert.ToString(property?.Value);
                    //Stop processing, if not required
                    if (transformationInfo.dataTransformationTypeString.StartsWith(DataTransformationType.SKIP.ToString()))
                        continue;

                    if (property.Value != null && property.Value.ToString().Length > 255)
                        Log.Enabled($"{property.Name} has greater length in {typeof(T).Name}");

                    if (transformationInfo.dataTransformationTypeString.EqualsAnyOf(DataTransformationType.BaseObject.ToString()))
                    {
                        PropertyDescriptor? propertyParameter = propertyInfo[property.Name];
                        propertyParameter.SetValue(instance, ((PSObject)property.Value)?.BaseObject.ToJsonString());
                    }
                    else if (transformationInfo.dataTransformationTypeString.EqualsAnyOf(DataTransformationType.BaseObject_EmptyList.ToString()))
                    {
                        // A null value is stored as the JSON of an empty set rather than left
                        // null.
                        if ((PSObject)property.Value == null)
                            propertyInfo[property.Name].SetValue(instance, new HashSet<string>().ToJsonString());
                        else
                        {
                            PropertyDescriptor? propertyParameter = propertyInfo[property.Name];
                            propertyParameter.SetValue(instance, ((PSObject)property.Value)?.BaseObject.ToJsonString());
                        }
                    }
                    else if (transformationInfo.dataTransformationTypeString.EqualsAnyOf("default", DataTransformationType.String.ToString(), DataTransformationType.JsonArray.ToString(), DataTransformationType.JsonObject.ToString(), ""))
                    {
                        propertyInfo[property.Name].SetValue(instance, property?.Value?.ToString());
                    }
                    else if (transformationInfo.dataTransformationTypeString.EqualsAnyOf(DataTransformationType.TrueJsonObject.ToString(), DataTransformationType.TrueJsonArray.ToString()))
                    {
                        PropertyDescriptor? propertyParameter = propertyInfo[property.Name];
                        propertyParameter.SetValue(instance, property.Value?.ToJsonString());
                    }
                    else if (transformationInfo.dataTransformationTypeString.EqualsAnyOf(DataTransformationType.Guid.ToString(), DataTransformationType.Guid.ToString() + "?"))
                    {
                        Guid guid;
#pragma warning disable CS8073 // The result of the expression is always the same since a value of this type is never equal to 'null'
                        // An unparsable or missing value becomes Guid.Empty rather than an error.
                        propertyInfo[property.Name].SetValue(instance, (property?.Value != null && Guid.TryParse(property?.Value?.ToString(), out guid)) ? guid : Guid.Empty);
#pragma warning restore CS8073 // The result of the expression is always the same since a value of this type is never equal to 'null'
                    }
                    else if (transformationInfo.dataTransformationTypeString.EqualsAnyOf(DataTransformationType.Boolean.ToString(), DataTransformationType.Bool.ToString()))
                        propertyInfo[property.Name].SetValue(instance, Convert.ToBoolean(property.Value.ToString()));
                    else if (transformationInfo.dataTransformationTypeString.EqualsAnyOf(DataTransformationType.Boolean.ToString() + "?", DataTransformationType.Bool.ToString() + "?"))
                        propertyInfo[property.Name].SetValue(instance, (property?.Value == null ? -1 : (Convert.ToBoolean(property?.Value) ? 1 : 0)));
                    else if (transformationInfo.dataTransformationTypeString.EqualsAnyOf(DataTransformationType.Int.ToString(), DataTransformationType.Int.ToString() + "?", DataTransformationType.Int32.ToString(), DataTransformationType.Int32.ToString() + "?"))
                        propertyInfo[property.Name].SetValue(instance, (property?.Value == null ? -1 : (int)Convert.ToInt32(property?.Value)));
                    else if (transformationInfo.dataTransformationTypeString.EqualsAnyOf(DataTransformationType.UInt.ToString(), DataTransformationType.UInt.ToString() + "?", DataTransformationType.UInt32.ToString(), DataTransformationType.UInt32.ToString() + "?"))
                        propertyInfo[property.Name].SetValue(instance, (property?.Value == null ? -1 : (int)Convert.ToInt32(property?.Value)));
                    else if (transformationInfo.dataTransformationTypeString.EqualsAnyOf("long", "long?", DataTransformationType.Int64.ToString(), DataTransformationType.Int64.ToString() + "?"))
                        propertyInfo[property.Name].SetValue(instance, (property?.Value == null ? -1 : Convert.ToInt64(property?.Value)));

                    else if (transformationInfo.dataTransformationTypeString.EqualsAnyOf(DataTransformationType.ByteQuantifiedSize.ToString()))
                        propertyInfo[property.Name].SetValue(instance, GetByteFromByteQuantifiedSize(property.Value));

                    else if (transformationInfo.dataTransformationTypeString.EqualsAnyOf(DataTransformationType.DateTime.ToString(), DataTransformationType.DateTime.ToString() + "?"))
                    {
                        // With utcTime set the value is stored as it comes; otherwise it is
                        // converted to UTC here.
                        if (utcTime)
                        {
                            var property_ = propertyInfo[property.Name];
                            // Unlike other branches, a target without a matching property is
                            // skipped rather than throwing.
                            if (property_ == null) continue;
                            property_.SetValue(instance, (property.Value != null ? (property.Value is DateTime ? (DateTime)property.Value : DateTime.Parse(property.Value.ToString())) : null));
                        }
                        else
                        {
                            var property_ = propertyInfo[property.Name];
                            if (property_ == null) continue;
                            property_.SetValue(instance, (property.Value != null ? (property.Value is DateTime ? ((DateTime)property.Value).ToUniversalTime() : DateTime.Parse(property.Value.ToString()).ToUniversalTime()) : null));
                        }
                    }

                    else if (transformationInfo.dataTransformationTypeString.EqualsAnyOf(DataTransformationType.EnhancedTimeSpan.ToString()))
                        propertyInfo[property.Name].SetValue(instance, GetEnhancedTimeSpan(psPropertyValue));

                    else if (transformationInfo.dataTransformationTypeString.StartsWithAnyOf("Enum:", DataTransformationType.Flag.ToString()))
                    {
                        Type enumType;
                        MethodInfo methodInfo;
                        if (transformationInfo.dataTransformationTypeString.StartsWith("Enum:"))
                        {
                            //---------------value type is string----------------
                            enumType = getTypeFromTransformationString(transformationInfo.dataTransformationTypeString, "Enum:");
                            methodInfo = ParseEnumMethodInfo;
                        }
                        else if (transformationInfo.dataTransformationTypeString.StartsWith("Flag32:"))
                        {
                            //---------------value type is string----------------
                            enumType = getTypeFromTransformationString(transformationInfo.dataTransformationTypeString, "Flag32:");
                            methodInfo = ParseEnumFlagMethodInfo;
                        }
                        else if (transformationInfo.dataTransformationTypeString.StartsWith("Flag64:"))
                        {
                            //---------------value type is string----------------
                            enumType = getTypeFromTransformationString(transformationInfo.dataTransformationTypeString, "Flag64:");
                            methodInfo = ParseLongEnumFlagMethodInfo;
                        }
                        else
                        {
                            Log.Error($"{property.Name}: EnumType '{transformationInfo.dataTransformationTypeString}' not handled");
                            continue;
                        }
                        // The parser returns int or long; the target property must accept that
                        // type, not the enum itself.
                        propertyInfo[property.Name].SetValue(instance, GenericUtil.InvokeGenericMethod(methodInfo, enumType, null, psPropertyValue));
                    }
                    else
                        Log.Enabled($"{property.Name}: type '{transformationInfo.dataTransformationTypeString}' not handled");
                }
                catch(Exception ex)
                {
                    Log.Exception(ex, $"Error while parsing > {property?.Name}:{property?.Value} type:'{transformationInfo?.dataTransformationTypeString}'");
                }
            }
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
        return instance;
    }

    /// <summary>
    /// Removes every occurrence of the prefix, then needs an assembly-qualified name unless the
    /// type is in this assembly or mscorlib; an unknown name yields null.
    /// </summary>
    static Type getTypeFromTransformationString(string dataTransformationTypeString, string prefix)
    {
        string typeName = dataTransformationTypeString.Replace(prefix, "");
        return Type.GetType(typeName);
    }

    /// <summary>
    /// Returns -1 for empty or unparsable input, so -1 must not be a real member value.
    /// </summary>
    public static int ParseEnum<T>(string? value)
    {
        try
        {
            if (value.IsNullOrEmpty())
                return -1;
            return (int)Enum.Parse(typeof(T), value);
        }
        catch (Exception)
        {
            Log.Error($"Type:{typeof(T)} value:{value} {Assembly.GetExecutingAssembly().FullName}");
        }
        return -1;
    }

    public static int ParseEnumFlag<T>(string? value)
    {
        int result = 0;
        try
        {
            if (value.IsNullOrEmpty()) return result;
            // "A, B" and "A,B" both become "A B"; names are then ORed together, so "Read, Write"
            // gives Read|Write.
            value = value.Contains(", ") ? value.Replace(", ", " ") : value.Replace(",", " ");
            string[] allowedStrings = value.Split(' ');
            foreach (var flag in allowedStrings)
            {
                result |= (int)Enum.Parse(typeof(T), flag);
            }
        }
        catch (Exception)
        {
            Log.Error($"Type:{typeof(T)} value:{value}");
        }
        return result;
    }

    public static long ParseLongEnumFlag<T>(string? value)
    {
        long result = 0;
        try
        {
            if (value.IsNullOrEmpty()) return result;
            // Only ", " is handled here; "A,B" without a space stays one token and fails to parse.
            if (value.Contains(", "))
                value = value.Replace(", ", " ");
            string[] allowedStrings = value.Split(' ');
            foreach (var flag in allowedStrings)
            {
                result |= (long)Enum.Parse(typeof(T), flag);
            }
        }
        catch (Exception)
        {
            Log.Error($"Type:{typeof(T)} value:{value}");
        }
        return result;
    }


    /// <summary>
    /// Direct cast: a value of another type throws InvalidCastException instead of converting.
    /// </summary>
    public static T? GetValueAsT<T>(PSObject psObject, string param)
    {
        object? objValue = psObject?.Properties[param]?.Value;

        return (T?)objValue;
    }

    /// <summary>
    /// Returns ticks; empty gives 0 and "Unlimited" gives -1, so callers must treat -1 as no limit.
    /// "01:00:00" gives 36000000000.
    /// </summary>
    private static long GetEnhancedTimeSpan(string? value)
    {
        try
        {
            if (value.IsNullOrEmpty())
                return 0;
            if (value == "Unlimited")
                return -1;
            return TimeSpan.Parse(value).Ticks;
        }
        catch (Exception ex)
        {
            Log.Error($"ex: {ex.Message} value: {value}");
        }
        return 0;
    }

    /// <summary>
    /// Reads the byte count in brackets, e.g. "1.5 GB (1,610,612,736 bytes)" gives 1610612736;
    /// null, "unlimited" or failure gives -1.
    /// </summary>
    private static long GetByteFromByteQuantifiedSize(object value)
    {
        try
        {
            if (value == null)
                return -1;
            var byteQuantifiedSizeValue = value.ToString();
            if (byteQuantifiedSizeValue.ToLower().Equals("unlimited"))
                return -1;
            var number = RegExUtil.GetTextInsideBracket(byteQuantifiedSizeValue).Split(' ')[0].Replace(",", "");
            return Convert.ToInt64(number);
        }
        catch (Exception ex)
        {
            Log.Error($"ex: {ex.Message} value: {value}");
        }
        return -1;
    }
}

public class SkippedProperties
{
    /// <summary>
    /// Static and never cleared, so loading again keeps the first list per model.
    /// </summary>
    private static Dictionary<string, List<string>> auditSkippingProperties = new Dictionary<string, List<string>>();
    public virtual string? PersistentModel { get; set; }
    public virtual string? AttributeName { get; set; }
    public virtual List<string>? Attributes { get; set; }
    public static void Load(string fileLocation)
    {
        try
        {
            Log.Info("AuditSkippingProperties is Initializing...");
            ExcelToTable.ExcelLoader.LoadExcelSheet1<SkippedProperties>(fileLocation, "AuditSkippedProperties", Prepare);
            Log.Info("AuditSkippingProperties is Initialized");
        }
        catch (Exception ex)
        {
            Log.Exception(ex, "Error while loading DataDiscoveryInfo.xls");
        }
    }

    /// <summary>
    /// Only the first row per model is kept; later rows for the same model are ignored. Names are
    /// split on "," without trimming, so "a, b" stores " b".
    /// </summary>
    public static bool Prepare(SkippedProperties obj)
    {
        try
        {
            if (!auditSkippingProperties.ContainsKey(obj.PersistentModel))
            {
                obj.Attributes = new List<string>();
                obj.Attributes = obj.AttributeName.Split(",").ToList();
                auditSkippingProperties.Add(obj.PersistentModel, obj.Attributes);
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex, obj.ToJsonString());
        }
        return false;
    }
    /// <summary>
    /// Exact, case-sensitive match on both model and attribute name.
    /// </summary>
    public static bool Has(string persistentModel, string attributeName)
    {
        if (auditSkippingProperties.ContainsKey(persistentModel) && auditSkippingProperties[persistentModel].Contains(attributeName))
            return true;
        return false;
    }
}
