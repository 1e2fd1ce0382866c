/*
 * Persists service-app authorization records and service-application details through NHibernate
 * mapping-by-code, and defines the ServiceAppInfo entity. A ServiceAppInfo is built from either a
 * Graph Application or a ServicePrincipal together with a password credential. It takes tenant
 * details from the tenant cache and also records the secret and its expiry, the credential count
 * and the permissions as JSON. In memory, equality and hashing use tenantId and clientId, while
 * the mapped table key is tenantId plus serviceAppType.
 */
using System;
using System.Linq;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Office365.PersistentObjects;

namespace Zalmevan.Office365.PersistentObjects
{
public class ServiceAppAuthInfoMap : ClassMapping<ServiceAppAuthInfo>
	{
	   public ServiceAppAuthInfoMap()
		{
			// Rows are keyed by tenant, app, authorizer and authorizer profile together, so one
			// tenant can hold several authorizations for the same app.
			ComposedId(map =>
			{
				map.Property(x => x.tenantId); 
				map.Property(x => x.appNameInt);
				map.Property(x => x.appAuthorizerId);
				map.Property(x => x.authorizerProfileId);
			});
		   Property(x => x.appAuthorizerDroidId);
		   Property(x => x.appClientId);
		   Property(x => x.tenantSequenceId);
		   Property(x => x.appName);
		   Property(x => x.appNameInt);
		   Property(x => x.tenantName);
		   Property(x => x.userEmail);
		   Property(x => x.userFirstName);
		   Property(x => x.displayName);
		   // Token and error columns are mapped with length 4001 so long token strings fit; the
		   // other strings keep the default length.
		   Property(x => x.accessToken, mapping => mapping.Length(4001));
		   Property(x => x.refreshToken,mapping => mapping.Length(4001));
		   Property(x => x.idToken, mapping => mapping.Length(4001));
		   Property(x => x.tokenValidity);
		   Property(x => x.authenticationRequired);
		   Property(x => x.errorMsg,mapping => mapping.Length(4001));
		   Property(x => x.updateTime);
		   Property(x=>x.authenticationRequiredPropertyUpdatedDateTime);	
		}
	}

public class ServiceAppInfo
{
    public virtual int tenantId { get; set; }
    public virtual string tenantName { get; set; }
    public virtual string displayName { get; set; }
    public virtual Guid clientId { get; set; }
    public virtual Guid tenantGuid { get; set; }
    public virtual string key { get; set; }
    public virtual int keyCount { get; set; }
    public virtual DateTime keyValidity { get; set; }
    public virtual string status { get; set; }
    public virtual bool isError { get; set; }
    public virtual string permissions { get; set; }
    public virtual string version { get; set; }
    public virtual DateTime createdOn { get; set; }
    public virtual DateTime updatedOn { get; set; }
    public virtual bool isNewApp { get; set; }
    public virtual string certKey {get;set;}
    public virtual int serviceAppType { get; set; }
    public virtual string SignInAudience { get; set; }
    
    public ServiceAppInfo()
    {
        
    }
    /// <summary>
    /// Any exception, such as Guid.Parse rejecting a non-Guid AppId, is logged and swallowed. The
    /// object then keeps only the fields set before the failure, and the rest stay at their
    /// defaults.
    /// </summary>
    public ServiceAppInfo(int tenantId, Microsoft.Graph.Models.Application application, Microsoft.Graph.Models.PasswordCredential passwordCredential, string certPassword, ServiceApplicationName appType)
    {
        try
        {
            // A tenant missing from the cache yields a null tenantName and Guid.Empty for
            // tenantGuid rather than an error.
            TenantInfo tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId);
            this.tenantId = tenantId;
            tenantName = tenantInfo?.TenantName;
            displayName = application.DisplayName;
            clientId = Guid.Parse(application.AppId);
            tenantGuid = tenantInfo?.TenantGuid ?? Guid.Empty;
            certKey = certPassword;
            PopulatePasswordCredentialObject(passwordCredential);
            // Counts every password credential listed on the application, not only the one passed
            // in.
            keyCount = application.PasswordCredentials.Count();
            status = "OK";
            isError = false;
            permissions = application.RequiredResourceAccess.ToJsonString();
            version = ServiceApplicationType.version;
            createdOn = DateTime.UtcNow;
            updatedOn = DateTime.UtcNow;
            serviceAppType = (int)appType;
            SignInAudience = application.SignInAudience;
            Tracker.UpdateAppEvent("Service-App", "KeyCount", keyCount);
        }
        catch (Exception e)
        {
            Zalmevan.Common.Utils.Log.Exception(e);
        }
    }
    
