/*
 * Explicit values 0 to 7; notRegistered = 0 is the default, while unknown is 7.
 */
namespace Zalmevan.Office365.Intune.Data
{
    public enum DeviceRegistrationState
    {
        notRegistered = 0,
        registered = 1,
        revoked = 2,
        keyConflict = 3,
        approvalPending = 4,
        certificateReset = 5,
        notRegisteredPendingEnrollment = 6,
        unknown = 7
    }
}
