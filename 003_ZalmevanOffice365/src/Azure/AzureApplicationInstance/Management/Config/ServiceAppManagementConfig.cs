using Zalmevan.Common.Metadata;
using Zalmevan.Extensions.IEnumerableExtension;
using Zalmevan.Office365.Constants;
using Zalmevan.Office365.ExceptionsNew;
using Zalmevan.Office365.ExceptionsNew.Extensions;
using Zalmevan.Office365.ExceptionsNew.PersistentUtils;
using Zalmevan.Office365.OAuth2;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Service;
using Zalmevan.Office365.SystemInfo;
using Zalmevan.Office365.TenantOption;
using Zalmevan.Office365.UserSession;
using NHibernate.Criterion;
using NHibernate.Linq;
using System.Collections.Concurrent;
using Zalmevan.Configurations;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Auth;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Data;
using Zalmevan.Services.ServiceStore;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Newtonsoft.Json;

namespace Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config
{
    /// <summary>
    /// Has only an empty constructor and holds no state.
    /// </summary>
    public class ServiceAppManagementConfig
    {
        public ServiceAppManagementConfig()
        {
        }
    }
}
