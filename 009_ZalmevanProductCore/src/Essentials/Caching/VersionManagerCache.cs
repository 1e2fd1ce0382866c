/*
 * Keeps in memory, per product, user and class type name, the VersionManager that marks a user's
 * unsaved draft profile, mirrored in the VersionManager table. An entry whose key is 0, the
 * default KeyValuePair, means no draft. Initialize fills the tree from the table.
 * UpdateRecordInCache records a new version-0 draft and deletes the user's previous unsaved draft
 * of the same type. GetUnsavedDraft reads the current draft, and DeleteInCache clears it. The
 * product and user come from the current MicroserviceContext and DelegationContext, except in
 * Initialize, where each row supplies its own user id.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;

using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.Caching
{
    /// <summary>
    /// Access to the plain Dictionary instances is serialized through cacheLock.
    /// </summary>
    public class VersionManagerCache
    {
        // key:serviceID , value:(key:userId, value:( key:classTypeInfo,value:(key:profileId, value:versionmanager )))
        private static readonly Dictionary<int, Dictionary<long, Dictionary<string, KeyValuePair<int, VersionManager>>>> cacheByVersionId;
        private static readonly object cacheLock = new object();

        static VersionManagerCache()
        {
            cacheByVersionId = new Dictionary<int, Dictionary<long, Dictionary<string, KeyValuePair<int, VersionManager>>>>();
        }

        public static void Initialize()
        {
            // Existing entries are not cleared first, so calling Initialize again overwrites
            // entries by key and keeps the rest.
            lock (cacheLock)
            try
            {
                foreach (VersionManager manager in DBService.FetchDatabaseItems<VersionManager>(null, null, 1000))
                {
                    try
                    {
                        // The outer levels are created for the current product id, but the write
                        // below uses the row's serviceID. A row whose serviceID has no entry yet
                        // throws there and is logged and skipped by the inner catch.
                        int serviceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                        long userId = manager.userId;
                        if (!cacheByVersionId.ContainsKey(serviceId))
                        {
                            cacheByVersionId[serviceId] = new Dictionary<long, Dictionary<string, KeyValuePair<int, VersionManager>>>();
                        }
                        if (!cacheByVersionId[serviceId].ContainsKey(userId))
                        {
                            cacheByVersionId[serviceId][userId] = new Dictionary<string, KeyValuePair<int, VersionManager>>();
                        }
                        if (!cacheByVersionId[serviceId][userId].ContainsKey(manager.classType))
                        {
                            cacheByVersionId[serviceId][userId][manager.classType] = new KeyValuePair<int, VersionManager>();
                        }
                        cacheByVersionId[manager.serviceID][manager.userId][manager.classType] = new KeyValuePair<int, VersionManager>(manager.profileId, manager);
                    }
                    catch (Exception exception)
                    {
                        Log.Exception(exception, "Error occurs while initializing versionManagerCache");
                    }
                }
            }
            catch (Exception exception2)
            {
                Log.Exception(exception2);
            }
        }

        /// <summary>
        /// Clears the entry for the current user and class type when it holds a profile, then
        /// deletes the table rows that match profileId and classType. The cache check ignores
        /// profileId: with profile 5 cached, DeleteInCache(type, 9) clears the entry and deletes
        /// the rows for profile 9. A user with no entries under the product throws inside the lock,
        /// which is logged and returns false. Otherwise the result is true, even when nothing was
        /// cleared.
        /// </summary>
        public static bool DeleteInCache(string clasType, int profileId)
        {
            lock (cacheLock)
            try
            {
                AbstractCriterion criterion = Restrictions.And(Restrictions.Eq("profileId", profileId), Restrictions.Eq("classType", clasType));
                int productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                if (cacheByVersionId.Count != 0 && cacheByVersionId.ContainsKey(productId) && (cacheByVersionId[productId][DelegationContext.GetCurrentContext().userId].ContainsKey(clasType) && cacheByVersionId[productId][DelegationContext.GetCurrentContext().userId][clasType].Key > 0))
                {
                    cacheByVersionId[productId][DelegationContext.GetCurrentContext().userId][clasType] = new KeyValuePair<int, VersionManager>();
                    DBService.DeleteDatabaseItems<VersionManager>(criterion);
                }
                return true;
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
                return false;
            }
        }

        /// <summary>
        /// update in versionManagerCache
        /// </summary>
        public static void UpdateRecordInCache<T>(T sourceObject) where T : ConfigurationProfileInfo, new()
        {
            // GetUnsavedDraft takes this same lock. Monitor locks are reentrant, so the nested
            // call does not block.
            lock (cacheLock)
            try
            {
                long userId = DelegationContext.GetCurrentContext().userId;
                int productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                VersionManager versionManager = new VersionManager
                {
                    profileId = sourceObject.profileId,
                    classType = sourceObject.GetType().ToString(),
                    userId = userId,
                    serviceID = productId
                };
                // Only unsaved objects, those with version 0, are tracked. Any other version
                // returns without changes.
                if (sourceObject.version == 0)
                {
                    versionManager.isUnsavedDraft = true;
                    GetUnsavedDraft(versionManager.classType);
                    int old_draftProfileId = GetUnsavedDraft(versionManager.classType);

                    // A different profile already recorded as this user's unsaved draft of the
                    // type is removed: first its filters, then its dependencies, then its rows.
                    // For example, with draft 4 recorded, an arriving profile 7 removes profile 4.
                    // Failures are logged, and the new draft is still recorded.
                    if (old_draftProfileId > 0 && old_draftProfileId != versionManager.profileId)
                    {
                        //delete old unsaved draft
                        try
                        {
                            T oldDraft = ConfigurationProfileInfo.Get<T>(old_draftProfileId, true, 0);
                            ConfigurationProfileDelegation.DeleteFilterForSource(oldDraft);
                            ExceptionUtil.Try(() => oldDraft.DeleteDependencies(oldDraft));
                            DBService.DeleteDatabaseItems<T>(Restrictions.Eq("profileId", oldDraft.profileId));
                        }
                        catch (Exception exception)
                        {
                            Log.Exception(exception);
                        }

                    }
                }
                else
                {
                    return;
                }
                if (!cacheByVersionId.ContainsKey(productId))
                {
                    cacheByVersionId[productId] = new Dictionary<long, Dictionary<string, KeyValuePair<int, VersionManager>>>();
                }
                if (!cacheByVersionId[productId].ContainsKey(userId))
                {
                    cacheByVersionId[productId][userId] = new Dictionary<string, KeyValuePair<int, VersionManager>>();
                }
                if (!cacheByVersionId[productId][userId].ContainsKey(versionManager.classType))
                {
                    cacheByVersionId[productId][userId][versionManager.classType] = new KeyValuePair<int, VersionManager>();
                }
                // With draftId 0, the entry is left empty and nothing is written to the table.
                // Otherwise the entry holds this profile and the manager is inserted or updated.
                if (sourceObject.draftId == 0)
                {
                    cacheByVersionId[productId][userId][sourceObject.GetType().ToString()] = new KeyValuePair<int, VersionManager>();
                }
                else
                {
                    cacheByVersionId[productId][userId][sourceObject.GetType().ToString()] = new KeyValuePair<int, VersionManager>(sourceObject.profileId, versionManager);
                    DBService.TryInsertOrUpdate(versionManager);
                }
            }
            catch (Exception exception2)
            {
                Log.Exception(exception2);
            }
        }

        /// <summary>
        /// Returns the profile id of the recorded draft for the current user, product and class
        /// type, or 0 when none is recorded. A missing level in the tree throws
        /// KeyNotFoundException, which is logged and also gives 0.
        /// </summary>
        public static int GetUnsavedDraft(string classTypeInfo)
        {
            lock (cacheLock)
            try
            {
                long userId = DelegationContext.GetCurrentContext().userId;
                int productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                if (cacheByVersionId[productId][userId][classTypeInfo].Key > 0)
                {
                    VersionManager obj = cacheByVersionId[productId][userId][classTypeInfo].Value;
                    return obj.profileId;
                }
                return 0;
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
                return 0;
            }
        }

    }
}