    /// <summary>
    /// Stores the secret text and its expiry as a UTC DateTime built from the offset's UTC ticks,
    /// so an end time at +05:00 is stored five hours earlier on the clock. With no end time,
    /// validity defaults to midnight UTC today plus two years.
    /// </summary>
    public virtual void PopulatePasswordCredentialObject(Microsoft.Graph.Models.PasswordCredential passwordCredential)
    {
        key = passwordCredential.SecretText;
        if(passwordCredential.EndDateTime != null) 
            keyValidity = new DateTime(passwordCredential.EndDateTime.Value.UtcTicks, DateTimeKind.Utc);
        else keyValidity = DateTime.UtcNow.Date.AddYears(2);
    }
    
    /// <summary>
    /// Mirrors the Application constructor for a service principal, except that permissions come
    /// from appRoles and SignInAudience is left unset.
    /// </summary>
    public ServiceAppInfo(int tenantId, Azure.AzureApplicationInstance.Data.ServicePrincipal application, Microsoft.Graph.Models.PasswordCredential passwordCredential, string certPassword, ServiceApplicationName appType)
    {
        try
        {
            TenantInfo tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId);
            this.tenantId = tenantId;
            tenantName = tenantInfo?.TenantName;
            displayName = application.displayName;
            clientId = Guid.Parse(application.appId);
            tenantGuid = tenantInfo?.TenantGuid ?? Guid.Empty;
            certKey = certPassword;
            PopulatePasswordCredentialObject(passwordCredential);
            keyCount = application.passwordCredentials.Count();
            status = "OK";
            isError = false;
            permissions = application.appRoles.ToJsonString();
            version = ServiceApplicationType.version;
            createdOn = DateTime.UtcNow;
            updatedOn = DateTime.UtcNow;
            serviceAppType = (int)appType;
            Tracker.UpdateAppEvent("Service-App", "KeyCount", keyCount);
        }
        catch (Exception e)
        {
            Zalmevan.Common.Utils.Log.Exception(e);
        }
    }

    /// <summary>
    /// Two records are equal when tenantId and clientId match, and all other fields, serviceAppType
    /// included, are ignored. GetHashCode hashes the same two values so that equal objects share a
    /// hash.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj == null)
            return false;

        ServiceAppInfo p = (ServiceAppInfo)obj;

        if (tenantId == p.tenantId && clientId == p.clientId)
            return true;

        return false;
    }

    public override int GetHashCode()
    {
        // For tenant 7 the hashed string is "7|" followed by the clientId in default Guid format.
        return (tenantId.ToString() + "|" + clientId.ToString()).GetHashCode();
    }
}
public class ServiceAppInfoMap : ClassMapping<ServiceAppInfo>
{
    public ServiceAppInfoMap()
    {
          // Allows one row per tenant and service app type; clientId is an ordinary column here.
          ComposedId(map =>
           {
              map.Property(x => x.tenantId);
              map.Property(x => x.serviceAppType);
           });
        Property(x => x.clientId);
        Property(x => x.tenantName);
        Property(x => x.displayName);
        Property(x => x.tenantGuid);
        Property(x => x.key, mapping => mapping.Length(4001));
        Property(x => x.certKey, mapping => mapping.Length(4001));
        Property(x => x.keyValidity);
        Property(x => x.keyCount);
        Property(x => x.status);
        Property(x => x.isError);
        Property(x => x.permissions, mapping => mapping.Length(4001));
        Property(x => x.version);
        Property(x => x.createdOn);
        Property(x => x.updatedOn);
        Property(x => x.isNewApp);
        Property(x => x.SignInAudience);
    }
}
}
