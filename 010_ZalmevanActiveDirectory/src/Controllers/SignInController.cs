/*
 * Exposes super-admin-only HTTP endpoints for adding an Active Directory domain as a tenant,
 * verifying domain credentials or reachability, and changing stored credentials. Every action
 * first refuses in demo mode, then checks that the logged-in account is a super admin. Results are
 * loosely typed: true on success, a plain message string on a refusal, or the output of
 * ADConnectionErrorHandler.ErrorDisplayINfo on a directory failure. Adding a domain goes through
 * SetDomainDetails, which creates the tenant record before the domain record.
 */
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.ActiveDirectory.Helpers;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Tracking;

namespace Zalmevan.ActiveDirectory.Controllers
{
    [Route("api/ADUsnPws")]
    public class SignInController : ControllerBase
    {
        [AcceptVerbs("GET", "POST")]
        [Route("values")]
        public object Get([FromBody] AdExecutionParams adExecutioParams)
        {
            try
            {
                if (ProductCore.AppEnvironment.AppConfig.IsDemoMode)
                    return ApiResponse.Error("This functionality is restricted in demo!");
                if (AccountManager.GetLoggedInUserAccount().isSuperAdmin)
                {
                    var tenantlist = DBService
                       .FetchDatabaseItems<AdTenantInfo>(pageSize: 1000)
                       .ToList();
                    string errormsg = "";
                    // The administrator check runs only when at least one tenant already exists,
                    // so the first domain is added without it; the fetched list is used only for
                    // its count.
                    if (tenantlist.Count != 0 && !ADCommonFunctions.IsUserAdministrator(adExecutioParams.DomainName,
                        adExecutioParams.UserName, adExecutioParams.password,
                        adExecutioParams.userNameMode, null, null, errormsg))
                    {
                        if (errormsg != "")
                        {
                            return errormsg;
                        }
                        else
                        {
                            return "Unable to add domain. Please enter credentials with administrative privileges.";
                        }
                    }
                    // A null result from SetDomainDetails means both records were created.
                    var results = SetDomainDetails(adExecutioParams);
                    if (results == null)
                    {
                        return true;
                    }
                    else
                    {
                        Log.Error("Error while validating auth code");
                        Tracker.UpdateUserEvent("AddTenant-Error", "Auth code validation");
                        return ADConnectionErrorHandler.ErrorDisplayINfo(results.ToString(), "");
                    }
                }
                else
                {
                    return "You do not have sufficient privileges to add a domain.";
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so the caller gets null.
                Log.Exception(ex, "API Get Error : ");
            }

            return null;
        }

        [AcceptVerbs("GET", "POST")]
        [Route("update/credential")]
        public object Update([FromBody] AdExecutionParams adExecution)
        {
            if (ProductCore.AppEnvironment.AppConfig.IsDemoMode)
                return ApiResponse.Error("This functionality is restricted in demo!");
            if (AccountManager.GetLoggedInUserAccount().isSuperAdmin)
            {
                var currentTenant = TableCache.Get<ADDomains>(adExecution.TenantID.ToString())
                    .DeepCopy<ADDomains>();
                // A domain controller name supplied in the request takes precedence; otherwise the
                // tenant's own domain name is used for the administrator check.
                string dcName = adExecution.dcName ?? currentTenant.DomainName;
                if (!ADCommonFunctions.IsUserAdministrator(dcName,
                 adExecution.UserName, adExecution.password,
                 adExecution.userNameMode, null, currentTenant, null))
                {
                    // The tenant's errorMsg is read after IsUserAdministrator has received the
                    // same object; only a message containing this specific code is passed back,
                    // and anything else gets a generic refusal.
                    if (!currentTenant.errorMsg.IsNullOrEmpty() && currentTenant.errorMsg.Contains("0x8007052E"))
                    {
                        return currentTenant.errorMsg;
                    }
                    else
                    {
                        return "Failed to change credentials. Admin privileges required.";
                    }
                }
                else
                {
                    // The domain record is updated first, and the tenant record only when that
                    // returns exactly "OK", so a failed update leaves the tenant credentials
                    // untouched.
                    var result = ADDomains.UpdateDomainCredential(adExecution);
                    if (result == "OK")
                    {
                        AdTenantInfo.UpdateCredential(adExecution);
                        return true;
                    }
                    else
                        return result;
                }
            }
            else
            {
                return "You do not have sufficient privileges to change the domain credentials.";
            }
        }

