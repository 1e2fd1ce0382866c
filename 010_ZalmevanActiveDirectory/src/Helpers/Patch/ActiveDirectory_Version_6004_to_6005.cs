/*
 * Upgrades Active Directory plugin data from 6004 to 6005 in three phases, DoPreLoadPatch, DoPatch
 * and DoPostPatch, with NoPatch as the alternative entry point. Each step is a bool-returning
 * static method passed by name to one shared BatchExecutionTracker, which DoPostPatch marks done
 * and records as an app event. The pre-load phase records the current max tenantid, removes
 * ad_ad_tenant_info rows that share a tenant_guid, makes tenant_guid the primary key, clears
 * domain group cookies, then deletes domains without a tenant and realigns both id sequences.
 * Survivor ids chosen during deduplication wait in a static list that RetainDedupSurvivors in
 * DoPatch re-enables, and DoPatch also changes several columns to text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.Operations.Activity.Schema;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Helpers.Patch;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials.Delegation;
using NHibernate.Transform;
using DynamicScope = Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;

namespace Zalmevan.ActiveDirectory.Helpers.Patch
{
    /// <summary>
    /// All members are static, and the shared state lives in static fields set up by the static
    /// constructor.
    /// </summary>
    public class ActiveDirectory_Version_6004_to_6005
    {
        /// <summary>
        /// Shared by all three phases: every step runs through it under a string name, and
        /// DoPostPatch serialises it after calling Done.
        /// </summary>
        private static BatchExecutionTracker _batchExecutionTracker;

        /// <summary>
        /// Built only from the installed product version and the plugin name, so other patch
        /// classes built the same way compute the same string; it is the tracker id and the prefix
        /// of the error app events.
        /// </summary>
        private static string patchId;

        /// <summary>
        /// Survivor tenant ids from DeduplicateAdTenantInfo, held only in process memory, so
        /// RetainDedupSurvivors sees them only when it runs in the same process; the list is
        /// cleared at the start of deduplication and again after retaining.
        /// </summary>
        private static readonly List<int> _survivorTenantIdsToRetain = new List<int>();

        /// <summary>
        /// Max tenantid seeded by SeedAdTenantInfoSequence before deduplication.
        /// </summary>
        private static int _seededMaxTenantId;

        /// <summary>
        /// Runs before any static member is first used, so the tracker exists before NoPatch or any
        /// phase is called.
        /// </summary>
        static ActiveDirectory_Version_6004_to_6005()
        {
            patchId = "Patch-" + InstallationConfig.productVersion + "-" + Plugin.ActiveDirectory.name;
            _batchExecutionTracker = new BatchExecutionTracker(patchId, true);
        }

        /// <summary>
        /// Alternative to running the phases; the whole behaviour is the tracker's NoPatch.
        /// </summary>
        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }
        /// <summary>
        /// Steps run one after another in the order listed; if an exception escapes Execute, the
        /// later steps in the list are not reached and the exception is only logged.
        /// </summary>
        public static void DoPreLoadPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction); // Every Patch must use a sample patching task, as third party may invoke AD_Patch Dll too
                    // Must run before deduplication so that _seededMaxTenantId holds the max
                    // tenantid from before any rows are deleted, which CleanupAndRealignADDomains
                    // later uses as a floor.
                    _batchExecutionTracker.Execute("SeedAdTenantInfoSequence", SeedAdTenantInfoSequence);
                    _batchExecutionTracker.Execute("DeduplicateAdTenantInfo", DeduplicateAdTenantInfo);
                    _batchExecutionTracker.Execute("PKUpdateForAdTenantInfo", PKUpdateForAdTenantInfo); // must run after dedup: ensures unique tenant_guid before establishing the primary key
                    _batchExecutionTracker.Execute("SetDomainCookiesNull", SetDomainCookiesNull);
                    // Placed after deduplication so that orphan detection and the sequence
                    // realignment see the final set of tenant rows.
                    _batchExecutionTracker.Execute("CleanupAndRealignADDomains", CleanupAndRealignADDomains);
                }
                catch (Exception e) { Log.Exception(e, " "); }
            }
        }

        /// <summary>
        /// Unlike the later patch classes, this phase does not call Done; DoPostPatch does that.
        /// </summary>
        public static void DoPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("Patching...");
                    PluginStateController.UpdateLoadProgress("Performing Patch...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction); // Every Patch must use a sample patching task, as third party may invoke AD_Patch Dll too
                    _batchExecutionTracker.Execute("UpdateDomainColumTypeForUPNSuffixes", UpdateDomainColumTypeForUPNSuffixes);
                    _batchExecutionTracker.Execute("UpdateColumTypeForComandLine", UpdateColumTypeForComandLine);
                    _batchExecutionTracker.Execute("UpdateColumnTypeForADGroupsTextFields", UpdateColumnTypeForADGroupsTextFields);
                    _batchExecutionTracker.Execute("RetainDedupSurvivors", RetainDedupSurvivors); // queue is built by DeduplicateAdTenantInfo in DoPreLoadPatch
                    
                    //Your code
                }
                catch (Exception e) { Log.Exception(e); }
            }
        }

        /// <summary>
        /// The finally block runs whether or not a task was pending and whether or not a step
        /// threw, so the tracker is always marked done and its serialised state stored under a
        /// version-keyed app event.
        /// </summary>
        public static void DoPostPatch()
        {
            try
            {
                if (_batchExecutionTracker.HasAnyPendingTask())
                {
                    Log.Info("Post Patching...");
                    //Your Code
                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction);

                    //Code End
                }
            }
            catch (Exception e) { Log.Exception(e); }
            finally
            {
                //Dont Remove below statement
                _batchExecutionTracker.Done();
                Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
            }
        }

        /// <summary>
        /// Changes the ADDomains u_pn_suffixes column to text inside the RebuildViewsOnTable
        /// callback for that table; PostgreSQL will not change the type of a column that a view
        /// depends on. On any exception it stores the message as an app event named patchId plus
        /// the step name, logs it and returns false instead of throwing.
        /// </summary>
        public static bool UpdateDomainColumTypeForUPNSuffixes()
        {
            try
            {
                Log.Info($"UpdateDomainColumTypeForUPNSuffixes Loading");
                List<Type> rebuildingViewsRelatedTables = new List<Type>()
                {
                    typeof(ADDomains)
                };
                // Keys are column names and values are the target SQL type.
                Dictionary<string, string> columnNameAndType = new Dictionary<string, string>()
                {
                    { "u_pn_suffixes", "text" }
                };
                DBService.RebuildViewsOnTable(rebuildingViewsRelatedTables, () =>
                {
                    DbPatchHelper.UpdateColumnType(typeof(ADDomains), columnNameAndType);
                });
                Log.Info($"UpdateDomainColumTypeForUPNSuffixes is Done");
                return true;
            }
            catch (Exception e)
            {
                Tracker.UpdateAppEvent(patchId + $"-UpdateDomainColumTypeForUPNSuffixes-Err", e.Message);
                Log.Error($"UpdateDomainColumTypeForUPNSuffixes Func Load Error");
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Sets groupCookie to null for every domain during upgrade.
        /// </summary>
        /// <returns></returns>
        public static bool SetDomainCookiesNull()
        {
            // Works from the cached domain list and writes each domain to both TableCache and the
            // database. A failure on one domain is logged at Info level and the loop moves on, so
            // the step returns true even if some updates fail.
            List<ADDomains> adDomains = TableCache.GetAll<ADDomains>();
            Log.Info("Setting Domain Cookies to Null");
            foreach (var domain in adDomains)
            {
                try
                {
                    domain.groupCookie = null;
                    TableCache.Put(domain, true);
                    DBService.Update(domain, true);
                }
                catch (Exception e) { Log.Info(e.Message); }
            }
            return true;
        }
        /// <summary>
        /// Same pattern as UpdateDomainColumTypeForUPNSuffixes, applied to the command_line column
        /// of ProcessCreation, with the same app-event-and-false result on failure.
        /// </summary>
        public static bool UpdateColumTypeForComandLine()
        {
            try
            {
                Log.Info($"UpdateColumTypeForComandLine Loading");
                List<Type> rebuildingViewsRelatedTables = new List<Type>()
                {
                    typeof(ProcessCreation)
                };
                Dictionary<string, string> columnNameAndType = new Dictionary<string, string>()
                {
                    { "command_line", "text" }
                };
                DBService.RebuildViewsOnTable(rebuildingViewsRelatedTables, () =>
                {
                    DbPatchHelper.UpdateColumnType(typeof(ProcessCreation), columnNameAndType);
                });
                Log.Info($"UpdateColumTypeForProxyAddress is Done");
                return true;
            }
            catch (Exception e)
            {
                Tracker.UpdateAppEvent(patchId + $"-UpdateColumTypeForComandLine-Err", e.Message);
                Log.Error($"UpdateColumTypeForComandLine Func Load Error");
                Log.Exception(e);
                return false;
            }
        }
        
        /// <summary>
        /// Changes five ADGroups columns to text with one UpdateColumnType call inside a single
        /// view rebuild, so they either all go through in the callback or the step returns false.
        /// </summary>
        public static bool UpdateColumnTypeForADGroupsTextFields()
        {
            try
            {
                Log.Info($"UpdateColumnTypeForADGroupsTextFields Loading");
                List<Type> rebuildingViewsRelatedTables = new List<Type>()
                {
                    typeof(ADGroups)
                };
                Dictionary<string, string> columnNameAndType = new Dictionary<string, string>()
                {
                    { "info", "text" },
                    { "admin_description", "text" },
                    { "account_name_history", "text" },
                    { "managed_by", "text" },
                    { "last_known_parent", "text" }
                };
                DBService.RebuildViewsOnTable(rebuildingViewsRelatedTables, () =>
                {
                    DbPatchHelper.UpdateColumnType(typeof(ADGroups), columnNameAndType);
                });
                Log.Info($"UpdateColumnTypeForADGroupsTextFields is Done");
                return true;
            }
            catch (Exception e)
            {
                Tracker.UpdateAppEvent(patchId + $"-UpdateColumnTypeForADGroupsTextFields-Err", e.Message);
                Log.Error($"UpdateColumnTypeForADGroupsTextFields Func Load Error");
                Log.Exception(e);
                return false;
            }
        }
        /// <summary>
        /// Finds each tenant_guid that more than one ad_ad_tenant_info row holds, keeps the first
        /// row that the ordering query returns, and deletes the tenant data of the others. It
        /// archives license transactions of enabled losers first and queues survivor ids for
        /// RetainDedupSurvivors. It returns true when there are no duplicates, and false at the
        /// first failed deletion, leaving the remaining guids untouched.
        /// </summary>
        public static bool DeduplicateAdTenantInfo()
        {
            using (DelegationContext.App)
            {
                try
                {
                    Log.Info("Starting AdTenantInfo deduplication");

                    List<Guid> duplicateGuids;
                    using (var session = DBService.GetSession())
                    {
                        // Sessions are short-lived: one serves the list of duplicate guids, then a
                        // new one is opened for each guid's rows.
                        duplicateGuids = session.CreateSQLQuery(
                            @"select tenant_guid from ad_ad_tenant_info
                          group by tenant_guid having count(*) > 1").List<Guid>().ToList();
                    }

                    // Survivors queued for re-enable by RetainDedupSurvivors in DoPatch.
                    _survivorTenantIdsToRetain.Clear();
                    // An alias of the static list, not a copy, so each Add below fills
                    // _survivorTenantIdsToRetain directly.
                    List<int> survivorsToRetain = _survivorTenantIdsToRetain;

                    if (duplicateGuids.Count == 0)
                    {
                        Log.Info("No duplicate tenant_guid rows found - skipping dedup and deletion extension");
                    }
                    else
                    {
                        Log.Warn($"Found {duplicateGuids.Count} tenant_guid value(s) with duplicates");

                        foreach (var guid in duplicateGuids)
                        {
                            List<object[]> rows;
                            using (var session = DBService.GetSession())
                            {
                                // The first row survives. Rows whose tenantid appears in
                                // ad_entities_ad_computers_entity come first, then
                                // is_delete_scheduled false before true with nulls last. Among
                                // rows with such entities the latest tenant_configure_time wins,
                                // and among rows without them the earliest. After that the most
                                // licensed_users, then the lowest tenantid. Example: tenantids 5
                                // (no entities) and 9 (has entities) share a guid, so 9 survives
                                // and 5 is deleted. has_audit reports the same entity check as 1
                                // or 0.
                                rows = session.CreateSQLQuery(
                                    @"select
                                      t.tenantid,
                                      case when exists (
                                          select 1 from ad_entities_ad_computers_entity ace
                                          where ace.tenant_id = t.tenantid
                                      ) then 1 else 0 end as has_audit
                                  from ad_ad_tenant_info t
                                  where t.tenant_guid = :guid
                                  order by
                                      case when exists (
                                          select 1 from ad_entities_ad_computers_entity
                                          where tenant_id = t.tenantid
                                      ) then 0 else 1 end,
                                      t.is_delete_scheduled asc nulls last,
                                      case when exists (
                                          select 1 from ad_entities_ad_computers_entity
                                          where tenant_id = t.tenantid
                                      ) then t.tenant_configure_time end desc nulls last,
                                      case when not exists (
                                          select 1 from ad_entities_ad_computers_entity
                                          where tenant_id = t.tenantid
                                      ) then t.tenant_configure_time end asc nulls last,
                                      t.licensed_users desc nulls last,
                                      t.tenantid asc").SetParameter("guid", guid).List<object[]>().ToList();
                            }

                            // Covers a guid that no longer has duplicates by the time of this
                            // query; no survivor is queued for it.
                            if (rows.Count < 2)
                            {
                                continue;
                            }

                            // Convert.ToInt32 accepts whichever numeric type the driver returns
                            // for each column.
                            int survivorId = Convert.ToInt32(rows[0][0]);
                            int winnerHasAudit = Convert.ToInt32(rows[0][1]);

                            survivorsToRetain.Add(survivorId);
                            Log.Info($"[tenant_guid={guid}] Survivor: tenantid={survivorId}, has_audit={winnerHasAudit}");

                            // Every row after the first is a loser and goes through archiving and
                            // deletion.
                            for (int i = 1; i < rows.Count; i++)
                            {
                                int dupTenantId = Convert.ToInt32(rows[i][0]);
                                int loserHasAudit = Convert.ToInt32(rows[i][1]);

                                Log.Warn($"[tenant_guid={guid}] Deleting duplicate tenantid={dupTenantId}, has_audit={loserHasAudit}");
                                try
                                {
                                    // If no row is found, archiving is skipped and
                                    // DeleteTenantData still runs for the id.
                                    var tenantInfo = DBService.FetchDatabaseFirstItem<AdTenantInfo>(
                                        Restrictions.Where<AdTenantInfo>(tenant => tenant.TenantId == dupTenantId));
                                    // Only enabled tenants with at least one transaction id have
                                    // their license transactions archived before deletion.
                                    if (tenantInfo != null && tenantInfo.IsEnabled
                                                          && !tenantInfo.TransactionIds.IsNullOrEmpty())
                                    {
                                        Log.Info($"[tenant_guid={guid}] Archiving {tenantInfo.TransactionIds.Count} license transaction(s) for enabled duplicate tenantid={dupTenantId}");
                                        TokenTransaction.SetArchived(tenantInfo.TransactionIds);
                                    }

                                    AdTenantInfo.DeleteTenantData(dupTenantId);
                                }
                                catch (Exception e)
                                {
                                    Log.Exception(e, $"Failed to delete duplicate tenant {dupTenantId}");
                                    // Ends the whole step at the first failed deletion, and
                                    // survivors already queued stay in the list.
                                    return false;
                                }
                            }
                        }
                    }

                    if (survivorsToRetain.Count > 0)
                        Log.Info($"Queued {survivorsToRetain.Count} dedup survivor(s) for re-enable in DoPatch: {string.Join(",", survivorsToRetain)}");
                    Log.Info("AdTenantInfo deduplication complete");
                    return true;
                }
                catch (Exception e)
                {
                    Log.Exception(e, "DeduplicateAdTenantInfo failed");
                    return false;
                }
            }
        }

        /// <summary>
        /// Re-enables the surviving tenant of each dedup pair queued by DeduplicateAdTenantInfo (DoPreLoadPatch),
        /// then reinitializes the user scope cache.
        /// </summary>
        public static bool RetainDedupSurvivors()
        {
            // An empty list is expected when there were no duplicates or when this runs in a
            // different process from DeduplicateAdTenantInfo; the cache refresh below still
            // happens.
            if (_survivorTenantIdsToRetain.Count == 0)
            {
                Log.Info("RetainDedupSurvivors: no survivors queued -- nothing to do");
            }
            else
            {
                Log.Info($"RetainDedupSurvivors: re-enabling {_survivorTenantIdsToRetain.Count} dedup survivor(s)");
                using (DelegationContext.App)
                {
                    foreach (int id in _survivorTenantIdsToRetain)
                    {
                        try
                        {
                            // Each id is retained on its own. A failure is logged and the loop
                            // continues, so the step returns true regardless of individual
                            // results.
                            bool retained = AdTenantManagement.Retain(id);
                            Log.Info($"RetainDedupSurvivors: tenantid={id} retained={retained}");
                        }
                        catch (Exception e)
                        {
                            Log.Exception(e, $"RetainDedupSurvivors failed for tenantid={id}");
                        }
                    }
                }
                // Cleared afterwards so that a second run in the same process does not retain the
                // same ids again.
                _survivorTenantIdsToRetain.Clear();
            }
            // Refresh the user scope cache whether or not any survivor was retained.
            DynamicScope.UserScopeCache.Initialize();
            return true;
        }

        /// <summary>
        /// Switches the primary key on ad_ad_tenant_info to tenant_guid. Must run after
        /// DeduplicateAdTenantInfo so that tenant_guid is unique.
        /// </summary>
        public static bool PKUpdateForAdTenantInfo()
        {
            try
            {
                Log.Info("Executing PK Change in Active Directory");
                // Replaces the table's primary key with the single column tenant_guid, which would
                // fail on duplicate guids; the helper's bool result becomes the step's result.
                return DbPatchHelper.UpdatePrimaryKey("ad_ad_tenant_info", new List<string> { "tenant_guid" }, false);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Seed <see cref="AdTenantInfo"/>'s sequence to (and including) the current max tenantid, so the next
        /// allocated id is above every existing row. Runs before <see cref="DeduplicateAdTenantInfo"/> in DoPreLoadPatch.
        /// </summary>
        public static bool SeedAdTenantInfoSequence()
        {
            try
            {
                int maxId;
                using (var session = DBService.GetSession())
                {
                    // coalesce turns an empty table into 0, so the next id becomes 1; with rows up
                    // to tenantid 42 the next id becomes 43.
                    maxId = session.CreateSQLQuery("select coalesce(max(tenantid), 0) from ad_ad_tenant_info")
                        .UniqueResult<int>();
                }
                var generator = new SequenceIdGenerator();
                generator.SetCustomByService<AdTenantInfo>(maxId);
                // Kept so that CleanupAndRealignADDomains never moves the sequences below this
                // value after rows are deleted.
                _seededMaxTenantId = maxId;
                Log.Info($"Seeded SequenceIdGenerator<AdTenantInfo> with max tenantid = {maxId}; " +
                         $"next GetNextInt<AdTenantInfo>() will return {maxId + 1}");
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, "SeedAdTenantInfoSequence failed");
                return false;
            }
        }

        /// <summary>
        /// Delete ad_domains rows that don't have a matching ad_ad_tenant_info row, then realign BOTH sequences to the AdTenantInfo (i.e. tenantid) max, or to the pre-dedup seed when that is higher,
        /// and reload the ADDomains table cache.
        /// </summary>
        /// <returns></returns>
        public static bool CleanupAndRealignADDomains()
        {
            using (DelegationContext.App)
            {
                try
                {
                    int tenantInfoMax;
                    int generatorSeed;
                    using (var session = DBService.GetSession())
                    {
                        // An HQL delete using entity and property names. It removes each ADDomains
                        // row whose id matches no AdTenantInfo TenantId, which ties a domain's id
                        // to its tenant's id. It runs as a direct query rather than through
                        // TableCache, so the cache is reloaded at the end.
                        var orphanDeleted = session
                            .CreateQuery("delete from ADDomains where id not in (select t.TenantId from AdTenantInfo t)")
                            .ExecuteUpdate();
                        Log.Warn($"CleanupAndRealignADDomains: removed {orphanDeleted} orphan ad_domains row(s)");

                        tenantInfoMax = session
                            .CreateSQLQuery("select coalesce(max(tenantid),0) from ad_ad_tenant_info")
                            .UniqueResult<int>();
                        // Both sequences are realigned after deduplication, but never below the
                        // pre-dedup seed, so ids freed by the deleted rows are not handed out again.
                        generatorSeed = Math.Max(tenantInfoMax, _seededMaxTenantId);

                        // Align the ad_domains id sequence with the AdTenantInfo one so the next domain id is generatorSeed + 1.
                        var adDomainsSeq = session
                            .CreateSQLQuery("select pg_get_serial_sequence('" + DomainMapping.tableName + "','id')")
                            .UniqueResult()?.ToString();
                        // Skipped when no serial sequence exists or the seed is 0. setval with
                        // is_called=true makes nextval return generatorSeed + 1.
                        if (!adDomainsSeq.IsNullOrEmpty() && generatorSeed > 0)
                            session.CreateSQLQuery("select setval(cast(:seq as regclass), :value, true)")
                                .SetParameter("seq", adDomainsSeq)
                                .SetParameter("value", (long)generatorSeed)
                                .UniqueResult();
                    }
                    // The in-app AdTenantInfo generator gets the same seed as the ad_domains
                    // serial sequence, so both hand out generatorSeed + 1 next.
                    var generator = new SequenceIdGenerator();
                    generator.SetCustomByService<AdTenantInfo>(generatorSeed);
                    // Reloads the domain cache so it reflects the rows removed by the delete
                    // above.
                    TableCache.Initialize<ADDomains>();
                    Log.Info($"CleanupAndRealignADDomains: realigned ad_domains + AdTenantInfo sequences to {generatorSeed}; next id = {generatorSeed + 1}");
                    return true;
                }
                catch (Exception e)
                {
                    Log.Exception(e, "CleanupAndRealignADDomains failed");
                    return false;
                }
            }
        }
        
    }
}
