/*
 * Origin of a user account, numbered 0-4, with AzureAD as the default 0.
 */
namespace Zalmevan.Office365.Azure.Msol.Data
{
    public enum UserSourceType
    {
        AzureAD = 0,
        MicrosoftAccount =1,
        ExternalAzureAD =2,
        InvitedUser = 3,
        WindowsServerAD = 4
    }
}
