using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Operations.Setup.Tenant;
using NHibernate;
using NHibernate.Criterion;

namespace Zalmevan.Office365.Operations.Auth
{
    using System;
    using Zalmevan.Office365.PersistentObjects;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Process-wide cache of app sign-in records, keyed in practice by app name plus tenant, or by
    /// app name plus authorizer profile for the mail-send app. Entries held here carry decrypted
    /// tokens, while the database rows carry encrypted ones.
    /// </summary>
    public class AzureAppAuthInfoCache
    {
        private static object lockObject = new object();
        public static HashSet<AzureAppAuthInfo> Items;

        public static void Initialize()
        {
            lock (lockObject)
            try
            {
                // The set is replaced before the persistence check, so a call made while the
                // database is not ready leaves an empty cache, and the next lookup tries to load
                // again.
                Items = new HashSet<AzureAppAuthInfo>();
                Log.Info("Initializing AzureAppAuthInfoCache...");
                if (!PersistentManager.NHibernatePersistentManager.IsActive)
                {
                    Log.Info("PersistentManager Not Yet Prepared");
                    return;
                }

                IList<AzureAppAuthInfo> authInfoList;
                using (ISession session = DBService.GetSession())
                using (ITransaction transaction = session.BeginTransaction())
                {
                    authInfoList = session.CreateCriteria(typeof(AzureAppAuthInfo)).List<AzureAppAuthInfo>();
                    transaction.Commit();
                }

                Log.Info($"Found {authInfoList.Count} AppAuthInfo objects.");
                // With zero rows the cache stays empty, so every lookup will reload from the
                // database until a record is added.
                if (authInfoList.Count <= 0) return;
                foreach (AzureAppAuthInfo appAuthInfo in authInfoList)
                {
                    // A copy is decrypted so the session-loaded entity keeps its encrypted values.
                    // An empty refresh token becomes null instead of being decrypted.
                    AzureAppAuthInfo gObj = appAuthInfo.DeepCopy();
                    gObj.accessToken = SecurityHelper.Decrypt(appAuthInfo.accessToken);
                    gObj.refreshToken = appAuthInfo.refreshToken.IsNullOrEmpty() ? null : SecurityHelper.Decrypt(appAuthInfo.refreshToken);
                    gObj.idToken = SecurityHelper.Decrypt(appAuthInfo.idToken);
                    Items.Add(gObj);

                }
            }
            catch (Exception e)
            {
                Log.Exception(e,"Error while initializing AzureAppAuthInfoCache");
            }
        }

        public static AzureAppAuthInfo GetByTenant(int tenantId, string appName)
        {
            lock (lockObject)
            {
            // Lazy reload: an empty cache is treated as never loaded, so each lookup reads the
            // database again while no records exist.
            if (Items == null || Items.Count == 0)
            {
                Log.Info("Reinitializing AzureAppAuthInfoCache as list is Empty...");
                Initialize();
            }

            // Cached records store the tenant GUID, so the numeric tenant id is mapped through the
            // tenant scope cache for every comparison.
            return Items.FirstOrDefault(appAuthInfo => appAuthInfo.appName == appName && appAuthInfo.tenantId == ScopeInfoCache<TenantInfo>.GetScopeGuid(tenantId));
            }
        }

        public static AzureAppAuthInfo GetByUser(long profileId, string appName)
        {
            lock (lockObject)
            {
            if (Items == null || Items.Count == 0)
            {
                Log.Info("Reinitializing AzureAppAuthInfoCache as list is Empty...");
                Initialize();
            }

            return Items.FirstOrDefault(appAuthInfo => appAuthInfo.appName == appName && appAuthInfo.authorizerProfileId == profileId);
            }
        }

        public static AzureAppAuthInfo GetByAppName(string appName)
        {
            lock (lockObject)
            {
            if (Items == null || Items.Count == 0)
            {
                Log.Info("Reinitializing AzureAppAuthInfoCache as list is Empty...");
                Initialize();
            }

            return Items.FirstOrDefault(appAuthInfo => appAuthInfo.appName == appName);
            }
        }

