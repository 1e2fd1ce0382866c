/*
 * Bit flags for built-in and domain admin groups, one bit per role.
 */
using System;

namespace Zalmevan.ActiveDirectory.Helpers.Enums
{
    /// <summary>
    /// The 25 members are the powers of two from 1 to 16777216, so any set of roles fits one int;
    /// all of them together is 33554431, and AccountOperators | BackupOperators is 6.
    /// </summary>
    [Flags]
    public enum ADAdminRoles
    {
        AccessControlAssistanceOperators = 1,
        AccountOperators = 2,
        BackupOperators = 4,
        CertPublishers = 8,
        CertificateServiceDCOMAccess = 16,
        CryptographicOperators = 32,
        DHCPAdministrators = 64,
        DnsAdmins = 128,
        EventLogReaders = 256,
        GroupPolicyCreatorOwners = 512,
        HyperVAdministrators = 1024,
        IncomingForestTrustBuilders = 2048,
        NetworkConfigurationOperators = 4096,
        PerformanceLogUsers = 8192,
        PerformanceMonitorUsers = 16384,
        PrintOperators = 32768,
        ServerOperators = 65536,
        Administrators = 131072,
        SchemaAdmins = 262144,
        StorageReplicaAdministrators = 524288,
        EnterpriseAdmins = 1048576,
        KeyAdmins = 2097152,
        EnterpriseKeyAdmins = 4194304,
        DomainAdmins = 8388608,
        ADSyncAdmins = 16777216,
    }
}
