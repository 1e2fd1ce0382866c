/*
 * Models a service application's authorization for a tenant, built from an MSAL result, a
 * ServiceAppInfo and a scope string. Its identity is tenantId, appNameInt, appAuthorizerId and
 * authorizerProfileId, so two records for the same app type and authorizer are equal even if their
 * client ids differ. The constructor resolves the tenant sequence id, the authorizer's profile id
 * and droid id much as AzureAppAuthInfo does, and ConvertToServiceAppAuthInfo converts records of
 * that type into this one. Put hands the record to ServiceAppAuthInfoCache.
 */
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using NHibernate.Criterion;
using Zalmevan.Office365.Extensions;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.CommonSettings;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;

namespace Zalmevan.Office365.PersistentObjects
{
    public class ServiceAppAuthInfo : IDelegatedApplicationAuthInfoBasic
    {
        /// <summary>
        /// Stays -1 when the tenant id cannot be resolved to a sequence id.
        /// </summary>
        public virtual int tenantSequenceId { get; set; } = -1;
        public virtual long authorizerProfileId { get; set; }
        public virtual Guid tenantId { get; set; }
        public virtual Guid appAuthorizerId { get; set; }
        public virtual Guid appAuthorizerDroidId { get; set; }
        public virtual Guid appClientId { get; set; } = Guid.Empty;
        public virtual string appName { get; set; }
        /// <summary>
        /// Taken from ServiceAppInfo.serviceAppType and used in place of appClientId in the
        /// identity.
        /// </summary>
        public virtual int appNameInt { get; set; }
        public virtual string tenantName { get; set; }
        public virtual string userEmail { get; set; }
        public virtual string displayName { get; set; } = string.Empty;
        public virtual string accessToken { get; set; }
        public virtual string refreshToken { get; set; }
        public virtual string idToken { get; set; }
        public virtual long tokenValidity { get; set; }
        public virtual bool authenticationRequired { get; set; } = false;
        /// <summary>
        /// Starts at DateTime.MinValue; no member shown here changes it.
        /// </summary>
        public virtual DateTime authenticationRequiredPropertyUpdatedDateTime { get; set; } = DateTime.MinValue;
        public virtual string errorMsg { get; set; }
        public virtual DateTime updateTime { get; set; }
        public virtual string scope { get; set; }

        /// <summary>
        /// API Coverage: persisted purpose only added in persis class of Delegated Service
        /// scope, Resource(Delegated Service, Azure Roles), AccessToken
        /// </summary>
        public virtual Dictionary<string, IDelegatedApplicationAuthInfoBasic> tokenInfo { get; set; }

        /// <summary>
        /// Only stored in DB delegated service for UI purpose
        /// </summary>
        public virtual string userFirstName { get; set; }

        public ServiceAppAuthInfo()
        {
            tokenInfo = new Dictionary<string, IDelegatedApplicationAuthInfoBasic>();
        }

        public ServiceAppAuthInfo(MSALAuthenticationResultV2 authResult, ServiceAppInfo appInfo, string scope)
        {
            var userInfo = authResult.userInfo;

            tenantId = new Guid(authResult.TenantId);
            this.tenantSequenceId = ExceptionUtil.JustTry(() => ScopeInfoCache<TenantInfo>.GetScopeId(this.tenantId), -1);
            // The client id comes from the app registration passed in, not from the auth result.
            appClientId = appInfo.clientId;

            appName = appInfo.displayName;
            // The email is parsed into a domain name; if that fails, tenantName keeps the fallback
            // JustTry returns instead of throwing.
            tenantName = ExceptionUtil.JustTry(() => ParseUtil.GetDomainNameFromEmail(authResult.GetEmail()));
            userEmail = authResult.GetEmail();
            userFirstName = authResult.GetDisplayName();
            displayName = authResult.displayName;

            appAuthorizerId = new Guid(authResult.UniqueId);

            accessToken = authResult.accessToken;
            refreshToken = authResult.refreshToken;
            idToken = authResult.IdToken;
            tokenValidity = authResult.ExpiresOn.UtcTicks;
            // A profile id of -1 on the result is replaced by the user id of the current
            // DelegationContext.
            authorizerProfileId = authResult.authorizerProfileId == -1 ? DelegationContext.GetCurrentContext().userId : authResult.authorizerProfileId;
            authenticationRequired = false;
            this.updateTime = DateTime.UtcNow;
            this.appNameInt = appInfo.serviceAppType;
            // Lower-cased so records for the same scope compare the same regardless of the
            // caller's casing; a null scope throws here.
            this.scope = scope.ToLower();

            // This constructor does not chain to the default one, so the map is created here.
            if (this.tokenInfo == null)
                this.tokenInfo = new Dictionary<string, IDelegatedApplicationAuthInfoBasic>();

            // Uses tenantSequenceId resolved above to find the authorizer's ProductUser; when none
            // matches, appAuthorizerDroidId stays Guid.Empty.
            var user = DBService.FetchDatabaseFirstItem<ProductUser>(Restrictions.Eq("DataSourceType", CommonService.GetDataSourceType(typeof(User)))
               && Restrictions.Eq("DataSourceTypeId", this.tenantSequenceId)
               && Restrictions.Eq("ObjectId", this.appAuthorizerId));

            if (user != null)
                this.appAuthorizerDroidId = user.DroidId;
        }

        /// <summary>
        /// scope, displayName, userFirstName and tokenInfo entries are not carried over;
        /// serviceApplicationNameInt becomes appNameInt.
        /// </summary>
        public static ServiceAppAuthInfo ConvertToServiceAppAuthInfo(AzureAppAuthInfo azureAuthInfo)
        {
            return new ServiceAppAuthInfo()
            {
                tenantSequenceId = azureAuthInfo.tenantSequenceId,
                authorizerProfileId = azureAuthInfo.authorizerProfileId,
                tenantId = azureAuthInfo.tenantId,
                appAuthorizerId = azureAuthInfo.appAuthorizerId,
                appAuthorizerDroidId = azureAuthInfo.appAuthorizerDroidId,
                appClientId = azureAuthInfo.appClientId,
                appName = azureAuthInfo.appName,
                tenantName = azureAuthInfo.tenantName,
                userEmail = azureAuthInfo.userEmail,
                accessToken = azureAuthInfo.accessToken,
                refreshToken = azureAuthInfo.refreshToken,
                idToken = azureAuthInfo.idToken,
                tokenValidity = azureAuthInfo.tokenValidity,
                authenticationRequired = azureAuthInfo.authenticationRequired,
                errorMsg = azureAuthInfo.errorMsg,
                updateTime = azureAuthInfo.updateTime,
                appNameInt = azureAuthInfo.serviceApplicationNameInt
            };
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            // A non-null argument of another type makes this cast throw InvalidCastException.
            ServiceAppAuthInfo comparingObject = (ServiceAppAuthInfo)obj;

            // Compares the same fields that GetHashCode uses.
            if (this.tenantId == comparingObject.tenantId &&
                this.appNameInt == comparingObject.appNameInt &&
                this.appAuthorizerId == comparingObject.appAuthorizerId &&
                this.authorizerProfileId == comparingObject.authorizerProfileId)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Joins the same four fields as Equals with "|", e.g. tenant GUID, "|3|", authorizer
            // GUID, "|", profile id.
            return (tenantId.ToString() + "|" + appNameInt.ToString() + "|" + appAuthorizerId.ToString() + "|" + authorizerProfileId.ToString()).GetHashCode();
        }

        public virtual void Put()
        {
            // Hands this record to ServiceAppAuthInfoCache.
            ServiceAppAuthInfoCache.Put(this);
        }
    }
}
