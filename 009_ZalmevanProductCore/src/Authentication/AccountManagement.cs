/*
 * Reads and updates Account records through NHibernate criteria queries on the session from
 * DBService, and writes changes back through DBService.Update. Lookups return null when nothing
 * matches or a query throws, and update helpers return false instead of throwing, with the
 * exception logged in both cases. A login flow can get an enabled account from
 * IsTechnicianAllowedToLogin and then pass it to updateLoginCountAndTime, which saves through
 * UpdateTechnician. SetIsInvited uses GetTechnicianById, so it inherits that method's
 * null-on-failure result.
 */
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Linq;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore;
using Zalmevan.Common.Constants;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;

namespace Zalmevan.ProductCore.Authentication
{
    public class AccountManagement
    {
        public static object ListAccounts(String name = "")
        {
            Order order = Order.Desc("addedOn");
            // Wraps name in % wildcards and matches it case-insensitively against displayName or
            // loginName, with the newest addedOn first.
            return DBService.GetSession().CreateCriteria<Account>().Add(Restrictions.Or(Restrictions.InsensitiveLike("displayName", "%" + name + "%"), Restrictions.InsensitiveLike("loginName", "%" + name + "%"))).AddOrder(order).List<Account>();
        }

        /// <summary>
        /// A failed update is logged and reported as false, so callers must check the result to
        /// learn that nothing was saved.
        /// </summary>
        public static bool UpdateTechnician(Account account)
        {
            bool status = true;
            try
            {
                DBService.Update(account);
            }
            catch (Exception exp)
            {
                LogUtil.ExceptionWriter(Logger.Util, exp);
                status = false;
            }
            return status;
        }

        /// <summary>
        /// When GetTechnicianById returns null because no row exists or its query failed, setting
        /// objectId throws inside the try and the method returns false.
        /// </summary>
        public static bool SetIsInvited(int id, Guid objectGuid, bool isInvited)
        {
            bool status = true;
            try
            {
                // Loads the stored Account and changes only objectId and isInvited, so every other
                // mapped column keeps its stored value.
                Account account = GetTechnicianById(id);
                account.objectId = objectGuid;
                account.isInvited = isInvited;
                DBService.Update(account);
            }
            catch (Exception exp)
            {
                LogUtil.ExceptionWriter(Logger.Util, exp);
                status = false;
            }
            return status;

        }

        public static int AllAccountCount()
        {
            // Loads every Account row and counts them in memory, so the cost grows with the table
            // size.
            return DBService.GetSession().CreateCriteria<Account>().List<Account>().Count;
        }

        public static int EnabledAccountsCount()
        {
            // Counts only rows whose accountStatus is true, the same flag the login check
            // requires.
            return DBService.GetSession().CreateCriteria<Account>().Add(Restrictions.Eq("accountStatus", true)).List<Account>().Count;
        }

        /// <summary>
        /// Returns the first row whose id matches, or null when none matches; a query exception is
        /// logged and also gives null.
        /// </summary>
        public static Account GetTechnicianById(long id)
        {
            Account tech = null;
            try
            {
                IList<Account> technicianList = DBService.GetSession().CreateCriteria<Account>().Add(Restrictions.Eq("id", id)).List<Account>();
                if (technicianList.Count > 0)
                {
                    tech = technicianList.ElementAt(0);
                }
            }
            catch (Exception exp)
            {
                LogUtil.ExceptionWriter(Logger.Util, exp);
            }
            return tech;
        }
        /// <summary>
        /// Returns the matching Account rather than a bool, or null when nothing matches.
        /// </summary>
        public static Account IsTechnicianExists(Guid objectId, string loginName)
        {
            Account technician = null;
            try
            {
                IList<Account> technicianList = DBService.GetSession().CreateCriteria<Account>().Add
                    (Restrictions.And(
                        Restrictions.Eq("objectId", objectId), Restrictions.Eq("loginName", loginName)
                        )).List<Account>();
                if (technicianList != null && technicianList.Count > 0)
                {
                    Account tempTechnician = technicianList.ElementAt(0);
                    // C# string equality is ordinal and case-sensitive, so a row comes back only
                    // when loginName matches exactly, whatever rules the database used to compare.
                    if (tempTechnician.loginName == loginName && tempTechnician.objectId == objectId)
                    {
                        technician = tempTechnician;
                    }
                }
            }
            catch (Exception exp)
            {
                LogUtil.ExceptionWriter(Logger.Util, exp);
            }
            return technician;
        }

        /// <summary>
        /// Like IsTechnicianExists, but it also requires accountStatus true, so a disabled account
        /// gives null.
        /// </summary>
        public static Account IsTechnicianAllowedToLogin(Guid objectId, string loginName)
        {
            Account technician = null;
            try
            {
                IList<Account> technicianList = DBService.GetSession().CreateCriteria<Account>().Add
                    (Restrictions.Eq("objectId", objectId)).Add(Restrictions.Eq("loginName", loginName)).Add
                    (Restrictions.Eq("accountStatus", true)).List<Account>();
                if (technicianList != null && technicianList.Count > 0)
                {
                    Account tempTechnician = technicianList.ElementAt(0);
                    
                    if (tempTechnician.loginName == loginName && tempTechnician.objectId == objectId && tempTechnician.accountStatus == true)
                    {
                        technician = tempTechnician;
                    }
                }
            }
            catch (Exception exp)
            {
                LogUtil.ExceptionWriter(Logger.Util, exp);
            }
            return technician;
        }

        /// <summary>
        /// Sets accountStatus to false on every enabled account that is not a super admin and
        /// returns the ones changed.
        /// </summary>
        public static List<Account> DisableAccountsExceptSuperAdmin()
        {
            List<Account> dableAccountList = new List<Account>();
            try
            {
                IList<Account> technicianList = DBService.GetSession().CreateCriteria<Account>().Add
                    (Restrictions.Eq("isSuperAdmin", false)).List<Account>();
                if (technicianList != null && technicianList.Count > 0)
                {
                    foreach (Account ac in technicianList)
                    {
                        if (ac.accountStatus)
                        {
                          ac.accountStatus = false;
                          // Each account is saved on its own. If one update throws, the loop
                          // stops, earlier saves stay, and only accounts saved before the failure
                          // are returned.
                          DBService.Update(ac);
                          dableAccountList.Add(ac);
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                LogUtil.ExceptionWriter(Logger.Util, exp);
            }
            return dableAccountList;
        }

        /// <summary>
        /// Stamps the UTC time and adds one to the count in memory. The saved result from
        /// UpdateTechnician is ignored, so a failed save leaves these changes unsaved.
        /// </summary>
        public static void updateLoginCountAndTime(Account account)
        {
            account.lastLoginTime = DateTime.UtcNow;
            account.noOfLogin += 1;
            UpdateTechnician(account);
        }

        public static String GetAuditActionName(ModulesEnum module, SubModulesEnum subModule, ActionName actionName)
        {
            // Each enum turns into its member name, so values A, B and C give "A-B-C"; a value
            // with no defined member appears as its number.
            return module + "-" + subModule + "-" + actionName;
        }
    }
}
