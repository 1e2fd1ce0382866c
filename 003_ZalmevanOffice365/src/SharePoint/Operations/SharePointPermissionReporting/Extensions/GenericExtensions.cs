/*
 * Helpers for the permission-reporting code: JSON previews of collections, string conversion to
 * mail addresses and URIs, reflection-based merging of DriveItem properties, JSON round-trip
 * cloning, and reflection-driven comparison and operator calls. The DriveItem merges split
 * property names into two groups: those with the MetaDataProps attribute, and the other names
 * returned by MyDBService.GetProps("DriveItem"). Each group is taken from a different source. No
 * state is shared, so the helpers can be called in any order.
 */
using System.Linq.Expressions;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Reflection;

using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;

using Newtonsoft.Json;

using DriveItem = Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections.DriveItem;
using DriveItemAdmin = Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections.DriveItemMetaData;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;

public static class GenericExtensions
{
    public static string GetColumnNameForComponentMapping(this string post, string prefix)
    {
        var res = post.FirstCharacterToUpper();
        return StringUtil.CamelCaseToUnderscroreCase(prefix + res);
    }

    /// <summary>
    /// Returns the JSON array of at most count elements, or an empty string for a null set. HashSet
    /// enumeration order is not guaranteed, so which elements appear is not fixed.
    /// </summary>
    public static string GetTop<T>(this HashSet<T> set, int count)
    {
        var res = string.Empty;
        if (set != null)
            res = JsonConvert.SerializeObject(set.Take(count));
        return res;
    }

    /// <summary>
    /// The set's total size is spliced in as a first quoted element. For {"a","b","c"} and count 2,
    /// the JSON ["a","b"] gets 3"," inserted at index 2, giving ["3","a","b"]. An empty set stays
    /// [].
    /// </summary>
    public static string GetTopWithCount<T>(this HashSet<T> set, int count)
    {
        var res = string.Empty;
        if (set != null)
        {
            var num = set.Count();
            var stringnum = num + "\"";
            res = JsonConvert.SerializeObject(set.Take(count));
            if (num != 0) res = res.Insert(2, stringnum + ",\"");
        }

        return res;
    }

    public static string GetTop<T>(this List<T> items, int count)
    {
        var res = string.Empty;
        if (items != null)
            res = JsonConvert.SerializeObject(items.Take(count));
        return res;
    }

    /// <summary>
    /// Blank strings are dropped. A null or malformed entry makes MailAddress throw, which fails
    /// the whole list.
    /// </summary>
    public static List<MailAddress> ToMail(this IEnumerable<string> mails)
    {
        if (mails == null) return null;
        return mails.Where(x => x != "").Select(x => new MailAddress(x)).ToList();
    }

    /// <summary>
    /// Returns a new union set and leaves both inputs unchanged. A null input is logged, then
    /// Concat throws and the catch returns null.
    /// </summary>
    public static HashSet<T> AddBulk<T>(this HashSet<T> original, HashSet<T> setToAdd)
    {
        try
        {
            if (original == null || setToAdd == null) Log.Enabled("Either of the two hashset is null");
            var res = original.Concat(setToAdd).ToHashSet();
            return res;
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return null;
        }
    }

    /// <summary>
    /// Mutates newData: each database property without the MetaDataProps attribute is overwritten
    /// with dbData's value, so only newData's own metadata survives. Every name from GetProps must
    /// be a DriveItem property, or GetProperty returns null and this throws.
    /// </summary>
    public static DriveItem AddMetaDataOnlyFromV2(this DriveItem newData, DriveItem dbData)
    {
        var dataType = dbData.GetType();

        var dbProperty = MyDBService.GetProps("DriveItem");
        var metaDatas = newData.GetType().GetProperties()
            .Where(prop => Attribute.IsDefined(prop, typeof(DriveItemAdmin.MetaDataProps))).Select(x => x.Name)
            .ToList();
        var missingProps = dbProperty.Except(metaDatas);
        foreach (var x in missingProps)
        {
            var pro = dataType.GetProperty(x).GetValue(dbData);
            dataType.GetProperty(x).SetValue(newData, pro);
        }

        return newData;
    }

