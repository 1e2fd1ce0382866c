using System;
using Zalmevan.Office365.Mgmt.Functions.Data;

namespace Zalmevan.Office365.Exchange.Data
{
    /// <summary>
    /// Mailbox audit operations as Exchange names them in AuditAdmin, AuditDelegate and AuditOwner,
    /// as int bits for ExchangeDataCollector; each member is the AuditAdminEnum bit of that name.
    /// </summary>
    [Flags]
    public enum MailboxAuditOperations
    {
        None = (int)AuditAdminEnum.None,
        Update = (int)AuditAdminEnum.Update,
        Copy = (int)AuditAdminEnum.Copy,
        Move = (int)AuditAdminEnum.Move,
        MoveToDeletedItems = (int)AuditAdminEnum.MoveToDeletedItems,
        SoftDelete = (int)AuditAdminEnum.SoftDelete,
        HardDelete = (int)AuditAdminEnum.HardDelete,
        FolderBind = (int)AuditAdminEnum.FolderBind,
        SendAs = (int)AuditAdminEnum.SendAs,
        SendOnBehalf = (int)AuditAdminEnum.SendOnBehalf,
        MessageBind = (int)AuditAdminEnum.MessageBind,
        Create = (int)AuditAdminEnum.Create,
        MailboxLogin = (int)AuditAdminEnum.MailboxLogin,
        UpdateFolderPermissions = (int)AuditAdminEnum.UpdateFolderPermissions,
        UpdateCalendarDelegation = (int)AuditAdminEnum.UpdateCalendarDelegation,
        UpdateInboxRules = (int)AuditAdminEnum.UpdateInboxRules,
        MailItemsAccessed = (int)AuditAdminEnum.MailItemsAccessed,
        AddFolderPermissions = (int)AuditAdminEnum.AddFolderPermissions,
        RecordDelete = (int)AuditAdminEnum.RecordDelete,
        ApplyRecord = (int)AuditAdminEnum.ApplyRecord,
        Send = (int)AuditAdminEnum.Send,
        UpdateComplianceTag = (int)AuditAdminEnum.UpdateComplianceTag,
        SearchQueryInitiated = (int)AuditAdminEnum.SearchQueryInitiated,
        ModifyFolderPermissions = (int)AuditAdminEnum.ModifyFolderPermissions,
        RemoveFolderPermissions = (int)AuditAdminEnum.RemoveFolderPermissions
    }
}
