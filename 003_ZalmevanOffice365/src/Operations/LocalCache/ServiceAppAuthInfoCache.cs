/*
 * Holds service app authorization records in memory with their tokens in plain text, while the
 * database rows keep the tokens encrypted. Initialize loads all rows and decrypts the tokens into
 * deep copies. The getters filter by tenant sequence number and app, and SmartUpdate writes an
 * encrypted copy to the database before swapping the cached entry. RemoveOldAuthObject drops a
 * record from both the cache and the database. The getter filters and the update run under
 * lockObject.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Zalmevan.Office365.Operations.LocalCache
{
    public class ServiceAppAuthInfoCache
    {
        public static HashSet<ServiceAppAuthInfo> Items;

        private static object lockObject = new object();
        public static void Initialize()
        {
            try
            {
                // A new empty set is assigned before the query, so a failed load leaves the cache
                // empty or partly filled rather than keeping the previous records.
                Items = new HashSet<ServiceAppAuthInfo>();
                Log.Info("Initializing AzureAppAuthInfoCache...");
                IList<ServiceAppAuthInfo> serviceAppAuthInfoItems;
                using (ISession session = DBService.GetSession())
                {
                    using (ITransaction transaction = session.BeginTransaction())
                    {
                        serviceAppAuthInfoItems = session.CreateCriteria(typeof(ServiceAppAuthInfo)).List<ServiceAppAuthInfo>();
                        transaction.Commit();
                    }
                }
                Log.Info($"Found {serviceAppAuthInfoItems.Count} AppAuthInfo objects.");
                if (serviceAppAuthInfoItems.Count > 0)
                {
                    foreach (var item in serviceAppAuthInfoItems)
                    {
                        // The copy receives the plain tokens, so the entity read from the session
                        // keeps its stored encrypted values.
                        var serviceAppAuthInfoItem = item.DeepCopy();
                        serviceAppAuthInfoItem.accessToken = SecurityHelper.Decrypt(item.accessToken);
                        serviceAppAuthInfoItem.refreshToken = SecurityHelper.Decrypt(item.refreshToken);
                        serviceAppAuthInfoItem.idToken = SecurityHelper.Decrypt(item.idToken);
                        Items.Add(serviceAppAuthInfoItem);
                    }
                    
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error while initializing AzureAppAuthInfoCache");
            }
        }

        /// <summary>
        /// Iterator method, so nothing runs until enumeration starts. Matches are copied under the
        /// lock and yielded after it, so callers enumerate outside the lock; entries that need
        /// re-authentication are skipped.
        /// </summary>
        public static IEnumerable<ServiceAppAuthInfo> GetByTenant(int tenantId, ServiceApplicationName appName)
        {
            if (Items != null && Items.Count > 0)
            {
                List<ServiceAppAuthInfo> matches;
                lock (lockObject)
                    matches = Items.Where(app => (app.tenantSequenceId == tenantId && app.appNameInt == (int)appName)).ToList();
                foreach (ServiceAppAuthInfo app in matches)
                {
                    if (!app.authenticationRequired)
                        yield return app;
                }
            }
        }

        /// <summary>
        /// Uses the same filter as GetByTenant but also returns entries whose
        /// authenticationRequired is set.
        /// </summary>
        public static IEnumerable<ServiceAppAuthInfo> GetAll(int tenantId, ServiceApplicationName appName)
        {
            if (Items != null && Items.Count > 0)
            {
                List<ServiceAppAuthInfo> matches;
                lock (lockObject)
                    matches = Items.Where(app => (app.tenantSequenceId == tenantId && app.appNameInt == (int)appName)).ToList();
                foreach (ServiceAppAuthInfo app in matches)
                {
                    yield return app;
                }
            }
        }

        /// <summary>
        /// Adds a match on the authorizing profile id to the GetByTenant filter.
        /// </summary>
        public static IEnumerable<ServiceAppAuthInfo> GetByUser(int tenantId, ServiceApplicationName appName, long accountId)
        {
            if (Items != null && Items.Count > 0)
            {
                List<ServiceAppAuthInfo> matches;
                lock (lockObject)
                    matches = Items.Where(app => (app.tenantSequenceId == tenantId && app.appNameInt == (int)appName)).ToList();
                foreach (ServiceAppAuthInfo app in matches)
                {
                    if (!app.authenticationRequired && app.authorizerProfileId == accountId)
                        yield return app;
                }
            }
        }

        /// <summary>
        /// Returns the first entry matching all four keys, or null when none matches or the cache
        /// is empty.
        /// </summary>
        public static ServiceAppAuthInfo GetServiceAppAuthInfo(long accountId, int tenantId, ServiceApplicationName appName, Guid appAuthorizerId)
        {
            if (Items != null && Items.Count > 0)
            {
                lock (lockObject)
                    return Items.FirstOrDefault(app => (app.tenantSequenceId == tenantId && app.appNameInt == (int)appName && app.appAuthorizerId == appAuthorizerId && app.authorizerProfileId == accountId));
            }
            return null;
        }
        /// <summary>
        /// Calls SmartUpdate and ignores its result; exceptions are only logged.
        /// </summary>
        public static void Put(ServiceAppAuthInfo appAuthInfo)
        {
            try
            {
                SmartUpdate(appAuthInfo);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        /// <summary>
        /// Returns true once the locked section finishes, even when the database write fails and is
        /// only logged. It returns false only when an earlier step throws, such as the copy or the
        /// encryption.
        /// </summary>
        public static bool SmartUpdate(ServiceAppAuthInfo appAuthInfo)
        {
            try
            {
                lock (lockObject)
                {
                    // An existing entry is one with the same tenantId, app, authorizer id and
                    // profile id; whether one is found decides between update and insert.
                    ServiceAppAuthInfo oldServiceAppAuthInfo = GetOldAuthObject(appAuthInfo);
                    var isOldServiceAppAuthInfoAvailable = oldServiceAppAuthInfo != null;

                    ServiceAppAuthInfo newServiceAppAuthInfo = appAuthInfo.DeepCopy();

                    newServiceAppAuthInfo.accessToken = SecurityHelper.EncryptToString(appAuthInfo.accessToken);
                    newServiceAppAuthInfo.refreshToken = SecurityHelper.EncryptToString(appAuthInfo.refreshToken);
                    newServiceAppAuthInfo.idToken = SecurityHelper.EncryptToString(appAuthInfo.idToken);
                    Thread.Sleep(1000);
                    try
                    {
                        if (isOldServiceAppAuthInfoAvailable)
                        {
                            // The change time moves to now only when authenticationRequired
                            // differs from the cached entry; otherwise the caller's value is kept.
                            // Example: old true and new false gives now, while both false leaves
                            // it unchanged.
                            newServiceAppAuthInfo.authenticationRequiredPropertyUpdatedDateTime =
                                oldServiceAppAuthInfo.authenticationRequired != newServiceAppAuthInfo.authenticationRequired ? DateTime.Now : newServiceAppAuthInfo.authenticationRequiredPropertyUpdatedDateTime;
                            Log.Info("Updating the AppAuthInfo");
                            DBService.Update(newServiceAppAuthInfo);
                        }
                        else
                        {
                            // The timestamp is set on the database copy only, so the cached object
                            // keeps the caller's value.
                            newServiceAppAuthInfo.authenticationRequiredPropertyUpdatedDateTime = DateTime.Now;
                            Log.Info("Inserting the AppAuthInfo");
                            DBService.Insert(newServiceAppAuthInfo);
                        }
                        // The cache swap runs only after the database write succeeds, so a failed
                        // write leaves the old entry cached.
                        if (isOldServiceAppAuthInfoAvailable)
                            Items.Remove(oldServiceAppAuthInfo);
                        // The caller's object, with its plain tokens, goes into the cache, not the
                        // encrypted copy.
                        Items.Add(appAuthInfo);
                        Log.Info($"AppAuth info updated for tenantID:{appAuthInfo.tenantId}  appName:{appAuthInfo.appName} ");
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, $"DB update failure tenantID:{appAuthInfo.tenantId}  appName:{appAuthInfo.appName}");
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }
        private static ServiceAppAuthInfo GetOldAuthObject(ServiceAppAuthInfo serviceAppAuthInfo)
        {
            // Called by SmartUpdate under lockObject; returns null when no entry shares all four
            // keys.
            return Items.FirstOrDefault(item => (item.tenantId == serviceAppAuthInfo.tenantId &&
            item.appNameInt == serviceAppAuthInfo.appNameInt &&
            item.appAuthorizerId == serviceAppAuthInfo.appAuthorizerId &&
            item.authorizerProfileId == serviceAppAuthInfo.authorizerProfileId));
        }

        public static void RemoveOldAuthObject(ServiceAppAuthInfo serviceAppAuthInfo)
        {
            // Only the removal from the set runs under the lock; the database delete follows
            // outside it and runs even when no cached entry matched.
            lock (lockObject)
            Items.RemoveWhere(item => (item.tenantId == serviceAppAuthInfo.tenantId &&
            item.appNameInt == serviceAppAuthInfo.appNameInt &&
            item.appAuthorizerId == serviceAppAuthInfo.appAuthorizerId &&
            item.authorizerProfileId == serviceAppAuthInfo.authorizerProfileId));
            DBService.Delete(serviceAppAuthInfo);
        }
    }
}
