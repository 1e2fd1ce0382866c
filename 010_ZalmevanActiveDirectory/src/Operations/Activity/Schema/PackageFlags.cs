/*
 * Distinct power-of-two package flags, meant to be combined with OR.
 */
namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    /// <summary>
    /// Without [Flags], ToString on a combination such as ACTFLG_Published | ACTFLG_Assigned
    /// (0x408) gives the number, not the member names.
    /// </summary>
    public enum PackageFlags : int
    {
        ACTFLG_UninstallUnmanaged = 0x4,
        ACTFLG_Published = 0x8,
        ShouldSet = 0x10, //There is no such enum in PackageFlags
        ACTFLG_UserInstall = 0x20,
        ACTFLG_OnDemandInstall = 0x40,
        ACTFLG_Orphan = 0x80,
        ACTFLG_Uninstall = 0x100,
        ACTFLG_Assigned = 0x400,
        ACTFLG_OrphanOnPolicyRemoval = 0x800,
        ACTFLG_UninstallOnPolicyRemoval = 0x1000,
        ACTFLG_InstallUserAssign = 0x2000,
        ACTFLG_ForceUpgrade = 0x4000,
        ACTFLG_MinimalInstallUI = 0x8000,
        ACTFLG_ExcludeX86OnWin64 = 0x10000,
        ACTFLG_IgnoreLanguage = 0x20000,
        ACTFLG_HasUpgrades = 0x40000,
        ACTFLG_FullInstallUI = 0x80000,
    }
}
