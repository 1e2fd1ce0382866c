/*
 * How an account was created; None 0 is the default value.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    public enum CreationType
    {
        None,
        Invitation,
        LocalAccount,
        EmailVerified,
        SelfServiceSignUp
    }
}
