namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    /// <summary>
    /// Module enum to define module for audit data
    /// </summary>
    public enum AuditDataModule
    {
        /// <summary>
        /// Without explicit numbers, values follow position, so adding names in the middle changes
        /// them.
        /// </summary>
        M365,
        AD,
        DNS,
        FileServers,
        AzureAD,
        SPO,
        Teams,
        EXO,
        None,
        AADDevice,
        AdministrativeUnitRoleAssignment,
        AdministratorsReport,
        Azure,
        CASMailbox,
        CollectionFinished,
        DIRECTORY_OBJECT,
        DirectoryObject,
        DirectoryObjects,
        EXCHANGE,
        Entra,
        Exchange,
        Group,
        Messages,
        MfaRegistrationDetail,
        O365User,
        Office365,
        Report,
        SharePoint,
        Sharepoint,
        Signins,
        office365,
    }
}
