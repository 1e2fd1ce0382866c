/*
 * Queries Microsoft Graph for a tenant's root sites and turns each result into an SpoGeoTenant
 * record. GetInstances calls GeoInstanceCollector. It derives the tenant name from the first label
 * of each hostname and builds the admin and my-site URLs from that name. Records accumulate in an
 * instance list that is returned, so a second call on the same object appends a second batch to
 * the first.
 */
using System;
using System.Collections.Generic;

using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.Common;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.SharePoint.Operations;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.SharePoint.Multi_Geo
{
    public class MultiGeoTenant
    {
        private int TenantId;
        private string SiteUrl;
        private List<SpoGeoTenant> geoTenant = new List<SpoGeoTenant>();
        public MultiGeoTenant(int TenantId)
        {
            this.TenantId = TenantId;
        }

        /// <summary>
        /// The filter keeps only sites whose siteCollection has a root facet. select trims each
        /// item to the two fields that Value maps.
        /// </summary>
        public GraphResponse<T> GeoInstanceCollector<T>() where T : class
        {
            string url = "https://graph.microsoft.com/V1.0/sites";
            Dictionary<string, string> queryParams = new Dictionary<string, string>()
            {
                { "filter", "siteCollection/root ne null"},
                { "select","webUrl,siteCollection" },

            };

            return MSGraphApiHttpClient.GetV2<T>(TenantId, url, queryParams);
        }
        public List<SpoGeoTenant> GetInstances()
        {
            Log.Info($"**Multi-Geo Instance Collector Started**");
            // The Graph call sits outside the try, so its failures reach the caller.
            GraphResponse<Value> response = GeoInstanceCollector<Value>();
            try
            {
                foreach (var value in response.value)
                {
                    SpoGeoTenant geoTenantObject = new SpoGeoTenant();

                    geoTenantObject.TenantId = TenantId;
                    geoTenantObject.RootSiteUrl = value.webUrl;
                    geoTenantObject.DataLocation = value.siteCollection?.dataLocationCode;
                    var hostname = value.siteCollection?.hostname;
                    geoTenantObject.HostName = hostname;
                    var splitHostName = hostname.Split(new string[] {"."}, StringSplitOptions.RemoveEmptyEntries);
                    geoTenantObject.TenantName = splitHostName[0];
                    geoTenantObject.TenantAdminUrl = $"https://{splitHostName[0]}-admin.sharepoint.com/";
                    geoTenantObject.MySiteHostUrl = $"https://{splitHostName[0]}-my.sharepoint.com/";


                    // geoTenant is a field rather than a local, so records persist across calls on
                    // this instance.
                    geoTenant.Add(geoTenantObject);
                    Log.Info($"{geoTenantObject.DataLocation}, {geoTenantObject.MySiteHostUrl}, {geoTenantObject.RootSiteUrl}, {geoTenantObject.TenantAdminUrl}, {geoTenantObject.TenantName}, {geoTenantObject.HostName} is being inserted into Table geo_locations");
                }
            }
            catch(Exception e)
            {
                // Any failure stops the loop, and the records added before it are still returned.
                Log.Error(e.Message);
            }

            return geoTenant;
        }
    }
}
