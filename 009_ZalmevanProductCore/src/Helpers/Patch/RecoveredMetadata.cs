namespace Zalmevan.ProductCore.Helpers.Patch
{
    /// <summary>
    /// Name, description, creator and times rebuilt for a recovered role or virtual scope from its
    /// source role. The creator and times may be unknown (null).
    /// </summary>
    public record RecoveredMetadata(string name, string description, long? createdBy, DateTime? creationTime, long? updatedBy, DateTime? updateTime);
}
