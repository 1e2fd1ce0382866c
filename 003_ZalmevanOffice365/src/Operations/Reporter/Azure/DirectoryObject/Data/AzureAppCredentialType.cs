/*
 * App credential kind; Certificate is 0, so unset values read as Certificate.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    public enum AzureAppCredentialType
    {
        Certificate,
        ClientSecret
    }
}
