/*
 * Equality helpers: a comparer over properties registered by expression, and an equality comparer
 * that identifies a DriveItem by tenant, site, drive, parent and item id.
 */
using System.Linq.Expressions;
using System.Reflection;

using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByCode;

using DriveItem = Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections.DriveItem;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;

public class ObjectComparer<T> where T : class
{
    private List<PropertyInfo> allProps = new();

    public virtual void Property(Expression<Func<T, object>> property)
    {
        allProps.Add(property.ParseProperty());
    }

    /// <summary>
    /// Only type names are compared, not full types. With no registered properties, any same-named
    /// pair counts as equal.
    /// </summary>
    public virtual bool compare(T obj1, object obj2)
    {
        var type = obj2.GetType();
        if (type.Name != obj1.GetType().Name) return false;
        var res = true;
        foreach (var x in allProps)
            if (x != null)
                res &= Equals(x.GetValue(obj1), x.GetValue(obj2));
        return res;
    }
}

public class ObjectComparerForDriveItem : IEqualityComparer<DriveItem>
{
    /// <summary>
    /// All other DriveItem fields are ignored, so two snapshots of the same item compare equal.
    /// </summary>
    public bool Equals(DriveItem x, DriveItem y)
    {
        if (x.tenantIdPk == y.tenantIdPk && x.siteIdPk == y.siteIdPk && x.driveIdPk == y.driveIdPk &&
            x.parentId == y.parentId && x.id == y.id)
            return true;
        return false;
    }

    /// <summary>
    /// Hashes the concatenated key fields, so items that are equal under Equals always hash alike.
    /// </summary>
    public int GetHashCode(DriveItem obj)
    {
        var hash = $"{obj.tenantIdPk}{obj.siteIdPk}{obj.driveIdPk}{obj.parentId}{obj.id}"
            .GetHashCode();
        return hash;
    }

    public void getSpan<T>(List<T> listval)
    {
        List<T> x = listval;
    }
}
