/*
 * Maps a database view of mailbox folders onto MailFolderView and builds that view with raw SQL.
 * The view takes each row of the MailboxFoldersMap table and adds folder statistics from the
 * MailboxFolderStatisticsMap table and owner details from the ExchangeUserViewMap view. It renames
 * columns so that each property mapped in the constructor has a matching view column. The
 * constructor only declares the mapping; NHibernate is told not to build the object itself, so
 * CreateView has to have run before MailFolderView rows can be read. CreateView in turn needs both
 * source tables and the user view to exist, and it writes the current partition ids into the view
 * text.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using Microsoft.Graph;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;

namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    /// <summary>
    /// The rows this mapping describes come from the view that CreateView defines, not from a table
    /// that NHibernate owns.
    /// </summary>
    public class MailFolderViewMap : ClassMapping<MailFolderView>
    {
        /// <summary>
        /// Built once from the type name with the prefix "Email_". Table() and CreateView both read
        /// this field, so the name NHibernate queries and the name of the created view always
        /// agree, and changing it renames both together.
        /// </summary>
        public static string viewName = "Email_" + StringUtil.CamelCaseToUnderscroreCase(nameof(MailFolderView));
        public MailFolderViewMap()
        {
            // NHibernate treats this name as an ordinary relation, so queries for MailFolderView
            // go straight to the view that CreateView creates.
            Table(viewName);
            // SchemaAction.None keeps NHibernate schema export and update from creating, altering
            // or dropping anything for this entity. The view is made only by CreateView, which
            // also drops a table of this name if it finds one.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            // The three parts together identify one row: tenantId, mailboxId and folderIdRestId.
            // The view supplies them as tenant_id, mailbox_id and the folder table's id renamed to
            // folder_id_rest_id. Rows sharing all three values would be read as one entity, so the
            // joins in CreateView must not repeat a folder row.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.mailboxId);
                map.Property(x => x.folderIdRestId);
            });

            // Each property below is read from a view column, and its name has to match an alias
            // in the SELECT list in CreateView. For example, folderNameGraph matches display_name
            // as folder_name_graph, and foldertypeOwn matches foldertype as foldertype_own.
            // Renaming only one side leaves the property without a column.
            Property(x => x.Guid);
            // Length(4001) is set on some properties and left off others, such as the counts and
            // times. Because no DDL is generated for this entity, it only shapes how NHibernate
            // treats these values, not the view's column types.
            Property(x => x.ParentFolderIdRestId, mapping => { mapping.Length(4001); });
            Property(x => x.ParentFolderName, mapping => { mapping.Length(4001); });
            Property(x => x.folderIdRestId, mapping => { mapping.Length(4001); });
            Property(x => x.folderNameGraph, mapping => { mapping.Length(4001); });
            Property(x => x.isDefault, mapping => { mapping.Length(4001); });
            Property(x => x.isSupported, mapping => { mapping.Length(4001); });
            // foldertypeOwn comes from the folder table's own foldertype column. PsFolderTypePs,
            // further down, comes from the statistics folder_type column. The aliases keep the two
            // apart.
            Property(x => x.foldertypeOwn);
            Property(x => x.folderVisibility);
            // folderSizeGraphFolder is the folder table's size_in_bytes. It is separate from
            // sizeInBytesComputed and from the Ps size properties, which come from the statistics
            // table.
            Property(x => x.folderSizeGraphFolder);
            Property(x => x.totalItemCount);
            Property(x => x.unreadItemCount);
            Property(x => x.childFolderCount);
            Property(x => x.wellKnownName, mapping => { mapping.Length(4001); });
            Property(x => x.isHidden);
            Property(x => x.deletedFolder);
            Property(x => x.folderDeletionStatus);
            // Both percentage properties are read from the statistics side, as
            // ps_percentage_to_parent_folder and ps_percentage_to_root_folder. They are therefore
            // null for a folder that has no statistics row in the partition fixed into the view.
            Property(x => x.PsPercentageToParentFolder);
            Property(x => x.PsPercentageToRootFolder);
            Property(x => x.lastSyncTime);
            Property(x => x.lastSuccessfulSyncTime);
            Property(x => x.lastEmailSentTime);
            Property(x => x.inactiveDays);
            Property(x => x.lastEmailReceivedTime);
            Property(x => x.lastEmailModifiedTime);

            // The three computed values come from the folder table, placeholder {1} in the view.
            // Unlike the Ps properties, they are still filled in when the statistics join finds
            // nothing.
            Property(x => x.sizeInBytesComputed);
            Property(x => x.totalItemComputed);
            Property(x => x.unreadItemComputed);
            // Every property from here through PsParentRestIdEncoded reads a statistics column
            // renamed with a ps_ prefix. Because that join is a left join, all of them are null
            // for a folder whose entry_id has no statistics row in the partition fixed into the
            // view.
            Property(x => x.PsArchivePolicy, mapping => { mapping.Length(4001); });
            Property(x => x.PsAssociatedIPMFolderPath, mapping => { mapping.Length(4001); });
            Property(x => x.PsAuditAuxMailboxGuid, mapping => { mapping.Length(4001); });
            Property(x => x.PsAuditFolderStubSize, mapping => { mapping.Length(4001); });
            Property(x => x.PsCompliancePolicy, mapping => { mapping.Length(4001); });
            Property(x => x.PsContainerClass, mapping => { mapping.Length(4001); });
            Property(x => x.PsContentFolder);
            Property(x => x.PsContentMailboxGuid, mapping => { mapping.Length(4001); });
            Property(x => x.PsConversationNamespace, mapping => { mapping.Length(4001); });
            Property(x => x.PsCreationTime);
            Property(x => x.PsCurrentSchemaVersion, mapping => { mapping.Length(4001); });
            Property(x => x.PsDate);
            Property(x => x.PsDeletedItemsInFolder);
            Property(x => x.PsDeletedItemsInFolderAndSubfolders);
            Property(x => x.PsDeletePolicy, mapping => { mapping.Length(4001); });
            Property(x => x.PsDiagnosticInfo, mapping => { mapping.Length(4001); });
            Property(x => x.PsDiagnostics, mapping => { mapping.Length(4001); });
            Property(x => x.PsFlags, mapping => { mapping.Length(4001); });
            Property(x => x.PsFolderAndSubfolderSize, mapping => { mapping.Length(4001); });
            Property(x => x.PsFolderIdEntryId, mapping => { mapping.Length(4001); });
            Property(x => x.PsFolderPathFslash, mapping => { mapping.Length(4001); });
            Property(x => x.PsFolderSizePsFolder, mapping => { mapping.Length(4001); });
            Property(x => x.PsFolderTypePs, mapping => { mapping.Length(4001); });
            Property(x => x.PsHiddenItemsInFolder);
            Property(x => x.PsIsFailedMovedFolder, mapping => { mapping.Length(4001); });
            Property(x => x.PsIsValid, mapping => { mapping.Length(4001); });
            Property(x => x.PsItemsInFolder);
            Property(x => x.PsItemsInFolderAndSubfolders);
            Property(x => x.PsLastModifiedTime);
            Property(x => x.PsLastMovedTimeStamp);
            Property(x => x.PsLowLatencyContainerFlags, mapping => { mapping.Length(4001); });
            Property(x => x.PsLowLatencyContainerId, mapping => { mapping.Length(4001); });
            Property(x => x.PsLowLatencyContainerQuota, mapping => { mapping.Length(4001); });
            Property(x => x.PsManagedFolder, mapping => { mapping.Length(4001); });
            Property(x => x.PsMovable);
            Property(x => x.PsName, mapping => { mapping.Length(4001); });
            Property(x => x.PsNewestDeletedItemLastModifiedDate);
            Property(x => x.PsNewestDeletedItemReceivedDate);
            Property(x => x.PsNewestItemLastModifiedDate);
            Property(x => x.PsNewestItemReceivedDate);
            Property(x => x.PsObjectState, mapping => { mapping.Length(4001); });
            Property(x => x.PsOldestDeletedItemLastModifiedDate);
            Property(x => x.PsOldestDeletedItemReceivedDate);
            Property(x => x.PsOldestItemLastModifiedDate);
            Property(x => x.PsOldestItemReceivedDate);
            Property(x => x.PsParentFolderIdEntryId, mapping => { mapping.Length(4001); });
            Property(x => x.PsRawContentMailboxGuid);
            Property(x => x.PsRecoverableItemsFolder);
            Property(x => x.PsRetentionFlags, mapping => { mapping.Length(4001); });
            Property(x => x.PsSearchFolder);
            Property(x => x.PsSearchFolders, mapping => { mapping.Length(4001); });
            Property(x => x.PsStorageQuota, mapping => { mapping.Length(4001); });
            Property(x => x.PsStorageWarningQuota, mapping => { mapping.Length(4001); });
            Property(x => x.PsTargetQuota, mapping => { mapping.Length(4001); });
            Property(x => x.PsTopClientInfoCountForSubject);
            Property(x => x.PsTopClientInfoForSubject, mapping => { mapping.Length(4001); });
            Property(x => x.PsTopSubject, mapping => { mapping.Length(4001); });
            Property(x => x.PsTopSubjectClass, mapping => { mapping.Length(4001); });
            Property(x => x.PsTopSubjectCount);
            Property(x => x.PsTopSubjectFrom, mapping => { mapping.Length(4001); });
            Property(x => x.PsTopSubjectPath, mapping => { mapping.Length(4001); });
            Property(x => x.PsTopSubjectReceivedTime);
            Property(x => x.PsTopSubjectSize, mapping => { mapping.Length(4001); });
            Property(x => x.PsVisibleItemsInFolder);
            Property(x => x.PsFolderSizeInBytes);
            Property(x => x.PsFolderSizeAggregated);
            Property(x => x.PsFolderSizeAndSubfolderSizeInBytes);
            Property(x => x.PsFolderSizeAndSubfolderSizeAggregated);
            Property(x => x.PsEntryId);
            Property(x => x.PsParentEntryId);
            Property(x => x.PsRestId);
            Property(x => x.PsParentRestId);
            Property(x => x.PsRestIdEncoded);
            Property(x => x.PsParentRestIdEncoded);

            // The last five properties come from the user view, joined on tenant and mailbox.
            // displayName here is the user's display_name; the folder's own display_name is
            // exposed as folder_name_graph, so the two columns do not clash.
            Property(x => x.PrimarySmtpAddress);
            Property(x => x.department);
            Property(x => x.jobTitle);
            Property(x => x.displayName);
            Property(x => x.recipientTypeDetails);
        }

        /// <summary>
        /// Clears whatever currently holds viewName and creates the view again. It returns true on
        /// success, or false after logging any exception, so callers learn of a failure only
        /// through the return value. It must run after the folder table, the statistics table and
        /// the user view exist, because the SELECT names all three, and again whenever the
        /// partitions it should read change.
        /// </summary>
        public static bool CreateView()
        {
            try
            {
                // A table with this name is dropped; otherwise the existing view is dropped, so
                // the name is free before creation. CREATE OR REPLACE VIEW alone fails when a
                // table holds the name. In PostgreSQL, a replacing view also may not drop or
                // retype existing columns, so starting from nothing lets the column list change.
                // Both drops run inside the try before the create, so if the create then fails,
                // the old object is already gone and false is returned.
                if (DBService.CheckTableExists(viewName))
                    DBService.DropTable(viewName);
                else
                    DBService.DropView(viewName);

                // Logged before the session opens, so a failure while creating shows up in the log
                // after this line.
                ExchAnalyticsLogger.ExchLog.Troubleshoot($"Creating View '{viewName}'...");

                // The session is disposed when the block ends. The whole definition is sent
                // through it as one native SQL statement.
                using (var session = DBService.GetSession())
                {
                    // Placeholders: {0} is the view name, {1} the mailbox folders table, {2} the
                    // folder statistics table, {3} the user view, and {4} and {5} the partition
                    // ids for statistics and users. Left joins keep every folder row. The
                    // partition tests sit in the ON clauses because in a WHERE clause they would
                    // drop each folder without a statistics or user match, which in effect turns
                    // them into inner joins. A folder row repeats once per matching row on either
                    // side, so the composed id stays unique only while each side matches at most
                    // one row.
                    var sql = "CREATE OR REPLACE VIEW {0} AS SELECT \r\n" +
                                "\r\n" +
                                "                            {1}.tenant_id,\r\n" +
                                "                            {1}.guid,\r\n" +
                                "                            {1}.mailbox_id,\r\n" +
                                "                            {1}.parent_folder_id as parent_folder_id_rest_id,\r\n" +
                                "                            {1}.display_name as folder_name_graph,\r\n" +
                                "                            {1}.parent_folder_name,\r\n" +
                                "                            {1}.id as folder_id_rest_id,\r\n" +
                                "                            {1}.foldertype as foldertype_own,\r\n" +
                                "                            {1}.folder_visibility,\r\n" +
                                "                            {1}.size_in_bytes as folder_size_graph_folder,\r\n" +
                                "                            {1}.total_item_count,\r\n" +
                                "                            {1}.unread_item_count,\r\n" +
                                "                            {1}.child_folder_count,\r\n" +
                                "                            {1}.well_known_name,\r\n" +
                                "                            {1}.is_default,\r\n" +
                                "                            {1}.is_supported,\r\n" +
                                "                            {1}.is_hidden,\r\n" +
                                "                            {1}.deleted_folder,\r\n" +
                                "                            {1}.folder_deletion_status,\r\n" +
                                "                            {1}.last_email_received_time,\r\n" +
                                "                            {1}.last_email_modified_time,\r\n" +
                                "                            {1}.last_sync_time,\r\n" +
                                "                            {1}.last_successful_sync_time,\r\n" +
                                "                            {1}.last_email_sent_time,\r\n" +
                                "                            {1}.inactive_days,\r\n" +
                                "\r\n" +
                                "                            {2}.archive_policy as ps_archive_policy,\r\n" +
                                "                            {2}.associated_ipm_folder_path as ps_associated_ipm_folder_path,\r\n" +
                                "                            {2}.audit_aux_mailbox_guid as ps_audit_aux_mailbox_guid,\r\n" +
                                "                            {2}.audit_folder_stub_size as ps_audit_folder_stub_size,\r\n" +
                                "                            {2}.compliance_policy as ps_compliance_policy,\r\n" +
                                "                            {2}.container_class as ps_container_class,\r\n" +
                                "                            {2}.content_folder as ps_content_folder,\r\n" +
                                "                            {2}.content_mailbox_guid as ps_content_mailbox_guid,\r\n" +
                                "                            {2}.conversation_namespace as ps_conversation_namespace,\r\n" +
                                "                            {2}.creation_time as ps_creation_time,\r\n" +
                                "                            {2}.current_schema_version as ps_current_schema_version,\r\n" +
                                "                            {2}.date as ps_date,\r\n" +
                                "                            {2}.deleted_items_in_folder as ps_deleted_items_in_folder,\r\n" +
                                "                            {2}.deleted_items_in_folder_and_subfolders as ps_deleted_items_in_folder_and_subfolders,\r\n" +
                                "                            {2}.delete_policy as ps_delete_policy,\r\n" +
                                "                            {2}.diagnostic_info as ps_diagnostic_info,\r\n" +
                                "                            {2}.diagnostics as ps_diagnostics,\r\n" +
                                "                            {2}.flags as ps_flags,\r\n" +
                                "                            {2}.folder_and_subfolder_size as ps_folder_and_subfolder_size,\r\n" +
                                "                            {2}.folder_id as ps_folder_id_entry_id,\r\n" +
                                "                            {2}.folder_path as ps_folder_path_fslash,\r\n" +
                                "                            {2}.folder_size as ps_folder_size_ps_folder,\r\n" +
                                "                            {2}.folder_type as ps_folder_type_ps,\r\n" +
                                "                            {2}.hidden_items_in_folder as ps_hidden_items_in_folder,\r\n" +
                                "                            {2}.is_failed_moved_folder as ps_is_failed_moved_folder,\r\n" +
                                "                            {2}.is_valid as ps_is_valid,\r\n" +
                                "                            {2}.items_in_folder as ps_items_in_folder,\r\n" +
                                "                            {2}.items_in_folder_and_subfolders as ps_items_in_folder_and_subfolders,\r\n" +
                                "                            {2}.last_modified_time as ps_last_modified_time,\r\n" +
                                "                            {2}.last_moved_time_stamp as ps_last_moved_time_stamp,\r\n" +
                                "                            {2}.low_latency_container_flags as ps_low_latency_container_flags,\r\n" +
                                "                            {2}.low_latency_container_id as ps_low_latency_container_id,\r\n" +
                                "                            {2}.low_latency_container_quota as ps_low_latency_container_quota,\r\n" +
                                "                            {2}.managed_folder as ps_managed_folder,\r\n" +
                                "                            {2}.movable as ps_movable,\r\n" +
                                "                            {2}.name as ps_name,\r\n" +
                                "                            {2}.newest_deleted_item_last_modified_date as ps_newest_deleted_item_last_modified_date,\r\n" +
                                "                            {2}.newest_deleted_item_received_date as ps_newest_deleted_item_received_date,\r\n" +
                                "                            {2}.newest_item_last_modified_date as ps_newest_item_last_modified_date,\r\n" +
                                "                            {2}.newest_item_received_date as ps_newest_item_received_date,\r\n" +
                                "                            {2}.object_state as ps_object_state,\r\n" +
                                "                            {2}.oldest_deleted_item_last_modified_date as ps_oldest_deleted_item_last_modified_date,\r\n" +
                                "                            {2}.oldest_deleted_item_received_date as ps_oldest_deleted_item_received_date,\r\n" +
                                "                            {2}.oldest_item_last_modified_date as ps_oldest_item_last_modified_date,\r\n" +
                                "                            {2}.oldest_item_received_date as ps_oldest_item_received_date,\r\n" +
                                "                            {2}.parent_folder_id as ps_parent_folder_id_entry_id,\r\n" +
                                "                            {2}.raw_content_mailbox_guid as ps_raw_content_mailbox_guid,\r\n" +
                                "                            {2}.recoverable_items_folder as ps_recoverable_items_folder,\r\n" +
                                "                            {2}.retention_flags as ps_retention_flags,\r\n" +
                                "                            {2}.search_folder as ps_search_folder,\r\n" +
                                "                            {2}.search_folders as ps_search_folders,\r\n" +
                                "                            {2}.storage_quota as ps_storage_quota,\r\n" +
                                "                            {2}.storage_warning_quota as ps_storage_warning_quota,\r\n" +
                                "                            {2}.target_quota as ps_target_quota,\r\n" +
                                "                            {2}.top_client_info_count_for_subject as ps_top_client_info_count_for_subject,\r\n" +
                                "                            {2}.top_client_info_for_subject as ps_top_client_info_for_subject,\r\n" +
                                "                            {2}.top_subject as ps_top_subject,\r\n" +
                                "                            {2}.top_subject_class as ps_top_subject_class,\r\n" +
                                "                            {2}.top_subject_count as ps_top_subject_count,\r\n" +
                                "                            {2}.top_subject_from as ps_top_subject_from,\r\n" +
                                "                            {2}.top_subject_path as ps_top_subject_path,\r\n" +
                                "                            {2}.top_subject_received_time as ps_top_subject_received_time,\r\n" +
                                "                            {2}.top_subject_size as ps_top_subject_size,\r\n" +
                                "                            {2}.visible_items_in_folder as ps_visible_items_in_folder,\r\n" +
                                "                            {2}.percentage_to_parent_folder as ps_percentage_to_parent_folder,\r\n" +
                                "                            {2}.percentage_to_root_folder as ps_percentage_to_root_folder,\r\n" +
                                "                            {2}.folder_size_in_bytes as ps_folder_size_in_bytes,\r\n" +
                                "                            {2}.folder_size_aggregated as ps_folder_size_aggregated,\r\n" +
                                "                            {2}.folder_size_and_subfolder_size_in_bytes as ps_folder_size_and_subfolder_size_in_bytes,\r\n" +
                                "                            {2}.folder_size_and_subfolder_size_aggregated as ps_folder_size_and_subfolder_size_aggregated,\r\n" +
                                "                            {2}.entry_id as ps_entry_id,\r\n" +
                                "                            {2}.parent_entry_id as ps_parent_entry_id,\r\n" +
                                "                            {2}.rest_id as ps_rest_id,\r\n" +
                                "                            {2}.parent_rest_id as ps_parent_rest_id,\r\n" +
                                "                            {2}.rest_id_encoded as ps_rest_id_encoded,\r\n" +
                                "                            {2}.parent_rest_id_encoded as ps_parent_rest_id_encoded,\r\n" +
                                "                            {1}.total_item_computed as total_item_computed,\r\n" +
                                "                            {1}.size_in_bytes_computed as size_in_bytes_computed,\r\n" +
                                "\r\n" +
                                "                            {3}.primary_smtp_address as primary_smtp_address,\r\n" +
                                "                            {3}.department as department,\r\n" +
                                "                            {3}.display_name as display_name,\r\n" +
                                "                            {3}.job_title as job_title,\r\n" +
                                "                            {3}.recipient_type_details as recipient_type_details,\r\n" +
                                "\r\n" +
                                "                            {1}.unread_item_computed as unread_item_computed\r\n" +
                                "\r\n" +
                                "                            from {1} \r\n" +
                                "                            left join {2} on {1}.entry_id = {2}.entry_id and {2}.partition_id = {4}\r\n" +
                                "                            left join {3} on \r\n" +
                                "                                {1}.tenant_id = {3}.tenant_id AND\r\n" +
                                "                                {1}.mailbox_id = {3}.object_id AND\r\n" +
                                "                                {3}.partition_id = {5}";

                    // The arguments have to follow the placeholder numbers above. The partition
                    // ids are taken now and written as literals into the view text, so the view
                    // keeps reading those partitions until CreateView runs again. For example, if
                    // the statistics id were 7 when the view was created, rows written later under
                    // 8 would stay out of the view until it is rebuilt.
                    sql = sql.FormatWith(viewName, MailboxFoldersMap.tableName, MailboxFolderStatisticsMap.tableName, ExchangeUserViewMap.viewName,
                    PartitionRecordManager.GetUpdatedPartitionId<MailboxFolderStatistics>(), PartitionRecordManager.GetUpdatedPartitionId<ExchangeUserView>());

                    // Runs the CREATE statement. The count that ExecuteUpdate returns is ignored,
                    // since a view definition changes no rows.
                    session.CreateSQLQuery(sql).ExecuteUpdate();
                }

                // Reached only when both the drop and the create have succeeded.
                return true;
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown. A failed drop or create therefore
                // reaches callers only as false, and whatever state the database was left in stays
                // as it is.
                ExchAnalyticsLogger.ExchLog.Exception(ex);
                return false;
            }
        }
    }
}
