using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json.Linq;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Helpers.Patch
{
    /// <summary>
    /// Reads what the 6.0.0.0 role migration (Essentials_Version_5136_to_6000) left behind, so later
    /// patches can rebuild the names and creators of roles and virtual tenant scopes.
    /// </summary>
    public static class RoleMetadataHelper
    {
        private const string VirtualTenantLedgerKey = "BatchProgress-Patch-6.0.0.0-Essentials-VirtualTenantPatch-role";
        private const string LHSRoleLedgerKey = "BatchProgress-Patch-6.0.0.0-Essentials-LHSRolePatch-role";

        /// <summary>
        /// Item1: virtual scope profileId to (source role profileId, tenant id); Item2: extracted role
        /// profileId to source role profileId. Both are empty when the migration stored nothing.
        /// </summary>
        public static (Dictionary<int, Tuple<int, int>>, Dictionary<int, int>) GetMigrationLedgers()
        {
            var virtualScopes = new Dictionary<int, Tuple<int, int>>();
            var roles = new Dictionary<int, int>();
            try
            {
                // The migration stored them keyed by source role: source -> tenant -> virtual scope,
                // and source -> extracted role.
                if (CacheManager.HasKey(VirtualTenantLedgerKey))
                    foreach (var bySource in CacheManager.Get<Dictionary<int, Dictionary<int, int>>>(VirtualTenantLedgerKey) ?? new())
                        foreach (var byTenant in bySource.Value)
                            virtualScopes[byTenant.Value] = Tuple.Create(bySource.Key, byTenant.Key);
                if (CacheManager.HasKey(LHSRoleLedgerKey))
                    foreach (var bySource in CacheManager.Get<Dictionary<int, int>>(LHSRoleLedgerKey) ?? new())
                        roles[bySource.Value] = bySource.Key;
            }
            catch (Exception e) { Log.Exception(e, nameof(GetMigrationLedgers)); }
            return (virtualScopes, roles);
        }

        /// <summary>
        /// Metadata of the latest stored version of each given role; roles no longer stored are left out.
        /// </summary>
        public static Dictionary<int, RecoveredMetadata> GetSourceRoleMetadata(List<int> sourceRoleIds)
        {
            var result = new Dictionary<int, RecoveredMetadata>();
            if (sourceRoleIds == null || sourceRoleIds.Count == 0) return result;
            var rows = DBService.FetchDatabaseItems<ManagementProfileInfo>(Restrictions.In(nameof(ManagementProfileInfo.profileId), sourceRoleIds.ToArray()));
            foreach (var role in rows.GroupBy(x => x.profileId).Select(g => g.OrderByDescending(x => x.version).First()))
                result[role.profileId] = new RecoveredMetadata(role.name, role.description, role.createdBy, role.creationTime, role.updatedBy, role.updateTime);
            return result;
        }

        /// <summary>
        /// The JSON object that an audit description carries (from its first '{' to its last '}'), or
        /// null when there is none.
        /// </summary>
        public static JObject TryGetCpiSnapshot(string description)
        {
            if (string.IsNullOrEmpty(description)) return null;
            int start = description.IndexOf('{'), end = description.LastIndexOf('}');
            if (start < 0 || end <= start) return null;
            try { return JObject.Parse(description.Substring(start, end - start + 1)); }
            catch (Exception) { return null; }
        }
    }
}
