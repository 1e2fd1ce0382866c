/*
 * Reads object-usage mapping rows from a spreadsheet and groups them into a three-level lookup
 * keyed by source object, then used-on object, then category, ending in a set of rows. The loader
 * calls back once per row. Each row is placed into the nested dictionaries, and any missing level
 * is created on the way. Equality and hashing use only SourceObject, UsedOnObject and
 * SourceObjectId, so the innermost sets keep one row per such triple.
 */
using System.ComponentModel.DataAnnotations;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.ExcelToTable;

namespace Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Config;

public class ObjectIdMapperConfig 
{
    public string SourceObject { get; set; } = string.Empty;
    public string UsedOnObject { get; set; } = string.Empty;
    
    public string SourceObjectId { get; set; } = string.Empty;
    public string UsedOnMapperId { get; set; } = string.Empty;
    
    public string Category { get; set; } = string.Empty;

    #region Method

    /// <summary>
    /// Builds the path by appending "\ObjectUsageMonitoring.xls" to configDirectory with a
    /// backslash separator. It passes the class name to the loader and fills the result inside the
    /// row callback.
    /// </summary>
    public static Dictionary<string, Dictionary<string, Dictionary<string, HashSet<ObjectIdMapperConfig>>>> GetObjectIdMapperConfigs(string configDirectory)
    {
        var objectIdMapperConfigs = new Dictionary<string, Dictionary<string, Dictionary<string, HashSet<ObjectIdMapperConfig>>>>();
        ExcelLoader.LoadExcelSheet1<ObjectIdMapperConfig>(configDirectory + "\\ObjectUsageMonitoring.xls",
            nameof(ObjectIdMapperConfig), (objectIdMapperConfig) =>
            {
                // The default is applied before grouping because Category is a dictionary key.
                // Rows with no category all land in the "General" bucket.
                if (objectIdMapperConfig.Category.IsNullOrEmpty())
                    objectIdMapperConfig.Category = "General";
                
                if (objectIdMapperConfigs.ContainsKey(objectIdMapperConfig.SourceObject))
                {
                    if (objectIdMapperConfigs[objectIdMapperConfig.SourceObject].ContainsKey(objectIdMapperConfig.UsedOnObject))
                    {
                        if (objectIdMapperConfigs[objectIdMapperConfig.SourceObject][objectIdMapperConfig.UsedOnObject]
                            .ContainsKey(objectIdMapperConfig.Category))
                        {
                            // If a row already in the set has the same triple, Add returns false
                            // and the new row is dropped, even when its UsedOnMapperId differs.
                            objectIdMapperConfigs[objectIdMapperConfig.SourceObject][objectIdMapperConfig.UsedOnObject][objectIdMapperConfig.Category].Add(objectIdMapperConfig);
                        }
                        else
                        {
                            objectIdMapperConfigs[objectIdMapperConfig.SourceObject][objectIdMapperConfig.UsedOnObject].Add(objectIdMapperConfig.Category, new HashSet<ObjectIdMapperConfig>{objectIdMapperConfig});
                        }
                    }
                    else
                    {
                        objectIdMapperConfigs[objectIdMapperConfig.SourceObject].Add(objectIdMapperConfig.UsedOnObject, new Dictionary<string, HashSet<ObjectIdMapperConfig>> { {objectIdMapperConfig.Category, new HashSet<ObjectIdMapperConfig>{objectIdMapperConfig}}});
                    }
                }
                else
                {
                    objectIdMapperConfigs.Add(objectIdMapperConfig.SourceObject, new Dictionary<string, Dictionary<string, HashSet<ObjectIdMapperConfig>>> { {objectIdMapperConfig.UsedOnObject, new Dictionary<string, HashSet<ObjectIdMapperConfig>> { {objectIdMapperConfig.Category, new HashSet<ObjectIdMapperConfig>{objectIdMapperConfig}}}}});
                }

                return true;
            });
        return objectIdMapperConfigs;
    }

    public override int GetHashCode()
    {
        // The hash comes from the joined text. For example, "A", "B" and "7" become "A|B|7", which
        // matches the fields compared in Equals.
        return string.Join("|", new List<object> { SourceObject , UsedOnObject , SourceObjectId }).GetHashCode();
    }

    public override bool Equals(object? obj)
    {
        if (obj != null)
            switch (obj.GetType())
            {
                // Only an exact ObjectIdMapperConfig runtime type can compare equal, so a subclass
                // instance never equals a base instance.
                case var modelType when modelType == typeof(ObjectIdMapperConfig):
                {
                    var p = (ObjectIdMapperConfig?) obj;
                    if (p?.SourceObject == SourceObject && p.UsedOnObject == UsedOnObject && p.SourceObjectId == SourceObjectId) return true;
                    break;
                }
            }

        return false;
    }

    #endregion
}
