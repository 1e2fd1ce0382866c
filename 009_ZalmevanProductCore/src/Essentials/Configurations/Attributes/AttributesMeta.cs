/*
 * A plain settable record of a sheet name, a full name and two optional types, all virtual.
 */
namespace Zalmevan.ProductCore.Essentials.Configurations.Attributes;

public class AttributesMeta
{
    public virtual string? SheetName { get; set; }
    public virtual string? FullName { get; set; }
    public virtual Type? PersistentType { get; set; }
    public virtual Type? ManagementType { get; set; }
}
