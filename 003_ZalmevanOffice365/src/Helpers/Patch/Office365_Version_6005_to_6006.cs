/*
 * Upgrade patch for the Office 365 plugin, driven by a BatchExecutionTracker keyed by the running
 * product version. DoPreLoadPatch and DoPatch act only while that tracker reports pending tasks,
 * and hand it named task functions. The pre-load step rebuilds the primary key of the directory
 * link modification table. The main step then corrects the disabled-user flag on non-user link
 * rows, recomputes directory object links per tenant and recomputes views. The link recompute runs
 * in a background task with Azure sync paused, tracks its own completion with a second tracker and
 * caches unfinished tenants so a later call handles only those.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Constants;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Office365.Helpers.Patch.Hotfix;
using Zalmevan.ProductCore.Helpers.Patch;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Office365_Version_6005_to_6006
    {
        private static BatchExecutionTracker _batchExecutionTracker;
        private static string patchId;

        /// <summary>
        /// The id uses the running product version and the plugin name rather than a fixed patch
        /// number, so tracker entries are keyed per installed version.
        /// </summary>
        static Office365_Version_6005_to_6006()
        {
            patchId = "Patch-" + InstallationConfig.productVersion + "-" + Plugin.Office365.name;
            _batchExecutionTracker = new BatchExecutionTracker(patchId);
        }

        public static void NoPatch()
        {
            // This will be called if this patch doesn't need to run. In such cases, you can add 'Done' entries for all tasks in this patch.
            _batchExecutionTracker.NoPatch();
        }


        public static void DoPreLoadPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction);

                    //Should be executed in PreLoaded patch, Becuase whenever PK changed in any module, should be called in this particular way.
                    _batchExecutionTracker.Execute("UpdatePrimaryKeyForDirectoryLinkModification", UpdatePrimaryKeyForDirectoryLinkModification);
                }
                catch (Exception e)
                {
                    // An exception from either task stops the remaining pre-load tasks for this
                    // call; it is logged and not rethrown, so plugin loading carries on.
                    Log.Exception(e, " ");
                }
            }
        }

        public static void DoPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("Patching...");
                    PluginStateController.UpdateLoadProgress("Performing Patch...");

                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction);
                    _batchExecutionTracker.Execute("FixNonUserMemberActiveFlag", FixNonUserMemberActiveFlag);
                    _batchExecutionTracker.Execute("RecomputeDirectoryObjectLinks", RecomputeDirectoryObjectLinks);
                    _batchExecutionTracker.Execute("RecomputeDpmViews", Office365_HotfixPatch_6005.RecomputeDpmViews);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
                finally
                {
                    // Runs even after an exception, so Done and the status event are recorded on
                    // every run that had pending tasks.
                    _batchExecutionTracker.Done();
                    // The tracker's state is serialized to JSON and stored as an app event named
                    // "<version>-UpdateStatus-Batch".
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
                }

            }
        }

        public static bool FixNonUserMemberActiveFlag()
        {
            try
            {
                // Column names come from the camelCase property names; the log below refers to the
                // converted name as is_disabled_user.
                String isDisabledUser_col = "isDisabledUser".CamelCaseToUnderscroreCase();
                String targetObjectType_col = "targetObjectType".CamelCaseToUnderscroreCase();
                String tenantId_col = "tenantId".CamelCaseToUnderscroreCase();

                using (var session = DBService.GetSession())
                {
                    // Tenant ids are copied to a list first; each tenant gets its own UPDATE, and
                    // all of them run in one session.
                    foreach (int tenantId in ScopeInfoCache<TenantInfo>.GetEnumerator().Select(t => t.TenantId).ToList())
                    {
                        // Only rows still false whose target type is not User are flipped, so a
                        // second run updates zero rows. The tenant id is bound as a parameter,
                        // while table and column names are interpolated.
                        String sql =
                            $"UPDATE {DirectoryLinkMap.tableName}\r\n" +
                            $"                            SET {isDisabledUser_col} = true\r\n" +
                            $"                            WHERE {tenantId_col} = :tenantId\r\n" +
                            $"                              AND {isDisabledUser_col} = false\r\n" +
                            $"                              AND {targetObjectType_col} <> {DirectoryObjectType.User.id}";

                        int rows = session.CreateSQLQuery(sql)
                                          .SetParameter("tenantId", tenantId)
                                          .ExecuteUpdate();

                        if (rows > 0)
                        {
                            Log.Info($"FixNonUserMemberActiveFlag: tenant {tenantId} - corrected is_disabled_user on {rows} non-user member link(s).");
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
        

        public static bool UpdatePrimaryKeyForDirectoryLinkModification()
        {
            try
            {
                String tableName = DirectoryObject.GetTableName(typeof(DirectoryLinkModification));
                // A composite key of five columns, passed in this order; adding
                // isLinkedPropertyStale lets otherwise equal links differ only by that flag.
                var primaryKeys = new System.Collections.Generic.List<string> { "tenantId".CamelCaseToUnderscroreCase(), "associationType".CamelCaseToUnderscroreCase(), "sourceObjectId".CamelCaseToUnderscroreCase(), "targetObjectId".CamelCaseToUnderscroreCase(), "isLinkedPropertyStale".CamelCaseToUnderscroreCase() };
                bool updated = DbPatchHelper.UpdatePrimaryKey(tableName, primaryKeys);
                
                return updated;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        public static bool RecomputeDirectoryObjectLinks()
        {
            try
            {
                // This tracker has its own id derived from patchId, so its state is separate from
                // the outer batch. Once it has nothing pending, this returns true straight away.
                var linksPatchTracker = new BatchExecutionTracker(patchId + "-RecomputeDirectoryObjectLinks-AllTenants", false);
                if (!linksPatchTracker.HasAnyPendingTask())
                {
                    return true;
                }

                var pendingTenantsCacheKey = patchId + "-RecomputeDirectoryObjectLinks-PendingTenants";

                System.Collections.Generic.HashSet<int> pendingTenantIds
                    = CacheManager.Get<System.Collections.Generic.HashSet<int>>(pendingTenantsCacheKey);

                // A null cache entry means no run has started yet, so the set is seeded with every
                // known tenant and stored.
                if (pendingTenantIds == null)
                {
                    pendingTenantIds = ScopeInfoCache<TenantInfo>.GetEnumerator().Select(t => t.TenantId).ToHashSet();
                    CacheManager.Put(pendingTenantsCacheKey, pendingTenantIds);
                }

                // An empty set means an earlier run finished every tenant, so the cache entry is
                // removed and the inner tracker is marked done.
                if (pendingTenantIds.Count == 0)
                {
                    CacheManager.Delete(pendingTenantsCacheKey);
                    linksPatchTracker.Done(false, false);
                    return true;
                }

                Log.Info($"RecomputeDirectoryObjectLinks: starting recompute for {pendingTenantIds.Count} pending tenant(s).");
                
                var scheduler = TaskSettings.For<AzureSyncJob>();
                // Sync is paused before the background work and unpaused in its finally block.
                scheduler.isPaused = true;
                scheduler.pausedReason = "RecomputeDirectoryObjectLinks patch is running";



                // Fire-and-forget: the task is not awaited, and the method returns while the
                // recompute is still running.
                Task.Run(() =>
                {
                    try
                    {
                        // Iterates over a copy, because removing from the HashSet during a foreach
                        // over it would throw.
                        foreach (int tenantId in pendingTenantIds.ToList())
                        {
                            try
                            {
                                if (LinkManager.RecomputeLinksBulk(tenantId))
                                {
                                    // The set is re-stored after each success. A tenant whose
                                    // recompute returns false or throws stays in the set; for
                                    // example, if 2 of 3 succeed, one id remains cached for the
                                    // next call.
                                    pendingTenantIds.Remove(tenantId);
                                    CacheManager.Put(pendingTenantsCacheKey, pendingTenantIds);
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Exception(e);
                            }
                        }

                        if (pendingTenantIds.Count == 0)
                        {
                            CacheManager.Delete(pendingTenantsCacheKey);
                            linksPatchTracker.Done(false, false);
                            Log.Info("RecomputeDirectoryObjectLinks: completed for all tenants.");
                        }
                        else
                        {
                            Log.Info($"RecomputeDirectoryObjectLinks: {pendingTenantIds.Count} tenant(s) still pending, will retry on the next restart.");
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                    }
                    finally
                    {
                        // Runs however the loop ended, so sync resumes and the group members view
                        // is refreshed even after failures.
                        scheduler.isPaused = false;
                        scheduler.pausedReason = "";
                        GroupMembersViewMap.RefreshViewData();
                    }
                });
                // Returns false while the background task is still going; completion is recorded
                // only through linksPatchTracker.Done inside the task.
                return false;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
    }
}
