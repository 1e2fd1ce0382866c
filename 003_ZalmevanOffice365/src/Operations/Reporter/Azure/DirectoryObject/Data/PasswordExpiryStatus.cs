/*
 * NeverExpires is -1, so the default 0 reads as No, not NeverExpires.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    public enum PasswordExpiryStatus
    {
        NeverExpires=-1,
        No,
        Yes
    }
}
