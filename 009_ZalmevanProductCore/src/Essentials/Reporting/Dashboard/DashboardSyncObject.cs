/*
 * Wraps one crunched stat, or a CrunchedStatList, as the data-sync payload that
 * DashboardStatsCache pushes to the dashboard store. It copies the stat's scope, profile, filter
 * and sync-time fields and derives statType and a path-like id. CanPush decides, for each
 * receiving profile, whether the payload goes to that user. Along the way it may seed a missing
 * per-user stat or start StatCrunchJob runs, so calling it has side effects. Profile-0 entries
 * serve as the shared copy, and a user's copy is recomputed when it is older.
 */
using System;
using System.Linq;
using System.Reflection;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.DataSync;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Common;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.ExcelSource;
using Zalmevan.ProductCore.Persistence.Extensions;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using static Zalmevan.ProductCore.Essentials.Caching.ScopeInfoCache;
using Microsoft.AspNetCore.SignalR;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;

namespace Zalmevan.ProductCore.Essentials.Reporting.Dashboard {
    public class DashboardSyncObject : IDataSyncObject {
        /// <summary>
        /// Built as scopeType/scopeId/profileId/statType, for example 2/15/0/Ns.MyStat for a shared
        /// stat; OnUpdate is keyed on this value.
        /// </summary>
        public virtual string id { get; set; }
        public virtual int scopeType { get; set; }
        public virtual int scopeId { get; set; }
        public virtual long profileId { get; set; }
        public virtual long filterId { get; set; }
        public virtual DateTime syncDataUpdateTime { get; set; }
        public virtual string statType { get; set; }
        /// <summary>
        /// Set by PushToStore and by CanPush when a recompute is started; once set, CanPush will
        /// not start another recompute through this object.
        /// </summary>
        public virtual bool isUpdating { get; set; }
        public virtual ICrunchedStat stat { get; set; }

        public DashboardSyncObject() {
        }

        public DashboardSyncObject(ICrunchedStat crunchedStat) {
            scopeType = crunchedStat.scopeType;
            scopeId = crunchedStat.scopeId;
            profileId = crunchedStat.profileId;
            filterId = crunchedStat.filterId;
            syncDataUpdateTime = crunchedStat.syncDataUpdateTime;
            stat = crunchedStat;
            // A list reports the TypeName it carries, so statType names the stat type rather than
            // the list class, which is what the TypeMap lookups in CanPush expect.
            if (crunchedStat is CrunchedStatList list)
                statType = list.TypeName;
            else
                statType = crunchedStat.GetType().FullName;
            id = $"{scopeType}/{scopeId}/{profileId}/{statType}";
        }

        /// <summary>
        /// Under impersonation, the passed profile id is replaced by the impersonated account,
        /// while a super admin who is not impersonating only receives profile-0 entries. Otherwise
        /// the dashboard must pass VerifyDashboard and the profile must be allowed on the scope.
        /// With dashboard delegation, a shared entry only triggers seeding of the user's own stat,
        /// and the user's own entry is what gets sent. Without delegation, only shared entries are
        /// sent. Exceptions are logged and yield false.
        /// </summary>
        public bool CanPush(long profileId) {
            try {
                var context = DelegationContext.GetCurrentContext();
                if (context.impersonation.isSet)
                    profileId = context.impersonation.accountId;
                else if (context.user.isSuperAdmin) // Super admin should see only for super admin
                    return this.profileId == 0;
                if (ReportAccessVerifier.VerifyDashboard(statType)) {
                    if (UserScopeCache.CheckAllowed(profileId, scopeType, scopeId)) {
                        if (ReportAccessVerifier.HasDashboardDelegation(statType)) { // Show only if the technician has delegation
                            if (this.profileId == 0) {
                                // Checks for the user's own cached entry by invoking HasItem<T>,
                                // with T resolved from statType through TypeMap.
                                bool haveDashboardItem = (bool)GenericUtil.InvokeGenericMethod(DashboardStatsCache.HasItemMethodInfo, DashboardStatsCache.TypeMap[statType], null, scopeType, scopeId, profileId);
                                if (!haveDashboardItem) { // Run the dashboard section summary computation if it haven't been done till the present day. Conditional check is required because we will call CanPush() a number of times and prevent us from running the recompute method over and over.
                                    // Stops when the type has no public Compute method and
                                    // StatsInfo does not mark statType as DPM.
                                    if (DashboardStatsCache.TypeMap[statType].GetMethod("Compute") == null && !StatsInfo.CheckIsDPM(statType))
                                        return false; //Stat have no dynamic compute and there is no mapper
                                    // Persists an empty stat carrying the user's scope and
                                    // profile, then starts a crunch job for that profile and
                                    // passes along whether impersonation is active.
                                    var emptyStat = (CrunchedStat)Activator.CreateInstance(DashboardStatsCache.TypeMap[statType]);
                                    emptyStat.scopeType = scopeType;
                                    emptyStat.scopeId = scopeId;
                                    emptyStat.profileId = profileId;
                                    emptyStat.Persist(false, true);
                                    StatCrunchJob.Run(statType, new CrunchedStat(scopeType, scopeId, profileId), context.impersonation.isSet);
                                }
                                // The shared entry itself is never sent to a delegated user.
                                return false;
                            }
                            if (profileId == this.profileId) { // Profile id Check
                                var dataSynchTimeGlobal = (DateTime)GenericUtil.InvokeGenericMethod(DashboardStatsCache.GetSyncTimeMethodInfo, DashboardStatsCache.TypeMap[statType], null, scopeType, scopeId, 0);
                                // Recomputes only when this copy is older than the shared
                                // profile-0 copy and has a real sync time; MinValue, which is
                                // GetSyncTime's default, is skipped. Example: shared copy at
                                // 10:05, this copy at 10:00 and not updating gives one job for
                                // this profile plus one per dependent stat.
                                if (!isUpdating && dataSynchTimeGlobal > syncDataUpdateTime && syncDataUpdateTime != DateTime.MinValue) {
                                    isUpdating = true;
                                    StatCrunchJob.Run(statType, new CrunchedStat(scopeType, scopeId, profileId)); // We need to run this job for that particular profile, else other failed stats will try to crunch for all profileids in the subtype
                                    if (DashboardConfig.DependentStatsOnDelegation.ContainsKey(statType)) {
                                        foreach (var subtype in DashboardConfig.DependentStatsOnDelegation[statType]) {
                                            StatCrunchJob.Run(subtype, new CrunchedStat(scopeType, scopeId, profileId));
                                        }
                                    }
                                }
                                // The user's own copy is sent even when a recompute has just been
                                // started.
                                return true;
                            }
                        } else if (this.profileId == 0) {
                            return true;
                        }
                    }
                }
            } catch (Exception e) {
                Log.Exception(e, $"{statType}/{scopeId} ProfileId={profileId}");
            }
            return false;
        }

        /// <summary>
        /// Returns this object unchanged for every profile and reports that no normalization took
        /// place.
        /// </summary>
        public IDataSyncObject Normalize(long profileId, out bool isNormalized) {
            isNormalized = false;
            return this;
        }
    }
}
