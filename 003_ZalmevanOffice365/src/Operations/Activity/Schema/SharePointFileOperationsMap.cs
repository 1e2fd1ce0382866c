/*
 * NHibernate joined-subclass mapping that stores SharePointFileOperation audit records in their
 * own table, joined to the parent entity's table on a composite (TenantId, Id) key. The
 * constructor maps each property to a column, giving most string properties length 4001.
 * CreateIndexes runs separately through a BatchExecutionTracker: it creates the item-type index
 * only while the tracker reports pending work, then returns whether any task is still pending.
 * Both members read the shared static tableName, so the index targets the mapped table.
 */
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Activity.Schema;

public class SharePointFileOperationsMap : JoinedSubclassMapping<SharePointFileOperation> {
    /// <summary>
    /// Built from the entity type's name, so renaming SharePointFileOperation changes the table
    /// name. Being static, it is computed once and read by both the constructor and CreateIndexes.
    /// </summary>
    public static string tableName = "O365Audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(SharePointFileOperation).Name);

    public SharePointFileOperationsMap() {
        Table(tableName);
        // The key columns reference the parent table's composite key. With cascade on delete,
        // deleting the base row also removes this subclass row at the database level.
        Key(k => {
            k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("Id"));
            k.NotNullable(true);
            k.OnDelete(OnDeleteAction.Cascade);
            k.Unique(true);
            k.Update(true);
        });
        // Properties mapped without Length keep the mapper's default column type and size.
        Property(x => x.Site);
        // A length of 4001 is just over 4000, the point at which NHibernate's SQL Server dialects
        // map strings to an unbounded nvarchar(max) column instead of a sized one.
        Property(x => x.ItemType, mapping => { mapping.Length(4001); });
        Property(x => x.EventSource, mapping => { mapping.Length(4001); });
        Property(x => x.SourceName, mapping => { mapping.Length(4001); });
        Property(x => x.UserAgent, mapping => { mapping.Length(4001); });
        Property(x => x.MachineDomainInfo, mapping => { mapping.Length(4001); });
        Property(x => x.MachineId, mapping => { mapping.Length(4001); });
        Property(x => x.SiteUrl, mapping => { mapping.Length(4001); });
        Property(x => x.SourceRelativeUrl, mapping => { mapping.Length(4001); });
        Property(x => x.SourceFileName, mapping => { mapping.Length(4001); });
        Property(x => x.SourceFileExtension, mapping => { mapping.Length(4001); });
        Property(x => x.DestinationRelativeUrl, mapping => { mapping.Length(4001); });
        Property(x => x.DestinationFileName, mapping => { mapping.Length(4001); });
        Property(x => x.DestinationFileExtension, mapping => { mapping.Length(4001); });
        Property(x => x.UserSharedWith, mapping => { mapping.Length(4001); });
        Property(x => x.SharingType, mapping => { mapping.Length(4001); });
        Property(x => x.WebId, mapping => { mapping.Length(4001); });
        Property(x => x.ListId, mapping => { mapping.Length(4001); });
        Property(x => x.ListItemUniqueId, mapping => { mapping.Length(4001); });
        Property(x => x.CustomUniqueId);
        Property(x => x.CorrelationId, mapping => { mapping.Length(4001); });
        Property(x => x.ApplicationDisplayName, mapping => { mapping.Length(4001); });
        Property(x => x.ApplicationId);
        Property(x => x.DoNotDistributeEvent);
        Property(x => x.ImplicitShare, mapping => { mapping.Length(4001); });
        Property(x => x.FileSyncBytesCommitted, mapping => { mapping.Length(4001); });
        Property(x => x.IsSystemEvents);
        Property(x => x.VirusInfo, mapping => { mapping.Length(4001); });
        Property(x => x.RemoteItemWebUrl, mapping => { mapping.Length(4001); });
        Property(x => x.T_SensitivityLabelEventData, mapping => { mapping.Length(4001); });
        Property(x => x.Platform, mapping => { mapping.Length(4001); });
        Property(x => x.FileSizeBytes);
        Property(x => x.AuthenticationType, mapping => { mapping.Length(4001); });
        Property(x => x.BrowserName, mapping => { mapping.Length(4001); });
        Property(x => x.BrowserVersion, mapping => { mapping.Length(4001); });
        Property(x => x.T_appAccessContext, mapping => { mapping.Length(4001); });
        Property(x => x.IsManagedDevice);
        Property(x => x.T_listBaseType);
        Property(x => x.T_listServerTemplate);
        Property(x => x.HighPriorityMediaProcessing);
        Property(x => x.SensitivityLabelId);
        Property(x => x.SiteSensitivityLabelId);
        Property(x => x.SensitivityLabelOwnerEmail, mapping => { mapping.Length(4001); });
        Property(x => x.DeviceDisplayName, mapping => { mapping.Length(4001); });
        Property(x => x.AssertingApplicationId);
        Property(x => x.T_associatedAdminUnits, mapping => { mapping.Length(4001); });
        Property(x => x.Device, mapping => { mapping.Length(4001); });
        Property(x => x.OS, mapping => { mapping.Length(4001); });
        Property(x => x.DevicePlatform, mapping => { mapping.Length(4001); });
        Property(x => x.EventSignature, mapping => { mapping.Length(4001); });
        Property(x => x.GeoLocation, mapping => { mapping.Length(4001); });
        Property(x => x.SourceFileType);
        Property(x => x.DestinationFileType);
        Property(x => x.SiteType);
        Property(x => x.IsActivityByOneDriveOwner);
        Property(x => x.UserVisibility);
        Property(x => x.UserDomainName, mapping => { mapping.Length(4001); });
        Property(x => x.TargetUserVisibility);
        Property(x => x.TargetUserDomainName, mapping => { mapping.Length(4001); });
    }

    public static bool CreateIndexes() {
        // The tracker is identified by this name, and each task inside it is identified by the key
        // passed to Execute.
        var tracker = new BatchExecutionTracker("DBIndex_SharePointFileOperation");

        // When no task is pending, the method reports success at once without touching the
        // database.
        if (!tracker.HasAnyPendingTask())
            return true;

        // The column name passes through the same CamelCaseToUnderscroreCase conversion as the
        // table name, and the task key is tableName plus "_item_type".
        tracker.Execute(tableName + "_item_type", () => DBService.CreateIndex(tableName, new List<string> { StringUtil.CamelCaseToUnderscroreCase("ItemType") }));

        tracker.Done();

        // Pending tasks are checked again after Done rather than assumed complete. The method
        // returns false while any task is still pending, and true only when none remain.
        var indexStatus = !tracker.HasAnyPendingTask();
        Log.Info($"DBIndex Status: {indexStatus}");

        return indexStatus;
    }

}
