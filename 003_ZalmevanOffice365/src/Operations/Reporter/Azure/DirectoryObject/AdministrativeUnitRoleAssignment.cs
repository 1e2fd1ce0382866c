/*
 * Holds Entra role assignments scoped to administrative units, both as the persisted row and as
 * the shape Graph role assignment responses are read into. SyncRoleAssignments loads the tenant's
 * non-deleted administrative unit ids from the database and queries Graph role assignments for
 * those scopes in filtered chunks, page by page. It fills in tenant and unit ids through
 * TryPrepare, then upserts and change-tracks each row. ResolveAdministrativeUnitId works on its
 * own, finding the unit an event touched from a directory audit record with a matching correlation
 * id. Equality and hashing use the same four fields as the mapped composite id.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.Auth;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class AdministrativeUnitRoleAssignment
    {
        /// <summary>
        /// Used both to build the scope filter sent to Graph and to parse the unit id back out of
        /// each returned directoryScopeId.
        /// </summary>
        private const string AdministrativeUnitScopePrefix = "/administrativeUnits/";
        /// <summary>
        /// Caps how many scopes go into one $filter; for example 40 units give chunks of 15, 15 and
        /// 10, so three separate paged queries.
        /// </summary>
        private const int ScopeFilterChunkSize = 15;

        /// <summary>
        /// tenantId, administrativeUnitId and isDeleted are set by TryPrepare; Graph only fills the
        /// fields named in $select.
        /// </summary>
        public virtual int tenantId { get; set; }
        public virtual Guid administrativeUnitId { get; set; }
        public virtual Guid principalId { get; set; }
        public virtual Guid roleDefinitionId { get; set; }
        public virtual bool isDeleted { get; set; }
        public virtual string directoryScopeId { get; set; }

        public static bool SyncRoleAssignments(int tenantId)
        {
            try
            {
                // Only assignments scoped to a tracked administrative unit are relevant.
                ProjectionList columns = Projections.ProjectionList()
                    .Add(Projections.Property(nameof(AdministrativeUnit.objectId)));
                AbstractCriterion criteria = Restrictions.And(
                    Restrictions.Eq(nameof(AdministrativeUnit.tenantId), tenantId),
                    Restrictions.Eq("aad_isDeleted", false));
                // Each projected objectId is turned into a Guid through its string form. With no
                // units the chunk loop never runs and the method returns true with zero synced.
                var administrativeUnitIds = DBService
                    .FetchDatabaseItemsByProjection<AdministrativeUnit>(
                        criteria, columns, null, 1000)
                    .Select(id => new Guid(id.ToString()))
                    .ToList();

                // The token header is built once and reused for every chunk and page of this sync.
                var headers = GetSyncHeaders(tenantId);
                int syncedAssignments = 0;

                foreach (Guid[] scopeChunk in administrativeUnitIds.Chunk(ScopeFilterChunkSize))
                {
                    // For two units the filter reads directoryScopeId in
                    // ('/administrativeUnits/<id1>','/administrativeUnits/<id2>'). The dictionary
                    // is rebuilt for each chunk, so clearing it after a first page does not affect
                    // the next chunk.
                    var queryParams = new Dictionary<string, string>
                    {
                        ["$filter"] = "directoryScopeId in ("
                                      + string.Join(",", scopeChunk.Select(id => $"'{AdministrativeUnitScopePrefix}{id}'"))
                                      + ")",
                        ["$select"] = "principalId,roleDefinitionId,directoryScopeId"
                    };

                    string nextLink = GetRoleAssignmentsUri(tenantId);
                    while (!nextLink.IsNullOrEmpty())
                    {
                        GraphResponse<AdministrativeUnitRoleAssignment> response =
                            GraphClient.GetWithRetry<AdministrativeUnitRoleAssignment>(tenantId, nextLink, queryParams,
                                headers, true, true);

                        // A failure mid-chunk leaves the remaining scopes unsynced; the next Entra sync retries the
                        // tenant as a whole.
                        if (response == null || response.status != default)
                        {
                            // syncedAssignments counts across all chunks, so the logged number
                            // includes rows from earlier chunks that stay saved. A null response
                            // is logged with status "none".
                            Log.Error($"T:{tenantId} Administrative unit role assignment pull failed with status " +
                                      $"{response?.status.ToString() ?? "none"} after {syncedAssignments} assignment(s); it is retried on the next Entra sync");
                            return false;
                        }

                        // A page with no value list is handled as empty, and paging still follows
                        // its nextLink.
                        foreach (AdministrativeUnitRoleAssignment assignment in response.value ?? new List<AdministrativeUnitRoleAssignment>())
                        {
                            // Assignments whose scope is not an administrative unit are skipped
                            // and neither stored nor counted.
                            if (!TryPrepare(tenantId, assignment)) continue;

                            // The upsert is keyed by the composite id, so a repeat sync updates
                            // the same row instead of adding one.
                            DBService.TryInsertOrUpdate(assignment);
                            ChangeTrackPuRule.AddToChangeTrack(assignment, typeof(AdministrativeUnitRoleAssignment), AuditDataModule.AdministrativeUnitRoleAssignment, true);
                            syncedAssignments++;
                        }

                        nextLink = response.nextLink; // Updating with the latest next link for paging
                        queryParams = null; // Filter applied only in the 1st request
                    }
                }

                Log.Info($"T:{tenantId} Administrative unit role assignments synced: {syncedAssignments} across {administrativeUnitIds.Count} administrative unit(s)");
                return true;
            }
            catch (Exception e)
            {
                // Any exception, including one from token retrieval or the database fetch, ends
                // the whole sync with false.
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Only the audit fields needed to match an event and read its targets are deserialized.
        /// </summary>
        private class DirectoryAuditRecord
        {
            public string activityDisplayName { get; set; }
            public List<DirectoryAuditTarget> targetResources { get; set; }
        }

        private class DirectoryAuditTarget
        {
            public string id { get; set; }
            public string type { get; set; }
        }

        /// <summary>
        /// Resolves the administrative unit a roleManagement directory write event applies to, by resolving
        /// the triggering directory audit record's AdministrativeUnit target from the correlation id.
        /// </summary>
        public static Guid ResolveAdministrativeUnitId(int tenantId, string correlationId, string operation, Guid principalId)
        {
            try
            {
                // A correlation id that is not a GUID skips the lookup and goes straight to the
                // not-found log.
                if (Guid.TryParse(correlationId, out Guid correlationGuid))
                {
                    // Trailing periods are trimmed so an operation such as "Add x." matches an
                    // activityDisplayName of "Add x".
                    string activity = (operation ?? "").TrimEnd('.');
                    Dictionary<string, string> queryParams = new Dictionary<string, string>
                    {
                        ["$filter"] = $"correlationId eq '{correlationGuid}'"
                    };

                    foreach (var record in GraphClient.GetWithNextLink<DirectoryAuditRecord>(tenantId,
                                 MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "auditLogs/directoryAudits", queryParams))
                    {
                        var targets = record.targetResources ?? new List<DirectoryAuditTarget>();
                        // A record counts only if its activity matches case-insensitively and one
                        // of its targets carries the principal's id.
                        if (!activity.Equals(record.activityDisplayName, StringComparison.OrdinalIgnoreCase)
                            || !targets.Any(target => Guid.TryParse(target.id, out Guid id) && id == principalId))
                        {
                            continue;
                        }

                        // If the matching record has no AdministrativeUnit target, or its id is
                        // not a GUID, the loop moves on to the next record.
                        DirectoryAuditTarget auTarget = targets.FirstOrDefault(target =>
                            "AdministrativeUnit".Equals(target.type, StringComparison.OrdinalIgnoreCase));
                        if (auTarget != null && Guid.TryParse(auTarget.id, out Guid administrativeUnitId))
                            return administrativeUnitId;
                    }
                }

                // Reached only when no record yields a unit; an exception is logged by the catch
                // instead.
                Log.PuruleError($"T:{tenantId} Administrative unit not found for '{operation}' (correlation {correlationId}, principal {principalId})");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            // Guid.Empty is the not-found result, so callers must check for it.
            return Guid.Empty;
        }

        private static bool TryPrepare(int tenantId, AdministrativeUnitRoleAssignment assignment)
        {
            // Scopes such as "/" (tenant-wide) fail here and are rejected.
            if (!TryGetAdministrativeUnitId(assignment.directoryScopeId, out Guid administrativeUnitId))
            {
                Log.Info($"T:{tenantId} Skipped role assignment with scope '{assignment.directoryScopeId}'");
                return false;
            }

            assignment.tenantId = tenantId;
            assignment.administrativeUnitId = administrativeUnitId;
            assignment.isDeleted = false;
            return true;
        }

        /// <summary>
        /// "/administrativeUnits/" followed by a GUID yields that GUID. Null, another prefix, or a
        /// non-GUID tail returns false with Guid.Empty. The prefix check ignores case.
        /// </summary>
        private static bool TryGetAdministrativeUnitId(string directoryScopeId, out Guid administrativeUnitId)
        {
            administrativeUnitId = Guid.Empty;
            string scopeId = directoryScopeId ?? "";
            return scopeId.StartsWith(AdministrativeUnitScopePrefix, StringComparison.OrdinalIgnoreCase)
                   && Guid.TryParse(scopeId.Substring(AdministrativeUnitScopePrefix.Length), out administrativeUnitId);
        }

        private static Dictionary<string, string> GetSyncHeaders(int tenantId)
        {
            return new Dictionary<string, string>
            {
                ["Authorization"] = "Bearer " + AzureAppInfo.GetTokenForAzureSync(tenantId, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId))
            };
        }

        private static string GetRoleAssignmentsUri(int tenantId)
        {
            return MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "roleManagement/directory/roleAssignments";
        }

        private string GetKey()
        {
            // Produces a key such as "5|<unit>|<principal>|<role>", built from the same fields
            // Equals compares, so equal objects hash alike.
            return string.Join("|", new List<object>
            {
                tenantId,
                administrativeUnitId,
                principalId,
                roleDefinitionId
            });
        }

        public override bool Equals(object obj)
        {
            // A null or differently typed obj makes each lifted comparison false. directoryScopeId
            // and isDeleted are not part of equality.
            return (obj as AdministrativeUnitRoleAssignment)?.tenantId == this.tenantId
                   && (obj as AdministrativeUnitRoleAssignment)?.administrativeUnitId == this.administrativeUnitId
                   && (obj as AdministrativeUnitRoleAssignment)?.principalId == this.principalId
                   && (obj as AdministrativeUnitRoleAssignment)?.roleDefinitionId == this.roleDefinitionId;
        }

        public override int GetHashCode()
        {
            return GetKey().GetHashCode();
        }

        public virtual string GetTableName()
        {
            return AdministrativeUnitRoleAssignmentMap.tableName;
        }
    }
}
