/*
 * Exchange capability codes whose implicit members count up from the last explicit value, with
 * three explicit jumps that leave gaps in the numbering.
 */
namespace Zalmevan.Office365.Exchange.Data
{
    public enum Capability
    {
        /// <summary>
        /// None is 0, then the next three members take 1 to 3 implicitly.
        /// </summary>
        None,
        BPOS_S_Deskless,
        BPOS_S_Standard,
        BPOS_S_Enterprise,
        /// <summary>
        /// The numbering skips 4 here: BPOS_S_Enterprise is 3, this member is 5, and the following
        /// members run from 6 to 14, ending at BPOS_S_ATPAddOn.
        /// </summary>
        BPOS_S_Archive = 5,
        BPOS_L_Standard,
        BPOS_B_Standard,
        BPOS_B_CustomDomain,
        BPOS_S_MidSize,
        BPOS_S_ArchiveAddOn,
        BPOS_S_EopStandardAddOn,
        BPOS_S_EopPremiumAddOn,
        BPOS_Unmanaged,
        BPOS_S_ATPAddOn,
        /// <summary>
        /// TOU_Signed restarts at 32, leaving 15-31 unnamed; FederatedUser is then 33, and the
        /// sequence runs to OrganizationCapabilityClientExtensions at 44.
        /// </summary>
        TOU_Signed = 32,
        FederatedUser,
        Partner_Managed,
        MasteredOnPremise,
        ResourceMailbox,
        ExcludedFromBackSync,
        UMFeatureRestricted,
        RichCoexistence,
        OrganizationCapabilityUMGrammar,
        OrganizationCapabilityUMDataStorage,
        OrganizationCapabilityOABGen,
        OrganizationCapabilityGMGen,
        OrganizationCapabilityClientExtensions,
        /// <summary>
        /// BEVDirLockdown is pinned at 45, which is also the next implicit value; the members after
        /// it run from 46 to 57, ending with OrganizationCapabilityOABReplica.
        /// </summary>
        BEVDirLockdown = 45,
        OrganizationCapabilityUMGrammarReady,
        OrganizationCapabilityMailRouting,
        OrganizationCapabilityManagement,
        OrganizationCapabilityTenantUpgrade,
        OrganizationCapabilityScaleOut,
        OrganizationCapabilityMessageTracking,
        OrganizationCapabilityPstProvider,
        OrganizationCapabilitySuiteServiceStorage,
        OrganizationCapabilityOfficeMessageEncryption,
        OrganizationCapabilityMigration,
        UMPlanAllowed,
        OrganizationCapabilityOABReplica
    }
}
