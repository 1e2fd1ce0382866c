using NHibernate;

namespace Zalmevan.ProductCore.Essentials.Configurations.Attributes;
public class GlobalAttributes : Attributes
{
    public virtual int version { get; set; }
    public virtual string? sourceGlobalIdentifer { get; set; }

    /// <summary>
    /// Identify duplicates only if the source is same
    /// </summary>
    public override bool Equals(object? obj)
    {
        // Compare the source and attributeId properties
        if (obj == null || !(obj is GlobalAttributes))
            return false;
        GlobalAttributes other = (GlobalAttributes)obj;
        if (other.sourceGlobalIdentifer == this.sourceGlobalIdentifer 
            && other.attributeId == this.attributeId) 
            return true;
        return false;
    }

    /// <summary>
    /// Hashes the same two fields Equals compares, joined by "|" so that "ab"+"c" and "a"+"bc" give
    /// different keys.
    /// </summary>
    public override int GetHashCode()
    {
        // Combine the source and attributeId hash codes
        return (this.sourceGlobalIdentifer + "|" + this.attributeId).GetHashCode();
    }
}

/// <summary>
/// Mapped with sourceGlobalIdentifer as the id, so rows are keyed by source alone while Equals also
/// compares attributeId.
/// </summary>
public class GlobalAttributesMap : AttributesMapping<GlobalAttributes>
{
    public GlobalAttributesMap() : base(true)
    {
        Table("productcore_global_attributes");
        Id(x => x.sourceGlobalIdentifer);
        Property(x => x.version);
    }
}
