/*
 * Manages administrator accounts against the license limit. AddNew rejects an account that
 * IsTechnicianExists finds for its objectId and login name, inserts it, then picks a response
 * message from the license state and the enabled-account count. AllowedAccountCount supplies that
 * limit to AddNew and to DisableExceededAccountsExceptSuperAdmin, which turns off enabled
 * non-super-admin accounts, latest addedOn first, until the excess is covered. Delete removes an
 * account together with its report attributes, scheduled reports and report filters in one
 * transaction. IsSuperAdmin compares the id stored in the request cookie with SUPER_ADMIN_ID.
 */
using Zalmevan.Configurations.Entities;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.License;

namespace Zalmevan.Office365.Operations.Management
{
    public class ProfileManagement
    {
        /// <summary>
        /// Account id that IsSuperAdmin treats as the super admin.
        /// </summary>
        public static int SUPER_ADMIN_ID = 1;
        public static ApiResponse AddNew(Account account)
        {
            ApiResponse result;
            try
            {
                // Both counts are read before the insert, so the new account is accounted for
                // further down as enabledAccountCount + 1.
                int enabledAccountCount = AccountManagement.EnabledAccountsCount();
                int allowedAccountCount = AllowedAccountCount();
                // A match returns an error at once, before anything is written.
                if(AccountManagement.IsTechnicianExists(account.objectId, account.loginName) != null)
                {
                    LogUtil.ErrorWriter(Logger.Util, string.Format(" There is already matching profiles for the requested objectId  {0} exists", account.objectId));
                    result = new ApiResponse("Error", string.Format("Administrator {0} already exists", account.loginName));
                    return result;
                }
                // The account is stored before any license check, so every branch below reports on
                // an account already saved, including those whose status is Error; those branches
                // also return the account in the response.
                DBService.Insert(account,false);
                ComputedLicenseDetails licenseDetails = ComputedLicenseDetails.Get();
                // The expired-license checks come first; trial and licensed packs get the same
                // message, and the count check is not reached.
                if (licenseDetails.isExpired && licenseDetails.activeLicensePack.isTrial)
                {
                    result = new ApiResponse("Error", string.Format("{0}  added with disabled state. Purchase admin pack to enable it.", account.loginName), account);

                } else if (licenseDetails.isExpired && licenseDetails.activeLicensePack.isLicensed)
                {
                    result = new ApiResponse("Error", string.Format("{0}  added with disabled state. Purchase admin pack to enable it.", account.loginName), account);
                }
                else if (enabledAccountCount + 1 > allowedAccountCount)
                {
                    LogUtil.InfoWriter(Logger.Util, string.Format(" Add Account License Exceeded enabledAccountCount={0} and allowedProfieCount {1}", enabledAccountCount, allowedAccountCount));
                    result = new ApiResponse("Error", string.Format("{0} added with disabled state. Upgrade admin pack to enable more than {1}",account.loginName,allowedAccountCount), account);
                }
                else
                {
                    result = new ApiResponse("Success", string.Format("Successfully added Administrator {0}", account.loginName), account);
                }
                
                LogUtil.InfoWriter(Logger.Util, string.Format(" Add Administrator {0}", account.loginName));
            }
            catch (Exception ex)
            {
                // Any failure, including one in the insert or the license lookup, becomes an Error
                // response that carries no account.
                LogUtil.ExceptionWriter(Logger.Util, ex);
                result = new ApiResponse("Error", string.Format("Error occurred - {0} on adding administrator {1}", ex.Message,account.loginName));
            }
            return result;
        }
        public static bool Delete(long id)
        {
            bool result = true;
            try
            {
                // A transient Account holding only the id is enough for session.Delete, which
                // finds the row by its identifier.
                Account emptyAccount = new Account();
                emptyAccount.id = id;
                try
                {
                    using (ISession session = DBService.GetSession())
                    {
                        // The three bulk deletes and the account delete share this transaction, so
                        // they commit together or are rolled back together.
                        using (ITransaction transaction = session.BeginTransaction())
                        {
                            try
                            {
                                // The HQL bulk deletes run first so that rows tied to the account
                                // through profileId or addedBy are gone before the account row
                                // itself; ExecuteUpdate returns the affected row count, which is
                                // logged.
                                string query = string.Format("delete from {0} where {1}={2}", "ProfiledReportAttributes", "profileId", id);
                                var q = session.CreateQuery(query);
                                var deletedCount = q.ExecuteUpdate();
                                LogUtil.DebugWriter(Logger.Util, string.Format("delete query: {0} - deleted row count {1}", query, deletedCount));

                                query = string.Format("delete from {0} where {1}={2}", "ScheduledReportInfo", "addedBy", id);
                                q = session.CreateQuery(query);
                                deletedCount = q.ExecuteUpdate();
                                LogUtil.DebugWriter(Logger.Util, string.Format("delete query: {0} - deleted row count {1}", query, deletedCount));

                                query = string.Format("delete from {0} where {1}={2}", "ReportsFilter", "addedBy", id);
                                q = session.CreateQuery(query);
                                deletedCount = q.ExecuteUpdate();
                                LogUtil.DebugWriter(Logger.Util, string.Format("delete query: {0} - deleted row count {1}", query, deletedCount));

                                session.Delete(emptyAccount);
                                transaction.Commit();
                            }
                            catch (Exception ex)
                            {
                                // On any failure the transaction is rolled back and logged;
                                // the method returns false.
                                transaction.Rollback();
                                LogUtil.ExceptionWriter(Logger.Util, ex, " Rollback done due this exception");
                                result = false;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.ExceptionWriter(Logger.Util, ex);
                }
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex);
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Returns 1 when the license is expired, the admin pack count read from the license
        /// components JSON when the active pack is licensed, and 50 when the active pack is not
        /// expired but not licensed.
        /// </summary>
        public static int AllowedAccountCount()
        {
            int allowedCount = 1;
            ComputedLicenseDetails licenseDetails = ComputedLicenseDetails.Get();
            if (!licenseDetails.isExpired)
            {
                if (licenseDetails.activeLicensePack.isLicensed)
                {
                    allowedCount = licenseDetails.details.licenseComponents.DeserializeFromJson<LicenseComponents>(true).GetAdminPackCount();
                }
                else
                {
                    allowedCount = 50;
                }
            }
            return allowedCount;
        }
        /// <summary>
        /// Example: allowed 3 with 5 enabled gives tobeDisabledCount 2, and the first two accounts
        /// from the query are disabled, saved and added to the returned list. If fewer accounts
        /// come back, all of them are disabled. After a logged exception, the list holds whatever
        /// was disabled up to that point.
        /// </summary>
        public static List<Account> DisableExceededAccountsExceptSuperAdmin()
        {
            List<Account> disabledAccounts = new List<Account>();
            int allowedAccountCount = AllowedAccountCount();
            int enabledAccountCount = AccountManagement.EnabledAccountsCount();
            int tobeDisabledCount = 0;
            if (enabledAccountCount > allowedAccountCount)
            {
                tobeDisabledCount = enabledAccountCount - allowedAccountCount;
            }
            try
            {
                if (tobeDisabledCount > 0)
                {
                    LogUtil.DebugWriter(Logger.Util, string.Format(" Disabled {0} administrators on activating license", tobeDisabledCount));
                    Order orderingResultBy = Order.Desc("addedOn");
                    ISession session = DBService.GetSession();
                    // Super admins are filtered out by the query, so they are never disabled here;
                    // descending addedOn puts the most recently added accounts first.
                    var query = session.CreateCriteria<Account>()
                        .Add(Restrictions.Eq("isSuperAdmin", false))
                        .Add(Restrictions.Eq("accountStatus", true))
                        .AddOrder(orderingResultBy) ;
                      

                    var results = query.List<Account>();

                    if(results != null && results.Count > 0)
                    {
                        foreach (Account deactivatingAccount in results)
                        {
                            // The count drops before the check, so the loop stops right after the
                            // last account it needs to disable.
                            tobeDisabledCount--;
                            deactivatingAccount.accountStatus = false;
                            DBService.Update(deactivatingAccount);
                            disabledAccounts.Add(deactivatingAccount);
                            if (tobeDisabledCount <= 0)
                            {
                                LogUtil.DebugWriter(Logger.Util, string.Format(" Disabling administrators on activating license loop exited - finally disabledCount {0}", tobeDisabledCount));
                                break;
                            }
                        }
                    }
                    else
                    {
                        LogUtil.InfoWriter(Logger.Util, string.Format(" No Administrators found for disabling account status. But tobeDisabledCount is {0}- it excludes super admin. This should not happen", tobeDisabledCount));
                    }
                }
                else
                {
                    LogUtil.InfoWriter(Logger.Util, string.Format(" tobeDisabledCount is {0}- it excludes super admin. so No admin is disabled on activating license", tobeDisabledCount));
                }
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex);
            }
            return disabledAccounts;
        }

        /// <summary>
        /// True only when the id read from the cookie equals SUPER_ADMIN_ID; any exception from the
        /// cookie read is logged and yields false.
        /// </summary>
        public static bool IsSuperAdmin()
        {
            bool itrueORfalse = false;
            try
            {
                if (AppAuthenticator.GetValueFromCookie<int>("id") == SUPER_ADMIN_ID)
                    itrueORfalse = true;
            }
            catch (Exception e)
            {
                LogUtil.ExceptionWriter(Logger.Util, e);
            }

            return itrueORfalse;
        }
    }
}
