namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    /// <summary>
    /// Sub module enum to define sub module for audit data source
    /// </summary>
    public enum AuditDataSubModule
    {
        /// <summary>
        /// Without explicit numbers, values follow position, so inserting names changes stored
        /// values.
        /// </summary>
        AllOffice365,
        AzureAD,
        Exchange,
        SharePoint,
        Teams,
        Streams,
        PowerBI,
        SecurityAndCompliance,
        OneDrive,
        Messages,
        Attachments,
        App,
        Report,
        SignIn,

    }
}
