/*
 * Runs the Essentials upgrade in three phases (pre-load, main and post), each gated by a batch
 * execution tracker that records which named tasks have run. The post phase adds a recovery task
 * that finds version-0 delegation detail rows whose profile has no info row of the same type. It
 * classifies each of these orphans by its highest delegationId as a virtual tenant scope or a
 * role, and reinserts an info row for it. Names and audit fields come from the migration ledger's
 * source roles, then from board item names and their audit history, and finally from a synthesised
 * name. After each insert the profile's dependent rows are promoted to version 1, and the caches
 * of assigned users are refreshed.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Alerting.Delegation;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Helpers.Patch
{
    public class Essentials_Version_6006_to_6007
    {
        /// <summary>
        /// Shared by all three phases. Its pending-task state decides whether a phase runs at all,
        /// and at the end of the post phase it is serialised into the app event.
        /// </summary>
        private static BatchExecutionTracker _batchExecutionTracker;
        /// <summary>
        /// Set once by the static constructor to "Patch-" + productVersion + "-" + plugin name, so
        /// it names the version being installed.
        /// </summary>
        private static string patchId;

        // Orphans whose highest delegationId is at most this are virtual tenant scopes.
        private const int VirtualScopeMaxDelegationId = 6;
        /// <summary>
        /// Used only to bound the warning band. An orphan whose max delegationId is above 6 and
        /// below 100 is still recovered as a role, but it is also logged as unclassified.
        /// </summary>
        private const int RoleMinDelegationId = 100;
        /// <summary>
        /// RecoverOrphanedRoles looks for this name among the keys of the previous patch's stored
        /// status map.
        /// </summary>
        private const string UnhardenedSweepTaskName = "DeleteOrphanRoleVersions"; // The destructive sweep this recovery exists to undo - presence of the task's tracker status entry means that sweep ran.

        static Essentials_Version_6006_to_6007()
        {
            // The tracker is keyed by productVersion, the version being installed, whereas
            // ReadPreviousPatchStatus looks up the key built from patchSupported.
            patchId = "Patch-" + InstallationConfig.productVersion + "-" + Plugin.Essentials.name;
            _batchExecutionTracker = new BatchExecutionTracker(patchId, true);
        }

        public static void NoPatch()
        {
            // Hands over to the tracker's own no-patch handling; no task is executed.
            _batchExecutionTracker.NoPatch();
        }

        public static void DoPreLoadPatch()
        {
            // The phase does nothing when the tracker reports no pending task, so a restart after
            // every task has finished repeats no work.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    // Tasks run in the order listed. The first argument labels each task through
                    // nameof, so the label follows the method name.
                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.SamplePatchFunction), GeneralPatchHelper.SamplePatchFunction, 0);
                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.RefreshProductCoreSnapshot), GeneralPatchHelper.RefreshProductCoreSnapshot, 0);
                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.ClearEditionPacks), GeneralPatchHelper.ClearEditionPacks, 0);
                }
                catch (Exception e)
                {
                    // An exception skips the remaining pre-load tasks, but it is only logged, so
                    // plugin loading carries on.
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
                    // Shown as load progress before any task runs.
                    PluginStateController.UpdateLoadProgress("Performing Patch...");
                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.SamplePatchFunction), GeneralPatchHelper.SamplePatchFunction, 0);
                }
                catch (Exception e)
                {
                    // A failing task is logged and swallowed, so the main phase cannot stop
                    // startup.
                    Log.Exception(e);
                }
            }
        }

        public static void DoPostPatch()
        {
            try
            {
                // The pending check sits inside the try, so the finally block below still
                // finalises the tracker and records the app event when nothing is pending.
                if (_batchExecutionTracker.HasAnyPendingTask())
                {
                    Log.Info("Post Patching...");
                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.SamplePatchFunction), GeneralPatchHelper.SamplePatchFunction, 0);
                    // The recovery returns false only when detection or an outer error aborts it.
                    // Failures of single profiles still end in true.
                    _batchExecutionTracker.Execute(nameof(RecoverOrphanedRoles), RecoverOrphanedRoles, 0);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            finally
            {
                // Done runs in finally, so the tracker is finalised even after an exception in the
                // tasks above.
                _batchExecutionTracker.Done(true, false);
                // Stored under productVersion + "-UpdateStatus-Batch", with the whole tracker
                // serialised as JSON as the value.
                Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-" + "Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
            }
        }

        /// <summary>
        /// Restores the role rows deleted by the earlier delegation sweep.
        /// </summary>
        /// <remarks>
        /// Safe to re-run: profiles that already have a role row are not detected again.
        /// Cache refreshes are best-effort and self-heal on restart, so a failed refresh never blocks an upgrade.
        /// </remarks>
        public static bool RecoverOrphanedRoles()
        {
            try
            {
                // The using block disposes the delegation context on every return path inside it,
                // including the early returns.
                using (var delegationContext = DelegationContext.App)
                {
                    var defectStatus = ReadPreviousPatchStatus();
                    // Recovery is skipped only when the stored status has entries and none of them
                    // is the sweep task. A missing, empty or unreadable status comes back as an
                    // empty object with null or empty status, so detection still runs.
                    if (defectStatus.status?.Count > 0 && !defectStatus.status.ContainsKey(UnhardenedSweepTaskName)) { Log.Info(nameof(RecoverOrphanedRoles) + ": " + InstallationConfig.patchSupported + " ran without " + UnhardenedSweepTaskName + " - nothing to recover."); return true; }
                    // The same profileType is used by every query below and by the inserted rows.
                    int profileType = 1;
                    // Lists the profileIds that already have an info row of this type. Excluding
                    // them from detection means a profile that has been recovered is not found
                    // again.
                    var typedProfileIds = DetachedCriteria.For<ManagementProfileInfo>()
                        .Add(Restrictions.Eq("profileType", profileType))
                        .SetProjection(Projections.ProjectionList().Add(Projections.GroupProperty("profileId")));
                    // Detection matches detail rows of the type with draftId 0 and version 0 whose
                    // profile has no info row. Rows are grouped per profile, together with the
                    // highest delegationId.
                    var detectionCritera = new Conjunction();
                    detectionCritera.Add(Restrictions.Eq("profileType", profileType));
                    detectionCritera.Add(Restrictions.Eq("draftId", 0));
                    detectionCritera.Add(Restrictions.Eq("version", 0));
                    detectionCritera.Add(Subqueries.PropertyNotIn("profileId", typedProfileIds));
                    var orphanProjection = Projections.ProjectionList()
                        .Add(Projections.GroupProperty("profileId"))
                        .Add(Projections.Max("delegationId"));
                    // Each row is an object array [profileId, max delegationId]. Convert.ToInt32
                    // accepts whatever numeric type the query returns, a null result becomes an
                    // empty list, and sorting by profileId keeps the logs and the recovery order
                    // stable.
                    List<(int profileId, int delegationId)> orphans;
                    try { orphans = DBService.FetchDatabaseItemsByProjection<ManagementProfileDetail>(detectionCritera, orphanProjection)
                            ?.Select(item => (object[])item)
                            .Select(row => ((int)Convert.ToInt32(row[0]), (int)Convert.ToInt32(row[1])))
                            .OrderBy(x => x.Item1).ToList()
                            ?? new List<(int, int)>(); }
                    catch (Exception e) { Log.Exception(e, nameof(RecoverOrphanedRoles) + ": [detection] query failed - nothing recovered."); return false; }
                    // Example: a max delegationId of 4 makes a scope, 250 makes a role, and 50
                    // makes a role that also lands in unclassifiedIds.
                    var virtualScopeIds = orphans.Where(x => x.delegationId <= VirtualScopeMaxDelegationId).Select(x => x.profileId).ToList();
                    var roleIds = orphans.Where(x => x.delegationId > VirtualScopeMaxDelegationId).Select(x => x.profileId).ToList();
                    // This list is a subset of roleIds and only feeds the warning; those profiles
                    // are still recovered as roles.
                    var unclassifiedIds = orphans.Where(x => x.delegationId > VirtualScopeMaxDelegationId && x.delegationId < RoleMinDelegationId).Select(x => x.profileId).ToList();
                    if (unclassifiedIds.Count > 0) Log.Warn(nameof(RecoverOrphanedRoles) + ": unknown producer - profileId(s) "
                        + "{" + string.Join(",", unclassifiedIds) + "} have max delegationId between " + VirtualScopeMaxDelegationId + " and " + RoleMinDelegationId + ".");
                    Log.Info(nameof(RecoverOrphanedRoles) + ": " + orphans.Count + " orphan(s) - " + virtualScopeIds.Count + " scope(s), " + roleIds.Count + " role(s) {" + string.Join(",", orphans.Select(x => x.profileId)) + "}.");
                    // Returns only after logging the zero counts, so an empty run is still visible
                    // in the log.
                    if (orphans.Count == 0) return true;
                    // Starts empty so that, if reconstruction throws, the recovery loop still runs
                    // with whatever has been filled so far.
                    var reconstructedMetadata = new Dictionary<int, RecoveredMetadata>();
                    var boardItemNames = new Dictionary<int, string>();
                    var auditTrailsByName = new Dictionary<string, List<AccountAudit>>();
                    try
                    {
                        reconstructedMetadata = ReconstructVirtualScopeMetadata(virtualScopeIds);
                        // Role entries are merged into the scope map. The keys do not overlap,
                        // because each orphan is either a scope or a role.
                        foreach (var reconstructed in ReconstructRoleMetadata(roleIds)) reconstructedMetadata[reconstructed.Key] = reconstructed.Value;
                        // Only roles without ledger metadata fall back to board item names and
                        // audit trails; scopes never do.
                        var unreconstructedRoleIds = roleIds.Except(reconstructedMetadata.Keys).ToList();
                        if (unreconstructedRoleIds.Count > 0)
                        {
                            boardItemNames = GetBoardItemNames(unreconstructedRoleIds, profileType);
                            auditTrailsByName = GetHistoricalAuditTrails(boardItemNames.Values);
                        }
                    }
                    catch (Exception e) { Log.Exception(e, nameof(RecoverOrphanedRoles) + ": name reconstruction failed - recovering with synthesised names."); }
                    var recovered = new List<int>();
                    var failed = new List<int>();
                    // Each profile has its own try, so one failure adds to failed without stopping
                    // the rest.
                    foreach ((int profileId, int maxDelegationId) in orphans)
                    {
                        try
                        {
                            // name stays null when the profile has no board item name.
                            boardItemNames.TryGetValue(profileId, out string name);
                            // The null check also matters because Dictionary.TryGetValue throws on
                            // a null key. Without a name, the audit trail is an empty list.
                            if (name == null || !auditTrailsByName.TryGetValue(name, out var auditTrail) || auditTrail == null) auditTrail = new List<AccountAudit>();
                            reconstructedMetadata.TryGetValue(profileId, out var reconstructed);
                            // A false return (insert refused) counts as failed. A profile whose
                            // rule promotion failed still comes back true and counts as recovered.
                            if (RecoverRole(profileId, profileType, name, auditTrail, maxDelegationId, reconstructed)) recovered.Add(profileId); else failed.Add(profileId);
                        }
                        catch (Exception e) { failed.Add(profileId); Log.Exception(e, nameof(RecoverOrphanedRoles) + ": profileId " + profileId); }
                    }
                    Log.Info(nameof(RecoverOrphanedRoles) + ": " + orphans.Count + " found (" + virtualScopeIds.Count + " scope, " + roleIds.Count + " role), "
                        + recovered.Count + " recovered " + "{" + string.Join(",", recovered) + "}, " + failed.Count + " failed " + "{" + string.Join(",", failed) + "}.");
                    // Caches are touched only if at least one row was inserted.
                    if (recovered.Count > 0)
                    {
                        // The profile manager is reinitialised first, so the refresh reads role
                        // assignments that include the recovered profiles. A failure is only
                        // logged.
                        try { DelegationProfileManager.Initialize(); RefreshCachesForRecoveredRoles(recovered, virtualScopeIds); }
                        catch (Exception e) { Log.Exception(e, nameof(RecoverOrphanedRoles) + ": role cache refresh failed - a restart will rebuild it."); }
                    }
                    // Returns true even when some profiles failed; those are listed in the summary
                    // log above.
                    return true;
                }
            }
            catch (Exception e) { Log.Exception(e); return false; }
        }

        /// <summary>
        /// Reads out the previously stored batch execution tracker status from the database.
        /// </summary>
        private static BatchExecutionTracker.ExecutionInfo ReadPreviousPatchStatus()
        {
            // Built from patchSupported (the version upgraded from) with the "BatchProgress-"
            // prefix, so it finds the earlier patch's stored progress, not this one's.
            string id = "BatchProgress-Patch-" + InstallationConfig.patchSupported + "-" + Plugin.Essentials.name;
            try
            {
                var cache = DBService.FetchDatabaseFirstItem<PersistentCache>(Restrictions.Eq("key", id));
                // A missing row or an empty value yields an empty status, which the caller treats
                // as a reason to proceed.
                if (cache == null || string.IsNullOrEmpty(cache.value)) { Log.Info("ReadPreviousPatchStatus: " + id + " not present."); return new BatchExecutionTracker.ExecutionInfo(); }
                // A null deserialisation result is mapped to an empty status as well, so the
                // caller never gets null.
                return JsonConvert.DeserializeObject<BatchExecutionTracker.ExecutionInfo>(cache.value) ?? new BatchExecutionTracker.ExecutionInfo();
            }
            catch (Exception e) { Log.Exception(e, "ReadPreviousPatchStatus: " + id); return new BatchExecutionTracker.ExecutionInfo(); }
        }

        /// <summary>
        /// Rebuilds the names and descriptions of recovered virtual tenant scopes from the migration
        /// ledger and the metadata of each scope's source role.
        /// </summary>
        private static Dictionary<int, RecoveredMetadata> ReconstructVirtualScopeMetadata(List<int> virtualScopeIds)
        {
            var result = new Dictionary<int, RecoveredMetadata>();
            if (virtualScopeIds.Count == 0) return result;
            // Item1 maps each virtual scope id to a pair used below as (source role id, source
            // tenant id).
            var ledger = RoleMetadataHelper.GetMigrationLedgers().Item1;
            // Only ids actually found in the ledger are candidates
            var candidates = virtualScopeIds.Where(ledger.ContainsKey).ToList();
            // With no ledger match the map stays empty, and every scope gets a synthesised name in
            // RecoverRole.
            if (candidates.Count == 0) { Log.Info(nameof(ReconstructVirtualScopeMetadata) + ": none of " + virtualScopeIds.Count + " scope(s) found in the ledger " + "{" + string.Join(",", virtualScopeIds) + "}."); return result; }
            // Source roles are deduplicated before the lookup because several scopes can come from
            // the same role.
            var sourceRoleMetadata = RoleMetadataHelper.GetSourceRoleMetadata(candidates.Select(x => ledger[x].Item1).Distinct().ToList());
            // Tenants cache is only needed when at least one scope's source role is tenant-scoped
            bool anyTenantScoped = candidates.Any(x => ledger[x].Item2 != 0);
            // The tenant query is skipped when every candidate scope covers all tenants, that is
            // when its tenant id is 0.
            Dictionary<int, Tuple<string, string>> tenants = anyTenantScoped ? GetTenantsCache() : new Dictionary<int, Tuple<string, string>>();
            foreach (int virtualId in candidates)
            {
                int sourceRoleId = ledger[virtualId].Item1;
                int sourceTenantId = ledger[virtualId].Item2;
                if (!sourceRoleMetadata.TryGetValue(sourceRoleId, out var source) || string.IsNullOrEmpty(source.name)) continue; // Source role gone or had no name - leave unmapped, caller synthesises
                // Example: tenant 0 gives 'All Tenants'. Tenant 12 cached as ("Sales",
                // "SalesTenant") gives 'Sales (SalesTenant)'. A tenant id missing from the cache
                // gives 'No Access', and that is also the result for every tenant when
                // GetTenantsCache failed.
                string scopeText = sourceTenantId == 0 ? "'All Tenants'" : tenants.TryGetValue(sourceTenantId, out var t) ? $"'{t.Item1} ({t.Item2})'" : "'No Access'";
                // Example: source "Helpdesk" with tenant 0 gives "Virtual Tenant from 'Helpdesk'
                // Role with 'All Tenants'".
                string name = "Virtual Tenant from '" + source.name + "' Role with " + scopeText;
                // The sentence quoting the source description is added only when that description
                // is non-empty.
                string description = string.IsNullOrEmpty(source.description)
                    ? $"Automatically Extracted Virtual Tenant from '{source.name}' Role with {scopeText}."
                    : $"Automatically Extracted Virtual Tenant from '{source.name}' Role with {scopeText}. The role created with description '{source.description}'.";
                // The source role's creator and times are carried over, so RecoverRole keeps them
                // instead of using the audit trail.
                result[virtualId] = new RecoveredMetadata(name, description, source.createdBy, source.creationTime, source.updatedBy, source.updateTime);
            }
            Log.Info(nameof(ReconstructVirtualScopeMetadata) + ": " + result.Count + " of " + candidates.Count + " scope(s) rebuilt.");
            return result;
        }

        /// <summary>
        /// Rebuilds metadata for recovered roles from their source role in the migration ledger.
        /// </summary>
        private static Dictionary<int, RecoveredMetadata> ReconstructRoleMetadata(List<int> roleIds)
        {
            var result = new Dictionary<int, RecoveredMetadata>();
            if (roleIds.Count == 0) return result;
            var sourceByRoleProfileId = new Dictionary<int, int>();
            // Item2 maps a role profile id to its source role id, and is copied into a local map
            // before use.
            foreach (var kvp in RoleMetadataHelper.GetMigrationLedgers().Item2) sourceByRoleProfileId[kvp.Key] = kvp.Value;
            // Only ledger-covered roles are reconstructed; the rest are named from their board items.
            var candidates = roleIds.Where(sourceByRoleProfileId.ContainsKey).ToList();
            if (candidates.Count == 0) { Log.Info(nameof(ReconstructRoleMetadata) + ": none of " + roleIds.Count + " role(s) found in the ledger " + "{" + string.Join(",", roleIds) + "}."); return result; }
            // Deduplicated because several roles can share a source role.
            var metadataByRoleProfileId = RoleMetadataHelper.GetSourceRoleMetadata(candidates.Select(x => sourceByRoleProfileId[x]).Distinct().ToList());
            foreach (int roleProfileId in candidates)
            {
                // Entries with an empty name are dropped, so those roles fall through to board
                // item naming.
                if (metadataByRoleProfileId.TryGetValue(sourceByRoleProfileId[roleProfileId], out var metadata) && !string.IsNullOrEmpty(metadata.name))
                    result[roleProfileId] = metadata;
            }
            Log.Info(nameof(ReconstructRoleMetadata) + ": " + result.Count + " of " + candidates.Count + " role(s) rebuilt.");
            return result;
        }

        /// <summary>
        /// Returns a cache of tenant ids and their friendly name and name.
        /// </summary>
        private static Dictionary<int, Tuple<string, string>> GetTenantsCache()
        {
            var result = new Dictionary<int, Tuple<string, string>>();
            try
            {
                // Picks tenantid when that column exists and tenant_id otherwise, so the query
                // works on either schema.
                var tenantId = DbPatchHelper.CheckColumnExists("office365_tenant_info", "tenantid") ? "tenantid" : "tenant_id";
                using var session = DBService.GetSession();
                // ToDictionary throws on a duplicate tenant id. The catch then leaves the cache
                // empty.
                result = session.CreateSQLQuery("SELECT " + tenantId + ",tenant_friendly_name,tenant_name FROM office365_tenant_info").List<object>()
                    .Select(x => (object[])x)
                    .ToDictionary(x => Convert.ToInt32(x[0]), x => new Tuple<string, string>(Convert.ToString(x[1]), Convert.ToString(x[2])));
            }
            catch (Exception e) { Log.Exception(e, nameof(GetTenantsCache)); }
            // Empty on any failure, so callers label every nonzero tenant 'No Access'.
            return result;
        }

        /// <summary>
        /// Resolves the names of the given profiles from their board item rows.
        /// </summary>
        /// <remarks>
        /// All versions and drafts of the type are read, not only the latest one.
        /// </remarks>
        private static Dictionary<int, string> GetBoardItemNames(List<int> profileIds, int profileType)
        {
            // Null and empty names are excluded, so every returned name is non-empty.
            var criteria = new Conjunction();
            criteria.Add(Restrictions.Eq("profileType", profileType));
            criteria.Add(Restrictions.In("profileId", profileIds.ToArray()));
            criteria.Add(Restrictions.IsNotNull("name"));
            criteria.Add(Restrictions.Not(Restrictions.Eq("name", "")));
            // One name per profile: Max picks the lexically greatest name across all rows.
            // Example: "Admins" and "Auditors" give "Auditors".
            var projection = Projections.ProjectionList()
                .Add(Projections.GroupProperty("profileId"))
                .Add(Projections.Max("name"));
            var result = new Dictionary<int, string>();
            try
            {
                result = DBService.FetchDatabaseItemsByProjection<BoardItemsByRoles>(criteria, projection)
                    ?.Select(item => (object[])item)
                    .ToDictionary(x => Convert.ToInt32(x[0]), x => (string)x[1]) ?? result;
            }
            catch (Exception e) { Log.Exception(e, nameof(GetBoardItemNames)); }
            return result;
        }

        /// <summary>
        /// Fetches the role audit history for the given role names, grouped by name and ordered by time.
        /// </summary>
        private static Dictionary<string, List<AccountAudit>> GetHistoricalAuditTrails(ICollection<string> roleNames)
        {
            // Empty and duplicate names are dropped. With none left, no query runs.
            var names = roleNames.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToArray();
            if (names.Length == 0) { Log.Info(nameof(GetHistoricalAuditTrails) + ": no name(s) to query."); return new Dictionary<string, List<AccountAudit>>(); }
            var criteria = new Conjunction();
            // The fixed moduleId and subModuleId values limit the audit rows to those two ids.
            criteria.Add(Restrictions.Eq("moduleId", 0));
            criteria.Add(Restrictions.Eq("subModuleId", 9));
            criteria.Add(Restrictions.In("targetName", names));
            // The ascending order matters: RecoverRole treats the first entry as the creation and
            // the last as the latest update.
            var order = new List<Order> { Order.Asc("whatTime") };
            var result = new Dictionary<string, List<AccountAudit>>();
            try
            {
                // GroupBy keeps the time order within each group. Roles sharing one board name
                // share one trail.
                result = DBService.FetchDatabaseItems<AccountAudit>(criteria, order)
                    ?.GroupBy(x => x.targetName)
                    .ToDictionary(group => group.Key, group => group.ToList()) ?? result;
            }
            catch (Exception e) { Log.Exception(e, nameof(GetHistoricalAuditTrails)); }
            return result;
        }

        /// <summary>
        /// Inserts the recovered profile row and promotes its dependent rules to version 1.
        /// </summary>
        private static bool RecoverRole(int profileId, int profileType, string name, List<AccountAudit> auditTrail, int maxDelegationId, RecoveredMetadata reconstructed)
        {
            // Uses the same threshold as the classification in RecoverOrphanedRoles.
            bool isVirtualScope = maxDelegationId <= VirtualScopeMaxDelegationId;
            // Inserted as the latest non-draft version 1. The name falls back from reconstructed
            // metadata to the board name to a synthesised one, e.g. "Recovered Virtual Tenant 3".
            // The creator ids 0 and the current UTC times are defaults that the branches below may
            // replace.
            var row = new ManagementProfileInfo
            {
                profileId = profileId,
                profileType = profileType,
                version = 1,
                draftId = 0,
                isDraft = false,
                isLatestVersion = true,
                isDefault = false,
                isInternal = false,
                isDeprecated = false,
                moduleType = isVirtualScope ? ModuleType.TenantScopingMigration : ModuleType.AdvancedDelegation,
                name = reconstructed?.name ?? name ?? $"Recovered {(isVirtualScope ? "Virtual Tenant" : "Role")} {profileId}",
                description = reconstructed?.description ?? "",
                createdBy = 0,
                updatedBy = 0,
                creationTime = DateTime.UtcNow,
                updateTime = DateTime.UtcNow
            };
            // Prefer the reconstructed metadata when it carries a creator
            if (reconstructed != null && reconstructed.createdBy.HasValue)
            {
                // Each remaining field is copied only when present, so a missing update time keeps
                // the current UTC time.
                row.createdBy = reconstructed.createdBy.Value;
                if (reconstructed.creationTime.HasValue) row.creationTime = reconstructed.creationTime.Value;
                if (reconstructed.updatedBy.HasValue) row.updatedBy = reconstructed.updatedBy.Value;
                if (reconstructed.updateTime.HasValue) row.updateTime = reconstructed.updateTime.Value;
            }
            else if (auditTrail.Count > 0)
            {
                // The trail is sorted ascending, so First is the creation event and Last is the
                // most recent change.
                row.createdBy = auditTrail.First().whoDidAccountId;
                row.creationTime = auditTrail.First().whatTime;
                row.updatedBy = auditTrail.Last().whoDidAccountId;
                row.updateTime = auditTrail.Last().whatTime;
                // When the latest audit description yields a snapshot, its creator and creation
                // time override the audit values. A null value keeps what the audit gave.
                var snapshot = RoleMetadataHelper.TryGetCpiSnapshot(auditTrail.Last().description);
                if (snapshot != null)
                {
                    row.createdBy = (long?)snapshot["createdBy"] ?? row.createdBy;
                    row.creationTime = (DateTime?)snapshot["creationTime"] ?? row.creationTime;
                    // The snapshot description is used only when reconstruction supplied none; a
                    // null snapshot description becomes an empty string.
                    if (string.IsNullOrEmpty(reconstructed?.description)) row.description = (string)snapshot["description"] ?? "";
                }
            }
            // Only roles can gain the Manager flag. A failing check drops the flag but does not
            // stop the recovery.
            if (!isVirtualScope)
            {
                try
                {
                    // The check runs on the unsaved row, and the flag is OR-ed into the existing
                    // module type.
                    if (BoardItemsByRoles.DoesRoleHasAccessToManagementActions(row)) row.moduleType |= ModuleType.Manager;
                }
                catch (Exception e)
                { Log.Exception(e, nameof(RecoverRole) + ": profileId " + profileId + " - management-action check failed, recovering without the Manager flag."); }
            }
            // When the insert is refused, nothing is promoted and the profile counts as failed.
            if (!DBService.Insert(row, false))
            { Log.Error(nameof(RecoverRole) + ": " + nameof(DBService.Insert) + " returned false for profileId " + profileId + "."); return false; }
            // Returns true because the row now exists. The next run's detection excludes this
            // profile, so this error log is the only remaining trace.
            if (!PromoteDependentRowsToVersionOne(profileId, profileType, isVirtualScope))
            { Log.Error(nameof(RecoverRole) + ": profileId " + profileId + " recovered as " + row.moduleType + " '" + row.name + "', " + "but promoting its rules FAILED - the role exists and grants nothing until that is repaired."); return true; }
            Log.Info(nameof(RecoverRole) + ": profileId " + profileId + " recovered as " + row.moduleType + " '" + row.name + "'.");
            return true;
        }

        /// <summary>
        /// Promotes the recovered profile group's rules from version 0 to 1.
        /// </summary>
        private static bool PromoteDependentRowsToVersionOne(int profileId, int profileType, bool isVirtualScope)
        {
            try
            {
                // Both updates share one transaction. If either throws, Commit is not reached, and
                // disposing the uncommitted transaction discards both.
                using var session = DBService.GetSession();
                using var trans = session.BeginTransaction();
                // The HQL takes property names from ManagementProfileInfo through nameof but
                // updates ManagementProfileDetail, so both entities must keep the same property
                // names. The ids are ints, so the concatenation inserts plain numbers.
                session.CreateQuery("update " + nameof(ManagementProfileDetail)
                    + " set " + nameof(ManagementProfileInfo.version) + "=1"
                    + " where " + nameof(ManagementProfileInfo.profileType) + "=" + profileType
                    + " and " + nameof(ManagementProfileInfo.profileId) + "=" + profileId
                    + " and " + nameof(ManagementProfileInfo.version) + "=0"
                    + " and " + nameof(ManagementProfileInfo.draftId) + "=0").ExecuteUpdate();
                // Board item rows are promoted only for roles, and unlike the detail update this
                // one does not filter on draftId.
                if (!isVirtualScope) session.CreateQuery("update " + nameof(BoardItemsByRoles)
                    + " set " + nameof(ManagementProfileInfo.version) + "=1"
                    + " where " + nameof(ManagementProfileInfo.profileType) + "=" + profileType
                    + " and " + nameof(ManagementProfileInfo.profileId) + "=" + profileId
                    + " and " + nameof(ManagementProfileInfo.version) + "=0").ExecuteUpdate();
                trans.Commit();
                return true;
            }
            catch (Exception e)
            { Log.Exception(e, nameof(PromoteDependentRowsToVersionOne) + ": profileId " + profileId + " - the role row is inserted but its " + "rules stay at version 0."); return false; }
        }

        /// <summary>
        /// Refreshes the delegation caches for the users assigned to the recovered roles; tenant scope is
        /// recomputed per user for recovered virtual scopes. All best-effort - a restart rebuilds every one.
        /// </summary>
        private static void RefreshCachesForRecoveredRoles(List<int> recoveredIds, List<int> virtualScopeIds)
        {
            try
            {
                // The sets deduplicate users who are assigned to several recovered profiles.
                var toRecompute = new HashSet<long>();
                var virtualAssignees = new HashSet<long>();
                foreach (int profileId in recoveredIds)
                {
                    // Profiles without assignments are skipped.
                    if (!DelegationProfileManager.RoleAssignmentInfo.TryGetValue(profileId, out var assignees)) continue;
                    toRecompute.UnionWith(assignees);
                    // Virtual scope assignees also stay in toRecompute, so they get both the scope
                    // refresh and the permission refresh.
                    if (virtualScopeIds.Contains(profileId)) virtualAssignees.UnionWith(assignees);
                }
                if (toRecompute.Count == 0) { Log.Info(nameof(RefreshCachesForRecoveredRoles) + ": no assigned user(s) - nothing to refresh."); return; }
                // Rules are reloaded first, so the per-user scope and permission recomputes below
                // work from the recovered roles.
                DelegationRuleManager.Initialize(true);
                // Tenant scope is rebuilt only for users of recovered virtual scopes.
                foreach (long userId in virtualAssignees) UserScopeCache.Initialize(userId);
                DashboardStatsCache.DeleteStats(toRecompute, false);
                AlertPolicyPermissionManager.Recompute(0, toRecompute);
                ScheduleReportPermissionManager.Recompute(0, toRecompute);
                // Logs the refreshed users and the subset whose tenant scope was recomputed.
                Log.Info(nameof(RefreshCachesForRecoveredRoles) + ": refreshed " + toRecompute.Count + " user(s) " + "{" + string.Join(",", toRecompute) + "}, " + "tenant scope recomputed for " + virtualAssignees.Count + " of them " + "{" + string.Join(",", virtualAssignees) + "}.");
            }
            catch (Exception e) { Log.Exception(e, nameof(RefreshCachesForRecoveredRoles)); }
        }
    }
}
