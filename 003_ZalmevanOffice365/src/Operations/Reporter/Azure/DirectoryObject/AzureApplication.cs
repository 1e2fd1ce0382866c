/*
 * Turns an application record from directory sync into flat report columns and keeps its side
 * tables in step with each change: redirect URIs, optional claims, credentials, API permissions,
 * roles and scopes, and owner links. Transform unpacks the JSON text held in several string
 * properties into scalar fields and rewrites the redirect-URI rows. HandleDirObjProperties runs
 * once per changed object and passes the changes dictionary to handlers. Each handler deletes and
 * reinserts its rows, sets counters through DirectoryObjectType property setters and saves the
 * object. After a sync pass with changes, HandleObjectBasedMethods turns the stored known-client
 * and pre-authorized app IDs into display names through GetApplicationName. Most methods catch and
 * log their own exceptions, so a bad value ends only that method.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Constants;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.View;
using Zalmevan.Office365.Operations.Statistics;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate.Criterion;
using DBService = Zalmevan.ProductCore.Persistence.DBService;
using AzureAppInfo = Zalmevan.Office365.Operations.Auth.AzureAppInfo;
using RoleType = Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data.APIPermissionType;
using System.Collections;
using System.Linq.Expressions;
using Zalmevan.Office365.Configurations;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    /// <summary>
    /// Persisted application entity. Every property is virtual, which NHibernate (queried here
    /// through Criteria) needs in order to proxy the class. Many string properties hold raw JSON
    /// text that Transform and the change handlers parse into the scalar and count columns beside
    /// them.
    /// </summary>
    public class AzureApplication : DirectoryObject
    {
        public virtual string appId { get; set; }
        public virtual string appRoles { get; set; }
        public virtual string signInAudience { get; set; }
        public virtual bool availableToOtherTenants { get; set; }
        /// <summary>
        /// Numeric form of signInAudience, parsed into the AccountType enum by Transform. It is 0
        /// when signInAudience is null.
        /// </summary>
        public virtual int supportedAccountTypeCode { get; set; }
        public virtual string displayName { get; set; }
        /// <summary>
        /// Raw JSON object. Transform reads logoutUrl, homePageUrl, implicitGrantSettings and
        /// redirectUris from it.
        /// </summary>
        public virtual string web { get; set; }
        public virtual string api { get; set; }
        public virtual string errorUrl { get; set; }
        public virtual string groupMembershipClaims { get; set; }
        public virtual string homePageUrl { get; set; }
        public virtual string identifierUris { get; set; }
        /// <summary>
        /// Count of key credentials, not the credentials themselves. HandleAppCredentialsData sets
        /// it from the length of the incoming list; the per-credential rows live in
        /// AzureApplicationCredentials.
        /// </summary>
        public virtual int keyCredentials { get; set; }
        /// <summary>
        /// Filled only by UpdateKnownClientApps, with a JSON array of display names resolved from
        /// knownClientApplicationIds.
        /// </summary>
        public virtual string knownClientApplications { get; set; }
        /// <summary>
        /// JSON array of app IDs copied by Transform from api.knownClientApplications. It is the
        /// input for the name lookup in UpdateKnownClientApps.
        /// </summary>
        public virtual string knownClientApplicationIds { get; set; } 
        public virtual string logoutUrl { get; set; }
        public virtual byte[] logo { get; set; }
        public virtual bool oauth2AllowImplicitFlow { get; set; }
        public virtual bool oauth2AllowIdTokenImplicitFlow { get; set; }
        public virtual bool enableAccessTokenIssuance { get; set; }
        public virtual string oauth2PermissionScopes { get; set; }
        public virtual bool oauth2RequirePostResponse { get; set; }
        /// <summary>
        /// Count of password credentials, set in HandleAppCredentialsData the same way as
        /// keyCredentials.
        /// </summary>
        public virtual int passwordCredentials { get; set; }
        public virtual bool isFallbackPublicClient { get; set; }
        public virtual string publicClient { get; set; }
        public virtual string spa { get; set; }
        /// <summary>
        /// JSON array of web, public-client and SPA redirect URIs, in that order. Transform writes
        /// it only when at least one URI was found, so otherwise the previous value stays.
        /// </summary>
        public virtual string replyUrls { get; set; }
        public virtual string requiredResourceAccess { get; set; }
        public virtual string samlMetadataUrl { get; set; }
        public virtual DateTime deletedDateTime { get; set; }
        public virtual DateTime createdDateTime { get; set; }
        public virtual string addIns { get; set; }
        public virtual string applicationTemplateId { get; set; }
        public virtual string description { get; set; }
        public virtual string disabledByMicrosoftStatus { get; set; }
        public virtual string info { get; set; }
        public virtual string logoUrl { get; set; }
        public virtual string marketingUrl { get; set; }
        public virtual string privacyStatementUrl { get; set; }
        public virtual string supportUrl { get; set; }
        public virtual string termsOfServiceUrl { get; set; }
        public virtual bool isDeviceOnlyAuthSupported { get; set; }
        public virtual string notes { get; set; }
        public virtual string optionalClaims { get; set; }
        public virtual string publisherDomain { get; set; }
        public virtual string requestSignatureVerification { get; set; }
        public virtual bool isSignedAuthRequestRequired { get; set; }
        public virtual string allowedWeakAlgorithms { get; set; }
        public virtual string serviceManagementReference { get; set; }
        public virtual string servicePrincipalLockConfiguration { get; set; }
        /// <summary>
        /// These SPLC_ flags copy the boolean fields of the servicePrincipalLockConfiguration JSON
        /// one for one.
        /// </summary>
        public virtual bool SPLC_Enabled { get; set; }
        public virtual bool SPLC_allProperties { get; set; }
        public virtual bool SPLC_credentialsWithUsageVerify { get; set; }
        public virtual bool SPLC_credentialsWithUsageSign { get; set; }
        public virtual bool SPLC_identifierUris { get; set; }
        public virtual bool SPLC_tokenEncryptionKeyId { get; set; }
        public virtual string tags { get; set; }
        public virtual string tokenEncryptionKeyId { get; set; }
        public virtual string verifiedPublisher { get; set; }
        public virtual string verifiedPublisherName { get; set; }
        public virtual string verifiedPublisherId { get; set; }
        public virtual DateTime verifiedPublisherAddedDateTime { get; set; }
        public virtual string parentalControlSettings { get; set; }
        public virtual string countriesBlockedForMinors { get; set; }
        public virtual string legalAgeGroupRule { get; set; }
        public virtual bool acceptMappedClaims { get; set; }
        public virtual string preAuthorizedApplications { get; set; }
        /// <summary>
        /// JSON array of the appId of each entry in api.preAuthorizedApplications.
        /// UpdatePreAuthorizedApps turns it into names in preAuthorizedApplications.
        /// </summary>
        public virtual string preAuthorizedApplicationsIds { get; set; }
        public virtual string requestedAccessTokenVersion { get; set; }
        public virtual string authorizedAppIds { get; set; }
        public virtual string defaultRedirectUri { get; set; }
        public virtual string certification { get; set; }
        /// <summary>
        /// True whenever certification holds any non-null value; the content itself is not
        /// inspected.
        /// </summary>
        public virtual bool isCertified { get; set; }
        /// <summary>
        /// Sum of resourceAccess entries across all required resources. It is written only when
        /// requiredResourceAccess appears in a change set.
        /// </summary>
        public virtual int totalPermissions { get; set; }
        public virtual int ownersCount { get; set; }
        /// <summary>
        /// totalAppRoles and totalScopes are set by UpdateRolesAndScopesData to the number of roles
        /// or scopes in the latest change. An empty list gives 0.
        /// </summary>
        public virtual int totalAppRoles { get; set; }
        public virtual int totalScopes { get; set; }
        /// <summary>
        /// Per-type redirect URI counts, set by Transform from the lengths of the parsed
        /// redirectUris lists.
        /// </summary>
        public virtual int webRedirectUris { get; set; }
        public virtual int spaRedirectUris { get; set; }
        public virtual int publicClientRedirectUris { get; set; }
        public virtual string authenticationBehaviors { get; set; }
        public virtual bool blockAzureADGraphAccess { get; set; }
        /// <summary>
        /// Credential aggregates written by UpdateAppCredentialsData. An item counts as expired
        /// when its end time is before the current UTC time; otherwise it counts as active.
        /// </summary>
        public virtual int activeCertificatesCount { get; set; }
        public virtual int expiredCertificatesCount { get; set; }
        public virtual int activeSecretsCount { get; set; }
        public virtual int expiredSecretsCount { get; set; }
        /// <summary>
        /// True only when at least one credential of that kind exists and every one of them is
        /// expired. An application with no credentials keeps false.
        /// </summary>
        public virtual bool isExpiredAllCertificates { get; set; }
        public virtual bool isExpiredAllSecrets { get; set; }
        public AzureApplication() : base()
        {
        }
        /// <summary>
        /// Derives the flat columns from the raw JSON properties. Each block runs only when its
        /// source property is non-null and overwrites only the fields it reads. One try covers
        /// every block, so an exception in one section skips every section after it and is only
        /// logged. A missing key read through a dictionary indexer or a failed bool cast are
        /// examples.
        /// </summary>
        public override void Transform()
        {
            try
            {
                // Gathers URIs from the web, public-client and SPA sections so they can be stored
                // together in replyUrls after all three are parsed.
                List<string> replyUrlsList = new List<string>();
                if (web != null)
                {
                    Dictionary<string, Object> webTypedData = JsonConvert.DeserializeObject<Dictionary<string, object>>(web.ToString());
                    logoutUrl = webTypedData["logoutUrl"]?.ToString();
                    homePageUrl = webTypedData["homePageUrl"]?.ToString();
                    // implicitGrantSettings comes back as a nested JSON value, so its text is
                    // deserialized again into a dictionary. The direct bool casts below need both
                    // flags to be present and boolean.
                    Dictionary<string, Object> implicitGrantSettings = JsonConvert.DeserializeObject<Dictionary<string, object>>(webTypedData["implicitGrantSettings"].ToString());
                    oauth2AllowImplicitFlow = (bool)implicitGrantSettings["enableAccessTokenIssuance"];
                    oauth2AllowIdTokenImplicitFlow = (bool)implicitGrantSettings["enableIdTokenIssuance"];
                    // Skips the redirect-URI refresh when web has no redirectUris value. The
                    // existing Web rows and the webRedirectUris count then stay as they were.
                    if (webTypedData["redirectUris"]?.ToString() != null)
                    {
                        List<string> uris = JsonConvert.DeserializeObject<List<string>>(webTypedData["redirectUris"]?.ToString());
                        // Removes every stored Web redirect URI of this app first, so the table
                        // mirrors the current list. Without this step, URIs removed from the app
                        // would remain.
                        HandleRedirectUris(this.tenantId, this.objectId, "Web", null, true);
                        foreach (string uri in uris)
                        {
                            HandleRedirectUris(this.tenantId, this.objectId, "Web", uri);
                            replyUrlsList.Add(uri);
                        }
                        // For example, two web URIs give webRedirectUris = 2 and add two entries
                        // to replyUrlsList.
                        webRedirectUris = uris.Count;
                    }
                }

                if (info != null)
                {
                    // Deserialized as a string-to-string dictionary, so each info value must be a
                    // JSON string or null for the parse to succeed.
                    Dictionary<string, string> infoTypedData = JsonConvert.DeserializeObject<Dictionary<string, string>>(info.ToString());
                    logoUrl = infoTypedData["logoUrl"]?.ToString();
                    marketingUrl = infoTypedData["marketingUrl"]?.ToString();
                    privacyStatementUrl = infoTypedData["privacyStatementUrl"]?.ToString();
                    supportUrl = infoTypedData["supportUrl"]?.ToString();
                    termsOfServiceUrl = infoTypedData["termsOfServiceUrl"]?.ToString();
                }

                if (api != null)
                {
                    Dictionary<string, object> apiTypedData = JsonConvert.DeserializeObject<Dictionary<string, object>>(api.ToString());
                    knownClientApplicationIds = apiTypedData["knownClientApplications"].ToJsonString();
                    oauth2PermissionScopes = apiTypedData["oauth2PermissionScopes"]?.ToJsonString();
                    // The as-cast with ?? gives false when the value is null or not a boolean,
                    // instead of throwing as a direct cast would.
                    acceptMappedClaims = apiTypedData["acceptMappedClaims"] as bool? ?? false;
                    List<string> paIds = new List<string>();
                    // Each pre-authorized entry is an object. Only its appId is kept, so
                    // [{"appId":"x", ...}, {"appId":"y", ...}] becomes the array ["x","y"].
                    List<Dictionary<string, Object>> preAuthorizedApps = JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(apiTypedData["preAuthorizedApplications"]?.ToString());
                    foreach (var item in preAuthorizedApps)
                    {
                        // Each entry is written back to JSON and read into a plain dictionary so
                        // that appId can be looked up by key.
                        Dictionary<string, Object> appDict = JsonConvert.DeserializeObject<Dictionary<string, Object>>(item.ToJsonString());
                        var appIdValue = appDict["appId"];
                        paIds.Add(appIdValue.ToString());
                    }
                    // An empty preAuthorizedApplications array still writes an empty JSON array
                    // here, so UpdatePreAuthorizedApps finds no IDs and leaves the name column
                    // alone.
                    preAuthorizedApplicationsIds = paIds.ToJsonString();
                    requestedAccessTokenVersion = apiTypedData["requestedAccessTokenVersion"]?.ToString();
                }

                if (publicClient != null)
                {
                    Dictionary<string, Object> publicClientTypedData = JsonConvert.DeserializeObject<Dictionary<string, Object>>(publicClient.ToString());
                    List<string> uris = JsonConvert.DeserializeObject<List<string>>(publicClientTypedData["redirectUris"]?.ToString());
                    // Public-client URIs follow the same order as the web block: delete all rows
                    // of this type for the app, then insert one row per current URI.
                    HandleRedirectUris(tenantId, objectId, "Public client", null, true);
                    replyUrlsList.AddRange(uris);
                    uris.ForEach(uri => HandleRedirectUris(tenantId, objectId, "Public client", uri));
                    publicClientRedirectUris = uris.Count;
                }
                if (spa != null)
                {
                    Dictionary<string, Object> spaTypedData = JsonConvert.DeserializeObject<Dictionary<string, Object>>(spa.ToString());
                    List<string> uris = JsonConvert.DeserializeObject<List<string>>(spaTypedData["redirectUris"]?.ToString());
                    // SPA URIs use the same delete-then-insert refresh under the "SPA" type. Each
                    // type is cleared separately, so a change to one section never touches another
                    // section's rows.
                    HandleRedirectUris(tenantId, objectId, "SPA", null, true);
                    replyUrlsList.AddRange(uris);
                    uris.ForEach(uri => HandleRedirectUris(tenantId, objectId, "SPA", uri));
                    spaRedirectUris = uris.Count;
                }
                // When no section supplied any URI, replyUrls keeps its earlier value rather than
                // being cleared.
                if (replyUrlsList.Count > 0)
                    this.replyUrls = replyUrlsList.ToJsonString();

                if (parentalControlSettings != null)
                {
                    Dictionary<string, Object> pcsTypedData = JsonConvert.DeserializeObject<Dictionary<string, object>>(parentalControlSettings.ToString());
                    // The blocked-country list is stored as JSON text. legalAgeGroupRule is kept
                    // as a plain string.
                    countriesBlockedForMinors = pcsTypedData["countriesBlockedForMinors"]?.ToJsonString();
                    legalAgeGroupRule = pcsTypedData["legalAgeGroupRule"]?.ToString();
                }

                if (requestSignatureVerification != null)
                {
                    Dictionary<string, Object> rsvTypedData = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestSignatureVerification.ToString());
                    // A missing flag or a non-boolean flag falls back to false through the
                    // as-cast.
                    isSignedAuthRequestRequired = rsvTypedData["isSignedRequestRequired"] as bool? ?? false;
                    allowedWeakAlgorithms = rsvTypedData["allowedWeakAlgorithms"].ToJsonString();

                }
                if (verifiedPublisher != null)
                {
                    Dictionary<string, Object> vpTypedData = JsonConvert.DeserializeObject<Dictionary<string, object>>(verifiedPublisher.ToString());
                    verifiedPublisherName = vpTypedData["displayName"]?.ToString();
                    verifiedPublisherId = vpTypedData["verifiedPublisherId"]?.ToString();
                    // With default settings, Json.NET reads ISO date strings as DateTime when the
                    // target type is object, so the as-cast succeeds for such values. Null or any
                    // other value yields DateTime.MinValue.
                    verifiedPublisherAddedDateTime = vpTypedData["addedDateTime"] as DateTime? ?? DateTime.MinValue;
                }
                if (signInAudience != null)
                {
                    // Only the exact, case-sensitive value "AzureADMyOrg" counts as single-tenant.
                    // Every other audience marks the app as available to other tenants.
                    availableToOtherTenants = !signInAudience.Equals("AzureADMyOrg");
                    // The parse ignores case but throws for a value that matches no AccountType
                    // member. The outer catch then skips isCertified, the lock configuration and
                    // authenticationBehaviors.
                    supportedAccountTypeCode = (int)Enum.Parse(typeof(AccountType), signInAudience, true);
                }
                else
                {
                    supportedAccountTypeCode = 0;
                }

                isCertified = (certification != null) ? true : false;
                if (servicePrincipalLockConfiguration != null)
                {
                    Dictionary<string, Object> splcTypedData = JsonConvert.DeserializeObject<Dictionary<string, Object>>(servicePrincipalLockConfiguration.ToString());
                    // These direct casts need every lock-configuration flag to be present and
                    // boolean. A missing flag throws, and the flags after it are left unset.
                    SPLC_Enabled = (bool)splcTypedData["isEnabled"];
                    SPLC_allProperties = (bool)splcTypedData["allProperties"];
                    SPLC_credentialsWithUsageVerify = (bool)splcTypedData["credentialsWithUsageVerify"];
                    SPLC_credentialsWithUsageSign = (bool)splcTypedData["credentialsWithUsageSign"];
                    SPLC_identifierUris = (bool)splcTypedData["identifierUris"];
                    SPLC_tokenEncryptionKeyId = (bool)splcTypedData["tokenEncryptionKeyId"];
                }
                if (authenticationBehaviors != null)
                {
                    Dictionary<string, Object> abRpcTypedData = JsonConvert.DeserializeObject<Dictionary<string, Object>>(authenticationBehaviors.ToString());
                    // The key is checked first. When it is absent, blockAzureADGraphAccess keeps
                    // its current value.
                    if (abRpcTypedData.ContainsKey("blockAzureADGraphAccess"))
                        blockAzureADGraphAccess = (bool)abRpcTypedData["blockAzureADGraphAccess"];
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Resolves an app ID to a display name. A service principal with that appId wins; then an
        /// application with that appId; otherwise the literal "Unknown App". Each lookup takes the
        /// first matching row.
        /// </summary>
        public static string GetApplicationName(int tenantId, string appId)
        {
            ServicePrincipal servicePrincipal = DBService.FetchDatabaseFirstItem<ServicePrincipal>(Restrictions.Eq("appId", appId), null);
            if (servicePrincipal != null)
            {
                return servicePrincipal.displayName;
            }
            else
            {
                AzureApplication azureApplication = DBService.FetchDatabaseFirstItem<AzureApplication>(Restrictions.Eq("appId", appId), null);
                if (azureApplication != null)
                {
                    return azureApplication.displayName;
                }
                else
                    return "Unknown App";
            }
        }

        /// <summary>
        /// For every non-deleted application of the tenant with stored known-client IDs, looks up
        /// each ID's name and writes the names as a JSON array. For example, IDs ["a","b"], where
        /// only "a" has a service principal named "Portal", become ["Portal","Unknown App"]. Names
        /// come from the database, so this has to run after the sync has stored the related
        /// objects.
        /// </summary>
        public static void UpdateKnownClientApps(int tenantId)
        {
            try
            {
                // One session serves the query and all the per-application updates.
                using (var session = DBService.GetSession())
                {
                    IList<AzureApplication> apps = session.CreateCriteria<AzureApplication>()
                .Add(NHibernate.Criterion.Restrictions.Eq("tenantId", tenantId))
                .Add(NHibernate.Criterion.Restrictions.Eq("aad_isDeleted", false))
                .Add(NHibernate.Criterion.Restrictions.IsNotNull("knownClientApplicationIds"))
                .List<AzureApplication>();

                    if (apps.Count > 0)
                    {
                        foreach (var app in apps)
                        {
                            // The stored text must be a JSON string array. A parse failure lands
                            // in the outer catch and stops processing for the remaining
                            // applications.
                            List<string> ids = JsonConvert.DeserializeObject<List<string>>(app.knownClientApplicationIds);
                            List<string> kcaList = new List<string>();
                            foreach (var id in ids)
                            {
                                kcaList.Add(GetApplicationName(tenantId, id.ToString()));
                            }
                            // An empty ID list writes nothing, so any previously stored names
                            // remain.
                            if (kcaList.Count > 0)
                            {
                                // Column names come from converting the camelCase property names
                                // with CamelCaseToUnderscroreCase, and the table name comes from
                                // GetTableName. Values are bound as named parameters rather than
                                // spliced into the SQL.
                                var updateQuery = $"update {GetTableName(typeof(AzureApplication))} set {"knownClientApplications".CamelCaseToUnderscroreCase()} = :{"knownClientApplications"} where {"tenantId".CamelCaseToUnderscroreCase()} = :{"tenantId"} and {"objectId".CamelCaseToUnderscroreCase()} = :{"objectId"}";
                                var newQuery = session.CreateSQLQuery(updateQuery);
                                newQuery.SetParameter("knownClientApplications", kcaList.ToJsonString());
                                newQuery.SetParameter("tenantId", tenantId);
                                newQuery.SetParameter<Guid>("objectId", app.objectId);
                                // The update is keyed by tenant and objectId, so it affects only
                                // this application's row.
                                newQuery.ExecuteUpdate();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Same flow as UpdateKnownClientApps, but it reads preAuthorizedApplicationsIds and writes
        /// the resolved names into preAuthorizedApplications.
        /// </summary>
        public static void UpdatePreAuthorizedApps(int tenantId)
        {
            try
            {
                using (var session = DBService.GetSession())
                {
                    IList<AzureApplication> apps = session.CreateCriteria<AzureApplication>()
                .Add(NHibernate.Criterion.Restrictions.Eq("tenantId", tenantId))
                .Add(NHibernate.Criterion.Restrictions.Eq("aad_isDeleted", false))
                .Add(NHibernate.Criterion.Restrictions.IsNotNull("preAuthorizedApplicationsIds"))
                .List<AzureApplication>();
                    // The application list is empty when no application of the tenant has
                    // pre-authorized IDs, and then nothing is updated.
                    if (apps.Count > 0)
                    {
                        foreach (var app in apps)
                        {
                            List<string> ids = JsonConvert.DeserializeObject<List<string>>(app.preAuthorizedApplicationsIds);
                            List<string> paList = new List<string>();
                            foreach (var id in ids)
                            {
                                paList.Add(GetApplicationName(tenantId, id.ToString()));
                            }
                            if (paList.Count > 0)
                            {
                                var updateQuery = $"update {GetTableName(typeof(AzureApplication))} set {"preAuthorizedApplications".CamelCaseToUnderscroreCase()} = :{"preAuthorizedApplications"} where {"tenantId".CamelCaseToUnderscroreCase()} = :{"tenantId"} and {"objectId".CamelCaseToUnderscroreCase()} = :{"objectId"}";
                                var newQuery = session.CreateSQLQuery(updateQuery);
                                newQuery.SetParameter("preAuthorizedApplications", paList.ToJsonString());
                                newQuery.SetParameter("tenantId", tenantId);
                                newQuery.SetParameter<Guid>("objectId", app.objectId);
                                newQuery.ExecuteUpdate();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Per-object change hook. It runs the base handling first. For a live application it then
        /// runs the owner, claims, credential, permission and role/scope handlers in that order,
        /// and several of them save the object with DBService.Update. For a deleted application it
        /// marks the owner links sourced from it as deleted. Change tracking runs last in both
        /// cases.
        /// </summary>
        public override void HandleDirObjProperties(Dictionary<string, Object> changes, DirectoryObject oldDirectoryObject, DirectoryObject newDirectoryObject, DirectoryObjectType objectType, bool isInitialSync, params object[] extraProps)
        {   
            base.HandleDirObjProperties(changes, oldDirectoryObject, newDirectoryObject, objectType, isInitialSync, extraProps); 
            
            try
            {
                // The side-table handlers are skipped for a deleted application, so its claims,
                // credential, permission and role rows are not rebuilt.
                if (!newDirectoryObject.aad_isDeleted)
                {
                    HandleApplicationOwners(tenantId, changes, oldDirectoryObject, newDirectoryObject, objectType, isInitialSync);
                    HandleClaimsData(changes, oldDirectoryObject, newDirectoryObject, objectType);                    
                    HandleAppCredentialsData(tenantId, changes, newDirectoryObject);
                    HandlePermissionsData(tenantId, changes, oldDirectoryObject, newDirectoryObject, objectType);
                    HandleRolesAndScopes(tenantId, changes, oldDirectoryObject, newDirectoryObject, objectType);                                                                               
                }
                // The link cleanup needs an earlier version of the object. A first-time insert has
                // none and skips it.
                if (oldDirectoryObject != null)
                {
                    //Delete related DirectoryLinks on deleting Object
                    if (newDirectoryObject.aad_isDeleted)
                    {
                        // Selects the links where this application is the source, which covers the
                        // owner links written by HandleApplicationOwners.
                        AbstractCriterion crit = Restrictions.And(Restrictions.Eq("tenantId", tenantId), Restrictions.Eq("sourceObjectId", newDirectoryObject.id));
                        var directoryLinks = DBService.FetchDatabaseItems<DirectoryLink>(crit, null);
                        foreach (DirectoryLink directoryLink in directoryLinks)
                        {
                            // Copies the deleted flag onto each link and passes it back through
                            // AzureSync.HandleDirectoryLink.
                            directoryLink.aad_isDeleted = newDirectoryObject.aad_isDeleted;
                            AzureSync.HandleDirectoryLink(directoryLink);
                        }
                    }
                }
                // Runs for live and deleted objects alike, after the handlers, with the same
                // changes dictionary.
                Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History.ChangeTrackPuRule.TriggerChangeTrackForDeltaPersistent(changes, oldDirectoryObject, newDirectoryObject, typeof(AzureApplication), Zalmevan.ProductCore.Essentials.PropertyUpdateRules.AuditDataModule.DIRECTORY_OBJECT);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Has two modes. When toDelete is true, it removes every row of one redirect-URI type for
        /// the app and ignores RedirectUri. Otherwise it upserts a single row for that URI. Callers
        /// clear a type first and then add each URI.
        /// </summary>
        public static void HandleRedirectUris(int tenantId, Guid AppObjectId, string RedirectUriType, string RedirectUri, bool toDelete = false)
        {
            if (toDelete)
            {
                // The delete filters on tenant, type and app object together, so the other URI
                // types and other apps stay untouched.
                DBService.DeleteDatabaseItems<AzureApplicationRedirectUris>(Restrictions.And(Restrictions.And(Restrictions.Eq("tenantId", tenantId), Restrictions.Eq("redirectUriType", RedirectUriType)), Restrictions.Eq("appObjectId", AppObjectId)));
            }
            else
            {
                AzureApplicationRedirectUris redirectUri = new AzureApplicationRedirectUris { tenantId = tenantId, appObjectId = AppObjectId, redirectUriType = RedirectUriType, redirectUri = RedirectUri };
                DBService.TryInsertOrUpdate(redirectUri);
            }
        }
        /// <summary>
        /// Rebuilds the claim rows only when optionalClaims is in the change set and non-null.
        /// groupMembershipClaims is read from the same change set, so a change to that property
        /// alone rewrites no rows. All claims of the app are deleted, then one row is inserted per
        /// claim per token type.
        /// </summary>
        public static void HandleClaimsData(Dictionary<string, Object> changes, DirectoryObject oldDirectoryObject, DirectoryObject newDirectoryObject, DirectoryObjectType objectType)
        {
            try
            {
                string claimsType = null;
                string groupsType = null;
                string groupMembershipClaims = null;

                // Captured before the loop so that every "groups" claim in this change gets the
                // same group setting.
                if (changes.ContainsKey("groupMembershipClaims"))
                {
                    groupMembershipClaims = changes["groupMembershipClaims"]?.ToString();
                }
                if (changes.ContainsKey("optionalClaims") && changes["optionalClaims"] != null)
                {
                    // Clears every token type at once, since the loop below reinserts all of them
                    // from the full optionalClaims value.
                    DBService.DeleteDatabaseItems<AzureApplicationClaims>(Restrictions.And(Restrictions.Eq("tenantId", (int)newDirectoryObject.tenantId), Restrictions.Eq("appObjectId", (Guid)newDirectoryObject.id)));
                    // The keys are token-type names and each value is that type's claim list. For
                    // example, {"idToken":[a], "accessToken":[b, c]} yields three rows whose
                    // tokenType is the key.
                    Dictionary<string, List<OptionalClaims>> claimsValue = JsonConvert.DeserializeObject<Dictionary<string, List<OptionalClaims>>>(changes["optionalClaims"]?.ToJsonString());                    
                    foreach (var item in claimsValue)
                    {
                        foreach (var claims in item.Value)
                        {
                            List<string> additionalProperties = claims.additionalProperties;
                            string OptClaimsEssential = claims.essential;
                            string OptClaimsName = claims.name;
                            // A "groups" claim keeps the groupMembershipClaims value from this
                            // change. Any other claim is stored without a group setting.
                            if (OptClaimsName == "groups")
                            {
                                claimsType = "Group Membership Claims";
                                groupsType = groupMembershipClaims;
                            }
                            else
                            {
                                claimsType = "optionalClaims";
                                groupsType = null;
                            }
                            string OptClaimsSource = claims.source;                            
                            AzureApplicationClaims azureApplicationClaimsObj = new AzureApplicationClaims
                            {
                                tenantId = (int)newDirectoryObject.tenantId,
                                appObjectId = newDirectoryObject.id,
                                claimsType = claimsType,
                                groupTypes = groupsType,
                                tokenType = item.Key,
                                additionalProperties = additionalProperties.ToJsonString(),
                                essential = OptClaimsEssential,
                                name = OptClaimsName,
                                source = OptClaimsSource,
                            };
                            DBService.TryInsertOrUpdate(azureApplicationClaimsObj);
                        }
                        
                    }                    
                }                
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Handles keyCredentials (certificates) and passwordCredentials (client secrets)
        /// separately. For each one present in the change set it rebuilds the rows, then sets the
        /// count column from the list length. The object is saved once at the end, and only if
        /// either list was present.
        /// </summary>
        public static void HandleAppCredentialsData(int tenantId, Dictionary<string, Object> changes, DirectoryObject newDirectoryObject)
        {
            try
            {
                bool propertyValueChanged = false;
                if (changes.ContainsKey("keyCredentials"))
                {
                    var keyCredentials = JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(changes["keyCredentials"]?.ToJsonString());
                    UpdateAppCredentialsData(tenantId, keyCredentials, (int)AzureAppCredentialType.Certificate, newDirectoryObject);
                    // Replaces the JSON list in the int column with its count. For example, three
                    // certificates store 3.
                    DirectoryObjectType.AzureApplication.properties["keyCredentials"].SetValue(newDirectoryObject, keyCredentials.Count);
                    propertyValueChanged = true;
                }
                if (changes.ContainsKey("passwordCredentials"))
                {
                    var passwordCredentials = JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(changes["passwordCredentials"]?.ToJsonString());
                    UpdateAppCredentialsData(tenantId, passwordCredentials, (int)AzureAppCredentialType.ClientSecret, newDirectoryObject);
                    DirectoryObjectType.AzureApplication.properties["passwordCredentials"].SetValue(newDirectoryObject, passwordCredentials.Count);
                    propertyValueChanged = true;
                }
                // The save runs once for both credential kinds, and it also keeps the aggregates
                // set in UpdateAppCredentialsData.
                if (propertyValueChanged)
                    DBService.Update(newDirectoryObject);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Replaces the stored credentials of one type for an object, then tallies active and
        /// expired items. The aggregate columns are written only for application objects. For
        /// example, two expired certificates and one valid certificate give active 1, expired 2 and
        /// all-expired false.
        /// </summary>
        public static void UpdateAppCredentialsData(int tenantId, List<Dictionary<string, Object>> credentialsInfo, int credentialType, DirectoryObject dirObject)
        {
            try
            {
                // The delete filters on credential type and object, so refreshing secrets leaves
                // certificate rows alone and the reverse.
                DBService.DeleteDatabaseItems<AzureApplicationCredentials>(Restrictions.And(Restrictions.Eq("credentialType", credentialType), Restrictions.Eq("appObjectId", dirObject.id)));
                int activeCredentialsCount = 0;
                int expiredCredentialsCount = 0;
                // Stays false for an empty list, because the formula below needs at least one
                // expired item.
                bool allExpired = false;
                foreach (var item in credentialsInfo)
                {
                    AzureApplicationCredentials appCredentialsObj = new AzureApplicationCredentials
                    {
                        tenantId = tenantId,
                        appObjectId = dirObject.id,
                        keyId = new Guid(item["keyId"].ToString()),                        
                        credentialType = credentialType,
                        startDateTime = (DateTime)item["startDateTime"],
                        endDateTime = (DateTime)item["endDateTime"],
                        displayName = item["displayName"]?.ToString(),
                        customKeyIdentifier = item["customKeyIdentifier"]?.ToString(),
                        certificateType = credentialType == (int)AzureAppCredentialType.Certificate ? item["type"]?.ToString() : null,
                        usage = credentialType == (int)AzureAppCredentialType.Certificate ? item["usage"]?.ToString() : null,
                        hint = credentialType == (int)AzureAppCredentialType.ClientSecret ? item["hint"]?.ToString() : null,
                        secretText = credentialType == (int)AzureAppCredentialType.ClientSecret ? item["secretText"]?.ToString() : null,
                        isExpired = ((DateTime)item["endDateTime"] < DateTime.UtcNow),
                        expiredDays = DateTime.UtcNow.Date > (DateTime)item["endDateTime"] ? ((DateTime.UtcNow.Date - (DateTime)item["endDateTime"]).Days) + 1 : 0,
                        expiringDays = DateTime.UtcNow.Date <= (DateTime)item["endDateTime"] ? ((DateTime)item["endDateTime"] - DateTime.UtcNow.Date).Days : 0
                    };
                    DBService.TryInsertOrUpdate(appCredentialsObj);
                    if (appCredentialsObj.isExpired)
                    {
                        expiredCredentialsCount++;
                    }
                    else
                    {
                        activeCredentialsCount++;
                    }
                }
                // All-expired needs at least one expired item and no active one, so an empty list
                // stays false.
                allExpired = (expiredCredentialsCount > 0 && activeCredentialsCount == 0) ? true : false;
                // Service principals can share this method, but the aggregate properties belong to
                // the application type, so they are set only when the object is an application.
                if (dirObject.objectType == DirectoryObjectType.AzureApplication.id)
                {
                    if (credentialType == (int)AzureAppCredentialType.Certificate)
                    {
                        DirectoryObjectType.AzureApplication.properties["activeCertificatesCount"].SetValue(dirObject, activeCredentialsCount);
                        DirectoryObjectType.AzureApplication.properties["expiredCertificatesCount"].SetValue(dirObject, expiredCredentialsCount);
                        DirectoryObjectType.AzureApplication.properties["isExpiredAllCertificates"].SetValue(dirObject, allExpired);
                    }
                    else
                    {
                        DirectoryObjectType.AzureApplication.properties["activeSecretsCount"].SetValue(dirObject, activeCredentialsCount);
                        DirectoryObjectType.AzureApplication.properties["expiredSecretsCount"].SetValue(dirObject, expiredCredentialsCount);
                        DirectoryObjectType.AzureApplication.properties["isExpiredAllSecrets"].SetValue(dirObject, allExpired);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Rebuilds the app's API permission rows when requiredResourceAccess changes. Each
        /// resource lists resourceAccess entries made of a permission id and a type. Names come
        /// from the cached AzureAPIPermissionsInfo. On a cache miss the resource's service
        /// principal is fetched from Microsoft Graph and the lookup is retried, and "-" is stored
        /// if the name is still unknown.
        /// </summary>
        public static void HandlePermissionsData(int tenantId, Dictionary<string, Object> changes, DirectoryObject oldDirectoryObject, DirectoryObject newDirectoryObject, DirectoryObjectType objectType)
        {
            try
            {
                int totalAppPermissions = 0;
                bool propertyValueChanged = false;                
                if (changes.ContainsKey("requiredResourceAccess"))
                {
                    propertyValueChanged = true;
                    var result = JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(changes["requiredResourceAccess"]?.ToJsonString());
                    // All of the app's permission rows are removed before the new list is
                    // inserted, so permissions dropped from the app disappear.
                    DBService.DeleteDatabaseItems<AzureApplicationAPIPermissions>(Restrictions.And(Restrictions.Eq("tenantId", tenantId), Restrictions.Eq("appObjectId", newDirectoryObject.id)));
                    foreach (var item in result)
                    {
                        var resourceAppId = new Guid(item["resourceAppId"].ToString());
                        var resourceAccess = JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(item["resourceAccess"]?.ToJsonString());
                        // The total adds up the resourceAccess lengths. For example, one resource
                        // with 3 permissions and another with 2 give totalPermissions 5.
                        totalAppPermissions += resourceAccess.Count;
                        foreach (var resource in resourceAccess)
                        {
                            var permissionId = new Guid(resource["id"].ToString());
                            // A cache miss triggers the Graph request for this resource each time,
                            // once per missing permission.
                            AzureAPIPermissionsInfo permissionInfo = AzureAPIPermissionsInfo.GetPermissionInfo(tenantId, resourceAppId, permissionId);
                            if (permissionInfo == null)
                            {
                                // Filters service principals by the resource's appId and selects
                                // only the name and the two permission lists that
                                // GetAPIPermissions caches.
                                var url = $"https://graph.microsoft.com/v1.0/servicePrincipals?$filter=appId eq '{resourceAppId}'&$select=appId,displayName,oauth2PermissionScopes,appRoles";
                                GetAPIPermissions(tenantId, url);
                                permissionInfo = AzureAPIPermissionsInfo.GetPermissionInfo(tenantId, resourceAppId, permissionId);
                            }
                            AzureApplicationAPIPermissions azureApplicationAPIPermissions = new AzureApplicationAPIPermissions
                            {
                                tenantId = tenantId,
                                appObjectId = newDirectoryObject.objectId,
                                resourceAppId = resourceAppId,
                                resourceAppName = permissionInfo != null ? permissionInfo.resourceAppName : "-",
                                permissionId = permissionId,
                                permissionName = permissionInfo != null ? permissionInfo.permissionName : "-",
                                permissionType = (int)Enum.Parse(typeof(APIPermissionType), resource["type"].ToString(), true),
                            };
                            DBService.TryInsertOrUpdate(azureApplicationAPIPermissions);
                        }                        
                    }                    
                }
                // The total is saved only when requiredResourceAccess changed.
                if (propertyValueChanged && !newDirectoryObject.aad_isDeleted)
                {
                    // The total is set through the objectType property accessor and saved right
                    // away.
                    objectType.properties["totalPermissions"].SetValue(newDirectoryObject, totalAppPermissions);
                    DBService.Update(newDirectoryObject);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);                
            }            
        }
        /// <summary>
        /// Fetches service principals from Microsoft Graph with the tenant's bearer token and
        /// caches the permission definitions of each one. oauth2PermissionScopes are stored as
        /// delegated and appRoles as application permissions.
        /// </summary>
        public static void GetAPIPermissions(int tenantId, string Uri)
        {
            Dictionary<string, string> requestHeaders = new Dictionary<string, string>
            {
                ["Authorization"] = "Bearer " + AzureAppInfo.GetTokenForMicrosoftGraphApp(tenantId),
            };
            var graphResponse=GraphClient.GetWithRetry<Dictionary<string, Object>>(tenantId, Uri, null, requestHeaders);
            // Each entry of value is one service principal. Normally there is at most one, because
            // the request filters on a single appId.
            foreach (var result in graphResponse.value)
            {
                if (result["oauth2PermissionScopes"] != null)
                {
                    var Permissions = JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(result["oauth2PermissionScopes"].ToJsonString());
                    // The final argument 1 selects "Delegated" in StorePermissionInfo, and 0 below
                    // selects "Application".
                    StorePermissionInfo(tenantId, Permissions, result, 1);
                }

                if (result["appRoles"] != null)
                {
                    var Permissions = JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(result["appRoles"].ToJsonString());
                    StorePermissionInfo(tenantId, Permissions, result, 0);
                }
            }
        }
        /// <summary>
        /// Upserts one cache row per permission definition, with the resource's appId and display
        /// name from result. A try around each item means one malformed definition is logged while
        /// the others are still stored.
        /// </summary>
        public static void StorePermissionInfo(int tenantId, List<Dictionary<string, Object>> Permissions, Dictionary<string, Object> result, int permissionType)
        {
            foreach (var resourceAppItem in Permissions)
            {
                try
                {
                    string apiPermissionType = null;
                    // Only 0 means application permissions. Every other value is stored as
                    // "Delegated".
                    if (permissionType == 0)
                        apiPermissionType = "Application";
                    else
                        apiPermissionType = "Delegated";

                    AzureAPIPermissionsInfo azureAPIPermissionsInfo = new AzureAPIPermissionsInfo
                    {
                        tenantId = tenantId,
                        resourceAppId = new Guid(result["appId"].ToString()),
                        resourceAppName = result["displayName"].ToString(),
                        permissionId = new Guid(resourceAppItem["id"].ToString()),
                        permissionType = apiPermissionType,
                        permissionName = resourceAppItem["value"]?.ToString(),
                    };
                    DBService.TryInsertOrUpdate(azureAPIPermissionsInfo);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
        }
        public static void HandleApplicationOwners(int tenantId, Dictionary<string, Object> changes, DirectoryObject oldDirectoryObject, DirectoryObject newDirectoryObject, DirectoryObjectType objectType, bool isInitialSync)
        {
            if (changes.ContainsKey("owners@delta"))
            {
                var owners = JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(changes["owners@delta"].ToJsonString());
                foreach (var owner in owners)
                {
                    try
                    {
                        Guid ownerId = new Guid(owner["id"].ToString());
                        string ownerType = owner["@odata.type"].ToString();
                        // The remaining type name must match a TargetObjectType member exactly,
                        // because the Enum.Parse below is case-sensitive. A mismatch throws and is
                        // logged for that owner only.
                        string trimmedOwnerType = ownerType.TrimStart("#microsoft.graph.");
                        bool deleted = false;
                        // Only the presence of @removed matters. Its value is ignored.
                        if (owner.ContainsKey("@removed"))
                            deleted = true;
                        DirectoryLink directoryLinkObj = new DirectoryLink
                        {
                            tenantId = tenantId,
                            associationType = (int)DirectoryLinkType.AssociationType.owner,
                            sourceObjectId = newDirectoryObject.id,
                            targetObjectId = ownerId,
                            sourceObjectType = DirectoryObjectType.AzureApplication.id,
                            targetObjectType = (int)Enum.Parse(typeof(TargetObjectType), trimmedOwnerType),
                            aad_isDeleted = deleted
                        };
                        // The try around each owner lets one bad owner entry be logged without
                        // dropping the others.
                        AzureSync.HandleDirectoryLink(directoryLinkObj, isInitialSync);
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                    }
                }
            }
        }
        /// <summary>
        /// When appRoles or api is in the change set, rewrites this application's roles or scopes.
        /// It writes the same data to the live service principal that shares its appId, if one
        /// exists. changes must also carry appId. Otherwise the indexer throws, the outer catch
        /// logs it, and nothing is written.
        /// </summary>
        public static void HandleRolesAndScopes(int tenantId, Dictionary<string, Object> changes, DirectoryObject oldDirectoryObject, DirectoryObject newDirectoryObject, DirectoryObjectType objectType)
        {
            try
            {
                if (changes.ContainsKey("appRoles") || changes.ContainsKey("api"))
                {
                    Conjunction conjunction = Restrictions.Conjunction();
                    conjunction.Add(Restrictions.Eq("tenantId", tenantId));
                    conjunction.Add(Restrictions.Eq("appId", changes["appId"].ToString()));
                    conjunction.Add(Restrictions.Eq("aad_isDeleted", false));
                    var servicePrincipal = DBService.FetchDatabaseFirstItem<ServicePrincipal>(conjunction, null);                    
                    // The service principal is loaded as a full directory object, so its counters
                    // can be set and saved by UpdateRolesAndScopesData.
                    DirectoryObject servicePrincipalObject = servicePrincipal != null ? (DirectoryObject)O365ObjectsUtil.GetDirectoryObject(tenantId, servicePrincipal.objectId, DirectoryObjectType.ServicePrincipal) : null;
                    if (changes.ContainsKey("appRoles"))
                    {
                        UpdateRolesAndScopesData(tenantId, changes["appRoles"], newDirectoryObject, objectType, (int)RoleType.Role);
                        // A separate try keeps a failure on the service principal from stopping
                        // the scope update that follows.
                        try
                        {
                            if (servicePrincipal != null)
                            {
                                UpdateRolesAndScopesData(tenantId, changes["appRoles"], servicePrincipalObject, DirectoryObjectType.ServicePrincipal, (int)RoleType.Role);
                            }
                        }                        
                        catch (Exception roleException)
                        {
                            Log.Exception(roleException);
                            Log.Error("Error occcured while adding roles from Azure Application into Service Prinicpal");
                        }
                    }
                    if (changes.ContainsKey("api"))
                    {
                        // Scopes sit inside the api object, so it is parsed and only
                        // oauth2PermissionScopes is passed on.
                        var apiScopes = JsonConvert.DeserializeObject<Dictionary<string, Object>>(changes["api"]?.ToJsonString());
                        UpdateRolesAndScopesData(tenantId, apiScopes["oauth2PermissionScopes"], newDirectoryObject, objectType, (int)RoleType.Scope);
                        try
                        {
                            if (servicePrincipal != null)
                            {
                                UpdateRolesAndScopesData(tenantId, apiScopes["oauth2PermissionScopes"], servicePrincipalObject, DirectoryObjectType.ServicePrincipal, (int)RoleType.Scope);
                            }
                        }                        
                        catch (Exception scopeException)
                        {
                            Log.Exception(scopeException);
                            Log.Error("Error occcured while adding scopes from Azure Application into Service Prinicpal");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Replaces one kind of row (roles or scopes) for one object. A non-empty list deletes that
        /// kind's rows and inserts one per entry. An empty array "[]" only deletes them. The
        /// matching total is then set to the list length, 0 for "[]", and the object is saved.
        /// </summary>
        public static void UpdateRolesAndScopesData(int tenantId, Object roleOrScopeData, DirectoryObject newDirectoryObject, DirectoryObjectType objectType, int roleType)
        {
            var count = 0;
            // The empty-array check compares the JSON text, which for an empty JSON array is "[]".
            if (roleOrScopeData != null && roleOrScopeData.ToString() != "[]")
            {
                var result = JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(roleOrScopeData?.ToJsonString());
                count = result.Count;
                // The delete filters on object and role type, so refreshing roles never removes
                // the scope rows, and the reverse.
                DBService.DeleteDatabaseItems<AzureApplicationRolesandScopes>(Restrictions.And(Restrictions.Eq("tenantId", tenantId), Restrictions.And(Restrictions.Eq("appObjectId", newDirectoryObject.id), Restrictions.Eq("roleType", roleType))));
                foreach (var item in result)
                {
                    // Roles use description and displayName, while scopes use the admin-consent
                    // versions of those fields.
                    var description = roleType == (int)RoleType.Role ? item["description"]?.ToString() : item["adminConsentDescription"]?.ToString();
                    var displayName = roleType == (int)RoleType.Role ? item["displayName"]?.ToString() : item["adminConsentDisplayName"]?.ToString();
                    Guid roleId = new Guid(item["id"].ToString());
                    // The direct cast needs isEnabled to be present and boolean. Otherwise the
                    // exception ends the method before the counter and the save.
                    var isEnabled = (bool)item["isEnabled"];
                    var valueData = item["value"]?.ToString();
                    string allowedTypes = null;
                    if (roleType == (int)RoleType.Role)
                    {
                        var allowedMemberTypes = JsonConvert.DeserializeObject<List<string>>(item["allowedMemberTypes"]?.ToJsonString());
                        // Only the first member type that contains "User" is renamed. For example,
                        // ["User","Application"] becomes ["Users/Groups","Application"].
                        int index = allowedMemberTypes.FindIndex(value => value.Contains("User"));
                        if (index != -1)
                            allowedMemberTypes[index] = "Users/Groups";
                        allowedTypes = allowedMemberTypes.ToJsonString();
                    }
                    else if (roleType == (int)RoleType.Scope)
                    {
                        // A scope whose type is "User" gets "Admins and Users". Any other scope
                        // type leaves allowedTypes null.
                        var _type = item["type"]?.ToString();
                        if(_type == "User"){
                            allowedTypes = "Admins and Users"; 
                        }
                        
                    }
        
                    // User-consent fields apply only to scopes and origin applies only to roles.
                    // The other kind stores null for them.
                    var userConsentDisplayName = roleType == (int)RoleType.Role ? null : item["userConsentDisplayName"]?.ToString();
                    var userConsentDescription = roleType == (int)RoleType.Role ? null : item["userConsentDescription"]?.ToString();
                    var origin = roleType == (int)RoleType.Role ? item["origin"]?.ToString() : null;
                    AzureApplicationRolesandScopes azureApplicationRolesandScopesObj = new AzureApplicationRolesandScopes
                    {
                        tenantId = tenantId,
                        appObjectId = newDirectoryObject.id,
                        roleId = roleId,
                        displayName = displayName,
                        description = description,
                        isEnabled = isEnabled,
                        value = valueData,
                        allowedTypes = allowedTypes,
                        origin = origin,
                        userConsentDisplayName = userConsentDisplayName,
                        userConsentDescription = userConsentDescription,
                        roleType = roleType,
                        objectType = newDirectoryObject.objectType
                    };
                    DBService.TryInsertOrUpdate(azureApplicationRolesandScopesObj);
                }                
            }
            else if (roleOrScopeData.ToString() == "[]") 
            {
                DBService.DeleteDatabaseItems<AzureApplicationRolesandScopes>(Restrictions.And(Restrictions.Eq("tenantId", tenantId), Restrictions.And(Restrictions.Eq("appObjectId", newDirectoryObject.id), Restrictions.Eq("roleType", roleType))));
            }
            // Roles set totalAppRoles and scopes set totalScopes, through the property accessor of
            // the objectType that was passed in.
            if (roleType == (int)RoleType.Role)
                objectType.properties["totalAppRoles"].SetValue(newDirectoryObject, count);
            else if (roleType == (int)RoleType.Scope)
                objectType.properties["totalScopes"].SetValue(newDirectoryObject, count);
            // The object is saved in every branch, including "[]" where the total becomes 0.
            DBService.Update(newDirectoryObject);
        }
        /// <summary>
        /// Runs once after the application sync, and only when changeCount is positive. It resolves
        /// the known-client and pre-authorized names and then calls the roles-and-scopes view
        /// builder. The name lookups read stored rows, so they have to come after the batch's
        /// applications and service principals are saved.
        /// </summary>
        [directoryObjectAttribute("AzureApplication")]
        public static void HandleObjectBasedMethods(int tenantId, InitialSyncStatCalculator objectSyncInfo, bool isInitialSync, HashSet<Guid> groupId, int changeCount)
        {
            if (changeCount > 0)
            {
                UpdateKnownClientApps(tenantId);                
                UpdatePreAuthorizedApps(tenantId);
                AzureApplicationRolesandScopesViewMap.CreateView();
            }
        }

        /// <summary>
        /// Shape of one optional-claim entry, used to read each token type's claim list in
        /// HandleClaimsData.
        /// </summary>
        public class OptionalClaims
        {
            public List<String> additionalProperties { get; set; }
            public string essential { get; set; }
            public string name { get; set; }
            public string source { get; set; }
        }
        /// <summary>
        /// Two applications are equal when they share tenantId and objectId. A null argument gives
        /// false, because the lifted comparison with null fails. An object of another type throws
        /// on the cast.
        /// </summary>
        public override bool Equals(Object obj)
        {
            var other = (AzureApplication)obj;
            if (other?.tenantId == tenantId && other.objectId == objectId)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Builds the hash from the same two keys as Equals, so equal objects hash alike. For
        /// example, tenant 12 hashes the text "12" followed by the objectId text.
        /// </summary>
        public override int GetHashCode()
        {
            return (tenantId.ToString() + objectId.ToString()).GetHashCode();
        }
        /// <summary>
        /// Returns the table name defined on AzureApplicationMap.
        /// </summary>
        public virtual string GetTableName()
        {
            return AzureApplicationMap.tableName;
        }
    }
}
