/*
 * Builds a column-assignment string from chosen properties of a mapped entity and passes it to
 * ICriteria.Update. UpdateData stores the entity and its runtime type in static properties. It
 * then calls GetUpdateString once per selected property, and each call reads that stored state and
 * appends "column = value, " to the static UpdateString. Because GetUpdateString relies on state
 * that only UpdateData sets, it has to run after UpdateData. GetProps and GetIdProperties read
 * NHibernate metadata to list the mapped properties, including the identifier properties.
 */
using Zalmevan.Common.Utils;
using NHibernate.Criterion;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Engine;
using NHibernate.Metadata;
using NHibernate.Persister.Entity;
using NHibernate.Persister.Collection;
using NHibernate.Type;
using System.Reflection;
using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;
using Zalmevan.Office365.ExchangeAnalytics.StatsPersistentObjects;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using NHibernate;

namespace Zalmevan.Office365.ExchangeAnalytics.HelperClasses;

public class updateToDb
{
    public static Type type { get; set; }
    public static Object Object { get; set; }
    public static string UpdateString { get; set; }
    /// <summary>
    /// Include picks the mode: true keeps only the listed properties, and false keeps every mapped
    /// property except the listed ones. A non-null SProps replaces Properties and is split on
    /// commas with no trimming, so "name, size" gives "name" and " size".
    /// </summary>
    public static void UpdateData<T>(T data, ICriteria criteria, bool Include , string? SProps = null , List<string>? Properties = null) where T : class
    {
        
        Object = data;
         UpdateString = null;
        type = data.GetType();
        string ClassName = data.GetType().Name;
            
        // The runtime type's simple name is resolved again inside GetProps, so the entity class
        // has to be loadable by that name.
        List<string> Props = GetProps(ClassName);
        
        //Update whole object as it is
        if(SProps != null)
            Properties = SProps.Split(',').ToList();
        Properties ??= new List<string>();
           
        // If the list has the same count as the mapped properties, the whole entity is saved
        // through DBService.Update. The per-property loop below still runs afterwards.
        if (Props.Count == Properties.Count)
               DBService.Update(data);
             

        
            foreach(string prop in Props)
            {
                if (Include)
                    if (Properties.Contains(prop))
                        GetUpdateString(prop);

                if (!Include)
                      if (! Properties.Contains(prop))
                         GetUpdateString(prop);
            }

        // This removes only the comma of the trailing ", " and leaves a trailing space. For
        // example, "a = 1, b = 'x', " becomes "a = 1, b = 'x' ". At least one selected property
        // must have a non-null value, or UpdateString is still null here and this line throws.
        UpdateString = UpdateString.Remove(UpdateString.Length - 2, 1);
        criteria.Update(UpdateString);
        
    }

    public static void GetUpdateString(string property)
    {
        // Nullable types are unwrapped, so a DateTime? value is formatted like a DateTime. Null
        // values add nothing, so a property can't be set to null this way. Types other than
        // DateTime and string go into the string through their default formatting.
        var value = type.GetProperty(property).GetValue(Object);
            var type1 = Nullable.GetUnderlyingType(type.GetProperty(property).PropertyType) ?? type.GetProperty(property).PropertyType;
            if (value != null)
            {
                if (type1.Name.Equals(typeof(DateTime).Name))
                    value = $" '{(DateTime)value:yyyy-MM-dd HH:mm:ss}'";
                else if (type1.Name.Equals(typeof(string).Name))
                    value = $"'{((string)value).Replace("'", "''")}'";
           
                
                // The property name is passed through StringUtil.CamelCaseToUnderscroreCase and
                // used as the column name.
                UpdateString += $"{Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(property)} = {value}, ";
            }
    }
    public static List<string> GetProps(string ClassName) 
    {
        // The first loaded plugin assembly is handed to DotNetUtil.LoadType along with the class
        // name.
        var assembly = PluginManager.LoadedAssemblies.First(); // Enough to pass at least 1 assembly.
        var type = DotNetUtil.LoadType(assembly, ClassName);
        var Properties = PersistentManager.NHibernatePersistentManager.GetProperties(type);
        var Id = GetIdProperties(type);

        // The returned list holds the mapped property names first, followed by the identifier name
        // or names.
        string[] ids = new string[Properties.Length + Id.Length];

        Properties.CopyTo(ids, 0);
        Id.CopyTo(ids, Properties.Length);
        return ids.ToList();
    }
    public static string[] GetIdProperties(System.Type type)
    {
        var classMetadata = (AbstractEntityPersister)PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(type);

        // A single identifier gives its own name. A composite identifier has no name, so the
        // property names of its component type are returned instead.
        if (classMetadata.EntityMetamodel.IdentifierProperty.Name != null)
        {
            return new string[] { classMetadata.EntityMetamodel.IdentifierProperty.Name };
        }
        else
        {
            var ids = ((ComponentType)classMetadata.EntityMetamodel.IdentifierProperty.Type).PropertyNames;
            return ids;

        }

    }

    public static bool MarkAsDeleted<T>(T data) where T : class
    {
        using (DBService.GetSession(false))
        {
            return true;
        }
    }

    
}
