/*
 * 64-bit bit flags for audited operations; every member has the same name and value as in
 * AuditAdminEnum and AuditDelegateEnum.
 */
using System;

namespace Zalmevan.Office365.Mgmt.Functions.Data
{
    [Flags]
    public enum AuditOwnerEnum : long
    {
        /// <summary>
        /// None = 0 sets no bit; since the highest member is 2^23, every combination also fits in
        /// an int, e.g. MailboxLogin | Send gives 526336.
        /// </summary>
        None = 0,
        Update = 1,
        Copy = 2,
        Move = 4,
        MoveToDeletedItems = 8,
        SoftDelete = 16,
        HardDelete = 32,
        FolderBind = 64,
        SendAs = 128,
        SendOnBehalf = 256,
        MessageBind = 512,
        Create = 1024,  
        MailboxLogin = 2048,
        UpdateFolderPermissions = 4096,
        UpdateCalendarDelegation = 8192,
        UpdateInboxRules = 16384,
        MailItemsAccessed = 32768,
        AddFolderPermissions = 65536,
        RecordDelete = 131072,
        ApplyRecord = 262144,
        Send = 524288,
        UpdateComplianceTag = 1048576,
        SearchQueryInitiated = 2097152,
        ModifyFolderPermissions = 4194304,
        RemoveFolderPermissions = 8388608
    }
}
