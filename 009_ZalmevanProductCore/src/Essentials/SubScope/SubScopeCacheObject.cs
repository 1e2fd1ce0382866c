/*
 * Keeps a per-user list of sub-scope values, each identified by a picker id plus a scope data
 * combination. The whole list is stored as one object through ProfileTypeAccountManager under a
 * fixed key, the Administrator module and the logged-in user id. UpdateSubScope loads the stored
 * list or starts an empty one, then adds or overwrites the matching entry with the current UTC
 * time and writes the full list back. GetCacheList reads the stored list and returns an empty list
 * when nothing is stored.
 */
using Zalmevan.ProductCore.Essentials.Caching;
using System;
using System.Collections.Generic;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Authentication;

namespace Zalmevan.ProductCore.Essentials.SubScope
{
    public class SubScopeCacheObject
    {
        public string subScopePickerId { get; set; }
        public string scopeDataCombination { get; set; }
        public DateTime lastUpdatedDateTime { get; set; }
        public string value { get; set; }
    }

    public class SubScopeCacheListModel
    {
        /// <summary>
        /// The same key is used for every user; the user id passed alongside it keeps the stored
        /// lists apart.
        /// </summary>
        private static readonly string SubScopeCacheKey = "SubScope";
        public List<SubScopeCacheObject> subScopes { get; set; }
        public SubScopeCacheListModel()
        {
            subScopes = new List<SubScopeCacheObject>();
        }
        private void AddOrUpdate(string subScopeId,string scopeDataCombination, string value)
        {
            // An entry matches only when both the picker id and the combination are equal to the
            // arguments, using case-sensitive ordinal string comparison.
            var existingRecord = subScopes.Find(x => x.subScopePickerId.Equals(subScopeId) && x.scopeDataCombination.Equals(scopeDataCombination));
            if(existingRecord!=null)
            {
                existingRecord.lastUpdatedDateTime = DateTime.UtcNow;
                existingRecord.value = value;
            }
            else
            {
                subScopes.Add(new SubScopeCacheObject { subScopePickerId = subScopeId, scopeDataCombination = scopeDataCombination, value = value, lastUpdatedDateTime = DateTime.UtcNow});
            }
            // Saves the entire list on every add or update, replacing what is stored for the user
            // who is logged in at the time of the call.
            ProfileTypeAccountManager.Put(this, SubScopeCacheKey, ModulesEnum.Administrator, AppAuthenticator.GetLoggedInUserId());
        }

        private static SubScopeCacheListModel GetSubScopeCacheListModel()
        {
            return ProfileTypeAccountManager.Get<SubScopeCacheListModel>(SubScopeCacheKey, ModulesEnum.Administrator, AppAuthenticator.GetLoggedInUserId());
        }

        public static List<SubScopeCacheObject> GetCacheList()
        {
            var list = GetSubScopeCacheListModel();
           // Null means nothing has been stored yet for this user.
           if(list == null)
                return new List<SubScopeCacheObject>();
            else
                return list.subScopes;
        }

        public static void UpdateSubScope(string subScopeId, string scopeDataCombination, string value)
        {
            // Starting from a new model when nothing is stored means the first update creates the
            // stored list.
            var existingRecord = GetSubScopeCacheListModel() ?? new SubScopeCacheListModel();
            existingRecord.AddOrUpdate(subScopeId, scopeDataCombination, value);           
        }
    }
}
