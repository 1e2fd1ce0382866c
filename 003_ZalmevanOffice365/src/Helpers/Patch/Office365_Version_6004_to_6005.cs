/*
 * Applies this version's Office 365 plugin upgrade in three phases driven by one
 * BatchExecutionTracker. DoPatch sets six text columns on the user authentication detail table
 * while the views on it are rebuilt. It renames two old message trace keys in profile settings to
 * one new key and reloads the settings. It also marks directory links to missing contacts as
 * deleted, then refreshes links and group state for the affected tenants. Unlike the other patch
 * classes, the batch is closed in DoPostPatch rather than in DoPatch.
 */
using Newtonsoft.Json;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Linq;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using System.Linq;
using System.Collections.Concurrent;
using Zalmevan.ProductCore.Helpers.Patch;
using System.Data.SqlTypes;
using System.Security.Policy;
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Office365.Azure.AzureApplicationInstance;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;
namespace Zalmevan.Office365.Helpers.Patch
{
    public class Office365_Version_6004_to_6005
    {
        private static BatchExecutionTracker _batchExecutionTracker;
        private static string patchId;

        static Office365_Version_6004_to_6005()
        {
            patchId = "Patch-" + InstallationConfig.productVersion + "-" + Plugin.Office365.name;
            _batchExecutionTracker = new BatchExecutionTracker(patchId);
        }

        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }

        public static void DoPreLoadPatch()
        {
            // With no pending task, the placeholder step is not called. An exception from Execute
            // is logged and startup goes on.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction);
                }
                catch (Exception e)
                {
                    Log.Exception(e, " ");
                }
            }
        }
        /// <summary>
        /// There is no finally here, so the batch stays open until DoPostPatch. An exception
        /// escaping Execute skips the later steps and is logged.
        /// </summary>
        public static void DoPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("Patching...");

                    PluginStateController.UpdateLoadProgress("Performing Patch...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction);
                    _batchExecutionTracker.Execute("UpdateMFAColumns", UpdateMFAColumns);
                    _batchExecutionTracker.Execute("UpdateMessageTraceKeyInfo", UpdateMessageTraceKeyInfo);
                    _batchExecutionTracker.Execute("UpdateDeletedContact", UpdateDeletedContact);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
        }
        /// <summary>
        /// The pending check sits inside the try. The finally therefore closes the batch and
        /// records the tracker as an app event on every call, even when nothing was pending.
        /// </summary>
        public static void DoPostPatch()
        {
            try
            {
                if (_batchExecutionTracker.HasAnyPendingTask())
                {
                    Log.Info("Post Patching...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            finally
            {
                _batchExecutionTracker.Done();
                Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
            }
        }
        public static bool UpdateMFAColumns() //This method is to add MFADeviceNames and other five separate columns
        {
            try
            {
                // Each key is a column name and each value the SQL type passed for it. All six are
                // text.
                Dictionary<string,string> columnNameAndType = new Dictionary<string, string>{
                    {"MFADeviceNames", "text"},
                    {"deviceNameViaMicrosoftAuthenticator", "text"},
                    {"deviceNameViaPasswordless", "text"},
                    {"deviceNameViaWindowsHelloForBussiness", "text"},
                    {"deviceNameViaPlatformCredential", "text"},
                    {"AuthenticationPhoneNumbers", "text"}
                };
                List<Type> types = new List<Type>();
                types.Add(typeof(UserAuthenticationDetail));

                // The column change is passed as a callback, so it runs inside RebuildViewsOnTable
                // for the listed type instead of being called directly here.
                DBService.RebuildViewsOnTable(types, () =>
                {
                    DbPatchHelper.UpdateColumnType(typeof(UserAuthenticationDetail),columnNameAndType, true);
                
                });

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToJsonString());
                return false;
            }
        }

        public static bool UpdateMessageTraceKeyInfo() 
        {
            string OldRwsOldMessageTrace = "Email-Rws-Get-MessageTrace";
            string RwsOldMessageTrace = "Email-Rws-Get-MessageTraceV2";
            string PsMessageTrace = "Email-Rws-MessageTrace";
            try 
            { 
                using (var session = DBService.GetSession())
                {
                    // This is an HQL update, not SQL: nameof supplies the entity and property
                    // names. For example, a row whose key is Email-Rws-Get-MessageTraceV2 ends up
                    // with key Email-Rws-MessageTrace.
                    string sqlQuery = $"UPDATE {nameof(ProfileSettingsCache)} SET {nameof(ProfileSettingsCache.key)}='{PsMessageTrace}' WHERE {nameof(ProfileSettingsCache.key)} IN ('{OldRwsOldMessageTrace}','{RwsOldMessageTrace}')";
                    var query = session.CreateQuery(sqlQuery);
                    int queryResult = query.ExecuteUpdate();
                    // Zero updated rows is only logged. The step still reloads the settings and
                    // returns true.
                    if (!(queryResult > 0))
                    {
                        Log.Error("No MessageTrace key not updated");
                    }
                }
                // Called after the update, so the reloaded profile settings see the renamed key.
                ProfileSettingsManager.Initialize(true);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return false;
        }
    
        /// <summary>
        /// Works tenant by tenant from the tenant cache. Links with target_object_type 3 that are
        /// not yet marked deleted are set deleted when no contact row in the same tenant has the
        /// target's object id. Only tenants with at least one changed row get their links and group
        /// empty flags refreshed. For example, if tenant 1 updates 4 rows and tenant 2 updates
        /// none, only tenant 1 is refreshed.
        /// </summary>
        public static bool UpdateDeletedContact()
        {
            try
            {
                List<int> tenantIds = ScopeInfoCache<TenantInfo>.GetEnumerator().Select(t => t.TenantId).ToList();
                string directoryLinkTable = DirectoryLinkMap.tableName;
                string contactTable = ContactMap.tableName;
                var tenantIdsWithDeletedContacts = new List<int>();

                using (var session = DBService.GetSession())
                {
                    foreach (var tenantId in tenantIds)
                    {
                        // tenantId is bound as a parameter. The table names are interpolated from
                        // the mapping classes.
                        var query = $@"
                            UPDATE {directoryLinkTable}
                            SET aad_is_deleted = true
                            WHERE tenant_id = :tenantId
                            AND target_object_type = 3
                            AND aad_is_deleted = false
                            AND NOT EXISTS (
                                SELECT 1
                                FROM {contactTable}
                                WHERE {contactTable}.object_id = {directoryLinkTable}.target_object_id
                                AND {contactTable}.tenant_id = :tenantId
                            )";

                        var deletedContactCount = (int)session.CreateSQLQuery(query).SetParameter("tenantId", tenantId).ExecuteUpdate();
                        if (deletedContactCount > 0)
                            tenantIdsWithDeletedContacts.Add(tenantId);
                    }
                }
                // Runs after the session is disposed, one affected tenant at a time, with links
                // updated before the group empty flag.
                foreach ( var tenantId in tenantIdsWithDeletedContacts)
                {
                    LinkManager.UpdateLinks(tenantId, null, true);
                    Group.UpdateIsEmptyProperty(tenantId);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToJsonString());
                return false;
            }
        }
    }
}
