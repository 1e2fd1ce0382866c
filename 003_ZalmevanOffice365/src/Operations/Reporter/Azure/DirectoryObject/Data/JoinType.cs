/*
 * Device join kinds; unknown is 0 and so is the default value.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    public enum JoinType
    {
        unknown,
        azureADJoined,
        azureADRegistered,
        hybridAzureADJoined
    }
}
