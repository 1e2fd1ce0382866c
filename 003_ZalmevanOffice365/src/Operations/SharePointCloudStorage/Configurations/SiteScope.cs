namespace Zalmevan.Office365.Operations.SharePointCloudStorage.Configurations;

/// <summary>
/// Required to differentiate Site is for Product Built-in or Tenant generalized
/// </summary>
public enum SiteScope
{
    /// <summary>
    /// ProductLevel is 0, so an unset scope reads as product level.
    /// </summary>
    ProductLevel,
    TenantLevel
}
