/*
 * Exposes a GET endpoint, limited by the AllowSuperAdminOnly attribute, that returns the branding
 * data for a tenant id from OrganizationDataCollector.getBrandingData. Any exception is logged and
 * the caller gets null.
 */
using System;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Graph.Organization;
using Zalmevan.ProductCore.Essentials.Security;
using Microsoft.AspNetCore.Mvc;

namespace Zalmevan.Office365.Operations.Graph
{
    [Route("api/companyBranding")]
    [ApiController]
    [AllowSuperAdminOnly]
    public class CompanyBrandingController : ControllerBase
    {
        [HttpGet]
        [Route("getData")]
        public dynamic getProxy(int defaultTenantId)
        {
            try
            {
                return OrganizationDataCollector.getBrandingData(defaultTenantId);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }

        }
    }
}
