/*
 * Holds one dashboard statistic tied to a scope, profile and filter, and saves it. Persist can
 * first call Transform to stamp the update time. It then fills a missing scope name from
 * ScopeInfoCache through GetScopeName and pushes the stat into DashboardStatsCache. Last, it
 * writes the stat to the database, unless impersonation is set in the current delegation context.
 * Subclasses can override Transform, GetSubId and both Persist overloads. CrunchedStatList uses
 * GetSubId to key the stats it groups.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Reporting.Dashboard
{
    public class CrunchedStat : ICrunchedStat
    {

        #region Properties

        public virtual int scopeType { get; set; }
        public virtual int scopeId { get; set; }
        public virtual string scopeName { get; set; }
        public virtual long profileId { get; set; }
        public virtual long filterId { get; set; }
 

        #region metadata

        public virtual DateTime syncDataUpdateTime { get; set; }

        #endregion


        #endregion

        #region Constructors
        public CrunchedStat()
        {
        }

        /// <summary>
        /// Leaves scopeName and filterId unset: scopeName is looked up on the first Persist, and
        /// filterId stays 0 unless it is assigned.
        /// </summary>
        public CrunchedStat(int scopeType, int scopeId, long profileId)
        {
            this.scopeType = scopeType;
            this.scopeId = scopeId;
            this.profileId = profileId;
 
        }
        #endregion

        #region Methods
 
        /// <summary>
        /// The base step only stamps the update time in UTC. Persist runs it before caching unless
        /// transform is false.
        /// </summary>
        public virtual void Transform()
        {
            syncDataUpdateTime = DateTime.UtcNow;
        }

        public virtual void Persist()
        {
            Persist(transform: true);
        }

        private static Dictionary<int, Dictionary<int, string>> ScopeNames = new();

        public virtual void Persist(bool transform, bool isUpdating = false)
        {
            try
            {
                if (transform)
                    Transform();
                // A name that is already set is kept. A lookup miss leaves it null, so the next
                // Persist tries the lookup again.
                if (scopeName == null)
                    scopeName = GetScopeName(scopeType, scopeId);
                var isNewStat = DashboardStatsCache.PushItem(this, pushToStore: true, isUpdating: isUpdating);
                // While impersonation is set, the stat still reaches the cache but is not written
                // to the database.
                if (!DelegationContext.GetCurrentContext().impersonation.isSet)
                    DBService.InsertIfUpdateFails(this);

            }
            catch (Exception ex)
            {
                // Errors are logged with the stat serialized as JSON and are not rethrown, so the
                // caller sees no failure.
                Log.Exception(ex, this.ToJsonString());
            }
        }

        /// <summary>
        /// Null means the stat has no sub id of its own, and CrunchedStatList then derives one
        /// through StatsInfo.GetSubIds.
        /// </summary>
        public virtual Object GetSubId()
        {
            return null;
        }

        /// <summary>
        /// Returns the cached friendly name. It returns null, after logging a warning, when no name
        /// is found, and null, after logging the exception, when the lookup throws.
        /// </summary>
        public static string GetScopeName(int scopeType, int scopeId)
        {
            try
            {
                var name = ScopeInfoCache.Get(scopeType, scopeId)?.FriendlyName;

                if (name != null)
                    return name;


                Log.Warn($"Scope Name Not found for the scopeType : {scopeType}, scopeId : {scopeId}");


            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"{scopeType} {scopeId}");
            }
            return null;
        }



        #endregion
    }
}
