/*
 * Sign-in access outcome; Blocked is 0, so an unset value reads as Blocked.
 */
namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public enum SignInAccessStatus
    {
        Blocked,
        Granted,
        Failed
    }
}
