/*
 * Models one delegated app authorization for a tenant: who authorized which app client, the tokens
 * it received, and an in-memory map of tokens per service endpoint. The MSAL-result constructor
 * fills the fields, resolves the tenant sequence id and the authorizer's profile id, and looks up
 * the matching ProductUser to set the droid id. GetToken serves a token for an endpoint from
 * tokenInfo and calls AzureAppAuthenticator when the entry is missing, close to expiry or forced.
 * ConvertToAzureAppAuthInfo and ServiceAppAuthInfo.ConvertToServiceAppAuthInfo copy records
 * between the two auth types, and AppAuthInfoMap persists the record through NHibernate under a
 * four-part composite key.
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
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.Essentials.CommonSettings;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;

namespace Zalmevan.Office365.PersistentObjects
{
    /// <summary>
    /// Identity is the tuple of tenantId, appClientId, appAuthorizerId and authorizerProfileId,
    /// used alike by Equals, GetHashCode and the composed id in AppAuthInfoMap, so changing one of
    /// these means changing all three.
    /// </summary>
    public class AzureAppAuthInfo : IDelegatedApplicationAuthInfoBasic
    {
        /// <summary>
        /// To be used for data analysis
        /// </summary>
        public virtual int tenantSequenceId { get; set; } = -1;
        /// <summary>
        /// A value of -1 on the incoming auth result makes the constructor fall back to the
        /// logged-in user's id.
        /// </summary>
        public virtual long authorizerProfileId { get; set; } = -1;
        public virtual Guid tenantId { get; set; }
        public virtual Guid appAuthorizerId { get; set; }//e.g. the user who authorized this app
        /// <summary>
        /// Stays Guid.Empty unless the constructor finds a ProductUser whose ObjectId matches
        /// appAuthorizerId.
        /// </summary>
        public virtual Guid appAuthorizerDroidId { get; set; } = Guid.Empty;

        public virtual Guid appClientId { get; set; } = Guid.Empty;
        public virtual string appName { get; set; }
        public virtual string tenantName { get; set; }
        public virtual string userEmail { get; set; }
        public virtual string userFirstName { get; set; }

        [Obsolete("Property not found in MSAL v2")]
        public virtual string userLastName { get; set; }

        public virtual string userSharedMailbox { get; set; }

        /// <summary>
        /// "Connecting to Shared Mailbox For Delegated Permissions|Connecting to Exchange Online Remote PowerShell|Setting Up Delegated Permissions for Shared Mailbox access"
        /// or "None"
        /// </summary>
        public virtual string smbxProgessStatus { get; set; } = string.Empty;
        public virtual bool smbxCompletionStatus { get; set; } = false;
        public virtual string accessToken { get; set; }
        public virtual string refreshToken { get; set; }
        public virtual string idToken { get; set; }
        public virtual long tokenValidity { get; set; }
        public virtual bool authenticationRequired { get; set; } = false;
        public virtual string errorMsg { get; set; }
        public virtual DateTime updateTime { get; set; }
        public virtual int serviceApplicationNameInt { get; set; }

        /// <summary>
        /// Property only used for UI purpose only
        /// </summary>
        public virtual bool isNewAppContext
        {
            // Computed on every read by parsing the client id registered under appName in
            // AzureAppInfo.Items and comparing it with the stored appClientId; Guid.Parse throws
            // if that registered value is not a valid GUID.
            get
            {
                return Guid.Parse(AzureAppInfo.Items[appName].clientId) == appClientId;
            }
            // Assignments are discarded, so the value always comes from the getter.
            set
            {
            }
        }

        /// <summary>
        /// Keyed by service endpoint and filled by GetToken through AzureAppAuthenticator;
        /// AppAuthInfoMap gives it no column, so a loaded instance starts with the empty map made
        /// by the default constructor.
        /// </summary>
        public virtual Dictionary<string, MSALAuthenticationResultV2> tokenInfo { get; set; }

        public AzureAppAuthInfo()
        {
            tokenInfo = new Dictionary<string, MSALAuthenticationResultV2>();
        }

        public AzureAppAuthInfo(MSALAuthenticationResultV2 authResult, AzureAppInfo appInfo)
        {
            var userInfo = authResult.userInfo;
            var tokenResult = authResult;

            tenantId = new Guid(tokenResult.TenantId);
            // If the tenant id cannot be resolved to a sequence id, -1 is kept instead of failing
            // construction.
            this.tenantSequenceId = ExceptionUtil.JustTry(() => ScopeInfoCache<TenantInfo>.GetScopeId(this.tenantId), -1);
            appClientId = authResult.clientId;


            appName = appInfo.name;
            tenantName = ParseUtil.GetDomainNameFromEmail(userInfo.Username);
            userEmail = userInfo.Username;
            userFirstName = authResult.GetDisplayName();

            appAuthorizerId = new Guid(tokenResult.UniqueId);

            accessToken = authResult.accessToken;
            refreshToken = authResult.refreshToken;
            idToken = tokenResult.IdToken;
            tokenValidity = tokenResult.ExpiresOn.UtcTicks;
            // The result carries -1 when no profile was attached, and then the currently logged-in
            // user's id is recorded instead.
            this.authorizerProfileId = authResult.authorizerProfileId == -1 ? AppAuthenticator.GetLoggedInUserId() : authResult.authorizerProfileId;
            authenticationRequired = false;
            errorMsg = string.Empty;
            updateTime = DateTime.UtcNow;

            // This constructor does not chain to the default one, so tokenInfo is still null at
            // this point and must be created here.
            if (this.tokenInfo == null)
                this.tokenInfo = new Dictionary<string, MSALAuthenticationResultV2>();

            // Depends on tenantSequenceId having been resolved above; the filter matches user
            // records of the User data source type for that tenant whose ObjectId is the
            // authorizer's id.
            var user = DBService.FetchDatabaseFirstItem<ProductUser>(Restrictions.Eq("DataSourceType", CommonService.GetDataSourceType(typeof(User)))
               && Restrictions.Eq("DataSourceTypeId", this.tenantSequenceId)
               && Restrictions.Eq("ObjectId", this.appAuthorizerId));

            if (user != null)
                this.appAuthorizerDroidId = user.DroidId;
        }

        /// <summary>
        /// Carries over identity, token and status fields, mapping appNameInt to
        /// serviceApplicationNameInt; the name fields other than userEmail, the shared-mailbox
        /// fields and tokenInfo keep their defaults.
        /// </summary>
        public static AzureAppAuthInfo ConvertToAzureAppAuthInfo(ServiceAppAuthInfo serviceAuthInfo)
        {
            return new AzureAppAuthInfo()
            {
                tenantSequenceId = serviceAuthInfo.tenantSequenceId,
                authorizerProfileId = serviceAuthInfo.authorizerProfileId,
                appAuthorizerDroidId = serviceAuthInfo.appAuthorizerDroidId,
                tenantId = serviceAuthInfo.tenantId,
                appAuthorizerId = serviceAuthInfo.appAuthorizerId,
                appClientId = serviceAuthInfo.appClientId,
                appName = serviceAuthInfo.appName,
                tenantName = serviceAuthInfo.tenantName,
                userEmail = serviceAuthInfo.userEmail,
                accessToken = serviceAuthInfo.accessToken,
                refreshToken = serviceAuthInfo.refreshToken,
                idToken = serviceAuthInfo.idToken,
                tokenValidity = serviceAuthInfo.tokenValidity,
                authenticationRequired = serviceAuthInfo.authenticationRequired,
                errorMsg = serviceAuthInfo.errorMsg,
                updateTime = serviceAuthInfo.updateTime,
                serviceApplicationNameInt = serviceAuthInfo.appNameInt
            };
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            // A non-null argument of another type makes this cast throw InvalidCastException
            // rather than return false.
            AzureAppAuthInfo comparingObject = (AzureAppAuthInfo)obj;

            if (this.tenantId == comparingObject.tenantId &&
                this.appClientId == comparingObject.appClientId &&
                this.appAuthorizerId == comparingObject.appAuthorizerId &&
                this.authorizerProfileId == comparingObject.authorizerProfileId)
                return true;
            return false;
        }

        public virtual void Put()
        {
            AzureAppAuthInfoCache.Put(this);
        }

        public override int GetHashCode()
        {
            // Joins the four key fields with "|" so the hash agrees with Equals.
            return (tenantId.ToString() + "|" + appClientId.ToString() + "|" + appAuthorizerId.ToString() + "|" + authorizerProfileId.ToString()).GetHashCode();
        }

        /// <summary>
        /// For internal use, auto refresh access token if expired, produce new token silently
        /// </summary>
        /// <returns></returns>
        public virtual string GetToken(string serviceEndpoint, bool forceNewToken = false)
        {
            // Guards against instances whose map was never created.
            if (tokenInfo == null)
                tokenInfo = new Dictionary<string, MSALAuthenticationResultV2>();

            // With no entry yet, the record's own top-level refreshToken is used, and the flag is
            // cleared so the same call does not run twice below.
            if (tokenInfo.NotContainsKey(serviceEndpoint))
            {
                AzureAppAuthenticator.GetAccessTokenByRefreshToken(this, this.refreshToken, serviceEndpoint);
                forceNewToken = false;
            }
            else if (!forceNewToken)
            {
                // A token expiring within the next minute counts as expired: one ending at
                // 10:00:30 when now is 10:00:00 is below the 10:01:00 limit, so it is refreshed.
                var expireTimeLimit = DateTimeOffset.UtcNow.AddMinutes(1);
                if (tokenInfo[serviceEndpoint].ExpiresOn.UtcTicks < expireTimeLimit.UtcTicks)
                {
                    forceNewToken = true;
                }
            }
            // Refreshes with the refresh token stored for this endpoint, not the top-level one.
            if (forceNewToken)
                AzureAppAuthenticator.GetAccessTokenByRefreshToken(this, tokenInfo[serviceEndpoint].refreshToken, serviceEndpoint);

            // Throws KeyNotFoundException if no entry for the endpoint exists by now.
            return tokenInfo[serviceEndpoint].accessToken;
        }

        /// <summary>
        /// In-memory stored app - Zalmevan Delegated Service (for Full Access)
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public static bool IsDelegatedAppAccessible(int tenantId)
        {
            // The int argument is the tenant sequence id, not the Azure tenant GUID.
            var authInfo = ServiceApplicationInfoCache.GetAuthInfo(tenantId, DelegatedServiceApp.Module.FullAccess, DelegatedServiceApp.AuthScope.Tenant);
            // For a tenant added by an MSP, the delegated service app is looked up under
            // TenantInfo.mspTenantId; otherwise under the tenant itself. The result is true only
            // when both the auth info and this app are found.
            var authenticatingApp = ServiceApplicationInfoCache.Get(ScopeInfoCache<TenantInfo>.Get(tenantId, false).isAddedByMsp ? TenantInfo.mspTenantId : tenantId, ServiceApplicationName.ZalmeVanDelegatedService);
            if (authInfo != null && authenticatingApp != null)
                return true;
            return false;
        }
    }

    /// <summary>
    /// NHibernate by-code mapping for AzureAppAuthInfo; tokenInfo, isNewAppContext,
    /// userSharedMailbox and the two smbx fields are not mapped.
    /// </summary>
    public class AppAuthInfoMap : ClassMapping<AzureAppAuthInfo>
    {
        public AppAuthInfoMap()
        {
            // The four key columns must match the fields used by Equals and GetHashCode.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.appClientId);
                map.Property(x => x.appAuthorizerId);
                map.Property(x => x.authorizerProfileId);
            });
            Property(x => x.appAuthorizerDroidId);
            Property(x => x.tenantSequenceId);
            Property(x => x.appName);
            Property(x => x.tenantName);
            Property(x => x.userEmail);
            Property(x => x.userFirstName);
            Property(x => x.userLastName);
            // A length of 4001 exceeds the usual 4000-character string size, so NHibernate maps
            // these as large text columns.
            Property(x => x.accessToken, mapping => { mapping.Length(4001); });
            Property(x => x.refreshToken, mapping => { mapping.Length(4001); });
            Property(x => x.idToken, mapping => { mapping.Length(4001); });
            Property(x => x.tokenValidity);
            Property(x => x.authenticationRequired);
            Property(x => x.errorMsg, mapping => { mapping.Length(4001); });
            Property(x => x.updateTime);
            Property(x => x.serviceApplicationNameInt);
        }
    }
}