        /// <summary>
        /// Write-through insert or replace that logs failures and swallows them. Use SmartUpdate
        /// when the caller needs to know the outcome.
        /// </summary>
        public static void Put(AzureAppAuthInfo appAuthInfo)
        {
            try
            {
                SmartUpdate(appAuthInfo);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Replaces any record for the same app and tenant (or profile, for mail-send). The
        /// database row is written only when the app is flagged toPersist. Returns true once the
        /// in-memory set is updated, even if the database write failed. An unknown appName throws
        /// inside the try and returns false.
        /// </summary>
        public static bool SmartUpdate(AzureAppAuthInfo appAuthInfo)
        {
            lock (lockObject)
            {
                try
                {
                    AzureAppAuthInfo oldObj = GetOldObj(appAuthInfo);
                    bool hasOldObj = oldObj != null;
                    // The caller's object keeps plaintext tokens for the cache, and only the copy
                    // is encrypted for storage.
                    if (AzureAppInfo.Items[appAuthInfo.appName].toPersist)
                    {
                        AzureAppAuthInfo gObj = appAuthInfo.DeepCopy();
                        gObj.accessToken = SecurityHelper.EncryptToString(appAuthInfo.accessToken);
                        gObj.refreshToken = SecurityHelper.EncryptToString(appAuthInfo.refreshToken);
                        gObj.idToken = SecurityHelper.EncryptToString(appAuthInfo.idToken);

                        // Holds the lock for one second on every persisted update, which
                        // serialises all writers for that time.
                        System.Threading.Thread.Sleep(1000);
                        try
                        {
                            if (hasOldObj)
                            {
                                Log.Info("Deleting the old object");
                                // Delete followed by insert rather than update, so a failure
                                // between the two leaves no database row while the cache still
                                // gets the new value.
                                DBService.Delete(oldObj);
                            }

                            Log.Info("Inserting the AppAuthInfo");
                            DBService.Insert(gObj, false);
                            Log.Info($"AppAuth info updated for tenantID:{appAuthInfo.tenantId}  appName:{appAuthInfo.appName} hasOldObj:{hasOldObj}");

                        }
                        catch (Exception e)
                        {
                            Log.Exception(e,$"DB update failure tenantID:{appAuthInfo.tenantId}  appName:{appAuthInfo.appName} hasOldObj:{hasOldObj} ");
                        }
                    }
                    // The old entry is removed before the add. Otherwise, under the type's
                    // equality, the set could keep the stale entry.
                    if (hasOldObj) Items.Remove(oldObj);
                    Items.Add(appAuthInfo);
                    return true;
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }

            return false;
        }

        public static AzureAppAuthInfo GetOldObj(AzureAppAuthInfo appAuthInfo)
        {
            // Mail-send records belong to the authorizing user, and all other apps belong to the
            // tenant. This decides which existing record counts as the one to replace.
            AzureAppAuthInfo oldObj = appAuthInfo.appName == AzureAppInfo.MailSend.name
                ? Items.FirstOrDefault(existingAppAuthInfo =>
                {
                    return existingAppAuthInfo.appName == appAuthInfo.appName && existingAppAuthInfo.authorizerProfileId == appAuthInfo.authorizerProfileId;
                })
                : Items.FirstOrDefault(existingAppAuthInfo => existingAppAuthInfo.appName == appAuthInfo.appName && existingAppAuthInfo.tenantId == appAuthInfo.tenantId);
            return oldObj;
        }

        /// <summary>
        /// Removes the record from both the cache and the database, but only when the cache holds
        /// it.
        /// </summary>
        public static void RemoveOldAuthInfo(AzureAppAuthInfo appAuthInfo)
        {
            if (Items.Contains(appAuthInfo))
            {
                Items.Remove(appAuthInfo);
                DBService.Delete(appAuthInfo);
            }
        }

        /// <summary>
        /// Forces the first app's tenant record to require re-authentication. Returns false without
        /// changing anything if the tenant has no delegated service application.
        /// </summary>
        public static bool MarkAuthenticationRequiredForFirstApp(int tenantId, AzureAppAuthInfo appAuthInfo)
        {
            try
            {
                if (LocalCache.ServiceApplicationInfoCache.Get(tenantId, PersistentObjects.ServiceApplicationName.ZalmeVanDelegatedService) == null)
                {
                    Log.Error($"IMPORTANT!! - ZalmeVan Deelegated Service Application not created in tenant id - {tenantId}");
                    return false;
                }
                AzureAppAuthInfo firstAppInfo = GetByTenant(tenantId, AzureAppInfo.FirstApp.name);
                // If the tenant has no first-app record, this throws, is logged, and returns
                // false.
                firstAppInfo.authenticationRequired = true;
                Put(firstAppInfo);
                return true;
            }
            catch (Exception e)
            {
                Log.Error($"Error occured while removing refresh token : {e}");
                return false;
            }

        }
    }
}