    /// <summary>
    /// Leaves both inputs unchanged and builds a new item, with metadata from newData and all other
    /// database properties from dbData.
    /// </summary>
    public static DriveItem AddMetaDataOnlyFromV3(this DriveItem newData, DriveItem dbData)
    {
        var res = new DriveItem();
        var dataType = dbData.GetType();

        var dbProperty = MyDBService.GetProps("DriveItem");
        var metaDatas = newData.GetType().GetProperties()
            .Where(prop => Attribute.IsDefined(prop, typeof(DriveItemAdmin.MetaDataProps))).Select(x => x.Name).ToList();
        var missingProps = dbProperty.Except(metaDatas);
        foreach (var x in metaDatas)
        {
            var pro = dataType.GetProperty(x).GetValue(newData);
            dataType.GetProperty(x).SetValue(res, pro);
        }

        foreach (var x in missingProps)
        {
            var pro = dataType.GetProperty(x).GetValue(dbData);
            dataType.GetProperty(x).SetValue(res, pro);
        }

        return res;
    }

    /// <summary>
    /// Sets each non-metadata database property on newData to the value a freshly constructed
    /// DriveItem holds, leaving newData's metadata untouched.
    /// </summary>
    public static DriveItem RemoveAllExceptMetaData(this DriveItem newData, DriveItem dbData)
    {
        var res = new DriveItem();
        var dataType = dbData.GetType();

        var dbProperty = MyDBService.GetProps("DriveItem");
        var metaDatas = newData.GetType().GetProperties()
            .Where(prop => Attribute.IsDefined(prop, typeof(DriveItemAdmin.MetaDataProps))).Select(x => x.Name).ToList();
        var missingProps = dbProperty.Except(metaDatas);

        foreach (var x in missingProps)
        {
            var pro = dataType.GetProperty(x).GetValue(res);
            dataType.GetProperty(x).SetValue(newData, pro);
        }

        return res;
    }

    #region Uri type conversion

    public static Uri toUri(this string UriString)
    {
        if (UriString == null) return null;
        return new Uri(UriString);
    }
    #endregion Uri type conversion

    #region Func type conversion

    /// <summary>
    /// The expression body only invokes the compiled delegate, so expression-tree consumers cannot
    /// translate the logic inside func.
    /// </summary>
    public static Expression<Func<T, bool>> toExpression<T>(this Func<T, bool> func)
    {
        return x => func(x);
    }
    #endregion Func type conversion

    /// <summary>
    /// The round trip skips reference loops and uses $id/$ref markers, so shared references stay
    /// shared in the copy. On a serializer error the original instance is returned, not a copy.
    /// </summary>
    public static T DeepCloneByJson<T>(this T obj)
    {
        // Don't serialize a null object, simply return the default for that object
        if (obj is null) return obj;

        try
        {
            var jsonStr = JsonConvert.SerializeObject(obj, Formatting.Indented,
                new JsonSerializerSettings
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    PreserveReferencesHandling = PreserveReferencesHandling.Objects
                });

            var recreatedObj = JsonConvert.DeserializeObject<T>(jsonStr);

            return recreatedObj;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
            return obj;
        }
    }

    /// <summary>
    /// Deserializes into T, so an object of another type with a matching JSON shape converts. On
    /// failure the cast back throws InvalidCastException if obj is not a T.
    /// </summary>
    public static T DeepCloneByJson<T>(this object obj)
    {
        // Don't serialize a null object, simply return the default for that object
        if (obj is null) return (T)obj;

        try
        {
            var jsonStr = JsonConvert.SerializeObject(obj, Formatting.Indented,
                new JsonSerializerSettings
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    PreserveReferencesHandling = PreserveReferencesHandling.Objects
                });

            var recreatedObj = JsonConvert.DeserializeObject<T>(jsonStr);

            return recreatedObj;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
            return (T)obj;
        }
    }

    #region object type conversion

    /// <summary>
    /// Properties are looked up on obj's runtime type and compared with object.Equals. Unknown
    /// names are skipped, so an empty list yields true.
    /// </summary>
    public static bool compare(this object obj, object obj1, List<string> Props)
    {
        var dataType = obj.GetType();
        var res = true;
        foreach (var x in Props)
        {
            var pro = dataType.GetProperty(x);
            if (pro != null) res &= Equals(pro.GetValue(obj), pro.GetValue(obj1));
        }

        return res;
    }

    /// <summary>
    /// The lookup is by method name, so operatorSymbol must be a suffix such as Addition rather
    /// than a symbol. Primitive types like int expose no such method and end in the
    /// ArgumentException.
    /// </summary>
    public static object InvokeOperator(this object operand1, object operand2, string operatorSymbol)
    {
        var type1 = operand1.GetType();
        var type2 = operand2.GetType();

        var methods = type1.GetMethods();

        var method = type1.GetMethod("op_" + operatorSymbol);

        var method2 = type1.GetMethod("op_+");


        if (method == null)
            throw new ArgumentException($"Operator {operatorSymbol} not supported for type {type1}");

        return method.Invoke(null, new[] { operand1, operand2 });
    }
    #endregion
}
