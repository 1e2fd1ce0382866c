/*
 * Two GPO link states for an OU; Enabled is implicitly 0 and so the default.
 */
namespace Zalmevan.ActiveDirectory.Helpers.Enums
{
    public enum OUGPOEnableOrBlock
    {
        Enabled,
        Blocked
    }
}
