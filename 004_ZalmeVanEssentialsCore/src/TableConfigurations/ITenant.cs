namespace ZalmeVan.Essentials.Core.TableConfigurations
{
    /// <summary>
    /// Marks a persistent class (or its mapping) whose rows belong to a tenant.
    /// </summary>
    public interface ITenant
    {
    }
}
