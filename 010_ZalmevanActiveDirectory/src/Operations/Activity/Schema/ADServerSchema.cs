/*
 * Names domain-trust attributes, directions and types, plus audit-fail, machine and object kinds
 * used in server data.
 */
using System;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    [Flags]
    public enum DomainTrustAttributes
    {
        NonTransitive = 1,
        UplevelOnly = 2,
        QuaratinedDomain = 4,
        ForestTransitive = 8,
        CrossOrganization = 16,
        WithinForest = 32,
        TreatAsExternal = 64,
        RC4Encryption = 128,
        UsesAesKeys = 256,
        CrossOrganizationNoTGTDelegation = 512,
        PIMTrust = 1024,
        CrossOrganizationEnableTGTDelegation = 2048,
        DisableAuthTargetValidation = 4096
    }

    public enum DomainTrustDirection
    {
        Disabled = 0,
        Inbound = 1,
        Outbound = 2,
        /// <summary>
        /// Bidirectional equals Inbound | Outbound numerically, though this enum is not marked
        /// [Flags].
        /// </summary>
        Bidirectional = 3
    }

    /// <summary>
    /// No member is 0, so an unset DomainTrustType holds an unnamed value.
    /// </summary>
    public enum DomainTrustType
    {
        DOWNLEVEL=1,
        UPLEVEL=2,
        MIT=3,
        DCE=4
    }

    public enum CrashOnAuditFailValue
    {
        Disabled = 0,
        Enabled = 1,
        Triggered = 2
    }

    /// <summary>
    /// Members are implicitly 0 to 5, so default(MachineType) is DomainController, not Unknown.
    /// </summary>
    public enum MachineType 
    {
        DomainController,
        MemberServer,
        Workstation,
        DeletedObject,
        TestComputer,
        Unknown
    }

    public enum ObjectType
    {
        UnknownObjectClass,
        User,
        Computer
    }
}
