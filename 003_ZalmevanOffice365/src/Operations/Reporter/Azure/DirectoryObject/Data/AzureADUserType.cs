/*
 * User kind: None 0 is the default, then Member 1 and Guest 2.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    public enum AzureADUserType
    {
        None,
        Member,
        Guest
    }
}
