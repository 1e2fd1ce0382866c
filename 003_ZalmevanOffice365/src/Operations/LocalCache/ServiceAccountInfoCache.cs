/*
 * Keeps an in-memory map from tenant id to that tenant's service account, loaded from the database
 * and held with plaintext passwords. Initialize reads every stored ServiceAccountInfo row,
 * decrypts each password and keys the entries by tenant. Get and GetWithoutPassword read from the
 * map. PersistServiceAccountInfo writes an account back with its password encrypted, then puts it
 * in the map with the plaintext password restored. Get returns null for a tenant until Initialize
 * or PersistServiceAccountInfo has added it.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.LocalCache
{
    public static class ServiceAccountInfoCache
    {
        /// <summary>
        /// Keyed by tenant id, with at most one account per tenant; values hold decrypted
        /// passwords.
        /// </summary>
        private static readonly Dictionary<int, ServiceAccountInfo> Items = new Dictionary<int, ServiceAccountInfo>();

        public static void Initialize()
        {
            try
            {
                LogUtil.InfoWriter(
                    Logger.Util,
                    string.Format("Initializing {0}...", "ServiceAccountInfoCache"));
                IList<ServiceAccountInfo> Entities = null;
                using (var session = DBService.GetSession())
                {
                    using (var transaction = session.BeginTransaction())
                    {
                        Entities = session
                        .CreateCriteria<ServiceAccountInfo>()
                        .List<ServiceAccountInfo>();
                        transaction.Commit();
                    }
                }
                // Entries are overwritten by tenant key and the map is not cleared first. If two
                // rows share a tenant, the later one wins. Any failure is logged by the catch
                // below, which can leave the map partly filled.
                foreach (var entity in Entities)
                {
                    entity.password = SecurityHelper.Decrypt(entity.password);
                    Items[(int)entity.tenantId] = entity;
                }
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(
                   Logger.Util,
                   ex,
                   "Error while initializing ServiceAccountInfoCache",
                   true);
            }
        }
        public static List<ServiceAccountInfo> GetWithoutPassword()
        {
            try
            {
                var accBasicInfo = new List<ServiceAccountInfo>();
                // ToList snapshots the values before copying, so the returned list holds copies
                // without passwords, never the cached objects.
                foreach (var account in Items.Values.ToList())
                {
                    accBasicInfo.Add(account.MakeCopyWithoutPassword());
                }
                return accBasicInfo;
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(
                    Logger.Util,
                    ex);
                return new List<ServiceAccountInfo>();
            }
        }
        public static ServiceAccountInfo Get(int tenantId)
        {
            try
            {
                return Items[tenantId];
            }
            catch (KeyNotFoundException )
            {
                
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(
                    Logger.Util,
                    ex, 
                    tenantId.ToString());
            }
            return null;
        }

        /// <summary>
        /// The password is encrypted only for the database write. The same object is then cached,
        /// and the caller gets it back with its plaintext password. Whether the map already holds
        /// the tenant decides between Update and Insert.
        /// </summary>
        public static bool PersistServiceAccountInfo(ServiceAccountInfo serviceAccountInfo)
        {
            var originalPassword = serviceAccountInfo.password;
            serviceAccountInfo.password = SecurityHelper.EncryptToString(originalPassword);
            if (Items.ContainsKey(serviceAccountInfo.tenantId))
            {
                DBService.Update(serviceAccountInfo);
            }
            else
            {
                DBService.Insert(serviceAccountInfo, false);
            }
            Items[serviceAccountInfo.tenantId] = serviceAccountInfo;
            // The caller's object and the cached entry are one reference, so later changes by the
            // caller show up in the cache.
            serviceAccountInfo.password = originalPassword;
            return true;        
        }
    }
}
