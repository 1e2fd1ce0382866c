/*
 * Token issuers; the members after UnknownFutureValue need explicit numbers, because implicit ones
 * would overflow int.
 */
namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public enum TokenIssuerType
    {
        AzureAD,
        ADFederationServices,
        UnknownFutureValue = int.MaxValue,
        AzureADBackupAuth = 2,
        ADFederationServicesMFAAdapter = 3,
        NPSExtension = 4
    }
}
