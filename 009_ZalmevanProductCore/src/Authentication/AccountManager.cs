/*
 * Looks up, counts and updates Account records for the authentication layer. Most reads come from
 * TableCache; some methods open an NHibernate session from DBService and query the database
 * directly. Writes go through TableCache.Put with a true flag. Access checks combine the current
 * DelegationContext (scope, user and impersonation) and the current MicroserviceContext product id
 * with account fields such as isSuperAdmin, allowedProducts and ProductsWithManagementAccess. Most
 * methods catch exceptions, log them and return a fallback such as null, false, an empty list or a
 * fixed count.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using ZalmeVan.Essentials.Core;
using Zalmevan.Configurations.Entities;
using System.ComponentModel;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Authentication.Models;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using AppSettings = Zalmevan.ProductCore.AppEnvironment.AppSettings;
using Zalmevan.Common.Extensions;
using NHibernate;
using NHibernate.Criterion;
namespace Zalmevan.ProductCore.Authentication
{
    public class AccountManager
    {
        /// <summary>
        /// Does a case-insensitive substring search on displayName or loginName, newest addedOn
        /// first, and returns at most 1000 rows as a List of Account typed as object. With the
        /// default empty name the patterns become "%%", which matches every non-null value.
        /// </summary>
        public static object ListAccounts(string name = "")
        {
            List<Order> orders = new() { Order.Desc("addedOn") };
            AbstractCriterion criterion = Restrictions.Or(Restrictions.InsensitiveLike("displayName", "%" + name + "%"),
                                                                                Restrictions.InsensitiveLike("loginName", "%" + name + "%")
                                                                                    );
            List<Account> accounts = DBService.FetchDatabaseItems<Account>(criterion, orders, 1000).ToList();

            return accounts;
        }
        /// <summary>
        /// Runs as an iterator, so the context is read and the query runs only when the caller
        /// starts enumerating.
        /// </summary>
        public static IEnumerable<Account> Get(bool retrieveFromCache = false)
        {
            var delegationContext = DelegationContext.GetCurrentContext();
            IEnumerable<Account> accounts;
            // && binds tighter than ||, so the cache is used for an explicit cache request, for
            // system scope, or for a user-scope context whose user is a super admin.
            if (retrieveFromCache || delegationContext.isSystemScope
                || delegationContext.user != null && delegationContext.isUserScope && delegationContext.user.isSuperAdmin)
            {
                accounts = TableCache.Get<Account>();
            }
            else
            {
                // Outside those cases the database is read inside a user delegation context with
                // dynamic scope off. The using declaration ends with this else block.
                using var userContext = DelegationContext.User(applyDynamicScope: false);
                accounts = DBService.FetchDatabaseItems<Account>();
            }
            foreach (Account account in accounts) yield return account;
        }

        /// <summary>
        /// Saves the account into TableCache and reports failure by return value: the exception is
        /// logged and false is returned instead of rethrown.
        /// </summary>
        public static bool UpdateTechnician(Account account)
        {
            bool returnValue = true;
            try
            {
                TableCache.Put(account, true);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                returnValue = false;
            }
            return returnValue;
        }

        /// <summary>
        /// Replaces the account's allowedProducts list as a whole, then saves it.
        /// UpdateTechnician's return value is not consulted, so a failed cache write there still
        /// yields true here. Only exceptions thrown in this block produce false.
        /// </summary>
        public static bool DelegateProducts(long id,List<int> allowedProducts)
        {
            try
            {
                Account account = AccountManager.GetTechnicianById(id);
                account.allowedProducts = allowedProducts;
                AccountManager.UpdateTechnician(account);
                return true;
            }
            catch (Exception ex)
            {
               Log.Exception(ex);
               return false;
            }
        }

        /// <summary>
        /// Loads every Account row through a database session and counts them in memory, so
        /// disabled accounts are included and the cache is not used.
        /// </summary>
        public static int AllAccountCount()
        {
            var session = DBService.GetSession(false);
            IList<Account> accounts = session.CreateCriteria(typeof(Account)).List<Account>(); 
            return accounts.Count;
        }
        public static int EnabledAccountsCount()
        {
            // Counts only the cached accounts whose accountStatus is true.
            return TableCache.Get<Account>().Count(account => account.accountStatus == true);
        }

        /// <summary>
        /// Counts cached accounts whose disabledByAccountId is 0, whatever their accountStatus.
        /// DisableAccountsExceptOneSuperAdmin sets this field to 0 on the accounts it disables, so
        /// those accounts count here too.
        /// </summary>
        public static int PacksToPurchaseCount()
        {
            return TableCache.Get<Account>().Count(account => account.disabledByAccountId == 0);
        }

        /// <summary>
        /// The cache key is the decimal string of the id, for example 42 becomes "42". On an
        /// exception the error is logged and null is returned.
        /// </summary>
        public static Account GetTechnicianById(long id)
        {
            Account account = null;
            try
            {
                account = TableCache.Get<Account>(id.ToString());
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return account;
        }
        /// <summary>
        /// Scans every cached account for a matching objectId and returns the first one, or null
        /// when none matches or an exception is logged.
        /// </summary>
        public static Account GetTechnicianById(Guid id)
        {
            try
            {
                return TableCache.Get<Account>().Where(account => account.objectId.Equals(id)).FirstOrDefault();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }


        /// <summary>
        /// Loads the record an account was sourced from. The account's dataSourceType selects the
        /// delegation control and the per-type column names. The control's dataSource type is then
        /// queried where the tenant column equals dataSourceTypeId and the object-id column equals
        /// sourceObjectId. Any exception, including one caused by an unknown id, is logged with the
        /// id and gives null.
        /// </summary>
        public static Object GetAccountSourceObject(long id)
        {
            try
            {

                Account account = AccountManager.GetTechnicianById(id);

                DelegationControl dc = DelegationManager.GetDelegationControl(AppSettings.DelegationControlUserId(account.dataSourceType));

                AbstractCriterion criterion = Restrictions.And(
                                                                 Restrictions.Eq(AppSettings.TenantIdColumnName(account.dataSourceType), account.dataSourceTypeId),
                                                                 Restrictions.Eq(AppSettings.ObjectIdColumnName(account.dataSourceType), account.sourceObjectId)

                                                              );
                return DBService.FetchDatabaseItemsForType(dc.dataSource, criterion).FirstOrDefault();
            }
            catch (Exception ex)
            {
                Log.Exception(ex,$@"id:{id}");
                return null;
            }
        }

        /// <summary>
        /// Follows the same account-to-delegation-control path as GetAccountSourceObject but has no
        /// try block, so failures reach the caller.
        /// </summary>
        public static PropertyDescriptorCollection GetAccountSourceProps(long id)
        {

            Account account = AccountManager.GetTechnicianById(id);

            DelegationControl dc = DelegationManager.GetDelegationControl(AppSettings.DelegationControlUserId(account.dataSourceType));
            Type sourceType = dc.dataSource;
            // Activator.CreateInstance needs the source type to have a public parameterless
            // constructor. The descriptors come from a new, empty instance of that type.
            return TypeDescriptor.GetProperties(Activator.CreateInstance(sourceType));
        }

        public static Account GetLoggedInUserAccount()
        {
            // The logged-in user id is cast to int. The int argument then converts to long and
            // binds to the long overload of GetTechnicianById.
            int accountId = (int)AppAuthenticator.GetLoggedInUserId();
            return AccountManager.GetTechnicianById(accountId);
        }

        /// <summary>
        /// Returns the matching account, or null. A match requires objectId, dataSourceType and
        /// dataSourceTypeId to all be equal. The query has no ordering, so if several rows match,
        /// which one is returned is not fixed.
        /// </summary>
        public static Account IsTechnicianExists(int dataSourceType, int dataSourceTypeId, Guid objectId)
        {
            Account account = null;
            try
            {
                var session = DBService.GetSession(false);
                IList<Account> accounts = session.CreateCriteria(typeof(Account)).Add(Restrictions.And(Restrictions.Eq("objectId", objectId),
                                                                                        Restrictions.And(
                                                                                        Restrictions.Eq("dataSourceType", dataSourceType),
                                                                                        Restrictions.Eq("dataSourceTypeId", dataSourceTypeId)))).List<Account>();
                if (accounts != null && accounts.Count > 0)
                {
                    account = accounts.ElementAt(0);
                }

               
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return account;
        }

        /// <summary>
        /// Works in two steps. It first projects the DroidId values of ProductUser rows whose
        /// ObjectId equals the argument, then fetches accounts whose objectId is one of those
        /// values. The first result is returned, or null if there is none or an exception is
        /// logged.
        /// </summary>
        public static Account IsTechnicianExists(Guid dataSourceObjectId)
        {
            Account account = null;
            try
            {
                var session = DBService.GetSession(false);
                Guid[] guids = session.CreateCriteria<ProductUser>().Add(Restrictions.Where<ProductUser>(u => u.ObjectId == dataSourceObjectId)).SetProjection(Projections.Property("DroidId")).List<Guid>().ToArray();
                IList<Account> accounts = session.CreateCriteria(typeof(Account)).Add(Restrictions.In("objectId", guids)).List<Account>();
                if (accounts != null && accounts.Count > 0) account = accounts.ElementAt(0);

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return account;
        }

        /// <summary>
        /// Keeps only the most recently logged-in enabled super admin active and disables every
        /// other enabled account. Each disabled account is saved to the cache and returned.
        /// </summary>
        public static List<Account> DisableAccountsExceptOneSuperAdmin()
        {
            List<Account> accounts = new List<Account>();
            try
            {

                var session = DBService.GetSession(false);
                // Stays true until the first enabled super admin is reached in lastLoginTime
                // descending order. That account is skipped, and every later enabled account,
                // super admin or not, is disabled.
                bool notFindSuperAdmin = true;
                IProjection projection = Projections.Property("lastLoginTime");


                IList<Account> accountResult = session.CreateCriteria(typeof(Account)).AddOrder(Order.Desc(projection)).List<Account>();

                if (accountResult != null && accountResult.Count > 0)
                {

                    // Example: enabled accounts A (super admin, latest login), B (super admin) and
                    // C (not admin), plus disabled D. A is kept, B and C are disabled and
                    // returned, and D is left untouched. If an exception occurs partway, the
                    // accounts already disabled stay in the returned list.
                    foreach (Account account in accountResult)
                    {
                        if (notFindSuperAdmin && account.accountStatus == true && account.isSuperAdmin == true)
                        {
                            notFindSuperAdmin = false;
                        }
                        else if (account.accountStatus == true)
                        {
                            account.accountStatus = false;
                            account.disabledByAccountId = 0;

                            TableCache.Put(account, true);
                            accounts.Add(account);
                        }
                    }
                }

               
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return accounts;
        }

        /// <summary>
        /// Returns the enabled super admin with the latest lastLoginTime, or null. A dataSourceType
        /// of 0 means no data-source filter; any other value restricts the search to that type.
        /// </summary>
        public static Account GetRecentlyLoggedInSuperAdmin(int dataSourceType = 0)
        {
            Account account = null;
            try
            {

                IProjection projection = Projections.Property("lastLoginTime");
                IList<Account> accounts;

                using var session = DBService.GetSession(false);
                ICriteria criteria = session.CreateCriteria(typeof(Account)).Add(Restrictions.Eq("accountStatus", true)).Add(Restrictions.Eq("isSuperAdmin", true)).AddOrder(Order.Desc(projection));
                if (dataSourceType != 0)
                    criteria.Add(Restrictions.Eq("dataSourceType", dataSourceType));
                accounts = criteria.List<Account>();

                if (accounts != null && accounts.Count > 0)
                    account = accounts.ElementAt(0);

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return account;
        }

        /// <summary>
        /// Builds one address per account, using loginName when mail is null or empty. With
        /// onlySuperAdmins false this covers every enabled account, not only admins.
        /// </summary>
        public static List<string> GetEnabledAdminEmails(bool onlySuperAdmins = false)
        {
            List<Account> accounts = GetEnabledAdmins(onlySuperAdmins);
            List<string> mailids = new List<string>();

            try
            {
                // If GetEnabledAdmins returns null, the loop throws inside this try. The exception
                // is logged and an empty list is returned.
                foreach (Account account in accounts)
                {
                    mailids.Add(account.mail.IsNullOrEmpty() ? account.loginName : account.mail);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return mailids;
        }

        /// <summary>
        /// Queries enabled accounts, narrowed to super admins when onlySuperAdmins is true. Any
        /// exception is logged and null is returned.
        /// </summary>
        public static List<Account> GetEnabledAdmins(bool onlySuperAdmins = false)
        {

            try
            {

                var session = DBService.GetSession(false);
                ICriteria criteria = session.CreateCriteria(typeof(Account)).Add(Restrictions.Eq("accountStatus", true));

                if (onlySuperAdmins)
                    criteria.Add(Restrictions.Eq("isSuperAdmin", true));

                return (List<Account>)criteria.List<Account>();

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }

        }
        /// <summary>
        /// Finds the cached account with this id only if its ProductsWithManagementAccess contains
        /// the current product, then parses its DelegationInfo into per-product delegation data. It
        /// returns true when any role container for the current product lists role id 0. An account
        /// that is missing or has empty DelegationInfo gives false.
        /// </summary>
        public static bool isUserAssignedWithFullAccessRole(long userId)
        {

            int productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();

            string delegationInfo = TableCache.Get<Account>().Where(x => x.id == userId && x.ProductsWithManagementAccess.Contains(productId)).Select(x => x.DelegationInfo)?.FirstOrDefault();
            if (!delegationInfo.IsNullOrEmpty())
            {
                Dictionary<int, ProductDelegationData> productDelegationDatas = ProductDelegationData.GetEnabledProductDelegationObject(delegationInfo);
                if (productDelegationDatas[productId].roleContainers.Any(x => x.roles.Contains(0))) return true;
            }

            return false;
        }

        /// <summary>
        /// When a role is being impersonated (roleId not 0), that role's module type decides the
        /// answer: any type other than Reader or Resources counts as management access. Otherwise
        /// the same context is passed to IsLoggedInAdminHasManagementAccess. Exceptions give false.
        /// </summary>
        public static bool IsCurrentContextHasManagementAccess()
        {

           
            try
            {
                DelegationContext delegationContext = DelegationContext.GetCurrentContext();
                if (delegationContext.impersonation.roleId != 0)
                {
                    if (DelegationProfileManager.RoleCache[delegationContext.impersonation.roleId].moduleType != ModuleType.Reader && DelegationProfileManager.RoleCache[delegationContext.impersonation.roleId].moduleType != ModuleType.Resources)
                        return true;
                    else
                        return false;
                }
                else
                {
                    return IsLoggedInAdminHasManagementAccess(delegationContext);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// A null argument falls back to the current context. A user-scope super admin who is not
        /// impersonating has access at once.
        /// </summary>
        public static bool IsLoggedInAdminHasManagementAccess(DelegationContext delegationContext = null)
        {
            try
            {

                if (delegationContext is null)
                    delegationContext = DelegationContext.GetCurrentContext();

                if (delegationContext.isUserScope && !delegationContext.impersonation.isSet && delegationContext.user.isSuperAdmin)
                    return true;

                // Chooses the id to check. It is 0 in system scope. It is the impersonated account
                // id when impersonation is set with a non-zero accountId, for example 7. Otherwise
                // it is the context's userId. An id of 0 gives false.
                long loginId = delegationContext.isSystemScope ? 0 : (delegationContext.impersonation.isSet && delegationContext.impersonation.accountId != 0) ? delegationContext.impersonation.accountId : (long)delegationContext.userId;
                if (loginId != 0)
                {
                    int productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                    // If no cached account has this id, FirstOrDefault yields null and Contains
                    // throws. The exception is caught below and the result is false.
                    return TableCache.Get<Account>().Where(x => x.id == loginId).Select(x => x.ProductsWithManagementAccess).FirstOrDefault().Contains(productId);
                }
                
                return false;

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        
        /// <summary>
        /// Stamps the current UTC time, increments the login count and saves through
        /// UpdateTechnician, which logs its own failures rather than throwing. For super admins,
        /// the same timestamp is then copied into the scope info for the account's data source, so
        /// it must be set before the copy.
        /// </summary>
        public static void updateLoginCountAndTime(Account account)
        {
            account.lastLoginTime = DateTime.UtcNow;
            account.noOfLogin = account.noOfLogin + 1;
            UpdateTechnician(account);
            if (account.isSuperAdmin)
            {
                IScope scope = ScopeInfoCache.Get(account.dataSourceType, account.dataSourceTypeId);
                scope.SuperAdminLastLoginTime = account.lastLoginTime;
                ScopeInfoCache.Put(account.dataSourceType, scope);
            }
        }

        public static string GetAuditActionName(ModulesEnum module, SubModulesEnum subModule, ActionName actionName)
        {
            // Joins the three enum names with hyphens; for example, values named A, B and C give
            // "A-B-C". An enum value with no defined name appears as its number.
            return $"{module}-{subModule}-{actionName}";
        }

        /// <summary>
        /// Counts cached accounts that are both super admin and enabled. If the cache read throws,
        /// the error is logged and 1 is returned rather than 0.
        /// </summary>
        public static int GetEnabledSuperAdminCount()
        {
            try
            {
                return TableCache.Get<Account>().Count(account => account.isSuperAdmin == true && account.accountStatus == true);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return 1;
            }
        }
        /// <summary>
        /// Returns the super admin with the lowest id for the given data source, or null. The
        /// parameter order here is type id first, then type.
        /// </summary>
        public static Account GetFirstAccount(int dataSourcetypeId, int dataSourceType)
        {
            try
            {

                IList<Account> accounts;
                Order order = Order.Asc("id");

                Conjunction criterion = new Conjunction();
                criterion.Add(Restrictions.Eq("dataSourceType", dataSourceType));
                criterion.Add(Restrictions.Eq("isSuperAdmin", true));
                criterion.Add(Restrictions.Eq("dataSourceTypeId", dataSourcetypeId));

                var session = DBService.GetSession(false);
                // SetMaxResults(1) with ascending id order limits the database to returning only
                // the lowest-id match.
                accounts = session.CreateCriteria(typeof(Account)).Add(criterion).AddOrder(order).SetMaxResults(1).List<Account>();

                Account account = accounts?.FirstOrDefault();
                
                return account;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "exception occurs in fetching first account");
            }
            return null;

        }

        /// <summary>
        /// Returns true at once for userProfileId 0, or when there is no impersonation and the
        /// account is a super admin.
        /// </summary>
        public static bool VerifyProductAccess(long userProfileId)
        {
            DelegationContext delegationContext = DelegationContext.GetCurrentContext();
            MicroserviceContext microserviceContext = MicroserviceContext.GetCurrentContext();
            if (userProfileId == 0 || (!delegationContext.impersonation.isSet && AccountManager.GetTechnicianById(userProfileId).isSuperAdmin)) return true;
            else
            {
                Account account = AccountManager.GetTechnicianById(userProfileId);
                // Impersonating a role grants access without any further product check.
                if (delegationContext.impersonation.isSet && delegationContext.impersonation.roleId != 0) return true;
                else
                {
                    // When an account is being impersonated, the remaining checks use the
                    // impersonated account instead of the profile's own account.
                    if (delegationContext.impersonation.isSet && delegationContext.impersonation.accountId != 0) account = AccountManager.GetTechnicianById(delegationContext.impersonation.accountId);
                    // A super admin passes. An empty or null allowedProducts list fails. When a
                    // microservice context is set, the current product must be in the list: with
                    // allowedProducts [3,5], product 4 fails and product 5 passes. With no
                    // microservice context set, any non-empty list passes.
                    if (account.isSuperAdmin) return true;
                    else if (account.allowedProducts == null || account.allowedProducts.Count == 0)
                    {
                        Log.Error($@"User:{userProfileId} - Allowed products is empty");
                        return false;
                    }
                    else if (microserviceContext.IsSet && !account.allowedProducts.Contains(microserviceContext.GetCurrentProductId()))
                    {
                        Log.Error($@"User:{userProfileId} - UnAuthotized access - AllowedProducts :{account.allowedProducts.ToJsonString(false)} - CurrentProductContext : {microserviceContext.GetCurrentProductId()}");
                        return false;
                    }
                    else return true;
                }
            }
        }
        

        /// <summary>
        /// Marked obsolete; returns a new empty list whatever arguments are passed.
        /// </summary>
        [Obsolete]
        public static List<long> CleanupDelegation(int delegationType, int delegationId)
        {
            List<long> deletedAccounts = new List<long>();
            return deletedAccounts;
        }
    }
}
