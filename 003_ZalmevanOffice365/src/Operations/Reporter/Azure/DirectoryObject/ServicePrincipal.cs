/*
 * Models a directory service principal as a persisted object and keeps its derived reporting data
 * in step with Microsoft Graph delta changes. Transform fills derived fields from raw JSON-string
 * properties: the owner label, the info URLs, the publisher fields, a classification code and the
 * creation month. HandleDirObjProperties runs after the base handling for a changed object. It
 * syncs owner links, app roles and published scopes, and credential counts, then cascades a
 * deletion to directory links and role memberships and records change tracking.
 * HandleAppRoleAssignment separately rebuilds a tenant's appRoleAssignedTo rows and counts through
 * Graph batch requests.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Constants;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Statistics;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Newtonsoft.Json;
using NHibernate.Criterion;
using NPOI.HSSF.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using AppRoleType = Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data.APIPermissionType;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    /// <summary>
    /// Several string properties hold raw JSON text (info, tags, verifiedPublisher,
    /// samlSingleSignOnSettings) that Transform parses. Several Int32 properties (keyCredentials,
    /// passwordCredentials, appRoleAssignedTo, totalAppRoles, totalScopes) hold counts that the
    /// static handlers write. Properties are virtual, as NHibernate proxies require.
    /// </summary>
    public class ServicePrincipal : DirectoryObject
    {
        #region properties
        ///<summary>
        /// true if the service principal account is enabled; otherwise, false. If set to false, then no users will be able to sign in to this app, even if they are assigned to it.
        ///</summary>
        public virtual Boolean accountEnabled { get; set; }
        ///<summary>
        /// The display name exposed by the associated application.
        ///</summary>
        public virtual String appDisplayName { get; set; }
        ///<summary>
        /// The unique identifier for the associated application (its appId property).
        ///</summary>
        public virtual String appId { get; set; }
        ///<summary>
        /// Contains the tenant id where the application is registered. This is applicable only to service principals backed by applications.
        ///</summary>
        public virtual Guid appOwnerTenantId { get; set; }
        ///<summary>
        /// Specifies whether an appRoleAssignment to a user or group is required before AzureAD will issue a user or access token to the application.
        ///</summary>
        public virtual Boolean appRoleAssignmentRequired { get; set; }

        /// <summary>
        /// Holds the appRoles payload as text; the per-role rows live in
        /// AzureApplicationRolesandScopes, and their count goes to totalAppRoles.
        /// </summary>
        public virtual String appRoles
        {
            get;
            set;
        }

        ///<summary>
        /// The display name for the service principal.
        ///</summary>
        public virtual String displayName { get; set; }
        ///<summary>
        /// The URL to the homepage of the associated application.
        ///</summary>
        public virtual String homepage { get; set; }
        ///<summary>
        /// The collection of key credentials associated with the service principal. May be an empty collection.
        ///</summary>
        public virtual Int32 keyCredentials { get; set; }
        ///<summary>
        /// The URL that will be used by Microsoft's authorization service to logout an user using OpenId Connect front-channel, back-channel or SAML logout protocols.
        ///</summary>
        public virtual String logoutUrl { get; set; }
        ///<summary>
        /// The collection of OAuth 2.0 permission scopes that the associated application exposes to client applications.
        ///</summary>
        public virtual String oauth2Permissions { get; set; }
        ///<summary>
        /// The collection of password credentials associated with the service principal. May be an empty collection.
        ///</summary>
        public virtual Int32 passwordCredentials { get; set; }
        ///<summary>
        /// This property can be used on SAML applications (applications that have preferredSingleSignOnMode set to saml) to indicate which token signing key should be used by application/federation metadata url.
        ///</summary>
        public virtual String preferredTokenSigningKeyThumbprint { get; set; }
        ///<summary>
        /// The display name of the tenant in which the associated application is specified, if this is a service principal corresponds to an application.
        ///</summary>
        public virtual String publisherName { get; set; }
        ///<summary>
        /// The URLs that user tokens are sent to for sign in with the associated application, or the redirect URIs that OAuth 2.0 authorization codes and access tokens are sent to for the associated application.
        ///</summary>
        public virtual String replyUrls { get; set; }
        ///<summary>
        /// The URL where the service exposes SAML metadata.
        ///</summary>
        public virtual String samlMetadataUrl { get; set; }
        ///<summary>
        /// Contains the list of identifiersUris, copied over from the associated application. Additional values can be added to addresses specific to the tenant.
        ///</summary>
        public virtual String servicePrincipalNames { get; set; }
        ///<summary>
        /// A set of tags that can be used for application sorting and classification.
        ///</summary>
        public virtual String tags { get; set; }
        ///<summary>
        /// The collection of role assignments that this app has been assigned.
        ///</summary>
        public virtual Int32 appRoleAssignedTo { get; set; }
        ///<summary>
        /// The collection of role assignments granted to this service principal.
        ///</summary>
        public virtual String appRoleAssignments { get; set; }
        ///<summary>
        /// The collection of OAuth 2.0 permission scope assignments that this app has been granted.
        ///</summary>
        public virtual String oauth2PermissionGrants { get; set; }
        /// <summary>
        /// Shares its storage with deletedDateTime, so a value set under either name lands here.
        /// </summary>
        public virtual DateTime deletionTimestamp { get; set; }
        /// <summary>
        /// Transform reduces this to createdMonth; the default DateTime value gives year 1, month
        /// 1.
        /// </summary>
        public virtual DateTime createdDateTime { get; set; }
        public virtual String appDescription { get; set; }
        public virtual String addIns { get; set; }
        public virtual String alternativeNames { get; set; }
        public virtual String resourceSpecificApplicationPermissions { get; set; }
        /// <summary>
        /// Transform derives availableToOtherTenants from this; it is left untouched when this is
        /// null.
        /// </summary>
        public virtual String signInAudience { get; set; }
        public virtual Boolean availableToOtherTenants { get; set; }
        public virtual String loginUrl { get; set; }
        public virtual String preferredSingleSignOnMode { get; set; }
        public virtual String notificationEmailAddresses { get; set; }
        public virtual String deviceManagementAppType { get; set; }
        public virtual String applicationTemplateId { get; set; }
        public virtual String description { get; set; }
        public virtual Boolean disabledByMicrosoftStatus { get; set; }
        public virtual Boolean isAuthorizationServiceEnabled { get; set; }
        public virtual Boolean isManagementRestricted { get; set; }
        public virtual String notes { get; set; }
        public virtual DateTime preferredTokenSigningKeyEndDateTime { get; set; }
        public virtual String samlSLOBindingType { get; set; }
        public virtual String tokenEncryptionKeyId { get; set; }
        /// <summary>
        /// JSON object whose relayState member Transform copies into samlSSORelayState.
        /// </summary>
        public virtual String samlSingleSignOnSettings { get; set; }
        public virtual String samlSSORelayState { get; set; }
        /// <summary>
        /// JSON object that Transform splits into verifiedPublisherName, verifiedPublisherId and
        /// verifiedPublisherAddedDateTime.
        /// </summary>
        public virtual String verifiedPublisher { get; set; }
        public virtual String verifiedPublisherName { get; set; }
        public virtual String verifiedPublisherId { get; set; }
        public virtual DateTime verifiedPublisherAddedDateTime { get; set; }
        public virtual String customSecurityAttributes { get; set; }
        /// <summary>
        /// JSON object whose five URL members Transform copies into logoUrl through
        /// termsOfServiceUrl; a member that is absent yields null.
        /// </summary>
        public virtual String info { get; set; }
        public virtual String logoUrl { get; set; }
        public virtual String marketingUrl { get; set; }
        public virtual String privacyStatementUrl { get; set; }
        public virtual String supportUrl { get; set; }
        public virtual String termsOfServiceUrl { get; set; }
        /// <summary>
        /// Transform labels applicationType only when this is "Application", and classification
        /// code 3 is set only when this is "ManagedIdentity".
        /// </summary>
        public virtual String servicePrincipalType { get; set; }
        public virtual String applicationType { get; set; }
        public virtual Int32 ownersCount { get; set; }
        public virtual Int32 memberOf { get; set; }
        public virtual Int32 supportedAccountTypeCode { get; set; }
        public virtual Int32 ownerOf { get; set; }
        /// <summary>
        /// Set through reflection by UpdateRolesAndScopesData to the number of appRoles entries;
        /// totalScopes is set the same way for published scopes.
        /// </summary>
        public virtual Int32 totalAppRoles { get; set; }
        public virtual Int32 totalScopes { get; set; }

        /// <summary>
        /// Alias over appOwnerTenantId, so a payload or change key using either name reads and
        /// writes the same value.
        /// </summary>
        public virtual Guid appOwnerOrganizationId
        {
            get
            {
                return appOwnerTenantId;
            }
            set
            {
                appOwnerTenantId = value;
            }
        }

        /// <summary>
        /// Alias over oauth2Permissions; HandleRolesAndScopes looks for changes under this name.
        /// </summary>
        public virtual String publishedPermissionScopes
        {
            get
            {
                return oauth2Permissions;
            }
            set
            {
                oauth2Permissions = value;
            }
        }

        /// <summary>
        /// Alias over deletionTimestamp with the same shared storage.
        /// </summary>
        public virtual DateTime deletedDateTime
        {
            get
            {
                return deletionTimestamp;
            }
            set
            {
                deletionTimestamp = value;
            }
        }
        /// <summary>
        /// Parsed from appId in Transform; a non-GUID or null appId throws there, which leaves
        /// tags, classification and createdMonth unset for that call.
        /// </summary>
        public virtual Guid appGuid { get; set; }
        /// <summary>
        /// Codes written by Transform: 2, 1, 3 or 0, chosen in that order of precedence.
        /// </summary>
        public virtual Int32 servicePrinicpalClassification { get; set; }

        /// <summary>
        /// Bit set typed by DirectoryRoleTemplatesInfo, written to and read from JSON through
        /// BitArrayConverter; the two flag sets below use the same converter.
        /// </summary>
        [JsonConverter(typeof(Zalmevan.ProductCore.Essentials.CustomJsonConverters.BitArrayConverter))]
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> roleFlags { get; set; }

        [JsonConverter(typeof(Zalmevan.ProductCore.Essentials.CustomJsonConverters.BitArrayConverter))]
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> managementRoleFlags { get; set; }

        [JsonConverter(typeof(Zalmevan.ProductCore.Essentials.CustomJsonConverters.BitArrayConverter))]
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> nonManagementRoleFlags { get; set; }

        /// <summary>
        /// First day of the creation month at midnight, so principals created in the same month
        /// share one value.
        /// </summary>
        public virtual DateTime createdMonth { get; set; }

        #endregion

        /// <summary>
        /// Parameterless constructor, which NHibernate needs in order to materialize rows.
        /// </summary>
        public ServicePrincipal() { }

        /// <summary>
        /// All steps share one try block, so an exception at any step is logged and the remaining
        /// derived fields keep their earlier values.
        /// </summary>
        public override void Transform()
        {
            try
            {
                // Set first so that the object type holds even when a later step throws.
                objectType = DirectoryObjectType.ServicePrincipal.id;

                // Other principal types keep whatever applicationType they already had.
                if (servicePrincipalType == "Application")
                {
                    // Order matters: the first hard-coded GUID wins over the own-tenant check,
                    // which wins over the second hard-coded GUID, and any other owner falls to the
                    // last branch.
                    if (appOwnerTenantId == new Guid("f8cdef31-a31e-4b4a-93e4-5f571e91255a"))
                    {
                        applicationType = "Microsoft first-party Applications";
                    }
                    else if (appOwnerTenantId == ScopeInfoCache<TenantInfo>.GetScopeGuid(tenantId))
                    {
                        applicationType = "Own Tenant Applications";
                    }
                    else if (appOwnerTenantId == new Guid("72f988bf-86f1-41af-91ab-2d7cd011db47"))
                    {
                        applicationType = "Microsoft tenant-owned applications";
                    }
                    else if (appOwnerTenantId != ScopeInfoCache<TenantInfo>.GetScopeGuid(tenantId))
                    {
                        applicationType = "Other Tenant Applications";
                    }
                }

                // Starts as an empty list below, so classification can call Contains even when
                // tags is null.
                List<String> tag;

                if (info != null)
                {
                    // Parsed dynamically, so a missing member such as supportUrl reads as null
                    // rather than throwing.
                    dynamic jsonData = JsonConvert.DeserializeObject(info.ToString());
                    logoUrl = jsonData.logoUrl;
                    marketingUrl = jsonData.marketingUrl;
                    privacyStatementUrl = jsonData.privacyStatementUrl;
                    supportUrl = jsonData.supportUrl;
                    termsOfServiceUrl = jsonData.termsOfServiceUrl;
                }

                if (signInAudience != null)
                {
                    // For example, "AzureADMultipleOrgs" gives true and "AzureADMyOrg" gives
                    // false.
                    availableToOtherTenants = signInAudience != "AzureADMyOrg";
                }

                if (samlSingleSignOnSettings != null)
                {
                    Dictionary<string, dynamic> jsonData = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(samlSingleSignOnSettings.ToString());
                    // The dictionary indexer throws when relayState is absent, which ends
                    // Transform through the catch.
                    samlSSORelayState = jsonData["relayState"].ToString();
                }

                if (verifiedPublisher != null)
                {
                    dynamic jsonData = JsonConvert.DeserializeObject(verifiedPublisher.ToString());
                    verifiedPublisherName = jsonData.displayName;
                    verifiedPublisherId = jsonData.verifiedPublisherId;
                    // A missing or null addedDateTime becomes DateTime.MinValue rather than null.
                    verifiedPublisherAddedDateTime = (jsonData.addedDateTime != null) ? jsonData.addedDateTime : DateTime.MinValue;
                }

                appGuid = new Guid(appId);
                tag = new List<String>();
                if (tags != null)
                {
                    // tags must be a JSON array of strings; a null tags keeps the empty list.
                    tag = JsonConvert.DeserializeObject<List<String>>(tags.ToString());
                }

                // The owner GUID is checked before the tag and the type, so a managed identity
                // under this owner gets 2, not 3; a principal matching none of the rules gets 0.
                if (appOwnerTenantId == new Guid("f8cdef31-a31e-4b4a-93e4-5f571e91255a"))
                    servicePrinicpalClassification = 2;
                else if (tag.Contains("WindowsAzureActiveDirectoryIntegratedApp"))
                    servicePrinicpalClassification = 1;
                else if (servicePrincipalType == "ManagedIdentity")
                    servicePrinicpalClassification = 3;
                else
                    servicePrinicpalClassification = 0;

                // Keeps only year and month; the DateTime kind is Unspecified because no kind is
                // passed.
                createdMonth = new DateTime(createdDateTime.Year, createdDateTime.Month, 1, 0, 0, 0, 0);
            }
            catch (Exception e)
            {
                // Nothing is rethrown, so the caller continues with a partly transformed object.
                Log.Exception(e);
            }
        }

        /// <summary>
        /// The base handling runs first. The three sub-handlers then run in order: owners, roles
        /// and scopes, credentials. The owner handler has no outer catch, so a malformed owners
        /// payload skips everything after it through the catch below.
        /// </summary>
        public override void HandleDirObjProperties(Dictionary<String, dynamic> changes, DirectoryObject oldDirectoryObject, DirectoryObject newDirectoryObject, DirectoryObjectType objectType, bool isInitialSync, params dynamic[] extraProps)
        {
            base.HandleDirObjProperties(changes, oldDirectoryObject, newDirectoryObject, objectType, isInitialSync, extraProps);
            try
            {
                // Only the owner handler receives isInitialSync; it passes the flag to
                // HandleDirectoryLink.
                HandleServicePrincipalOwners(tenantId, changes, oldDirectoryObject, newDirectoryObject, objectType, isInitialSync);
                HandleRolesAndScopes(tenantId, changes, oldDirectoryObject, newDirectoryObject, objectType);
                HandleAppCredentialsData(tenantId, changes, oldDirectoryObject, newDirectoryObject, objectType);

                // The cascade needs an earlier stored copy; a newly created object is never
                // cascaded here.
                if (oldDirectoryObject != null)
                {
                    if (newDirectoryObject.aad_isDeleted)
                    {
                        // Matches every link of this tenant where the principal is either end, so
                        // owner links and links pointing to it are both caught.
                        AbstractCriterion criterion = Restrictions.And(Restrictions.Eq("tenantId", tenantId),
                            Restrictions.Or(Restrictions.Eq("targetObjectId", newDirectoryObject.objectId), Restrictions.Eq("sourceObjectId", newDirectoryObject.objectId)));

                        foreach (DirectoryLink dlink in DBService.FetchDatabaseItems<DirectoryLink>(criterion, null, 1000))
                        {
                            // Links are flagged with the deleted state and routed through
                            // HandleDirectoryLink as non-initial, not removed directly.
                            dlink.aad_isDeleted = newDirectoryObject.aad_isDeleted;
                            AzureSync.HandleDirectoryLink(dlink, false);
                        }

                        // Directory role memberships of the principal are deleted outright instead
                        // of being flagged.
                        DBService.DeleteDatabaseItems<DirectoryRoleMember>(Restrictions.Eq("memberId", newDirectoryObject.objectId));
                    }
                }

                // Runs after the sub-handlers and the cascade, whether or not the object was
                // deleted.
                ChangeTrackPuRule.TriggerChangeTrackForDeltaPersistent(changes, oldDirectoryObject, newDirectoryObject, typeof(ServicePrincipal), AuditDataModule.DirectoryObject);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public static void HandleServicePrincipalOwners(int tenantId, Dictionary<String, dynamic> changes, DirectoryObject oldDirectoryObject, DirectoryObject newDirectoryObject, DirectoryObjectType objectType, bool isInitialSync)
        {
            if (changes.ContainsKey("owners@delta"))
            {
                // The dynamic value is turned back into JSON text and parsed into plain
                // dictionaries so that keys can be tested with ContainsKey.
                List<Dictionary<String, dynamic>> jsonData = JsonConvert.DeserializeObject<List<Dictionary<String, dynamic>>>(((object)changes["owners@delta"]).ToJsonString());

                foreach (Dictionary<String, dynamic> ownerData in jsonData)
                {
                    try
                    {
                        Guid ownerObjectId = new Guid(ownerData["id"].ToString());
                        String ownerdObjectType = ownerData["@odata.type"].ToString();
                        // The trimmed name must match a TargetObjectType member exactly
                        // (Enum.Parse here is case-sensitive); otherwise the entry throws and is
                        // logged.
                        ownerdObjectType = ownerdObjectType.TrimStart("#microsoft.graph.");
                        bool isDeleted = false;

                        // Only the presence of the key counts; its value is not read.
                        if (ownerData.ContainsKey("@removed"))
                            isDeleted = true;

                        // The source is newDirectoryObject.id, the stored principal's identifier,
                        // and the owner's Graph id is the target.
                        var dLink = new DirectoryLink()
                        {
                            tenantId = tenantId,
                            associationType = (int)DirectoryLinkType.AssociationType.owner,
                            sourceObjectId = newDirectoryObject.id,
                            targetObjectId = ownerObjectId,
                            sourceObjectType = DirectoryObjectType.ServicePrincipal.id,
                            targetObjectType = (int)Enum.Parse(typeof(TargetObjectType), ownerdObjectType),
                            aad_isDeleted = isDeleted
                        };

                        AzureSync.HandleDirectoryLink(dLink, isInitialSync);
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }

                }
            }
        }

        /// <summary>
        /// Roles and scopes share one try block, so a failure while processing appRoles skips the
        /// scope update in that call.
        /// </summary>
        public static void HandleRolesAndScopes(int tenantId, Dictionary<String, dynamic> changes, DirectoryObject oldDirectoryObject, DirectoryObject newDirectoryObject, DirectoryObjectType objectType)
        {
            try
            {
                if (changes.ContainsKey("appRoles"))
                    UpdateRolesAndScopesData(tenantId, changes["appRoles"], newDirectoryObject, objectType, (int)AppRoleType.Role);


                if (changes.ContainsKey("publishedPermissionScopes"))
                {
                    UpdateRolesAndScopesData(tenantId, changes["publishedPermissionScopes"], newDirectoryObject, objectType, (int)AppRoleType.Scope);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Works in two modes. With requesturls null, it rebuilds every assignment row and count
        /// for the tenant; otherwise it only processes the given batch requests. It returns true
        /// only when no response failed and no exception was caught; a 404 does not count as a
        /// failure.
        /// </summary>
        public static bool HandleAppRoleAssignment(int tenantId, List<KeyValuePair<string, string>> requesturls = null)
        {
            bool anyFailure = false;
            try
            {
                if (requesturls == null)
                {
                    // Full mode wipes the tenant's stored assignment rows before refetching, so
                    // assignments removed in Graph do not linger.
                    DBService.DeleteDatabaseItems<ServicePrincipalAppRoleAssignedTo>(Restrictions.Eq("tenantId", tenantId));

                    // The stored counts are reset to 0 as well, so a principal whose assignments
                    // are all gone does not keep its old count.
                    string resetQuery = $"update {GetTableName(typeof(ServicePrincipal))} set {Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase("appRoleAssignedTo")} = 0 where {Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase("tenantId")} = :tenantId";

                    using (var resetSession = DBService.GetSession())
                    {
                        var resetSqlQuery = resetSession.CreateSQLQuery(resetQuery);
                        resetSqlQuery.SetParameter("tenantId", tenantId);
                        resetSqlQuery.ExecuteUpdate();
                    }

                    // Only objectId is projected, so each fetched value is the principal's
                    // objectId itself.
                    ProjectionList projection = Projections.ProjectionList()
                                           .Add(Projections.Property("objectId"));

                    // Deleted principals are left out, so no request is built for them.
                    AbstractCriterion criterion = Restrictions.And(
                        Restrictions.Eq("tenantId", tenantId),
                        Restrictions.Eq("aad_isDeleted", false));


                    // Batch request ids are consecutive strings from 1; for example, three
                    // principals give ids "1", "2" and "3", each with the URL
                    // /servicePrincipals/{objectId}/appRoleAssignedTo.
                    int idx = 1;
                    requesturls = new List<KeyValuePair<string, string>>();

                    foreach (var val in DBService.FetchDatabaseItemsByProjection<ServicePrincipal>(criterion, projection, null, 1000))
                    {
                        requesturls.Add(new KeyValuePair<string, string>($"{idx}", $"/servicePrincipals/{val}/appRoleAssignedTo"));
                        idx++;
                    }
                }

                // A missing token becomes an empty string instead of null.
                Dictionary<String, String> HeaderInfo = new()
                {
                    ["Bearer"] = AzureAppInfo.GetTokenForMicrosoftGraphApp(tenantId) ?? "",
                };

                // Posts the requests to the Graph $batch endpoint and yields one Response per
                // request, with its own status and body.
                foreach (Response<ServicePrincipalAppRoleAssignedTo> response in MSGraphApiHttpClient.GetBatchWithPagingV2<ServicePrincipalAppRoleAssignedTo>(
                    tenantId, HttpMethod.Post, "https://graph.microsoft.com/v1.0/$batch", requesturls, HeaderInfo))
                {
                    try
                    {
                        // A 404 means the principal no longer exists; it is skipped without
                        // marking a failure.
                        if (response.status == 404)
                        {
                            Log.Info($"T:{tenantId} Skipped app role assignments of a deleted service principal.");
                            continue;
                        }
                        else if (response.status != 200)
                        {
                            anyFailure = true;
                            Log.Info($"T:{tenantId} App role assignment fetch failed for a service principal. Status: {response.status}");
                            continue;
                        }

                        DeltaCollection<ServicePrincipalAppRoleAssignedTo> content = response.body;
                        // With no assignments nothing is written here, because there is no
                        // resourceId to find the row by; a full run has already reset the count to 0.
                        if (content?.value == null || content.value.Count == 0)
                        {
                            continue;
                        }

                        // Counts the first page; each later page item adds one, so 100 items here
                        // plus 20 from further pages store 120.
                        int totalAppRoleAssigned = content.value.Count;

                        // Each assignment is stamped with the tenant, upserted and change-tracked.
                        foreach (ServicePrincipalAppRoleAssignedTo appRoleAssignedToList in content.value)
                        {
                            appRoleAssignedToList.tenantId = tenantId;
                            DBService.TryInsertOrUpdate(appRoleAssignedToList);

                            ChangeTrackPuRule.AddToChangeTrack(appRoleAssignedToList, typeof(ServicePrincipalAppRoleAssignedTo), AuditDataModule.DirectoryObject);
                        }

                        // Further pages are followed through the next link; those rows are
                        // upserted but not change-tracked.
                        if (content.OdataNextLink != null)
                        {
                            string nextLink = content.OdataNextLink.ToString();

                            foreach (ServicePrincipalAppRoleAssignedTo tblData in GraphClient.GetWithNextLinkForBatch<ServicePrincipalAppRoleAssignedTo>(tenantId, nextLink, null, null,
                                MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId), null, ServiceApplicationName.ZalmeVanServiceApplication, true))
                            {
                                totalAppRoleAssigned++;
                                tblData.tenantId = tenantId;

                                DBService.TryInsertOrUpdate(tblData);
                            }
                        }

                        // Writes the total onto the principal row through parameterized native
                        // SQL, with column names derived from the camel-case property names.
                        string sqlQuery = $"update {GetTableName(typeof(ServicePrincipal))} set {Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase("appRoleAssignedTo")} = :appRoleAssignedTo where {Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase("tenantId")} = :tenantId and {Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase("objectId")} = :objectId";

                        using (var session = DBService.GetSession())
                        {
                            var query = session.CreateSQLQuery(sqlQuery);
                            query.SetParameter("appRoleAssignedTo", totalAppRoleAssigned);
                            query.SetParameter("tenantId", tenantId);
                            // The resourceId of the first assignment identifies the principal row
                            // to update.
                            query.SetParameter("objectId", content.value[0].resourceId);
                            query.ExecuteUpdate();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in one response is recorded but does not stop the remaining
                        // responses.
                        anyFailure = true;
                        Log.Exception(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                anyFailure = true;
                Log.Exception(ex);
            }

            return !anyFailure;
        }

        /// <summary>
        /// Replaces all stored rows of one kind (roleType role or scope) for this object: it
        /// deletes them, then upserts one row per entry. It stores the entry count in totalAppRoles
        /// or totalScopes through reflection and persists the object. An empty JSON array "[]"
        /// clears the rows and stores 0.
        /// </summary>
        public static void UpdateRolesAndScopesData(int tenantId, object roleOrScopeData, DirectoryObject newDirectoryObject, DirectoryObjectType objectType, int roleType)
        {
            int count = 0;

            // The empty case is found by comparing the value's text form with "[]".
            if (roleOrScopeData != null && roleOrScopeData.ToString() != "[]")
            {
                List<Dictionary<String, object>> jsonData = JsonConvert.DeserializeObject<List<Dictionary<String, object>>>(roleOrScopeData?.ToJsonString());
                count = jsonData.Count;

                // Deleting before inserting makes entries removed in the source disappear here
                // too.
                DBService.DeleteDatabaseItems<AzureApplicationRolesandScopes>(Restrictions.And(Restrictions.Eq("tenantId", tenantId),
                    Restrictions.And(Restrictions.Eq("appObjectId", newDirectoryObject.id), Restrictions.Eq("roleType", roleType))));

                foreach (var jsonElem in jsonData)
                {
                    // Roles take description and displayName; scopes take the admin-consent
                    // versions of both.
                    var description = roleType == (int)AppRoleType.Role ? jsonElem["description"]?.ToString() : jsonElem["adminConsentDescription"]?.ToString();

                    var displayName = roleType == (int)AppRoleType.Role ? jsonElem["displayName"]?.ToString() : jsonElem["adminConsentDisplayName"]?.ToString();

                    // Dictionary indexers throw on an absent key; the ?. only covers a key that is
                    // present with a null value. Every entry needs id and isEnabled.
                    Guid roleId = new Guid(jsonElem["id"].ToString());

                    bool isEnabled = (bool)jsonElem["isEnabled"];

                    string value = jsonElem["value"]?.ToString();

                    String allowedTypes = null;

                    if (roleType == (int)AppRoleType.Role)
                    {
                        var allowedMemberTypes = jsonElem["allowedMemberTypes"]?.ToJsonString();
                        List<string> allowedTypeList = JsonConvert.DeserializeObject<List<string>>(allowedMemberTypes);

                        // Only the first entry containing "User" is rewritten; for example,
                        // ["User","Application"] becomes ["Users/Groups","Application"].
                        int index = allowedTypeList.FindIndex(value => value.Contains("User"));
                        if (index != -1)
                            allowedTypeList[index] = "Users/Groups";

                        allowedTypes = allowedTypeList.ToJsonString();
                    }
                    else if (roleType == (int)AppRoleType.Scope)
                    {
                        var type = jsonElem["type"]?.ToString();

                        // A scope of type "User" gets "Admins and Users"; any other type leaves
                        // allowedTypes null.
                        if (type == "User")
                        {
                            allowedTypes = "Admins and Users";
                        }
                    }

                    // The user-consent fields apply only to scopes and origin only to roles; the
                    // other kind stores null.
                    var userConsentDisplayName = roleType == (int)AppRoleType.Role ? null : jsonElem["userConsentDisplayName"]?.ToString();

                    var userConsentDescription = roleType == (int)AppRoleType.Role ? null : jsonElem["userConsentDescription"]?.ToString();

                    var origin = roleType == (int)AppRoleType.Role ? jsonElem["origin"]?.ToString() : null;

                    AzureApplicationRolesandScopes rolesandScopesData = new AzureApplicationRolesandScopes()
                    {
                        tenantId = tenantId,
                        appObjectId = newDirectoryObject.id,
                        roleId = roleId,
                        displayName = displayName,
                        description = description,
                        isEnabled = isEnabled,
                        value = value,
                        allowedTypes = allowedTypes,
                        origin = origin,
                        userConsentDisplayName = userConsentDisplayName,
                        userConsentDescription = userConsentDescription,
                        roleType = roleType,
                        objectType = newDirectoryObject.objectType
                    };

                    DBService.TryInsertOrUpdate(rolesandScopesData);
                }
            }
            else if (roleOrScopeData.ToString() == "[]")
            {
                DBService.DeleteDatabaseItems<AzureApplicationRolesandScopes>(Restrictions.And(Restrictions.Eq("tenantId", tenantId),
                    Restrictions.And(Restrictions.Eq("appObjectId", newDirectoryObject.id), Restrictions.Eq("roleType", roleType))));
            }

            // Set through the type's property map, so the property names must match totalAppRoles
            // and totalScopes exactly.
            if (roleType == (int)AppRoleType.Role)
                objectType.properties["totalAppRoles"].SetValue(newDirectoryObject, count);

            else if (roleType == (int)AppRoleType.Scope)
                objectType.properties["totalScopes"].SetValue(newDirectoryObject, count);

            // The object is persisted on every call, even when the count is unchanged.
            DBService.Update(newDirectoryObject);
        }

        /// <summary>
        /// Passes the keyCredentials and passwordCredentials changes to
        /// AzureApplication.UpdateAppCredentialsData with kind codes 0 and 1, and stores each
        /// list's size as the property's count. The object is saved once, and only when at least
        /// one of the two keys was present.
        /// </summary>
        public static void HandleAppCredentialsData(int tenantId, Dictionary<string, dynamic> changes, DirectoryObject oldDirectoryObject, DirectoryObject newDirectoryObject, DirectoryObjectType objectType)
        {
            try
            {
                bool isDataChanged = false;

                if (changes.ContainsKey("keyCredentials"))
                {
                    List<Dictionary<String, dynamic>> jsonData = JsonConvert.DeserializeObject<List<Dictionary<String, dynamic>>>(((object)changes["keyCredentials"])?.ToJsonString());
                    AzureApplication.UpdateAppCredentialsData(tenantId, jsonData, 0, newDirectoryObject);

                    // The stored value is the number of credential entries, not the entries
                    // themselves.
                    objectType.properties["keyCredentials"].SetValue(newDirectoryObject, jsonData.Count);
                    isDataChanged = true;
                }

                if (changes.ContainsKey("passwordCredentials"))
                {
                    List<Dictionary<String, dynamic>> jsonData = JsonConvert.DeserializeObject<List<Dictionary<String, dynamic>>>(((object)changes["passwordCredentials"])?.ToJsonString());
                    AzureApplication.UpdateAppCredentialsData(tenantId, jsonData, 1, newDirectoryObject);

                    objectType.properties["passwordCredentials"].SetValue(newDirectoryObject, jsonData.Count);
                    isDataChanged = true;
                }

                if (isDataChanged)
                    DBService.Update(newDirectoryObject);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        [directoryObject("ServicePrincipal")]
        public static void HandleObjectBasedMethods(int tenantId, InitialSyncStatCalculator objectSyncInfo, bool isInitialSync, HashSet<Guid> groupId, int changeCount)
        {
        }

        /// <summary>
        /// Returns (appId, appDisplayName) pairs from the stored principals across every tenant.
        /// Rows with either value null are skipped.
        /// </summary>
        public static IEnumerable<KeyValuePair<Guid, String>> GetAppInfo()
        {
            ProjectionList projection = Projections.ProjectionList().Add(Projections.Distinct(Projections.Property("appId"))).Add(Projections.Property("appDisplayName"));

            // The method yields lazily, so the session stays open until enumeration finishes or
            // the enumerator is disposed.
            using (var session = DBService.GetSession())
            {
                var data = session.CreateCriteria<ServicePrincipal>()
                              .SetProjection(projection)
                              .List<object[]>();

                foreach (object[] temp in data)
                {
                    if (temp[0] == null || temp[1] == null)
                        continue;

                    // appId must parse as a GUID, or the enumeration throws at that row.
                    yield return new KeyValuePair<Guid, String>(new Guid(temp[0]?.ToString()), temp[1]?.ToString());
                }
            }
        }

        /// <summary>
        /// Two principals are equal when tenantId and objectId both match; a non-ServicePrincipal
        /// or null argument gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is ServicePrincipal)
            {
                ServicePrincipal choosenServicePrincipal = (ServicePrincipal)obj;

                if (choosenServicePrincipal?.tenantId == this.tenantId && choosenServicePrincipal.objectId == this.objectId)
                    return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the concatenated text of tenantId and objectId, so objects that Equals calls
            // equal share a hash.
            return (this.tenantId.ToString() + this.objectId.ToString()).GetHashCode();
        }
        /// <summary>
        /// Returns the table name declared on ServicePrincipalMap.
        /// </summary>
        public virtual String GetTableName()
        {
            return ServicePrincipalMap.tableName;
        }
    }
}
