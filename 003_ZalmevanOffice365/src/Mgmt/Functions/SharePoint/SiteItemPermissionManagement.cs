/*
 * Queues SharePoint/OneDrive sharing-permission changes for one drive item and then sends them to
 * Microsoft Graph as one batch. A constructor finds the item, either by a path or by site, drive
 * and item ids, and builds the item endpoints through SpoManagementHelper. Each public
 * Create/Grant/Revoke/Update/Delete call only stores a payload under its action name and records
 * change info in the current ManagementTaskContext. Nothing reaches the service until Execute
 * runs. Execute walks the queued actions, checks each one against the tenant's management mode,
 * sends the matching HTTP request, and reports success or errors per action.
 */
using Zalmevan.Office365.Mgmt.ManagementObjects;
using Zalmevan.Office365.Mgmt.Functions.SharePoint.Helper;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using System;
using System.Collections.Generic;
using Zalmevan.Office365.Mgmt.ManagementEnums;
using Zalmevan.Office365.Util;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Utils;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Mgmt.Utils;
using Generic = System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using GeneralHelpers = Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers;

namespace Zalmevan.Office365.Mgmt.Functions.SharePoint
{
    public class SiteItemPermissionManagement : IManagementFunction<Permission>
    {
        public int tenantId;
        /// <summary>
        /// Endpoint strings are built during initialization or by the queueing methods, and Execute
        /// later reads them. An action whose endpoint was never set has nothing valid to call.
        /// </summary>
        public string siteId, driveId, itemId, shareId, permissionId, siteItemPath, itemEndpoint, sharingLinkEndpoint, addPermissionEndpoint;
        public string permissionEndpoint, revokeGrantsEndpoint, grantAccesEndpoint;
        /// <summary>
        /// Maps an action name to its request payload. Queueing the same action twice overwrites
        /// the earlier payload, so each action type runs at most once per Execute.
        /// </summary>
        Generic.Dictionary<string, object> actionToExecute;
        /// <summary>
        /// Maps an action name to the sequence ids that Execute uses for the management-mode gate
        /// and for success and error reporting.
        /// </summary>
        Generic.Dictionary<string, Generic.List<string>> actionSequenceIdLink;
        public SharingLink SharingLink, ResultSharingLink;
        String action;
        public SpoManagementHelper SpoManagementHelper { get; set; }
        public string executionErrorMessage = string.Empty;
        public SiteItemPermissionManagement(int tenantId, string siteItemPath) {
            InitializeByItemPath(tenantId, siteItemPath);
        }
        public SiteItemPermissionManagement(int tenantId, string siteId, string driveId, string itemId)
        {
            Initialize(tenantId, siteId, driveId, itemId);
        }
        public SiteItemPermissionManagement(TenantMgmt tenantInfo, string siteItemPath)
        {
            InitializeByItemPath(tenantInfo.tenantId, siteItemPath);
        }
        public SiteItemPermissionManagement(TenantMgmt tenantInfo, string siteId, string driveId, string itemId)
        {
            Initialize(tenantInfo.tenantId, siteId, driveId, itemId);
        }
        public SiteItemPermissionManagement(TenantMgmt tenantInfo, string siteId, string subsiteId, string driveId, string itemId)
        {
            Initialize(tenantInfo.tenantId, siteId, driveId, itemId, subsiteId);
        }
        /// <summary>
        /// Copies only the tenant and the site, drive and item ids. The item path, permission id
        /// and queued actions start empty in the new instance.
        /// </summary>
        public SiteItemPermissionManagement(SiteItemPermissionManagement itemMgmt) {
            Initialize(itemMgmt.tenantId, itemMgmt.siteId, itemMgmt.driveId, itemMgmt.itemId);
        }
        /// <summary>
        /// Every constructor path comes through here, so the action, property and sequence
        /// dictionaries are always non-null before anything is queued.
        /// </summary>
        private void GeneralInitialize(int tenantId) {
            propertiesToBeUpdated = new Dictionary<string, object>();
            actionToExecute = new Dictionary<string, object>();
            actionSequenceIdLink = new Dictionary<string, Generic.List<string>>();
            this.tenantId = tenantId;
        }
        /// <summary>
        /// Requires SpoManagementHelper to exist already, because both derived endpoints are
        /// suffixes of its item endpoint.
        /// </summary>
        private void InitializeGeneralEndpoints() {
            itemEndpoint = SpoManagementHelper.GetItemEndpoint();
            sharingLinkEndpoint = itemEndpoint + "/createLink";
            addPermissionEndpoint = itemEndpoint + "/invite";
        }
        /// <summary>
        /// Requires permissionId and itemEndpoint to be set first. It fetches the current
        /// permission only once, and UpdateAnonymousLinkExpireDateTime uses it as the old value for
        /// its expiration change info.
        /// </summary>
        private void InitializePermissionEndpoints() {
            permissionEndpoint = itemEndpoint + "/permissions/" + permissionId;
            revokeGrantsEndpoint = permissionEndpoint + "/revokeGrants";
            if (targetObject == null)
            {
                targetObject = Get();
            }
        }
        private void Initialize(int tenantId, string siteId, string driveId, string itemId, string subsite = null ) {
            GeneralInitialize(tenantId);
            this.siteId = siteId;
            if(subsite != null)
                this.siteId = this.siteId + "," + subsite;
            this.driveId = driveId;
            this.itemId = itemId;
            SpoManagementHelper = new SpoManagementHelper(tenantId, siteId, driveId, itemId);
            InitializeGeneralEndpoints();
        }
        /// <summary>
        /// In this path the helper resolves the path, and the site, drive and item ids are read
        /// back from it.
        /// </summary>
        private void InitializeByItemPath(int tenantId, string siteItemPath) {
            GeneralInitialize(tenantId);
            this.siteItemPath = siteItemPath;
            SpoManagementHelper = new SpoManagementHelper(tenantId, siteItemPath);
            siteId = SpoManagementHelper.SiteId;
            driveId = SpoManagementHelper.DriveId;
            itemId = SpoManagementHelper.ItemId;
            InitializeGeneralEndpoints();
        }
        /// <summary>
        /// Builds a Graph createLink body and queues it for Execute. Scope and Type use the enum
        /// member names, while the change info records their integer values.
        /// </summary>
        public void CreateSharingLink(ScopeType scopeType, LinkType linkType, int expireDays = 0, string password = null, Generic.List<string> recipients = null) {
            action = "CreateSharingLink";
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            var sharingLink = new SharingLink();
            sharingLink.Scope = scopeType.ToString();
            sharingLink.Type = linkType.ToString();
            if (scopeType == ScopeType.Anonymous){
                // Expiry is set only for a positive day count. For example, 7 gives now plus 7
                // days, and 0 leaves the link without an expiry.
                if (expireDays > 0) sharingLink.ExpirationDateTime = DateTimeOffset.Now.AddDays(expireDays);
                if (password.IsNotNullOrNonEmpty()) sharingLink.Password = password;
            } else if (scopeType == ScopeType.Users){
                sharingLink.Recipients = new Generic.List<DriveRecipient>();
                foreach (var recipient in recipients)
                {
                    var driveRecipient = new DriveRecipient()
                    {
                        Email = recipient
                    };
                    sharingLink.Recipients.Add(driveRecipient);
                }
            }
            // Change-info keys are lowercased. For example, "O365.Permission:Scope" becomes
            // "o365.permission:scope", the same form UpdateOutputProps uses.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Permission:Scope".ToLower(), null, (int?)scopeType);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Permission:Type".ToLower(), null, (int?)linkType);
            actionToExecute[action] = sharingLink;
        }
        public void CreateUsersSharingLink(LinkType linkType, Generic.List<string> recipients) {
            CreateSharingLink(ScopeType.Users, linkType, 0, null, recipients);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Permission:Recipients".ToLower(), null, recipients);
        }
        public void CreateAnonymousSharingLink(LinkType linkType, int expireDays = 0, string password = null) {
            CreateSharingLink(ScopeType.Anonymous, linkType, expireDays, password);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Permission:ExpireDays".ToLower(), null, expireDays);
            // A non-empty password is recorded as "********". A null or empty password is recorded
            // as it is.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Permission:Password".ToLower(), null, password.IsNotNullOrNonEmpty() ? "********" : password);
        }
        public void CreateOrganizationSharingLink(LinkType linkType) {
            CreateSharingLink(ScopeType.Organization, linkType);
        }
        /// <summary>
        /// Resolves the share id from the link URL right away. The grant endpoint is the tenant's
        /// item-shares endpoint formatted with that id, plus "/permission/grant".
        /// </summary>
        public void GrantAccessToSharingLink(string sharingLink, Generic.List<string> recipients) {
            objectToUpdate = new Permission();
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Permission:WebUrl".ToLower(), null, sharingLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Permission:Recipients".ToLower(), null, recipients);
            action = "GrantAccessToSharingLink";
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            SpoManagementHelper.SetShareIdUsingSharingLink(sharingLink);
            shareId = SpoManagementHelper.ShareId;
            grantAccesEndpoint = MicrosoftEndpointUtil.GetItemSharesEndpoint(tenantId, GraphVersion.v1).FormatWith(shareId) + "/permission/grant";
            objectToUpdate.Recipients = new Generic.List<DriveRecipient>();
            foreach (var recipient in recipients)
            {
                var driveRecipient = new DriveRecipient()
                {
                    Email = recipient
                };
                objectToUpdate.Recipients.Add(driveRecipient);
            }