        [AcceptVerbs("GET", "POST")]
        [Route("verify/credential")]
        public object verifyCredential([FromBody] AdExecutionParams adExecution)
        {
            try
            {
                if (ProductCore.AppEnvironment.AppConfig.IsDemoMode)
                    return ApiResponse.Error("This functionality is restricted in demo!");
                if (!AccountManager.GetLoggedInUserAccount().isSuperAdmin)
                    return "You do not have sufficient privileges to verify the domain credentials.";
                // Unlike Update, a tenant ID with no cache entry fails here inside the try block
                // and comes back as a formatted error.
                var currentTenant = TableCache.Get<ADDomains>(adExecution.TenantID.ToString())
                    .DeepCopy<ADDomains>();
                using (DirectoryEntry domain = ADCommonFunctions
                    .directoryEntry(currentTenant.DomainName, adExecution.UserName, adExecution.password, null))
                {
                    // DirectoryEntry binds lazily, so reading Guid forces the bind with the given
                    // credentials; bad credentials or an unreachable domain throw and reach the
                    // catch block.
                    string guid = domain.Guid.ToString();
                    return true;
                }
            }
            catch (Exception ex)
            {
                int result = ex.HResult;
                // Masking with 0xFFFFFFFF turns the signed HResult into its unsigned hex form, for
                // example -2147467259 becomes "0x80004005".
                string hexResult = $"0x{result & 0xFFFFFFFF:X}";
                return ADConnectionErrorHandler.ErrorDisplayINfo(ex.Message, hexResult);
            }
        }


        [AcceptVerbs("GET", "POST")]
        [Route("verify/domain")]
        public object verifyDomain([FromBody] AdExecutionParams adExecution)
        {
            try
            {
                if (ProductCore.AppEnvironment.AppConfig.IsDemoMode)
                    return ApiResponse.Error("This functionality is restricted in demo!");

                if (!AccountManager.GetLoggedInUserAccount().isSuperAdmin)
                    return "You do not have sufficient privileges to verify a domain.";
                // The tenant name match is exact but case-insensitive, so a domain differing from
                // an existing tenant only in letter case is reported as already present.
                var domainExists =
                 DBService.FetchDatabaseItems<AdTenantInfo>(
                                 Restrictions.InsensitiveLike("TenantName", adExecution.DomainName, MatchMode.Exact), pageSize: 1000)
                                 .FirstOrDefault();
                if (domainExists != null)
                {
                    return ADConnectionErrorHandler.ErrorDisplayINfo("Domain present", "");
                }

                using (DirectoryEntry domain = ADCommonFunctions.directoryEntry(adExecution.DomainName, adExecution.UserName, adExecution.password, null))
                {
                    string guid = domain.Guid.ToString();
                    var dcList = new Dictionary<string, Dictionary<string, object>>();
                    dcList["DCList"] = new Dictionary<string, object>();
                    using (DirectorySearcher searcher = new DirectorySearcher(domain))
                    {
                        // Matches computer objects whose userAccountControl has bit 8192 set,
                        // using the LDAP bitwise-AND matching rule.
                        searcher.Filter = "(&(objectCategory=computer)(userAccountControl:1.2.840.113556.1.4.803:=8192))";
                        searcher.PropertiesToLoad.Add("dNSHostName");
                        // Only the first result that has a dNSHostName is flagged true; later
                        // hosts are flagged false. Results without that property are skipped, and
                        // a repeated host name overwrites its earlier flag.
                        bool isFirst = true;
                        using (SearchResultCollection resultCollection = searcher.FindAll())
                        {
                            foreach (SearchResult result in resultCollection)
                            {
                                if (result.Properties.Contains("dNSHostName"))
                                {
                                    string dNSHostName = result.Properties["dNSHostName"][0].ToString();
                                    if (isFirst)
                                    {
                                        dcList["DCList"][dNSHostName] = true;
                                        isFirst = false;
                                    }
                                    else
                                    {
                                        dcList["DCList"][dNSHostName] = false;
                                    }
                                }
                            }
                        }
                    }
                    // The response has the shape {"DCList": {hostName: isFirst}}; the inner
                    // dictionary is empty when no matching computer was found.
                    return dcList;
                }
            }
            catch (Exception ex)
            {
                int result = ex.HResult;
                string hexResult = $"0x{result & 0xFFFFFFFF:X}";
                return ADConnectionErrorHandler.ErrorDisplayINfo(ex.Message, hexResult);
            }
        }

        /// <summary>
        /// Creates the tenant record and, only if that succeeds, the domain record; it returns null
        /// on success or the tenant creation result as a string. The return value of
        /// ADDomains.Domain is not checked, so a failure there still yields null.
        /// </summary>
        public static string SetDomainDetails(AdExecutionParams adExecutioParams)
        {
            var results = AdTenantInfo.AddNewTenant(adExecutioParams.DomainName,
                            adExecutioParams.UserName, adExecutioParams.password, (adExecutioParams.moduleMode), adExecutioParams.userNameMode);
            if (results == null)
            {
                ADDomains.Domain(adExecutioParams.DomainName, adExecutioParams.UserName,
                                adExecutioParams.password, adExecutioParams.dcName, adExecutioParams.userNameMode);
                return null;
            }
            else
            {
                return results.ToString();
            }
        }
    }
}
