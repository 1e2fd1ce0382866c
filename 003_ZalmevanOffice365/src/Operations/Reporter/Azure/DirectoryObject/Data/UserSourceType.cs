/*
 * User sources are numbered 0 to 6 in declaration order; AzureAD 0 is the default.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    public enum UserSourceType
    {
        AzureAD,
        MicrosoftAccount,
        ExternalAzureAD,
        InvitedUser,
        WindowsServerAD,
        Cloud,
        ExtAzure
    }
}
