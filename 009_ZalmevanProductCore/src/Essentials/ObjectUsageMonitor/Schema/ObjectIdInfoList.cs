/*
 * Holds two small descriptors that pair a PropertyInfo with either an id value (ObjectIdInfo) or a
 * second, mapper PropertyInfo (ObjectIdMapperInfo). Both classes base equality and hashing on
 * PropertyInfo alone. In hashed collections, two entries with the same PropertyInfo therefore
 * count as one, whatever their other fields hold.
 */
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema;

public class ObjectIdInfo
{
    public PropertyInfo PropertyInfo {
        get; set;
    } = new PropertyInfo();

    public string IdValue {
        get; set;
    } = string.Empty;

    public ObjectIdInfo()
    {
    }

    public ObjectIdInfo(PropertyInfo propertyInfo, string idValue)
    {
        this.PropertyInfo = propertyInfo;
        this.IdValue = idValue;
    }

    /// <summary>
    /// The hash comes from the string form of PropertyInfo alone, because joining a one-element
    /// list yields just that element's string; IdValue plays no part.
    /// </summary>
    public override int GetHashCode()
    {
        var list = new List<dynamic>
        {
            this.PropertyInfo
        };
        return string.Join("|", list).GetHashCode();
    }

    /// <summary>
    /// Only an exact ObjectIdInfo type can match, not a subclass; the check then compares
    /// PropertyInfo with its == operator and ignores IdValue.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj != null && obj.GetType() == typeof(ObjectIdInfo))
        {
            ObjectIdInfo objectIdMapperInfo = (ObjectIdInfo)obj;
            if (objectIdMapperInfo?.PropertyInfo == this.PropertyInfo)
                return true;
        }

        return false;
    }
}

public class ObjectIdMapperInfo
{
    public PropertyInfo PropertyInfo {
        get; set;
    } = new PropertyInfo();

    public bool IsMultiValued {
        get; set;
    }

    public PropertyInfo MapperPropertyInfo {
        get; set;
    } = new PropertyInfo();

    public ObjectIdMapperInfo()
    {
    }

    public ObjectIdMapperInfo(PropertyInfo propertyInfo, PropertyInfo mapperPropertyInfo)
    {
        this.PropertyInfo = propertyInfo;
        this.MapperPropertyInfo = mapperPropertyInfo;
        // IsMultiValued is set only when the two properties have different Type values; with equal
        // types it keeps its default of false.
        if (this.PropertyInfo.Type != this.MapperPropertyInfo.Type)
            this.IsMultiValued = TypeUtil.IsMultiValuedType(mapperPropertyInfo.Type);
    }

    /// <summary>
    /// As in ObjectIdInfo, hashing and equality look only at PropertyInfo; IsMultiValued and
    /// MapperPropertyInfo are ignored.
    /// </summary>
    public override int GetHashCode()
    {
        var list = new List<dynamic>
        {
            this.PropertyInfo
        };
        return string.Join("|", list).GetHashCode();
    }

    public override bool Equals(object obj)
    {
        if (obj != null && obj.GetType() == typeof(ObjectIdMapperInfo))
        {
            ObjectIdMapperInfo objectIdMapperInfo = (ObjectIdMapperInfo)obj;
            if (objectIdMapperInfo?.PropertyInfo == this.PropertyInfo)
                return true;
        }

        return false;
    }
}
