/*
 * Holds one serialized setting for a profile, module and key, storing the value as JSON with its
 * assembly-qualified type name. Identity ignores groupName, value and type, so updated values
 * still match in hash-based collections.
 */
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.Caching;


public class ProfileSettingsCache
{
   
    public virtual int profileType { get; set; }
    public virtual long profileId { get; set; }
    public virtual int moduleId { get; set; }
    public virtual string key { get; set; }
    public virtual string groupName { get; set; }

    public virtual string value { get; set; }
    public virtual string type { get; set; }

    /// <summary>
    /// Equal when profileType, profileId, moduleId and key all match. A null argument gives false,
    /// while an object of another type throws InvalidCastException at the cast.
    /// </summary>
    public override bool Equals(object obj)
    {
        var cache = (ProfileSettingsCache)obj;
        
        if (profileType == cache?.profileType && profileId == cache.profileId && moduleId == cache.moduleId && key == cache.key)
        {
            return true;
        }
        return false;
    }

    public override int GetHashCode()
    {
        // Hashes the same four fields that Equals compares, joined with "|". For example, 2, 10, 1
        // and "theme" hash the string "2|10|1|theme".
        return (profileType+"|"+profileId+"|"+moduleId + "|" + key).GetHashCode();
    }

    public ProfileSettingsCache()
    {
    }

    public ProfileSettingsCache(string key, object value, int profileType, int moduleId, long profileId, string groupName)
    {
        this.profileType = profileType;
        this.moduleId = moduleId;
        this.key = key;
        this.profileId = profileId;
        // The value must be non-null, because GetType is called on it to record its type.
        this.value = JsonConvert.SerializeObject(value);
        type = value.GetType().AssemblyQualifiedName;
        this.groupName = groupName;
    }

}
