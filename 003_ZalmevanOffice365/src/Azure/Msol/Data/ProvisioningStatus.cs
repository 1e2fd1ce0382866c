/*
 * Provisioning state 0-6; None is 0 and is therefore the default value.
 */
namespace Zalmevan.Office365.Azure.Msol.Data
{
    public enum ProvisioningStatus
    {
        None = 0,
        Success = 1,
        Error = 2,
        PendingInput = 3,
        Disabled=4,
        PendingActivation =5,
        PendingProvisioning = 6
    }
}
