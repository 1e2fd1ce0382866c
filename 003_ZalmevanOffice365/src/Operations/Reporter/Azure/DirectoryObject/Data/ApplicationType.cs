/*
 * Application kinds; UnKnown is 0, so an unset value reads as UnKnown.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    public enum ApplicationType
    {
        UnKnown,
        EnterpriseApplication,
        MicrosoftApplication,
        ManagedIdentity
    }
}
