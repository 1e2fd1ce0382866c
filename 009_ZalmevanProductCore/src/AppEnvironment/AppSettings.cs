using System.Linq;
using Zalmevan.Configurations;
using System;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Newtonsoft.Json.Linq;

namespace Zalmevan.ProductCore.AppEnvironment
{
    /// <summary>
    /// Maps a data source, given as an app name, a scope JSON, a model type or an int, to
    /// delegation prefixes, fixed tenant and user ids and column names. Only 1 or an Office 365
    /// name selects the Office 365 values; any other value falls back to Active Directory.
    /// </summary>
    public class AppSettings
    {
        public static string DelegationPrefixName(string appName)
        {
            // Comparison ignores case; a null appName throws here rather than falling back.
            if (appName.Equals(ProductNameConstants.ProductNameOffice365, StringComparison.OrdinalIgnoreCase))
                return "o365.";
            else
                return "ActiveDirectory.";
        }
            
        public static string DelegationControlNameForTenant(string dynamicScope)
        {
            // Throws if the JSON is malformed or has no "sid"; only sid 1 selects the Office 365
            // key.
            var json= JObject.Parse(dynamicScope);
            int sid = json["sid"].Value<int>();
            if (sid == 1)
                return "O365.tenant:id";
            else
                return "ActiveDirectory.tenant:id";
        }

        public static string DelegationControlNameForTenant(Type persistentModelType)
        {
            // Only the first attribute key decides the data source.
            var attr = GlobalAttributeReference.GetAll(persistentModelType.FullName);
            if(attr != null && attr.Count > 0)
            {
                if (attr.First().Key.StartsWith(DelegationPrefixName(ProductNameConstants.ProductNameOffice365), StringComparison.OrdinalIgnoreCase))
                    return "O365.tenant:id";
                else if (attr.First().Key.StartsWith(DelegationPrefixName(ProductNameConstants.ProductNameActiveDirectory), StringComparison.OrdinalIgnoreCase))
                    return "ActiveDirectory.tenant:id";
            }
            // An empty string means no attribute with a known prefix was found; callers must
            // handle it.
            return "";
        }
        /// <summary>
        /// Returns the admin user's tenant/company id of the given application name
        /// </summary>
        /// <param name="appName">Application Name [One of <see cref="ProductNameConstants"/>]</param>
        /// <returns>Admin's Tenant Id</returns>
        public static int DelegationControlTenantId(string appName)
        {
            if (appName.Equals(ProductNameConstants.ProductNameOffice365, StringComparison.OrdinalIgnoreCase))
                return  1;
            else
                return 50;
        }

        /// <summary>
        /// Returns the admin user's tenant/company id of the given application name
        /// </summary>
        /// <param name="dataSourceType"> 0 for "Active Directory" or 1 for "Office 365"</param>
        /// <returns>Admin's Tenant Id</returns>
        public static int DelegationControlTenantId(int dataSourceType)
        {
            if (dataSourceType == 1)
                return 1;
            else
                return 50;
        }

        /// <summary>
        /// Returns id of "Non Privileged" admin user of the given application type
        /// </summary>
        /// <param name="serviceId"> 0 for "Active Directory" or 1 for "Office 365"</param>
        /// <returns>Admin user Id</returns>
        public static int DelegationControlUserIdUsingServerId(int serviceId)
        {
            if (serviceId == 1)
                return 2;
            else
                return 51;
        }

        /// <summary>
        /// Office 365 gives 30001 for sites and 1 otherwise; every other service gives 5000000,
        /// whatever isSite is.
        /// </summary>
        public static int getUserReportId(int serviceId, bool isSite = false)
        {
            if (serviceId == 1) {
                return isSite ? 30001 : 1;
            }
            return 5000000;
        }

        /// <summary>
        /// Returns id of "Non Privileged" admin user of the given application type
        /// </summary>
        /// <param name="dataSourceType"> 0 for "Active Directory" or 1 for "Office 365"</param>
        /// <returns>Admin user Id</returns>
        public static int DelegationControlUserId(int dataSourceType)
        {
            if (dataSourceType == 1)
                return 2;
            else
                return 51;
        }

        public static string TenantIdColumnName(int dataSourceType)
        {
            // Column names differ in case per data source ("tenantId" against "TenantId"), so they
            // must match the backing schema exactly.
            if(dataSourceType == 1)
                return "tenantId";
            else
                return "TenantId";
        }

        public static string ObjectIdColumnName(int dataSourceType)
        {
            if (dataSourceType == 1)
                return "objectId";
            else
                return "ObjectGuid";
        }
    }
}
