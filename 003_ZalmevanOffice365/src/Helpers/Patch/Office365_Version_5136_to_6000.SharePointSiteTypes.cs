/*
 * Database patch steps for the upgrade whose class this is, each returning true on success and
 * false after logging a caught exception. UpdateFileOperationFileTypes recomputes an integer
 * file-type code on SharePoint file-operation and sharing tables from each row's extension.
 * TriggerSPOAndOneDriveSync, while the "SpoPatchTracker" batch tracker still has pending work,
 * runs the six SetSiteType steps in the background in a fixed order and then restarts the
 * SharePoint sync job. The remaining steps change ExchangeItem's ClientRequestId column to text,
 * delete ServiceAppInfo rows whose tenant no longer exists in TenantInfo, and delete every
 * ServiceAccountInfo row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Zalmevan.Office365.SharePoint.PersistentObjects;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.CommonSettings;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyNotifications;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;

namespace Zalmevan.Office365.Helpers.Patch;

public partial class Office365_Version_5136_to_6000
{
        /// <summary>
        /// Each table in tableInfo is updated in its own session and transaction. A failure on one
        /// table is logged and rolled back, and the loop moves on to the next table, so a true
        /// result does not mean every table was updated. False comes only from an exception outside
        /// the per-table try, such as while building the column names.
        /// </summary>
        public static bool UpdateFileOperationFileTypes()
    {
        try
        {
            // This is the underscore-case column name of FileOperation.ItemType, used only in the
            // folder check of the "source" entries. That check also runs against the sharing
            // table, so that table needs a column with the same name.
            var camelCased = StringUtil.CamelCaseToUnderscroreCase(nameof(FileOperation.ItemType));
            // Each value lists the table name, the extension column and the file-type column, in
            // that order, and the SQL reads them by index 0, 1 and 2. The key text chooses the
            // extra WHEN branch through case-sensitive Contains("source") or
            // Contains("destination"), so renaming a key changes the generated SQL.
            Dictionary<string, List<string>> tableInfo = new Dictionary<string, List<string>>
            {
                ["sourceFileOperation"] = new List<string>
                {
                    SharePointFileOperationsMap.tableName,
                    StringUtil.CamelCaseToUnderscroreCase(nameof(SharePointFileOperationsMap.SourceFileExtension)),
                    StringUtil.CamelCaseToUnderscroreCase(nameof(SharePointFileOperationsMap.SourceFileType))
                },
                ["destinationFileOperation"] = new List<string>
                {
                    SharePointFileOperationsMap.tableName,
                    StringUtil.CamelCaseToUnderscroreCase(nameof(SharePointFileOperationsMap.DestinationFileExtension)),
                    StringUtil.CamelCaseToUnderscroreCase(nameof(SharePointFileOperationsMap.DestinationFileType))
                },
                ["sourceSharingOperation"] = new List<string>
                {
                    SharePointSharingMap.tableName, StringUtil.CamelCaseToUnderscroreCase(nameof(SharePointSharingMap.SourceFileExtension)), 
                    StringUtil.CamelCaseToUnderscroreCase(nameof(SharePointSharingMap.SourceFileType))
                },
            
            };

            foreach (var tableItem in tableInfo)
            {
                
                // A fresh session and transaction per table keeps a rollback on one table from
                // undoing the update already committed on another.
                using (var session = DBService.GetSession())
                using (var tran = session.BeginTransaction())
                {
                    try
                    {
                        // There is no WHERE clause, so every row's type column is rewritten. CASE
                        // takes the first WHEN that matches, so the null checks are placed ahead
                        // of the extension list. Traces: a source row with a NULL extension and
                        // item type 'Folder' gets 1; a destination row with a NULL extension gets
                        // -1; extension 'DOCX' is lowered to 'docx' and gets 3; 'zip' matches
                        // nothing and gets 0. A source row with a NULL extension that is not a
                        // folder gets 0, because lower(NULL) = '…' never evaluates true and falls
                        // to ELSE.
                        string query = $@"UPDATE {tableItem.Value[0]}
                                                SET {tableItem.Value[2]} = CASE 
                                                {(tableItem.Key.Contains("source") ? $@"WHEN {tableItem.Value[1]} IS NULL AND lower({camelCased}) = 'folder' THEN 1" : "")}
                                                {(tableItem.Key.Contains("destination") ? $@"WHEN {tableItem.Value[1]} IS NULL THEN -1" : "")}
                                                WHEN lower({tableItem.Value[1]}) = 'loop' THEN 17
                                                WHEN lower({tableItem.Value[1]}) = 'fluid' THEN 17
                                                WHEN lower({tableItem.Value[1]}) = 'onetoc2' THEN 6
                                                WHEN lower({tableItem.Value[1]}) = 'ics' THEN 21
                                                WHEN lower({tableItem.Value[1]}) = 'mdb' THEN 2
                                                WHEN lower({tableItem.Value[1]}) = 'accdb' THEN 2
                                                WHEN lower({tableItem.Value[1]}) = 'doc' THEN 3
                                                WHEN lower({tableItem.Value[1]}) = 'docx' THEN 3
                                                WHEN lower({tableItem.Value[1]}) = 'dot' THEN 3
                                                WHEN lower({tableItem.Value[1]}) = 'dotx' THEN 3
                                                WHEN lower({tableItem.Value[1]}) = 'json' THEN 4
                                                WHEN lower({tableItem.Value[1]}) = 'one' THEN 5
                                                WHEN lower({tableItem.Value[1]}) = 'onepkg' THEN 5
                                                WHEN lower({tableItem.Value[1]}) = 'pdf' THEN 7
                                                WHEN lower({tableItem.Value[1]}) = 'xls' THEN 8
                                                WHEN lower({tableItem.Value[1]}) = 'xlsx' THEN 8
                                                WHEN lower({tableItem.Value[1]}) = 'xlsm' THEN 8
                                                WHEN lower({tableItem.Value[1]}) = 'xlsb' THEN 8
                                                WHEN lower({tableItem.Value[1]}) = 'xltm' THEN 8
                                                WHEN lower({tableItem.Value[1]}) = 'xltx' THEN 8
                                                WHEN lower({tableItem.Value[1]}) = 'pbix' THEN 9
                                                WHEN lower({tableItem.Value[1]}) = 'ppt' THEN 10
                                                WHEN lower({tableItem.Value[1]}) = 'pptx' THEN 10
                                                WHEN lower({tableItem.Value[1]}) = 'pptm' THEN 10
                                                WHEN lower({tableItem.Value[1]}) = 'ppsx' THEN 10
                                                WHEN lower({tableItem.Value[1]}) = 'ppsm' THEN 10
                                                WHEN lower({tableItem.Value[1]}) = 'pub' THEN 11
                                                WHEN lower({tableItem.Value[1]}) = 'vsd' THEN 12
                                                WHEN lower({tableItem.Value[1]}) = 'vsdx' THEN 12
                                                WHEN lower({tableItem.Value[1]}) = 'vsdm' THEN 12
                                                WHEN lower({tableItem.Value[1]}) = 'mp3' THEN 13
                                                WHEN lower({tableItem.Value[1]}) = 'wav' THEN 13
                                                WHEN lower({tableItem.Value[1]}) = 'wma' THEN 13
                                                WHEN lower({tableItem.Value[1]}) = 'aac' THEN 13
                                                WHEN lower({tableItem.Value[1]}) = 'flac' THEN 13
                                                WHEN lower({tableItem.Value[1]}) = 'ogg' THEN 13
                                                WHEN lower({tableItem.Value[1]}) = 'm4a' THEN 13
                                                WHEN lower({tableItem.Value[1]}) = 'jpg' THEN 14
                                                WHEN lower({tableItem.Value[1]}) = 'jpeg' THEN 14
                                                WHEN lower({tableItem.Value[1]}) = 'png' THEN 14
                                                WHEN lower({tableItem.Value[1]}) = 'gif' THEN 14
                                                WHEN lower({tableItem.Value[1]}) = 'bmp' THEN 14
                                                WHEN lower({tableItem.Value[1]}) = 'tif' THEN 14
                                                WHEN lower({tableItem.Value[1]}) = 'tiff' THEN 14
                                                WHEN lower({tableItem.Value[1]}) = 'webp' THEN 14
                                                WHEN lower({tableItem.Value[1]}) = 'ico' THEN 14
                                                WHEN lower({tableItem.Value[1]}) = 'svg' THEN 14
                                                WHEN lower({tableItem.Value[1]}) = 'txt' THEN 15
                                                WHEN lower({tableItem.Value[1]}) = 'md' THEN 15
                                                WHEN lower({tableItem.Value[1]}) = 'log' THEN 15
                                                WHEN lower({tableItem.Value[1]}) = 'mp4' THEN 16
                                                WHEN lower({tableItem.Value[1]}) = 'mov' THEN 16
                                                WHEN lower({tableItem.Value[1]}) = 'avi' THEN 16
                                                WHEN lower({tableItem.Value[1]}) = 'wmv' THEN 16
                                                WHEN lower({tableItem.Value[1]}) = 'mkv' THEN 16
                                                WHEN lower({tableItem.Value[1]}) = 'flv' THEN 16
                                                WHEN lower({tableItem.Value[1]}) = 'webm' THEN 16
                                                WHEN lower({tableItem.Value[1]}) = 'csv' THEN 18
                                                WHEN lower({tableItem.Value[1]}) = 'html' THEN 19
                                                WHEN lower({tableItem.Value[1]}) = 'htm' THEN 19
                                                WHEN lower({tableItem.Value[1]}) = 'css' THEN 20
                                                ELSE 0
                                            END;";
                        // The affected-row count that ExecuteUpdate returns is not used. Commit
                        // runs only if the statement did not throw.
                        session.CreateSQLQuery(query).ExecuteUpdate();
                        tran.Commit();
                    }
                    catch (Exception e)
                    {
                        // The exception is logged before the rollback, and the loop then continues
                        // with the next table.
                        Log.Exception(e);
                        tran.Rollback();
                    }
                }
                
            }

            return true;
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return false;
        }
    }

        /// <summary>
        /// The method returns true only when the tracker reports no pending task. Otherwise it
        /// schedules the patch work on a background task and returns false at once, without waiting
        /// for that work to finish. The outer catch covers only the pending check and the
        /// scheduling. An exception inside the background body, outside the inner delete try, is
        /// not handled here.
        /// </summary>
        private static bool TriggerSPOAndOneDriveSync()
    {
        try
        {
            BatchExecutionTracker spoPatchTracker=  new BatchExecutionTracker("SpoPatchTracker");
            if (spoPatchTracker.HasAnyPendingTask())
            {
                Task.Run(() =>
                {
                    // The SharePointSyncJob status flag is set to true before the patch steps run.
                    // It is set back to false below only when the tracker has no pending task
                    // afterwards.
                    TaskSettings.UpdateTaskStatus(nameof(SharePointSyncJob), true);
                    using (var session = DBService.GetSession())
                    using (var tran = session.BeginTransaction())
                    {
                        try
                        {
                            // This deletes resumable-task rows whose type equals DataCollector's
                            // full type name. The comparison is case-insensitive because LOWER is
                            // applied to both sides. The table name is "productcore_" plus the
                            // underscore form of ResumableTasksInfo, while the column name uses
                            // nameof unchanged. The type name is bound as a parameter rather than
                            // inlined into the SQL.
                            string query = $@"DELETE FROM productcore_{StringUtil.CamelCaseToUnderscroreCase(nameof(ResumableTasksInfo))} WHERE LOWER({nameof(ResumableTasksInfo.type)}) = LOWER(:typeName)";
                            var sqlQuery = session.CreateSQLQuery(query).SetParameter("typeName",
                                typeof(DataCollector).FullName);
                            var deletedCount = sqlQuery.ExecuteUpdate();
                            tran.Commit();
                        }
                        catch (Exception e)
                        {
                            // The rollback and log happen here, and the patch steps below still
                            // run.
                            tran.Rollback();
                            Log.Exception(e, "Error while trying to remove SPO sync from resilienceTask");
                        }
                    }
        
                    
                    // This tracker uses the same name as the one checked above. The steps run in
                    // hierarchy order: site, web, list, group, site user, group member. Each later
                    // step's primary key adds its parent levels' id columns to the one before it.
                    BatchExecutionTracker batchExecutionTracker = new BatchExecutionTracker("SpoPatchTracker");
                    batchExecutionTracker.Execute(nameof(SetSiteTypeForSpoSite), SetSiteTypeForSpoSite);
                    batchExecutionTracker.Execute(nameof(SetSiteTypeForSpoWeb), SetSiteTypeForSpoWeb);
                    batchExecutionTracker.Execute(nameof(SetSiteTypeForSpoList), SetSiteTypeForSpoList);
                    batchExecutionTracker.Execute(nameof(SetSiteTypeForSpoGroup), SetSiteTypeForSpoGroup);
                    batchExecutionTracker.Execute(nameof(SetSiteTypeForSpoSiteUser), SetSiteTypeForSpoSiteUser);
                    batchExecutionTracker.Execute(nameof(SetSiteTypeForSpoSiteGroupMember), SetSiteTypeForSpoSiteGroupMember);
                    batchExecutionTracker.Done(false, false);
                    // After Done, the pending check decides the outcome. If any step is still
                    // pending, the status flag stays true and the sync job is not started from
                    // here.
                    if (!batchExecutionTracker.HasAnyPendingTask())
                    {
                        TaskSettings.UpdateTaskStatus(nameof(SharePointSyncJob), false);
                        // The sync job is started with 0 and 0L and the task name that
                        // SyncSourceConfig derives for SharePointSyncJob.
                        TaskManager.Run<SharePointSyncJob>(0, 0L,
                            SyncSourceConfig.GetTaskName<SharePointSyncJob>(false));
                    }
                });
                return false;
            }

            return true;
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return false;
        }
    }

        /// <summary>
        /// Rows with a NULL site_type get the value 2 first, and the primary key is then rebuilt as
        /// (partition_id, site_type, tenant_id, id). Filling the NULLs must come first, because
        /// primary-key columns cannot hold NULL. The method returns UpdatePrimaryKey's result, or
        /// false after an exception is logged.
        /// </summary>
        private static bool SetSiteTypeForSpoSite()
    {
        try
        {
            DbPatchHelper.UpdateDefaultValueForColumn(typeof(SpoSite), nameof(SpoSite.siteType), 2, true, true, "WHERE site_type IS NULL");
            // The camel-case names go through CamelCaseToUnderscroreCase, so siteType becomes the
            // site_type used in the filter above. The last column, id, is passed as nameof gives
            // it. The list order is the order of the key columns.
            return DbPatchHelper.UpdatePrimaryKey(SpoSiteMap.tableName, new List<string>
            {
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.partitionId)),
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.siteType)),
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.tenantId)),
                nameof(ResourceKeyDTO.id)
            }, true);
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return false;
        }
    }

        /// <summary>
        /// The backfill is the same as for SpoSite. The web key inserts site_id after tenant_id,
        /// giving (partition_id, site_type, tenant_id, site_id, id).
        /// </summary>
        private static bool SetSiteTypeForSpoWeb()
    {
        try
        {
            DbPatchHelper.UpdateDefaultValueForColumn(typeof(SpoWeb), nameof(SpoWeb.siteType), 2, true, true, "WHERE site_type IS NULL");
            return DbPatchHelper.UpdatePrimaryKey(SpoWebMap.tableName, new List<string>
            {
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.partitionId)),
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.siteType)),
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.tenantId)),
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.siteId)),
                nameof(ResourceKeyDTO.id)
            }, true);
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return false;
        }
    }

        /// <summary>
        /// The same backfill runs on SpoList. The key adds web_id after site_id.
        /// </summary>
        private static bool SetSiteTypeForSpoList()
    {
        try
        {
            DbPatchHelper.UpdateDefaultValueForColumn(typeof(SpoList), nameof(SpoList.siteType), 2, true, true, "WHERE site_type IS NULL");
            return DbPatchHelper.UpdatePrimaryKey(SpoListMap.tableName, new List<string>
            {
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.partitionId)),
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.siteType)),
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.tenantId)),
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.siteId)),
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.webId)),
                nameof(ResourceKeyDTO.id)
            }, true);
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return false;
        }
    }

        /// <summary>
        /// The backfill runs on SpoSiteGroup, and the key has the same six columns as the list key.
        /// </summary>
        private static bool SetSiteTypeForSpoGroup()
    {
        try
        {
            DbPatchHelper.UpdateDefaultValueForColumn(typeof(SpoSiteGroup), nameof(SpoSiteGroup.siteType), 2, true, true, "WHERE site_type IS NULL");
            return DbPatchHelper.UpdatePrimaryKey(SpoSiteGroupMap.tableName, new List<string>
            {
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.partitionId)),
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.siteType)),
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.tenantId)),
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.siteId)),
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.webId)),
                nameof(ResourceKeyDTO.id)
            }, true);
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return false;
        }
    }

        /// <summary>
        /// The backfill runs on SpoSiteUser, with the same six key columns as groups and lists.
        /// </summary>
        private static bool SetSiteTypeForSpoSiteUser()
    {
        try
        {
            DbPatchHelper.UpdateDefaultValueForColumn(typeof(SpoSiteUser), nameof(SpoSiteUser.siteType), 2, true, true, "WHERE site_type IS NULL");
            return DbPatchHelper.UpdatePrimaryKey(SpoSiteUserMap.tableName, new List<string>
            {
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.partitionId)),
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.siteType)),
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.tenantId)),
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.siteId)),
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.webId)),
                nameof(ResourceKeyDTO.id)
            }, true);
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return false;
        }
    }

        /// <summary>
        /// This is the widest key: group_id is inserted before id, giving seven columns. Existing
        /// rows are filled with site_type 2 before the key is replaced, as in the other steps.
        /// </summary>
        private static bool SetSiteTypeForSpoSiteGroupMember()
    {
        try
        {
            DbPatchHelper.UpdateDefaultValueForColumn(typeof(SpoSiteGroupMember), nameof(SpoSiteGroupMember.siteType), 2, true, true, "WHERE site_type IS NULL");
            return DbPatchHelper.UpdatePrimaryKey(SpoSiteGroupMemberMap.tableName, new List<string>()
            {
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.partitionId)),
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.siteType)),
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.tenantId)),
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.siteId)),
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.webId)),
                StringUtil.CamelCaseToUnderscroreCase(nameof(ResourceKeyDTO.groupId)),
                nameof(ResourceKeyDTO.id)
            }, true);
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return false;
        }
    }

    /// <summary>
    /// The column type change is passed as a callback to RebuildViewsOnTable together with the
    /// affected entity types, here only ExchangeItem. ClientRequestId becomes text, with
    /// mapNullColumnToDefaultValue set. An exception returns false and is not logged.
    /// </summary>
    public static bool UpdateClientRequestIdTypeGuidToString()
    {
        try
        {
            List<Type> entitiesToUpdate = new List<Type>();
            entitiesToUpdate.Add(typeof(ExchangeItem));

            DBService.RebuildViewsOnTable(entitiesToUpdate, () =>
            {
                DbPatchHelper.UpdateColumnType(typeof(ExchangeItem),
                    nameof(ExchangeItem.ClientRequestId), "text", mapNullColumnToDefaultValue: true);
            });
            return true;
        }
        catch (Exception e)
        {
            return false;
        }
    }

        /// <summary>
        /// The method deletes ServiceAppInfo rows whose tenantId is not among the TenantId values
        /// currently in TenantInfo. Example: with tenants 1 and 2 present and ServiceAppInfo rows
        /// for tenants 1 and 3, only the row for tenant 3 is deleted.
        /// </summary>
        public static bool DeleteServiceAppInfoDataForDeletedTenants()
    {
        try
        {
            // Projecting only TenantId makes the fetch return scalar values rather than entities.
            // Each value is converted with Convert.ToInt32, and a value that cannot be converted
            // throws, so the method returns false before anything is deleted.
            var projections = Projections.ProjectionList().Add(Projections.Property(nameof(TenantInfo.TenantId)));
            
            // The criteria and ordering arguments are null, and 1000 is passed as the page size.
            var existingTenantIds = DBService.FetchDatabaseItemsByProjection<TenantInfo>(null, projections, null, 1000).Select(x => Convert.ToInt32(x)).ToList();
            
            
            // Not(In(...)) selects the rows whose tenant is missing. The cast to ICollection fits
            // the list to the collection overload of Restrictions.In.
            var deletedTenantsServiceAppData = DBService.FetchDatabaseItems<ServiceAppInfo>(
                Restrictions.Not(Restrictions.In(nameof(ServiceAppInfo.tenantId), (ICollection)existingTenantIds)),
                pageSize: 1000);
            
            foreach (var siaAppInfo in deletedTenantsServiceAppData)
            {
                // Rows are deleted one at a time through DBService.Delete, in the order the fetch
                // returned them.
                DBService.Delete(siaAppInfo);
            }

            return true;
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return false;
        }
    }
    
    /// <summary>
    /// The delete runs with no filter, so every ServiceAccountInfo row is targeted. The step logs
    /// before starting and returns false only if the delete throws.
    /// </summary>
    public static bool DeleteServiceAccountTableInfo()
    {
        try
        {
            Log.Info("Deleting ServiceAccount Table Info");
            DBService.DeleteDatabaseItems<ServiceAccountInfo>();
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return false;
        }

        return true;
    }

    private class TenantKeyDetails
    {
        public string newKey { get; set; }
        public int index { get; set; }
        public char splitWith { get; set; }
        public string groupName { get; set; }
    }
}
