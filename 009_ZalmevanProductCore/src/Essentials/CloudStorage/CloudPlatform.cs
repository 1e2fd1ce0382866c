namespace Zalmevan.ProductCore.Essentials.CloudStorage
{
    /// <summary>
    /// None is the zero value, so an unset field of this type reads as no platform.
    /// </summary>
    public enum CloudPlatform

    {
        None,

        OneDrive,

        SharePoint,

        Azure,
        
        AWS,

        GoogleWorkspace,
        SHAREPOINT,
        SPO,
    }
}
