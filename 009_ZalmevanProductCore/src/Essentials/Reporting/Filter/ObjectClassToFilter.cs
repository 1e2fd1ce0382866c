/*
 * Persists a link between an object class name and a filter id through NHibernate. Both properties
 * together form the composite key, so each pair is stored only once, and Equals and GetHashCode
 * compare exactly that pair.
 */
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.Reporting.Filter;

using Zalmevan.Common.Utils;
using ZalmeVan.Essentials.Core.TableConfigurations;

public class ObjectClassToFilter : IApp, ITenant
{
    //Variables
    public virtual string objectClass { get; set; }
    public virtual int filterId { get; set; }
    //end

    //constructor
    public ObjectClassToFilter()
    {

    }

    //overridden GetHashCode and Equals method implementation
    override public bool Equals(object obj)
    {
        if (obj == null) return false;
        // An object of another type makes this cast throw.
        var item = (ObjectClassToFilter)obj;
        if (item.objectClass == this.objectClass && item.filterId == this.filterId) return true;
        else return false;
    }
    override public int GetHashCode()
    {
        // Equal pairs build the same string, such as "Users|7", so the hash agrees with Equals.
        return (objectClass + "|" + filterId.ToString()).GetHashCode();
    }
}

public class ObjectClassToFilterMap : ClassMapping<ObjectClassToFilter>, IApp, ITenant
{
    /// <summary>
    /// Static, so the table name is computed once.
    /// </summary>
    public static string tableName = "productcore_reportfilter_" + typeof(ObjectClassToFilter).Name.CamelCaseToUnderscroreCase();
    public ObjectClassToFilterMap()
    {
        Table(tableName);
        ComposedId(map =>
        {
            map.Property(x => x.objectClass);
            map.Property(x => x.filterId);
        });
    }
}
