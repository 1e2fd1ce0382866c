/*
 * 64-bit bit flags with one recipient kind per bit, combined with bitwise OR so one value can hold
 * several kinds at once, e.g. UserMailbox | SharedMailbox = 5; None = 0 holds no kind.
 */
using System;

namespace Zalmevan.Office365.Exchange.Data
{
    [Flags]
    public enum RecipientTypeDetails : long
    {
        None = 0,
        UserMailbox = 1,
        LinkedMailbox = 2,
        SharedMailbox = 4,
        LegacyMailbox = 8,
        RoomMailbox = 16,
        EquipmentMailbox = 32,
        MailContact = 64,
        MailUser = 128,
        MailUniversalDistributionGroup = 256,
        MailNonUniversalGroup = 512,
        MailUniversalSecurityGroup = 1024,
        DynamicDistributionGroup = 2048,
        PublicFolder = 4096,
        SystemAttendantMailbox = 8192,
        SystemMailbox = 16384,
        MailForestContact = 32768,
        User = 65536,
        Contact = 131072,
        UniversalDistributionGroup = 262144,
        UniversalSecurityGroup = 524288,
        NonUniversalGroup = 1048576,
        DisabledUser = 2097152,
        MicrosoftExchange = 4194304,
        ArbitrationMailbox = 8388608,
        MailboxPlan = 16777216,
        LinkedUser = 33554432,
        /// <summary>
        /// Bits 2^26 and 2^27 have no member; the values jump from LinkedUser = 2^25 to RoomList =
        /// 2^28.
        /// </summary>
        RoomList = 268435456,
        DiscoveryMailbox = 536870912,
        RoleGroup = 1073741824,
        RemoteUserMailbox = 2147483648L,
        Computer = 4294967296L,
        RemoteRoomMailbox = 8589934592L,
        RemoteEquipmentMailbox = 17179869184L,
        RemoteSharedMailbox = 34359738368L,
        PublicFolderMailbox = 68719476736L,
        TeamMailbox = 137438953472L,
        RemoteTeamMailbox = 274877906944L,
        MonitoringMailbox = 549755813888L,
        GroupMailbox = 1099511627776L,
        LinkedRoomMailbox = 2199023255552L,
        AuditLogMailbox = 4398046511104L,
        RemoteGroupMailbox = 8796093022208L,
        SchedulingMailbox = 17592186044416L
    }
}
