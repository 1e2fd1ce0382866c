/*
 * Uses reflection on a type's attributes to describe how it maps onto a target type. The
 * description holds an id, the target type, one unique property name, the base property names, and
 * a map from aliased properties to the target's property names. The constructor throws when a
 * required attribute or alias target is missing. GetNew reuses the description for another source
 * type.
 */
using System.Linq;
using System.Reflection;
using Zalmevan.ProductCore.Essentials.CommonSettings.Attributes;

namespace Zalmevan.ProductCore.Essentials.CommonSettings;

public class CommonTableProperties
{
    public int DataSourceIdentifier { get; set; }
    public Type SourceType { get; set; }
    public Type TargetType { get; set; }
    public string ImmutableProperty { get; set; }
    public List<string> BaseProperties { get; set; }

    /// <summary>
    /// Keys are SourceType property names that carry CommonAlias; values are the matching
    /// TargetType property names, in the target's own casing.
    /// </summary>
    public Dictionary<string, string> CommonAliasAssignableProperties { get; set; }

    /// <summary>
    /// The Keys and Values of one Dictionary enumerate in matching order, so index i here pairs
    /// with index i of SourceProperties.
    /// </summary>
    public List<String> ReflectedProperties => CommonAliasAssignableProperties.Values.ToList();
    public List<String> SourceProperties => CommonAliasAssignableProperties.Keys.ToList();

    public CommonTableProperties() { }
    /// <summary>
    /// The new object shares this object's BaseProperties list and alias dictionary instances, so a
    /// change made through one object shows in the other.
    /// </summary>
    public CommonTableProperties GetNew(Type sourceType)
    {
        return new CommonTableProperties()
        {   
            SourceType = sourceType,
            TargetType = TargetType,
            ImmutableProperty = ImmutableProperty,
            BaseProperties = BaseProperties,
            CommonAliasAssignableProperties = CommonAliasAssignableProperties,
        };
    }
    /// <summary>
    /// TargetType must be assigned before the alias loop, because SourceTablePropertyInfo looks
    /// alias names up on it.
    /// </summary>
    public CommonTableProperties(Type commonTableType)
    {
        SourceType = commonTableType;
        PropertyInfo[] properties = commonTableType.GetProperties();

        DataSourceIdentifier dataSourceId = commonTableType.GetCustomAttribute<DataSourceIdentifier>() 
            ?? throw new Exception(commonTableType.AssemblyQualifiedName + " doesn't contains " + nameof(DataSourceIdentifier) + " attribute");
        DataSourceIdentifier = dataSourceId.Id;

        CommonDataSourceType dataSourceType = commonTableType.GetCustomAttribute<CommonDataSourceType>()
            ?? throw new Exception(commonTableType.AssemblyQualifiedName + " doesn't contains " + nameof(CommonDataSourceType) + " attribute");
        TargetType = dataSourceType.LeadingSourceType;

        // If several properties carry UniqueProperty, only the first one returned by GetProperties
        // is used.
        PropertyInfo immutableProperty = properties.FirstOrDefault(x => x.GetCustomAttribute<UniqueProperty>() != null) 
            ?? throw new Exception(commonTableType.AssemblyQualifiedName + " properties doesn't contains " + nameof(UniqueProperty) + " attribute");
        ImmutableProperty = immutableProperty.Name;

        var baseProperties = properties.Where(x => x.GetCustomAttribute<BaseProperty>() != null)
            ?? throw new Exception(commonTableType.AssemblyQualifiedName + " properties doesn't contains " + nameof(BaseProperty) + " attribute");
        BaseProperties = baseProperties.Select(x => x.Name).ToList();

        Dictionary<string, string> aliasAssignPropertyNames = new();
        foreach ( var propertyInfo in properties )
        {
            CommonAlias? commonAlias = propertyInfo.GetCustomAttribute<CommonAlias>();
            if (commonAlias != null)
            {
                // The alias must name a public instance property of TargetType, matched ignoring
                // case; no match throws and stops construction.
                PropertyInfo sourceType = SourceTablePropertyInfo(commonAlias.Alias) 
                    ?? throw new Exception("property named " + commonAlias.Alias + " is not found in the type named " + TargetType.Name);

                // Example: a property Code with alias "itemcode" and a target property ItemCode
                // gives the entry Code → ItemCode.
                aliasAssignPropertyNames[propertyInfo.Name] = sourceType.Name;
            }
        }
        CommonAliasAssignableProperties = aliasAssignPropertyNames
            ?? throw new Exception("CommonAlias is not found in the properties of type named " + commonTableType.Name);
    }
    private PropertyInfo SourceTablePropertyInfo(string propertyName)
    {
        var sourceType = TargetType.GetProperty(propertyName,
                        BindingFlags.Instance |
                        BindingFlags.Public |
                        BindingFlags.FlattenHierarchy |
                        BindingFlags.IgnoreCase);
        return sourceType;
    }
}
