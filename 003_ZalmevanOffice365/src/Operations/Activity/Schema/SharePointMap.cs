/*
 * Maps the SharePoint audit entity to its own table as an NHibernate joined subclass. Fields
 * shared by all audit records live in the parent table, the SharePoint-specific fields live in
 * this one, and the two are joined on tenant and record id. The table name is built once in a
 * static field from the entity's type name and reused when indexes are created. CreateIndexes runs
 * its index step through a named batch tracker and reports whether any step is still pending.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;

namespace Zalmevan.Office365.Operations.Activity.Schema {
    public class SharePointMap : JoinedSubclassMapping<SharePoint> {
        public SharePointMap() {
            // Reads the static tableName field, which is initialized before any instance is
            // constructed, so the constructor always sees the computed name.
            Table(tableName);

            this.Key(k => {

                // The key pairs TenantId and Id in that order and acts as the foreign key that
                // joins each row to its parent record, so both columns are needed together.
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("Id"));
                k.NotNullable(true);
                k.Unique(true);
                k.Update(true);
                // Adds an ON DELETE CASCADE rule to the key, so removing the parent row in the
                // database also removes the matching row here.
                k.OnDelete(OnDeleteAction.Cascade);
            });

			// Properties mapped without a lambda take NHibernate's default column type and length
			// for their property type.
			Property(x => x.Site);
            Property(x => x.ItemType, mapping => {
				// Every length-limited column in this mapping uses the same value of 4001, so a
				// change to one column's length does not carry over to the others.
				mapping.Length(4001);
			});
            Property(x => x.ItemTypeCode);
            Property(x => x.EventSource, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.SourceName, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.UserAgent, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.MachineDomainInfo, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.MachineId, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.CustomEvent, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.CustomUniqueId);
            Property(x => x.WebId, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.ListId, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.ListItemUniqueId, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.CorrelationId, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.ApplicationDisplayName, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.ApplicationId);
            Property(x => x.EventData, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.T_ModifiedProperties, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.IsSystemEvents);
            Property(x => x.T_HtmlData, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.PageName, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.PermissionLevel, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.BasePermissionsCode);
            Property(x => x.TenantSettingsUseCustomSiteCreationForm);
            Property(x => x.ClientType, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.SiteCreationSource, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.TenantSettingsShowCreateSiteCommand);
            Property(x => x.TargetFileUrl, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.TargetFileGeo, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.SourceFileGeo, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.SourceFileUrl, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.SiteCreationSourceCode);
            Property(x => x.T_appAccessContext, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.Platform, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.AuthenticationType, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.BrowserName, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.BrowserVersion, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.IsManagedDevice);
            Property(x => x.DeviceDisplayName, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.AssertingApplicationId);
            Property(x => x.SearchQueryText, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.Device, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.OS, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.DevicePlatform, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.NewSiteUrl, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.ArchiveUrl, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.StorageMaximumLevel);
            Property(x => x.StorageWarningLevel);
            Property(x => x.UserCodeMaximumLevel);
            Property(x => x.UserCodeWarningLevel);
            Property(x => x.StoragePreviousMaximumLevel);
            Property(x => x.StoragePreviousWarningLevel);
            Property(x => x.StorageUsed);
            Property(x => x.SitePermissions, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.GeoLocation, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.SiteType);
            Property(x => x.IsActivityByOneDriveOwner);
            Property(x => x.UserVisibility);
            Property(x => x.UserDomainName, mapping => {
				mapping.Length(4001);
			});
            Property(x => x.TargetUserVisibility);
            Property(x => x.TargetUserDomainName, mapping => {
				mapping.Length(4001);
			});
        }

        /// <summary>
        /// Derived from the type name, so renaming the SharePoint class changes both the table name
        /// and the index names built from it; the result is the prefix O365Audit_ followed by the
        /// converted type name.
        /// </summary>
        public static string tableName = "O365Audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(SharePoint).Name);

        /// <summary>
        /// Returns true when the tracker reports no pending task, whether none was pending on entry
        /// or the steps below cleared them; otherwise it returns false.
        /// </summary>
        public static bool CreateIndexes() {
            var tracker = new BatchExecutionTracker("DBIndex_SharePoint");
            // No pending task on entry means the tracker's work is already complete, so no index
            // is created again.
            if (!tracker.HasAnyPendingTask())
                return true;

            // The task key is the table name plus _item_type, and the index covers one column
            // whose name comes from converting ItemType the same way as the table name.
            tracker.Execute($"{tableName}_item_type", () => DBService.CreateIndex(tableName, new List<string> {
                StringUtil.CamelCaseToUnderscroreCase(nameof(SharePoint.ItemType))
            }));

            // The status below is read only after Done is called, so it reports the tracker's
            // state after this run's step.
            tracker.Done();

            bool status = !tracker.HasAnyPendingTask(); // True(Done), False(Not Done)
			Log.Info($"DBIndex Status: " + status);

            return status;
        }
    }
}
