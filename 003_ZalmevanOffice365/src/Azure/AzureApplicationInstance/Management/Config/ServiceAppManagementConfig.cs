/*
 * Declares a class with no fields and a parameterless constructor that does nothing, so an
 * instance carries no state and has no behavior.
 */
using Zalmevan.Office365.Constants;
using Zalmevan.Office365.PersistentObjects;
using NHibernate.Criterion;
using NHibernate.Linq;
using System.Collections.Concurrent;
using Zalmevan.Configurations;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Auth;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Data;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Newtonsoft.Json;

namespace Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config
{
    public class ServiceAppManagementConfig
    {
        public ServiceAppManagementConfig()
        {
        }
    }
}
