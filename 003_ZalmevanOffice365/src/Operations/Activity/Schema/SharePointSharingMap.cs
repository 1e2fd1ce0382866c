/*
 * Maps the SharePoint sharing audit operation as an NHibernate joined subclass, so its own columns
 * live in a separate table that is joined to the parent table by key. The constructor names the
 * table, sets up the composite join key and lists each persisted property. CreateIndexes is a
 * separate step that adds a B-tree index on the site URL column through a batch execution tracker.
 * The tracker decides whether any index work is still pending.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Activity.Schema;

public class SharePointSharingMap : JoinedSubclassMapping<SharePointSharingOperation>
{
    /// <summary>
    /// Built from a fixed prefix plus the entity name converted to underscore case. The mapping and
    /// CreateIndexes both read this field, so the index always targets the same table the mapping
    /// creates.
    /// </summary>
    public static string tableName = string.Concat("O365Audit_", StringUtil.CamelCaseToUnderscroreCase(nameof (SharePointSharingOperation)));
    public SharePointSharingMap()
    {
      Table(tableName);
      Key(k =>
      {
        // Two-column join key: TenantId and Id together link each row to the matching row in the
        // parent table.
        k.Columns(new Action<IColumnMapper>[2]{ c1 => c1.Name("TenantId"), c2 => c2.Name("Id") });
        k.NotNullable(true);
        // With cascade on delete, removing the parent row also removes this subclass row at the
        // database level.
        k.OnDelete(OnDeleteAction.Cascade);
        k.Unique(true);
        k.Update(true);
      });
      Property(x => x.Site);
      // Free-text fields are mapped with a length of 4001. Properties given no length keep
      // NHibernate's default mapping for their type.
      Property(x => x.ItemType, mapping => mapping.Length(4001));
      Property(x => x.ItemTypeCode);
      Property(x => x.EventSource, mapping => mapping.Length(4001));
      Property(x => x.SourceName, mapping => mapping.Length(4001));
      Property(x => x.UserAgent, mapping => mapping.Length(4001));
      Property(x => x.MachineDomainInfo, mapping => mapping.Length(4001));
      Property(x => x.MachineId, mapping => mapping.Length(4001));
      Property(x => x.TargetUserOrGroupName, mapping => mapping.Length(4001));
      Property(x => x.TargetUserOrGroupType, mapping => mapping.Length(4001));
      Property(x => x.EventData, mapping => mapping.Length(4001));
      Property(x => x.WebId, mapping => mapping.Length(4001));
      Property(x => x.ListId, mapping => mapping.Length(4001));
      Property(x => x.ListItemUniqueId, mapping => mapping.Length(4001));
      Property(x => x.T_ModifiedProperties, mapping => mapping.Length(4001));
      Property(x => x.SiteUrl, mapping => mapping.Length(4001));
      Property(x => x.SourceRelativeUrl, mapping => mapping.Length(4001));
      Property(x => x.SourceFileName, mapping => mapping.Length(4001));
      Property(x => x.SourceFileExtension, mapping => mapping.Length(4001));
      Property(x => x.UniqueSharingId, mapping => mapping.Length(4001));
      Property(x => x.CorrelationId, mapping => mapping.Length(4001));
      Property(x => x.ApplicationDisplayName, mapping => mapping.Length(4001));
      Property(x => x.ApplicationId);
      Property(x => x.IsSystemEvents);
      Property(x => x.T_appAccessContext, mapping => mapping.Length(4001));
      Property(x => x.T_HtmlData, mapping => mapping.Length(4001));
      Property(x => x.sharingMode);
      Property(x => x.sharingModeData, mapping => mapping.Length(4001));
      Property(x => x.sharingType);
      Property(x => x.AddedToGroup, mapping => mapping.Length(4001));
      Property(x => x.MembersCanShareApplied);
      Property(x => x.EventDataGroup, mapping => mapping.Length(4001));
      Property(x => x.copyRoleAssignments);
      Property(x => x.clearSubScopes);
      Property(x => x.ExpirationDate);
      Property(x => x.SharingLevel, mapping => mapping.Length(4001));
      Property(x => x.SharedBy, mapping => mapping.Length(4001));
      Property(x => x.InvitedAccount, mapping => mapping.Length(4001));
      Property(x => x.Platform, mapping => mapping.Length(4001));
      Property(x => x.AuthenticationType, mapping => mapping.Length(4001));
      Property(x => x.BrowserName, mapping => mapping.Length(4001));
      Property(x => x.BrowserVersion, mapping => mapping.Length(4001));
      Property(x => x.IsManagedDevice);
      Property(x => x.DeviceDisplayName, mapping => mapping.Length(4001));
      Property(x => x.T_associatedAdminUnits, mapping => mapping.Length(4001));
      Property(x => x.Device, mapping => mapping.Length(4001));
      Property(x => x.OS, mapping => mapping.Length(4001));
      Property(x => x.DevicePlatform, mapping => mapping.Length(4001));
      Property(x => x.EventSignature, mapping => mapping.Length(4001));
      Property(x => x.GeoLocation, mapping => mapping.Length(4001));
      Property(x => x.SourceFileType);
      Property(x => x.SiteType);
      Property(x => x.IsActivityByOneDriveOwner);
      Property(x => x.UserVisibility);
      Property(x => x.UserDomainName, mapping => mapping.Length(4001));
      Property(x => x.TargetUserVisibility);
      Property(x => x.TargetUserDomainName, mapping => mapping.Length(4001));
    }

    /// <summary>
    /// Returns true when the tracker reports no pending index tasks, either before any work is done
    /// or after this run.
    /// </summary>
    public static bool CreateIndexes()
    {
      BatchExecutionTracker batchExecutionTracker = new BatchExecutionTracker("DBIndex_SharePointSharingOperation", false);
      // Returning early here skips the index call once the tracker reports no pending tasks.
      if (!batchExecutionTracker.HasAnyPendingTask())
        return true;
      // The task key is the table name plus "_site_url". The tracker runs the CreateIndex call as
      // a named task. The indexed column name is "SiteUrl" converted to underscore case, the same
      // conversion used for the table name.
      batchExecutionTracker.Execute(tableName + "_site_url", () => DBService.CreateIndex(tableName, new List<string>()
      {
        StringUtil.CamelCaseToUnderscroreCase("SiteUrl")
      }, null, false, null, "BTree", false));
      batchExecutionTracker.Done(false, false);
      // The pending check is repeated after Done, so the logged and returned status shows the
      // tracker's state after this run.
      bool flag = !batchExecutionTracker.HasAnyPendingTask();
      Log.Info($"DBIndex Status: {flag}");
      return flag;
    }
}
