/*
 * Looks up whether a tenant has advanced reporting turned on, reading the tenant row of the named
 * product and returning its AdvancedReporting value. The GET action only forwards to the static
 * lookup, which other code can call directly.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using Zalmevan.Common.Utils;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Criterion;
using Microsoft.AspNetCore.Authorization;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Configurations;

namespace Zalmevan.WebPortal.Controllers
{
    [Route("api/AdvancedReport")]
    [ApiController]
    [AllowAnonymous]
    public class AdvancedReportingHelperController
    {
        [AcceptVerbs("GET")]
        [Route("value/AdvancedReporting")]
        public object GetAdvancedReporting(string appName, int tenantID)
        {
            return GetAdvancedReportingInfo(appName, tenantID);
        }

        /// <summary>
        /// Returns the first matching row's flag. An app name that matches neither product returns
        /// false. Any exception returns null, including the one thrown when no row has the given
        /// tenant ID and FirstOrDefault yields null.
        /// </summary>
        public static object GetAdvancedReportingInfo(string appName, int tenantID)
        {
            try
            {
                /* For Office 365 product */
                if (appName == ProductNameConstants.ProductNameOffice365)
                {
                    // Fetches up to 1000 rows filtered on TenantId, but only the first is read.
                    List<TenantInfo> tenantRows = DBService.FetchDatabaseItems<TenantInfo>(Restrictions.Eq("TenantId", tenantID), null, 1000).ToList();

                    TenantInfo tenantInfo = tenantRows.FirstOrDefault();
                    return tenantInfo.AdvancedReporting;
                }
                /* For Active Directory product */
                else if (appName == ProductNameConstants.ProductNameActiveDirectory)
                {   List<AdTenantInfo> adTenantRows = DBService.FetchDatabaseItems<AdTenantInfo>(Restrictions.Eq("TenantId", tenantID), null, 1000).ToList();

                    AdTenantInfo adTenantInfo = adTenantRows.FirstOrDefault();
                    return adTenantInfo.AdvancedReporting;
                }
                return false;
            }
            catch (Exception e)
            {
                Log.Error($"{e}");
                return null;
            }
        }
    }
}
