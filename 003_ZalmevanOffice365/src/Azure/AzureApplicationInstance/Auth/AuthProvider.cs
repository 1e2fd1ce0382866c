/*
 * Groups a tenant number, a service application name, an auth context and a resource string as
 * public fields, with no logic.
 */
using Zalmevan.Common;
using Zalmevan.Configurations;
using Zalmevan.Office365.PersistentObjects;
using System.Collections.Concurrent;

namespace Zalmevan.Office365.Azure.AzureApplicationInstance.Auth;

public class AuthProvider
{
    public int tenantId;
    public ServiceApplicationName appName;
    public AuthContext context;
    public string resource;
}
