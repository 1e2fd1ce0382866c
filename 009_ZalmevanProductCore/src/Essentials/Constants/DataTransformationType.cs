/*
 * Defines a fixed set of transformation kinds as shared static instances, each pairing a numeric
 * id with a name. Parse maps text back to one of those instances.
 */
using System;

namespace Zalmevan.ProductCore.Essentials.Constants;
public class DataTransformationType
{
    public static DataTransformationType Default = new DataTransformationType(1, "default");

    public static DataTransformationType MultiValueString = new DataTransformationType(2, "MultiValueString");

    public static DataTransformationType DirectoryLinkType = new DataTransformationType(3, "DirectoryLinkType");

    public static DataTransformationType DirectoryObjectType = new DataTransformationType(4, "DirectoryObjectType");

    public static DataTransformationType Guid = new DataTransformationType(5, "Guid");

    public static DataTransformationType DateTime = new DataTransformationType(6, "DateTime");

    public static DataTransformationType DynamicColumn = new DataTransformationType(7, "DynamicColumn");

    public static DataTransformationType LocalDateTime = new DataTransformationType(8, "LocalDateTime");

    public int id;

    public string name;

    /// <summary>
    /// Matching ignores case and looks at name only, never id. Parse("guid") returns Guid, and
    /// Parse("DEFAULT") returns Default although its name is stored as "default". Text that matches
    /// none falls back to Default; so does null, because string.Compare ranks null below every
    /// string and never returns 0.
    /// </summary>
    public static DataTransformationType Parse(string name)
    {
        if (string.Compare(name, Default.name, ignoreCase: true) == 0)
        {
            return Default;
        }
        if (string.Compare(name, MultiValueString.name, ignoreCase: true) == 0)
        {
            return MultiValueString;
        }
        if (string.Compare(name, Guid.name, ignoreCase: true) == 0)
        {
            return Guid;
        }
        if (string.Compare(name, DirectoryLinkType.name, ignoreCase: true) == 0)
        {
            return DirectoryLinkType;
        }
        if (string.Compare(name, DirectoryObjectType.name, ignoreCase: true) == 0)
        {
            return DirectoryObjectType;
        }
        if (string.Compare(name, DateTime.name, ignoreCase: true) == 0)
        {
            return DateTime;
        }
        if (string.Compare(name, DynamicColumn.name, ignoreCase: true) == 0)
        {
            return DynamicColumn;
        }
        if (string.Compare(name, LocalDateTime.name, ignoreCase: true) == 0)
        {
            return LocalDateTime;
        }

        return Default;
    }

    /// <summary>
    /// Equals is not overridden, so equality is by reference. Values from Parse are the shared
    /// instances, while an object built here never equals them even with the same id and name.
    /// </summary>
    public DataTransformationType(int id, string name)
    {
        this.id = id;
        this.name = name;
    }
}
