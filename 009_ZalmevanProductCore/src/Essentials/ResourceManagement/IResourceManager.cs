namespace Zalmevan.ProductCore.Essentials.ResourceManagement
{
    /// <summary>
    /// A profile class whose resource has a usage limit; ResourceManager.OnLimitExceeded creates it by its type name and tells it the limit was passed.
    /// </summary>
    public interface IResourceManager
    {
        object OnLimitExceededAsync(ResourceInfo resourceInfo);
    }
}
