/*
 * Runs the Essentials patch stages for this version step and repairs published management roles
 * that lost their latest-version row. The pre-load, main and post stages each run named tasks
 * through one shared static BatchExecutionTracker, and do so only while it reports pending work.
 * The post stage then marks the tracker done in a finally block and stores its JSON as an app
 * event. RepairOrphanRoleVersions finds the orphaned profileIds and gets creation metadata for the
 * repairable ones from migration ledgers. It bumps each repairable version-0 role to version 1 in
 * its own transaction, deletes the published rows of the rest and then reloads the role caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using Projections = NHibernate.Criterion.Projections;
using ManagementProfileInfo = Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence.ManagementProfileInfo;
using ManagementProfileDetail = Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence.ManagementProfileDetail;


namespace Zalmevan.ProductCore.Helpers.Patch
{
    /// <summary>
    /// Holds only static members, so every stage method and the repair routine share the same
    /// tracker and patch id for the life of the process.
    /// </summary>
    public class Essentials_Version_6005_to_6006
    {
        /// <summary>
        /// Created once in the static constructor; because all stages use this one instance,
        /// pending and completed task state carries from the pre-load stage through to the post
        /// stage.
        /// </summary>
        private static BatchExecutionTracker _batchExecutionTracker;
        private static String                          patchId;

        static Essentials_Version_6005_to_6006()
        {
            // Combines the product version and the Essentials plugin name, so each product version
            // and plugin pair gets its own tracker identity.
            patchId = "Patch-" + InstallationConfig.productVersion + "-" + Plugin.Essentials.name;
            _batchExecutionTracker = new BatchExecutionTracker(patchId, true);
        }

        public static void NoPatch()
        {
            // Passes straight to the tracker; none of the stage tasks run here.
            _batchExecutionTracker.NoPatch();
        }

        public static void DoPreLoadPatch()
        {
            // When the tracker reports nothing pending, the whole stage is skipped, including its
            // log line.
            if(_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");

                    // Task keys come from nameof, so renaming a helper method changes the key the
                    // tracker sees for that task.
                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.SamplePatchFunction),     GeneralPatchHelper.SamplePatchFunction);
                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.RefreshProductCoreSnapshot), GeneralPatchHelper.RefreshProductCoreSnapshot);
                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.ClearEditionPacks),       GeneralPatchHelper.ClearEditionPacks);
                }
                catch(Exception e)
                {
                    Log.Exception(e, " ");
                }
            }
        }

        public static void DoPatch()
        {
            if(_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("Patching...");

                    // Progress text is published before any task runs, so it shows even if the
                    // first task throws.
                    PluginStateController.UpdateLoadProgress("Performing Patch...");
                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.SamplePatchFunction), GeneralPatchHelper.SamplePatchFunction);
                }
                catch(Exception e)
                {
                    Log.Exception(e);
                }
            }
        }

        public static void DoPostPatch()
        {
            try
            {
                // Unlike the other stages, the pending check sits inside the try, so the finally
                // block below runs even when nothing is pending.
                if(_batchExecutionTracker.HasAnyPendingTask())
                {
                    Log.Info("Post Patching...");

                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.SamplePatchFunction), GeneralPatchHelper.SamplePatchFunction);
                    _batchExecutionTracker.Execute(nameof(RepairOrphanRoleVersions), RepairOrphanRoleVersions);
                }
            }
            catch(Exception e)
            {
                Log.Exception(e);
            }
            finally
            {
                // Runs whether the tasks succeeded, threw or were skipped, so the tracker is
                // closed and its state recorded on every call of this stage.
                _batchExecutionTracker.Done(true);
                // The event key is the product version plus "-UpdateStatus-Batch", and the value
                // is the tracker serialized by Json.NET.
                Tracker.UpdateAppEvent(
                    InstallationConfig.productVersion + "-UpdateStatus-Batch",
                    JsonConvert.SerializeObject(_batchExecutionTracker)
                );
            }
        }

        /// <summary>
        /// Returns false only when the detection or details query fails, when the details query
        /// yields null, or when an exception escapes to the outer catch; failed individual repairs,
        /// a failed delete or a failed cache refresh still yield true.
        /// </summary>
        public static bool RepairOrphanRoleVersions()
        {
            try
            {
                Log.Info("RepairOrphanRoleVersions invoked.");

                using(DelegationContext.App)
                {
                    // Published management roles whose profileId has no isLatestVersion=true row.
                    Conjunction roleFilter = new Conjunction();
                    // These four conditions plus isDraft=false form the published filter;
                    // detection, the subquery and the delete all use it, so they act on the same
                    // set of rows.
                    roleFilter.Add(Restrictions.Eq("profileType",  1));
                    roleFilter.Add(Restrictions.Eq("isInternal",   false));
                    roleFilter.Add(Restrictions.Eq("isDeprecated", false));
                    roleFilter.Add(Restrictions.Eq("isDefault",    false));
                    AbstractCriterion publishedRoleFilter = Restrictions.And(roleFilter, Restrictions.Eq("isDraft", false));

                    // Subquery yielding each profileId that has at least one published row with
                    // isLatestVersion=true.
                    DetachedCriteria versionTotals = DetachedCriteria
                        .For<ManagementProfileInfo>()
                        .Add(Restrictions.And(publishedRoleFilter, Restrictions.Eq("isLatestVersion", true)))
                        .SetProjection(
                            Projections.ProjectionList()
                                .Add(Projections.GroupProperty("profileId")));

                    List<ManagementProfileInfo> orphans;
                    try
                    {
                        // Returns every published row whose profileId is absent from that
                        // subquery. For example, profileId 7 with published rows at versions 0 and
                        // 2, both with isLatestVersion=false, yields both rows.
                        IEnumerable<ManagementProfileInfo> orphansFound = DBService.FetchDatabaseItems<ManagementProfileInfo>(
                            Restrictions.And(
                                publishedRoleFilter,
                                Subqueries.PropertyNotIn("profileId", versionTotals)));
                        // A null result is treated as no orphans.
                        orphans = orphansFound?.ToList() ?? new List<ManagementProfileInfo>();
                    }
                    catch(Exception exception)
                    {
                        Log.Exception(exception, "RepairOrphanRoleVersions: [detection] query failed - nothing repaired or deleted.");
                        // Returns before any write, so a failed detection leaves the database as
                        // it was.
                        return false;
                    }
                    int[] orphanProfileIds = orphans.Select(orphanRole => orphanRole.profileId).Distinct().ToArray();

                    Log.Info($"RepairOrphanRoleVersions: [detection] {orphans.Count} row(s) across {orphanProfileIds.Length} profileId(s) have no {nameof(ManagementProfileInfo.isLatestVersion)}=true row {{{String.Join(",", orphanProfileIds)}}}.");

                    // With no orphans the method ends here, without the cache refresh.
                    if(orphanProfileIds.Length == 0)
                    {
                        Log.Info("RepairOrphanRoleVersions: 0 orphan(s) found.");
                        return true;
                    }

                    // Representative row per profileId: the published version with the highest version number.
                    List<ManagementProfileInfo> currentOrphanRoles = orphans
                        .GroupBy(orphanRole => orphanRole.profileId)
                        .Select(grouped => grouped
                            .OrderByDescending(orphanRole => orphanRole.version)
                            .First())
                        .ToList();

                    // This log only repeats the grouping for diagnostics; a failure here is caught
                    // so the repair continues.
                    try
                    {
                        Log.Info("RepairOrphanRoleVersions: [candidates] representative row per profileId (highest surviving version) - " +
                                 String.Join("; ",
                                     orphans.GroupBy(orphanRole => orphanRole.profileId)
                                            .Select(grouped =>
                                                $"profileId {grouped.Key}: {grouped.Count()} row(s) at version(s) [{String.Join("/", grouped.Select(orphanRole => orphanRole.version).OrderBy(v => v))}], picked version {grouped.OrderByDescending(orphanRole => orphanRole.version).First().version}")) + ".");
                    }
                    catch(Exception exception)
                    {
                        Log.Exception(exception, "RepairOrphanRoleVersions: [candidates] diagnostic log failed.");
                    }

                    // Orphan profileIds that still have detail content.
                    HashSet<int> profileIdsWithDetails;
                    try
                    {
                        // Groups ManagementProfileDetail by profileId for the orphan ids with
                        // profileType 1, yielding the ids that have any detail rows, whatever
                        // their version or draftId.
                        IEnumerable<object> detailProfileIds = DBService.FetchDatabaseItemsByProjection<ManagementProfileDetail>(
                            Restrictions.And(
                                Restrictions.Eq("profileType", 1),
                                Restrictions.In("profileId", orphanProfileIds)),
                            Projections.ProjectionList()
                                .Add(Projections.GroupProperty("profileId")));

                        // A null result aborts the run, since every orphan would otherwise count
                        // as contentless and be deleted.
                        if(detailProfileIds == null)
                        {
                            Log.Error("RepairOrphanRoleVersions: [details] query returned null - aborting before any delete.");
                            return false;
                        }

                        // Projection values come back as objects and are converted to int for
                        // matching against profileId.
                        profileIdsWithDetails = detailProfileIds.Select(profileId => Convert.ToInt32(profileId)).ToHashSet();
                    }
                    catch(Exception exception)
                    {
                        Log.Exception(exception, "RepairOrphanRoleVersions: [details] query failed - aborting before any delete.");
                        return false;
                    }

                    Log.Info($"RepairOrphanRoleVersions: [details] {profileIdsWithDetails.Count} of {orphanProfileIds.Length} orphan profileId(s) still have {nameof(ManagementProfileDetail)} content {{{String.Join(",", profileIdsWithDetails)}}}; " +
                             $"without content {{{String.Join(",", orphanProfileIds.Except(profileIdsWithDetails))}}}.");

                    // Repair only version-0 roles that still have detail content; the rest are deleted below.
                    List<ManagementProfileInfo> rolesToRepair = currentOrphanRoles
                        .Where(role => role.version == 0 && profileIdsWithDetails.Contains(role.profileId))
                        .ToList();
                    // Includes every id whose repair will be attempted, so an id whose repair
                    // later fails is in neither this list nor the delete list.
                    int[] repairableOrphanIds = rolesToRepair.Select(role => role.profileId).ToArray();
                    // Orphans whose representative row is above version 0 or that have no detail
                    // content; their published rows are deleted below.
                    int[] excludedOrphanIds   = orphanProfileIds.Except(repairableOrphanIds).ToArray();

                    // Fetched before the loop; it returns an empty map when nothing is repairable
                    // or the ledger lookup fails.
                    Dictionary<int, RecoveredMetadata> sourceMetadataByProfileId = GetSourceMetadataForRepairedRoles(repairableOrphanIds);

                    List<int> repairedOrphanIds = new List<int>();
                    List<int> failedOrphanIds   = new List<int>();

                    // Each role is repaired in its own transaction, so one failure does not undo
                    // the others and the loop goes on.
                    foreach(ManagementProfileInfo orphanRole in rolesToRepair)
                    {
                        try
                        {
                            // A missing map entry gives null, which makes RepairRole leave the
                            // creation fields unchanged.
                            RepairRole(orphanRole, sourceMetadataByProfileId.GetValueOrDefault(orphanRole.profileId));
                            repairedOrphanIds.Add(orphanRole.profileId);
                        }
                        catch(Exception exception)
                        {
                            failedOrphanIds.Add(orphanRole.profileId);
                            Log.Exception(exception, $"RepairOrphanRoleVersions: failed to repair profileId {orphanRole.profileId}");
                        }
                    }

                    int deletedOrphanRowsCount = 0;

                    // The delete uses the published filter, so rows with isDraft=true for the same
                    // profileIds are not matched.
                    if(excludedOrphanIds.Length > 0)
                    {
                        try
                        {
                            Log.Info($"RepairOrphanRoleVersions: [delete] deleting the published {nameof(ManagementProfileInfo)} row(s) for {excludedOrphanIds.Length} profileId(s) {{{String.Join(",", excludedOrphanIds)}}}; any in-progress draft row is left untouched.");

                            deletedOrphanRowsCount = DBService.DeleteDatabaseItems<ManagementProfileInfo>(
                                Restrictions.And(
                                    publishedRoleFilter,
                                    Restrictions.In("profileId", excludedOrphanIds)));

                            Log.Info($"RepairOrphanRoleVersions: [delete] {deletedOrphanRowsCount} row(s) actually deleted.");
                        }
                        catch(Exception exception)
                        {
                            // A delete failure is logged and the method still returns true;
                            // repairs already committed are kept.
                            Log.Exception(exception, "RepairOrphanRoleVersions: [delete] failed for {" + String.Join(",", excludedOrphanIds) + "} - those rows stay, repairs stand.");
                        }
                    }

                    string outcomeMessage = $"{repairedOrphanIds.Count} still-needed role(s) repaired {{{String.Join(",", repairedOrphanIds)}}}";
                    if(failedOrphanIds.Count > 0) outcomeMessage += $", {failedOrphanIds.Count} repair attempt(s) FAILED {{{String.Join(",", failedOrphanIds)}}} (see errors above, left unrepaired and NOT deleted)";

                    Log.Info($"RepairOrphanRoleVersions: {orphanProfileIds.Length} orphan role(s) found {{{String.Join(",", orphanProfileIds)}}}, {outcomeMessage}, {deletedOrphanRowsCount} stale row(s) deleted.");

                    try
                    {
                        Log.Info("RepairOrphanRoleVersions: refreshing role caches via DelegationProfileManager.Initialize.");
                        // Reloads the role caches after the writes; a failure here is logged and
                        // does not change the return value.
                        DelegationProfileManager.Initialize();
                    }
                    catch(Exception exception)
                    {
                        Log.Exception(exception, "RepairOrphanRoleVersions: role cache refresh failed - a restart will rebuild it.");
                    }

                    return true;
                }
            }
            catch(Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Moves one orphaned version-0 role to version 1 within a single NHibernate session and
        /// transaction, together with its detail rows and, except for Resources roles, its
        /// BoardItemsByRoles rows; it throws when the role update does not hit exactly one row.
        /// </summary>
        private static void RepairRole(ManagementProfileInfo role, RecoveredMetadata sourceMetadata)
        {
            int profileId = role.profileId;
            // Creator restoration requires a createdBy value; the two timestamps fall back to the
            // role's own values when the source metadata lacks them.
            bool restoreCreator = sourceMetadata != null && sourceMetadata.createdBy.HasValue;

            using(NHibernate.ISession session = DBService.GetSession())
            using(NHibernate.ITransaction transaction = session.BeginTransaction())
            {
                List<string> setClauses = new List<string>
                {
                    "version=1",
                    "isLatestVersion=true"
                };
                if(restoreCreator)
                {
                    setClauses.Add($"{nameof(ManagementProfileInfo.createdBy)}=:createdBy");
                    setClauses.Add($"{nameof(ManagementProfileInfo.creationTime)}=:creationTime");
                    setClauses.Add($"{nameof(ManagementProfileInfo.updateTime)}=:updateTime");
                }

                // The HQL matches the row by profileType, profileId, version 0 and the role's
                // draftId; only the creator fields are bound as named parameters.
                IQuery roleUpdateQuery = session.CreateQuery(
                    $"update {nameof(ManagementProfileInfo)} set {String.Join(", ", setClauses)} " +
                    $"where {nameof(ManagementProfileInfo.profileType)}={role.profileType} and {nameof(ManagementProfileInfo.profileId)}={profileId} " +
                    $"and {nameof(ManagementProfileInfo.version)}=0 and {nameof(ManagementProfileInfo.draftId)}={role.draftId}");

                if(restoreCreator)
                {
                    roleUpdateQuery.SetParameter("createdBy",    sourceMetadata.createdBy.Value);
                    roleUpdateQuery.SetParameter("creationTime", sourceMetadata.creationTime ?? role.creationTime);
                    roleUpdateQuery.SetParameter("updateTime",   sourceMetadata.updateTime   ?? role.updateTime);
                }

                int updatedRolesCount = roleUpdateQuery.ExecuteUpdate();
                // Throwing here skips the commit, so the transaction is disposed uncommitted and
                // no update from this call persists.
                if(updatedRolesCount != 1)
                    throw new InvalidOperationException($"RepairRole: expected to update exactly 1 {nameof(ManagementProfileInfo)} row for profileId {profileId} (version 0, draftId {role.draftId}), but affected {updatedRolesCount}.");

                // Bring the details along to the new version.
                int editorDetailsUpdated = session.CreateQuery(
                    $"update {nameof(ManagementProfileDetail)} set {nameof(ManagementProfileInfo.version)}=1 " +
                    $"where {nameof(ManagementProfileInfo.profileType)}={role.profileType} and {nameof(ManagementProfileInfo.profileId)}={profileId} " +
                    $"and {nameof(ManagementProfileInfo.version)}=0 and {nameof(ManagementProfileInfo.draftId)}={role.draftId}")
                    .ExecuteUpdate();

                // Resources roles skip the BoardItemsByRoles update; for other roles that update
                // does not filter on draftId.
                bool isResourcesRole = role.moduleType == ModuleType.Resources;
                int boardItemsByRolesUpdatedCount = 0;
                if(!isResourcesRole)
                {
                    boardItemsByRolesUpdatedCount = session.CreateQuery(
                        $"update {nameof(Essentials.Delegation.DelegationDependentItems.BoardItemsByRoles)} set {nameof(ManagementProfileInfo.version)}=1 " +
                        $"where {nameof(ManagementProfileInfo.profileType)}={role.profileType} and {nameof(ManagementProfileInfo.profileId)}={profileId} " +
                        $"and {nameof(ManagementProfileInfo.version)}=0")
                        .ExecuteUpdate();
                }

                // All updates commit together, so the role, its details and its board items reach
                // version 1 in one step.
                transaction.Commit();
                Log.Info($"RepairRole: profileId {profileId} - version 0 -> 1 cascade bumped {editorDetailsUpdated} {nameof(ManagementProfileDetail)} row(s){(isResourcesRole ? "; no BoardItemsByRoles update - virtual tenant scope" : $" and {boardItemsByRolesUpdatedCount} {nameof(Essentials.Delegation.DelegationDependentItems.BoardItemsByRoles)} row(s)")}.");
            }

            Log.Info($"RepairRole: profileId {profileId} repaired - version 0 -> 1, isLatestVersion set true{(restoreCreator ? $", createdBy {sourceMetadata.createdBy} and creationTime {sourceMetadata.creationTime:u} restored from the source role" : ", original creation info not found - left as-is")}.");
        }

        /// <summary>
        /// Maps repaired profileIds to the creation metadata of the role each one came from, as
        /// recorded in the migration ledgers; the result holds only ids whose source was found, and
        /// it may be empty.
        /// </summary>
        private static Dictionary<int, RecoveredMetadata> GetSourceMetadataForRepairedRoles(int[] repairedOrphanIds)
        {
            Dictionary<int, RecoveredMetadata> sourceMetadataByProfileId = new Dictionary<int, RecoveredMetadata>();

            if(repairedOrphanIds.Length == 0)
                return sourceMetadataByProfileId;

            try
            {
                (Dictionary<int, Tuple<int, int>> roleUpdateDateRecordings, Dictionary<int, int> roleUpdateSourceMap) = RoleMetadataHelper.GetMigrationLedgers();
                // Starts from the source map, then lets entries from the date recordings override
                // it with their Item1. For example, source map {5→40} and recording {5→(41, x)}
                // resolve 5 to 41.
                Dictionary<int, int> sourceByProfileId = new Dictionary<int, int>(roleUpdateSourceMap);
                foreach(KeyValuePair<int, Tuple<int, int>> roleReplacementRecord in roleUpdateDateRecordings)
                    sourceByProfileId[roleReplacementRecord.Key] = roleReplacementRecord.Value.Item1;

                // With no ledger entries at all, the metadata query is skipped.
                if(sourceByProfileId.Count == 0)
                {
                    Log.Info($"{nameof(GetSourceMetadataForRepairedRoles)}: no 6000 migration ledger entries - skipping the source lookup, creation info left as-is.");
                    return sourceMetadataByProfileId;
                }

                List<int> repairedOrphansWithSource = repairedOrphanIds.Where(sourceByProfileId.ContainsKey).ToList();

                if(repairedOrphansWithSource.Count == 0)
                {
                    Log.Info($"{nameof(GetSourceMetadataForRepairedRoles)}: none of {repairedOrphanIds.Length} repaired role(s) appear in the 6000 ledgers - creation info left as-is.");
                    return sourceMetadataByProfileId;
                }

                // Source ids are de-duplicated, since several repaired roles can point to one
                // source role.
                Dictionary<int, RecoveredMetadata> sourceRoleMetadata = RoleMetadataHelper.GetSourceRoleMetadata(
                    repairedOrphansWithSource.Select(profileId => sourceByProfileId[profileId]).Distinct().ToList());

                foreach(int profileId in repairedOrphansWithSource)
                {
                    // Ids whose source role returned no metadata are left out of the result.
                    if(sourceRoleMetadata.TryGetValue(sourceByProfileId[profileId], out RecoveredMetadata metadata))
                        sourceMetadataByProfileId[profileId] = metadata;
                }

                // These two lists only split the unresolved ids for the log line: ids absent from
                // the ledgers, and ids mapped in the ledgers but with no metadata returned.
                List<int> repairedOrphansMissingFromLedger    = repairedOrphanIds.Except(sourceByProfileId.Keys).OrderBy(profileId => profileId).ToList();
                List<int> ledgerRepairedOrphansMissingSource  = repairedOrphansWithSource.Except(sourceMetadataByProfileId.Keys).OrderBy(profileId => profileId).ToList();
                Log.Info($"{nameof(GetSourceMetadataForRepairedRoles)}: {sourceMetadataByProfileId.Count} of {repairedOrphanIds.Length} repaired role(s) resolved their original creation info " +
                         $"{{{String.Join(",", sourceMetadataByProfileId.Keys.OrderBy(profileId => profileId))}}}; " +
                         $"{repairedOrphansMissingFromLedger.Count} not in the 6000 ledgers {{{String.Join(",", repairedOrphansMissingFromLedger)}}}; " +
                         $"{ledgerRepairedOrphansMissingSource.Count} ledger-mapped but with no audit trail {{{String.Join(",", ledgerRepairedOrphansMissingSource)}}}.");
            }
            catch(Exception exception)
            {
                // Best effort - the plain repair must still go through.
                Log.Exception(exception, nameof(GetSourceMetadataForRepairedRoles));
            }

            // After a caught exception this returns whatever entries were added before it.
            return sourceMetadataByProfileId;
        }

    }
}