            actionToExecute[action] = objectToUpdate;
        }
        public void RevokeGrantsToSharingLink(string sharingLink, Generic.List<string> recipients) {
            objectToUpdate = new Permission();
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Permission:WebUrl".ToLower(), null, sharingLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Permission:Recipients".ToLower(), null, recipients);
            action = "RevokeGrantsToSharingLink";
            // A permission id resolved by an earlier call on this instance is reused, and the link
            // is not looked up again.
            if (permissionId == null)
            {
                SpoManagementHelper.SetPermissionIdUsingSharingLink(sharingLink);
                permissionId = SpoManagementHelper.PermissionId;
                InitializePermissionEndpoints();
            }
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            // Revoke sends the addresses as Grantees, whereas grant and invite-style payloads use
            // Recipients.
            objectToUpdate.Grantees = new Generic.List<DriveRecipient>();
            foreach (var recipient in recipients)
            {
                var driveRecipient = new DriveRecipient()
                {
                    Email = recipient
                };
                objectToUpdate.Grantees.Add(driveRecipient);
            }

            actionToExecute[action] = objectToUpdate;
        }
        public void UpdateAnonymousLinkExpireDateTime(string sharingLink, DateTimeOffset expireDateTime) {
            objectToUpdate = new Permission();
            action = "UpdateAnonymousLinkExpireDateTime";
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            if (permissionId == null)
            {
                // The argument may be either a permission id in GUID form, used directly, or a
                // link URL that the helper resolves to an id.
                if (Guid.TryParse(sharingLink, out Guid result))
                    permissionId = sharingLink;
                else
                {
                    SpoManagementHelper.SetPermissionIdUsingSharingLink(sharingLink);
                    permissionId = SpoManagementHelper.PermissionId;
                }
                InitializePermissionEndpoints();
            }
                
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Permission:WebUrl".ToLower(), sharingLink, sharingLink);
            // The old value comes from the permission fetched in InitializePermissionEndpoints. It
            // is null if that fetch failed or had already been skipped.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Permission:ExpireDateTime".ToLower(), targetObject?.ExpirationDateTime, expireDateTime);
            
            // Only ExpirationDateTime is filled, so the PATCH body changes just the expiry.
            objectToUpdate.ExpirationDateTime = expireDateTime;

            actionToExecute[action] = objectToUpdate;
        }
        public void DeletePermission(string sharingLink) {
            action = "DeletePermission";
            if (permissionId == null)
            {
                if (Guid.TryParse(sharingLink, out Guid result))
                    permissionId = sharingLink;
                else
                {
                    SpoManagementHelper.SetPermissionIdUsingSharingLink(sharingLink);
                    permissionId = SpoManagementHelper.PermissionId;
                }
                InitializePermissionEndpoints();
            }
            // A DELETE carries no body, so the queued payload is null.
            actionToExecute[action] = null;
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Permission:WebUrl".ToLower(), null, sharingLink);
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
        }
        /// <summary>
        /// Publishes the created link's URL and permission id as task output parameters under
        /// lowercased keys, and keeps the link in ResultSharingLink.
        /// </summary>
        public void UpdateOutputProps(Permission result) {
            var actionObjectProps = new Dictionary<string, object>();
            actionObjectProps["O365.Permission:WebUrl".ToLower()] = result.Link.WebUrl;
            actionObjectProps["O365.Permission:Id".ToLower()] = result.Id;
            ResultSharingLink = result.Link;
            ManagementTaskContext.GetCurrentContext()?.SetOutputParamValue(actionObjectProps, outputParams);
        }
        /// <summary>
        /// Any request failure is logged and turned into a null result instead of an exception.
        /// </summary>
        public Permission Get() {
            try
            {
                var permission = HttpClientUtil.Get<Permission>(permissionEndpoint, tenantId);
                return permission;
            }
            catch (Exception ex)
            {
                Common.Utils.Log.Exception(ex);
                return null;
            }
        }
        #region IManagementFunction Implementation

        public Permission objectToUpdate { get; set; }
        public Permission targetObject { get; set; }
        public bool isObjectToBeAdded { get; set; }

        public Generic.Dictionary<string, object> propertiesToBeUpdated { get; set; }

        public Generic.Dictionary<string, string> outputParams { get; set; }

        /// <summary>
        /// Returns true only if no queued action was skipped by the management-mode gate and none
        /// threw. One failing action does not stop the ones after it.
        /// </summary>
        public bool Execute()
        {
            bool status = true;
            foreach (var action in actionToExecute.Keys)
            {
                try
                {
                    // Actions with sequence ids are skipped when management mode is not enabled
                    // for those ids. The skip counts as a failure, but the queued payload is left
                    // untouched.
                    if (actionSequenceIdLink.ContainsKey(action) && !Zalmevan.Office365.Mgmt.Utils.GeneralHelpers.IsManagementModeEnabled(tenantId, actionSequenceIdLink[action]))
                    {
                        status = false;
                        continue;
                    }
                    switch (action)
                    {
                        case "CreateSharingLink":
                            var createSharingLinkResult = HttpClientUtil.Post<Permission>(sharingLinkEndpoint, tenantId, actionToExecute[action]);
                            // Only link creation returns a Permission that is used, so it is the
                            // only action that fills output parameters.
                            UpdateOutputProps(createSharingLinkResult);
                            break;
                        case "GrantAccessToSharingLink":
                            HttpClientUtil.Post<String>(grantAccesEndpoint, tenantId, actionToExecute[action]);
                            break;
                        case "RevokeGrantsToSharingLink":
                            HttpClientUtil.Post<String>(revokeGrantsEndpoint, tenantId, actionToExecute[action]);
                            break;
                        case "UpdateAnonymousLinkExpireDateTime":
                            HttpClientUtil.Patch<String>(permissionEndpoint, tenantId, actionToExecute[action]);
                            break;
                        case "DeletePermission":
                            HttpClientUtil.Delete<String>(permissionEndpoint, tenantId);
                            break;
                    }
                    ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(actionSequenceIdLink[action]);
                }
                catch (Exception ex)
                {
                    status = false;
                    // Holds the message of the most recent failure, so a later failing action
                    // overwrites an earlier one's message.
                    executionErrorMessage = ex.Message;
                    // Without a task context the error is reported against an empty sequence-id
                    // list. The error is tagged as an HTTP request failure.
                    Zalmevan.Office365.Mgmt.Utils.GeneralHelpers.UpdateExectutionError(ex, ManagementTaskContext.GetCurrentContext() != null ? actionSequenceIdLink[action] : new List<string>(), "httpRequest");
                }
            }
            return status;
        }

        #endregion
    }
}
