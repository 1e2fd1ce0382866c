using Zalmevan.Common.Utils;
using Zalmevan.Office365.Mgmt.Utils;
using Zalmevan.Office365.Mgmt.ManagementEnums;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using GeneralHelpers = Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers;
using Microsoft.SharePoint.Client;
using System.Text;
using Zalmevan.Office365.Mgmt.Functions.SharePoint.Helper;
using Microsoft.Graph;
using Zalmevan.ProductCore.Essentials.Mgmt.Enum;
using Newtonsoft.Json.Linq;
using Field = Microsoft.SharePoint.Client.Field;
using Zalmevan.Office365.Mgmt.ManagementObjects;
using Zalmevan.ProductCore.Utils;
using Zalmevan.Office365.SharePoint.Util;

namespace Zalmevan.Office365.Mgmt.Functions.SharePoint
{
    /// <summary>
    /// A class to manage the lists of a site.
    /// </summary>
    public class SiteLevelListManagement : IManagementFunction<List>
    {
        public int tenantId;
        public string siteUrl;
        public string libraryName;
        public ClientContext clientContext;
        public ClientContext getterClientContext;
        public SPOClientContext spoClientContext;
        private string action = string.Empty;
        public string executionErrorMessage = string.Empty;

        private Dictionary<string, object> clientContexts = new();
        private Dictionary<string, List<string>> actionSequenceIdLink = new();

        /// <summary>
        /// Represents the object which needs to be updated. 
        /// Here, the list in the site. 
        /// </summary>
        public List? objectToUpdate { get; set; }
        public List? targetObject { get; set; }
        public bool isObjectToBeAdded { get; set; } = false;
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }
        public Dictionary<string, string>? outputParams { get; set; }

        /// <summary>
        /// Defines Site Level List Management.
        /// </summary>
        /// <param name="tenantId">
        /// PK of tenant object.
        /// </param>
        /// <param name="siteUrl">
        /// Site Url of the library to be managed.
        /// </param>
        /// <param name="libraryName">
        /// Library name to be managed.
        /// </param>
        public SiteLevelListManagement(int tenantId, string siteUrl, string libraryName)
        {
            Initialize(tenantId, siteUrl, libraryName);
        }

        /// <summary>
        /// Defines Site Level List Management.
        /// </summary>
        /// <param name="tenantInfo">
        /// Tenant object.
        /// </param>
        /// <param name="siteUrl">
        /// Site Url of the library to be managed.
        /// </param>
        /// <param name="libraryName">
        /// Library name to be managed.
        /// </param>
        public SiteLevelListManagement(TenantMgmt tenantInfo, string siteUrl, string libraryName)
        {
            Initialize(tenantInfo.tenantId, siteUrl, libraryName);
        }

        /// <summary>
        /// Defines Site Level List Management.
        /// </summary>
        /// <param name="tenantId">
        /// PK of tenant object.
        /// </param>
        /// <param name="siteUrl">
        /// Site Url of the site to be managed.
        /// </param>
        public SiteLevelListManagement(int tenantId, string siteUrl)
        {
            Initialize(tenantId, siteUrl);
        }

        /// <summary>
        /// Defines Site Level List Management.
        /// </summary>
        /// <param name="tenantInfo">
        /// Tenant object.
        /// </param>
        /// <param name="siteUrl">
        /// Site Url of the site to be managed.
        /// </param>
        public SiteLevelListManagement(TenantMgmt tenantInfo, string siteUrl)
        {
            Initialize(tenantInfo.tenantId, siteUrl);
        }

        public SiteLevelListManagement(SiteLevelSharePointManagement siteLevelMgmt, string libraryName)
        {
            Initialize(siteLevelMgmt.tenantId, siteLevelMgmt.siteUrl, libraryName);
        }

        public SiteLevelListManagement(SiteLevelSharePointManagement siteLevelMgmt)
        {
            Initialize(siteLevelMgmt.tenantId, siteLevelMgmt.siteUrl);
        }

        private void Initialize(int tenantId, string siteUrl, string libraryName = null)
        {
            this.tenantId = tenantId;
            this.siteUrl = siteUrl;
            this.libraryName = libraryName;

            // Two contexts: getterClientContext runs reads immediately, and clientContext collects
            // writes until Execute(), so reads never send queued changes early.
            spoClientContext = new SPOClientContext(tenantId);
            clientContext = spoClientContext.GetSiteClientContext(siteUrl);
            getterClientContext = spoClientContext.GetSiteClientContext(siteUrl);
            clientContext.Load(clientContext.Web.Lists);

            if (libraryName != null)
            {
                // objectToUpdate comes from the write context so property changes join its batch.
                // targetObject is loaded from the reader to supply the current values for the
                // change log.
                objectToUpdate = clientContext.Web.Lists.GetByTitle(libraryName);
                // Get() returns null on failure. Change-log calls then record a null old value
                // through targetObject?.
                targetObject = targetObject ?? Get();
            }

            // The queue and the sequence-id map start empty for every instance.
            clientContexts = new Dictionary<string, object>();
            actionSequenceIdLink = new Dictionary<string, List<string>>();
        }

        /// <summary>
        /// This mehtod gets the values of properties of library.
        /// This method must be called before updating a library.
        /// </summary>
        public List? Get()
        {
            var functioninfo = ManagementFunctionInfo.Get("SiteLevelListManagement.Get");
            int functionId = functioninfo.functionId;
            try
            {
                var list = getterClientContext.Web.Lists.GetByTitle(libraryName);

                getterClientContext.Load(list,
                    w => w.ExcludeFromOfflineClient,
                    w => w.ForceCheckout,
                    w => w.Hidden,
                    w => w.Title,
                    w => w.Description,
                    w => w.BaseTemplate,
                    w => w.IsCatalog,
                    w => w.DisableGridEditing,
                    w => w.EnableModeration,
                    w => w.Id,
                    w => w.HasUniqueRoleAssignments

                    );
                getterClientContext.ExecuteQuery();

                Office365.Mgmt.Utils.GeneralHelpers.updateCurrentExecutionStatus(true, functionId, null, "graphapi");

                return list;
            }
            catch (Exception e)
            {
                Office365.Mgmt.Utils.GeneralHelpers.updateCurrentExecutionStatus(false, functionId, e, "csom");

                return null;
            }
        }

        /// <summary>
        /// Method to update the property 'ForceCheckout' of the library.
        /// Calling this method alone doesn't update the property. 
        /// Please call Execute() for updating the libraries.
        /// </summary>
        /// <param name="value">
        /// Value of property which needs to be applied onto the library.
        /// </param>
        public void UpdateCheckout(bool value)
        {
            action = "UpdateCheckout";

            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            // The old value comes from targetObject and is null if the list was not loaded.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoList:ForceCheckout".ToLower(), targetObject?.ForceCheckout, value);

            // Deferred: the value is captured now and applied when Execute() runs this Action.
            clientContexts[action] = new Action(() =>
            {
                objectToUpdate.ForceCheckout = value;
                objectToUpdate.Update();
            });
        }

        /// <summary>
        /// Enables or disables Office offline client access option
        /// </summary>
        /// <param name="value">
        /// True to exclude the list from offline clients, else False.
        /// </param>
        public void UpdateOfflineClientAvailability(bool value)
        {
            action = "UpdateOfflineClientAvailability";

            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoList:ExcludeFromOfflineClient".ToLower(), targetObject?.ExcludeFromOfflineClient, value);

            clientContexts[action] = new Action(() =>
            {
                objectToUpdate.ExcludeFromOfflineClient = value;
                objectToUpdate.Update();
            }
             );
        }

        /// <summary>
        /// This method creates a site list for the given site url.
        /// Please provide the title and list template type to create a list.
        /// </summary>
        /// <param name="title">
        /// The display name of the list which needs to be created.
        /// </param>
        /// <param name="listTemplateType">
        /// The type of list which needs to be created.
        /// <example> GenericList or DocumentLibrary </example>
        /// </param>
        /// <param name="description">
        /// The description of the list which needs to be created.
        /// </param>
        public void CreateList(string title, ListTemplateType listTemplateType, string description = null)
        {
            // Creation is queued on the shared context under "General", together with any other
            // "General" edits.
            GeneralHelpers.FormActionSequenceIdLink("General", actionSequenceIdLink);

            clientContexts["General"] = clientContext;

            ListCreationInformation listCreationInformation = new ListCreationInformation();
            listCreationInformation.Title = title;
            listCreationInformation.TemplateType = (int)listTemplateType;
            listCreationInformation.Description = description;

            clientContext.Web.Lists.Add(listCreationInformation);

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoList:Title".ToLower(), null, title);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoList:BaseTemplate".ToLower(), null, listTemplateType);
            if (description != null)
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoList:Description".ToLower(), null, description);
            // The new title is passed out as this step's output value.
            ManagementTaskContext.GetCurrentContext()?.setOutputValue(title, outputParams);
        }

        /// <summary>
        /// Method to hide or unhide a list.
        /// Calling this method alone won't hide or unhide the list. 
        /// Please call Execute() for hiding or unhiding the libraries.
        /// </summary>
        /// <param name="hide">
        /// True if the library needs to be hidden or False if the library needs to be shown.
        /// </param>
        public void HideOrUnhideList(bool hide)
        {
            action = "HideOrUnhideList";

            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoList:Hidden".ToLower(), targetObject?.Hidden, hide);

            clientContexts[action] = new Action(() =>
            {
                objectToUpdate.Hidden = hide;
                objectToUpdate.Update();
            });
        }

        /// <summary>
        /// Method to update the quick edit setting of the library.
        /// Calling this method alone won't update the setting.
        /// Please call Execute() for updating the quick edit setting of the library.
        /// </summary>
        /// <param name="value">
        /// Corresponds to the quick edit setting for the library.
        /// <para>Value is True if Quick Edit should be enabled, else False.</para>
        /// </param>
        public void UpdateQuickEditSetting(bool value)
        {
            action = "UpdateQuickEditSetting";

            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoList:DisableGridEditing".ToLower(), targetObject?.DisableGridEditing, value);

            clientContexts[action] = new Action(() =>
            {
                objectToUpdate.DisableGridEditing = value;
                objectToUpdate.Update();
            });
        }

        /// <summary>
        /// Method to toggle content approval status in the library.
        /// Calling this method alone won't update the setting.
        /// Please call Execute() for updating the content approval setting of the library.
        /// </summary>
        /// <param name="approve">
        /// Value to control Content Approval status in the library.
        /// <para>approve is True if Content Approval should be enabled, else False.</para>
        /// </param>
        public void UpdateContentApprovalStatus(bool approve)
        {
            action = "UpdateContentApprovalStatus";

            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoList:EnableModeration".ToLower(), targetObject?.EnableModeration, approve);

            clientContexts[action] = new Action(() =>
            {
                objectToUpdate.EnableModeration = approve;
                objectToUpdate.Update();
            });
        }

        /// <summary>
        /// Method to delete a list.
        /// Calling this method alone won't delete the list. Please call Execute() for deletion of list.
        /// </summary>
        public void DeleteSiteList()
        {
            action = "DeleteSiteList";

            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            // The title is logged as the new value with a null old value to name the list that was
            // removed.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoList:Title".ToLower(), null, targetObject?.Title);

            clientContexts[action] = new Action(() =>
            {
                // Recycle sends the list to the site recycle bin, unlike DeleteListPermanently.
                ClientResult<Guid> deleteResult = objectToUpdate.Recycle();
            });
        }

        /// <summary>
        /// Method to delete a list permanently.
        /// Calling this method alone won't delete the list. Please call Execute() for deletion of list.
        /// </summary>
        public void DeleteListPermanently()
        {
            action = "DeleteListPermanently";

            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoList:Title".ToLower(), null, targetObject?.Title);

            clientContexts[action] = new Action(() => objectToUpdate.DeleteObject());
        }

        /// <summary>
        /// This method creates a document library for the given site url.
        /// </summary>
        /// <param name="title">
        /// The display name of the document library which needs to be created.
        /// </param>
        /// <param name="description">
        /// The description of the document library which needs to be created.
        /// </param>
        public void CreateDocumentLibrary(string title, string description = null)
        {
            CreateList(title, ListTemplateType.DocumentLibrary, description);
        }

        /// <summary>
        /// Create file request link for an item in the library.
        /// </summary>
        /// <param name="requestName">The name of the request to display in SharePoint.</param>
        /// <param name="folderUrl">Recipients will be allowed to upload files to this folder.</param>
        public void CreateFileRequestLink(string requestName, string folderUrl)
        {
            GeneralHelpers.FormActionSequenceIdLink("CreateFileRequestLink", actionSequenceIdLink);

            // Graph's shares endpoint takes the URL as "u!" plus unpadded base64url: '=' is
            // trimmed, '+' becomes '-' and '/' becomes '_'. For example, "abc" gives "YWJj", so
            // the id is "u!YWJj".
            string encodedUrl = "u!" + Convert.ToBase64String(Encoding.UTF8.GetBytes(folderUrl)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // This lookup runs now, not in Execute(). Only the item id it returns is kept for the
            // ShareLink call later.
            var folderItem = HttpClientUtil.Get<Dictionary<string, object>>($"https://graph.microsoft.com/v1.0/shares/{encodedUrl}/listItem", tenantId, true, null, true);

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:Name".ToLower(), null, requestName);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.DriveItem:WebUrl".ToLower(), null, folderUrl);

            var request = new SharingLinkRequest();
            request.createLink = true;
            request.settings = new SharingLinkSettings()
            {
                allowAnonymousAccess = true,
                linkKind = 6,
                description = requestName,
                role = 8
            };

            var optionalheaders = new Dictionary<string, object>
                {
                    { "request", request }
                };

            // Entry layout: [0] is the folder's list item id and [1] is the request body.
            // Execute() reads them by these positions.
            clientContexts["CreateFileRequestLink"] = new List<object> { folderItem["id"], optionalheaders };
        }

        /// <summary>
        /// Update list's permission inheritance status.
        /// </summary>
        /// <param name="inherit">Whether the list inherits permission from site.</param>
        public void UpdateListPermissionInheritanceStatus(bool inherit)
        {
            action = "UpdateListPermissionInheritanceStatus";

            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            // Inheriting means the list has no unique role assignments, hence the negation for the
            // old value.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:InheritFromParent".ToLower(), !targetObject?.HasUniqueRoleAssignments, inherit);

            clientContexts[action] = new Action(() =>
            {
                if (inherit)
                    objectToUpdate.ResetRoleInheritance();
                else
                    objectToUpdate.BreakRoleInheritance(true, false);
            });
        }

        /// <summary>
        /// Update user permission for this list.
        /// </summary>
        /// <param name="permission">Permission level which needs to be applied.</param>
        /// <param name="user">User who needs to be assigned permission.</param>
        public void UpdateListUserPermission(SitePermissionLevel permission, string user)
        {
            GeneralHelpers.FormActionSequenceIdLink("UpdateListUserPermission", actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:PermissionLevel".ToLower(), null, permission);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:UserId".ToLower(), null, user);

            // A fresh context keeps this permission change in its own batch, separate from the
            // shared clientContext.
            var clientContext = spoClientContext.GetSiteClientContext(siteUrl);
            var list = clientContext.Web.GetListByTitle(libraryName);
            var roleAssignment = list.RoleAssignments.GetByPrincipal(clientContext.Web.EnsureUser(user));
            // Existing bindings are cleared first, so the user ends up with exactly the given
            // level rather than an extra one.
            roleAssignment.RoleDefinitionBindings.RemoveAll();
            string permissionLevel = permission.ToString();
            // The enum name FullControl differs from the role definition's display name "Full
            // Control". Other levels are used as named.
            roleAssignment.RoleDefinitionBindings.Add(clientContext.Web.RoleDefinitions.GetByName( permissionLevel == "FullControl" ? "Full Control" : permissionLevel ));
            roleAssignment.Update();
            clientContexts["UpdateListUserPermission"] = clientContext;
        }

        /// <summary>
        /// Add users or groups to the list's permission list
        /// </summary>
        /// <param name="permission">The permission level to be granted</param>
        /// <param name="secretMembers">The list of users or groups to become members of the list</param>
        public void AddSecretMemberToList(SitePermissionLevel permission, List<string> secretMembers)
        {
            // With zero or one member, one sequence id covers the call. With more, each member
            // gets its own sub-sequence so results can be reported per member.
            if (secretMembers.Count <= 1)
            {
                GeneralHelpers.FormActionSequenceIdLink("AddSecretMemberToList", actionSequenceIdLink);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:PermissionLevel".ToLower(), null, permission);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoList:Members".ToLower(), null, secretMembers);
            }
            else
            {
                // The casts need a current task context. The parent sequence is captured before
                // the loop so its message can be updated afterwards.
                int sequenceId = (int)ManagementTaskContext.GetCurrentContext()?.sequenceId;
                int subSequenceId = (int)ManagementTaskContext.GetCurrentContext()?.subSequenceId;
                
                foreach (var secretMember in secretMembers)
                {
                    ManagementTaskContext.GetCurrentContext().NewSubSequence(true, true);
                    GeneralHelpers.FormActionSequenceIdLink("AddSecretMemberToList", actionSequenceIdLink);
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoList:Members".ToLower(), null, new List<string>() { secretMember });
                }
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(sequenceId, subSequenceId, $"Added Secret Members to {libraryName} of site {siteUrl}. See below for more information.");
            }

            // Repeated calls are merged into one queued entry. The permission level from the first
            // call is kept and later members are appended.
            if (clientContexts.ContainsKey("AddSecretMemberToList"))
            {
                List<object> attributes = (List<object>)clientContexts["AddSecretMemberToList"];
                ((List<string>)attributes[1]).AddRange(secretMembers);
            }
            else
            {
                string permissionLevel = permission.ToString();
                // Layout: [0] is the role definition name and [1] is a copy of the member list
                // that later calls can extend.
                clientContexts["AddSecretMemberToList"] = new List<object> { 
                    permissionLevel == "FullControl" ? "Full Control" : permissionLevel,
                    secretMembers.ToList() };
            }
        }

        /// <summary>
        /// Remove users or groups from a list's permission list
        /// </summary>
        /// <param name="secretMembers">The list of users or groups to be removed from the list's members</param>
        public void RemoveSecretMemberFromList(List<string> secretMembers)
        {
            if (secretMembers.Count <= 1)
            {
                GeneralHelpers.FormActionSequenceIdLink("RemoveSecretMemberFromList", actionSequenceIdLink);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoList:Members".ToLower(), null, secretMembers);
            }
            else
            {
                // The parent sequence is captured before sub-sequences are opened, so the summary
                // message goes to it.
                int sequenceId = (int)ManagementTaskContext.GetCurrentContext()?.sequenceId;
                int subSequenceId = (int)ManagementTaskContext.GetCurrentContext()?.subSequenceId;
                
                foreach (var secretMember in secretMembers)
                {
                    ManagementTaskContext.GetCurrentContext().NewSubSequence(true, false);
                    GeneralHelpers.FormActionSequenceIdLink("RemoveSecretMemberFromList", actionSequenceIdLink);
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoList:Members".ToLower(), null, new List<string>() { secretMember });
                }
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(sequenceId, subSequenceId, $"Removed Secret Members from {libraryName} of site {siteUrl}. See below for more information.");
            }
            // Repeated calls append to the same queued member list, keeping it in order with the
            // sequence ids.
            if (clientContexts.ContainsKey("RemoveSecretMemberFromList"))
                ((List<string>)clientContexts["RemoveSecretMemberFromList"]).AddRange(secretMembers);
            else
                clientContexts["RemoveSecretMemberFromList"] = secretMembers.ToList();
        }

        /// <summary>
        /// Update version history limit for the specified list.
        /// </summary>
        /// <param name="versionType">The type of trimming for the versions.</param>
        /// <param name="majorversionLimit">NoLimit = 0, Maintain major versions upto x versions for any files in the collection.</param>
        /// <param name="limitDays">Delete previous versions after x days.</param>
        public void UpdateVersionHistoryLimitForList(VersionPolicyTrimMode versionType, int? majorversionLimit, int? limitDays)
        {
            GeneralHelpers.FormActionSequenceIdLink("UpdateVersionHistoryLimitForList", actionSequenceIdLink);
            // The current limits are read first on the same context, so fallbacks and audit values
            // reflect the server.
            var clientContext = spoClientContext.GetSiteClientContext(siteUrl);
            var list = clientContext.Web.GetListByTitle(libraryName);
            var versionPolicyManager = list.VersionPolicies;
            clientContext.Load(list, l => l.MajorVersionLimit);
            clientContext.Load(versionPolicyManager);
            clientContext.ExecuteQuery();

            // Missing values fall back to the server's current setting, then to a fixed default.
            // For example, with limitDays null and no policy it becomes 30; with majorversionLimit
            // null and no list value it becomes 500.
            limitDays = limitDays ?? versionPolicyManager?.DefaultExpireAfterDays ?? 30;
            majorversionLimit = majorversionLimit ?? list?.MajorVersionLimit ?? 500;

            // ExpireAfter needs both a positive day count and a positive version count. Zero or
            // negative values become 30 and 500.
            if (versionType == VersionPolicyTrimMode.ExpireAfter)
            {
                limitDays = limitDays <= 0 ? 30 : limitDays;
                majorversionLimit = majorversionLimit <= 0 ? 500 : majorversionLimit;
            }
            else if (versionType == VersionPolicyTrimMode.AutoExpiration)
            {
                // AutoExpiration uses no day count but keeps a positive version count.
                limitDays = 0;
                majorversionLimit = majorversionLimit <= 0 ? 500 : majorversionLimit;
            }
            else if (versionType == VersionPolicyTrimMode.NoExpiration)
            {
                // NoExpiration sets both to 0, which the parameter notes describe as no limit.
                limitDays = 0;
                majorversionLimit = 0;
            }

            // The old values are recorded from the loaded state before the new ones are assigned
            // below.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoList:VersionHistoryLimit".ToLower(), versionPolicyManager.DefaultTrimMode, versionType);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoList:MajorVersionLimit".ToLower(), list.MajorVersionLimit, majorversionLimit);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoList:ExpireVersionsAfterDays".ToLower(), versionPolicyManager.DefaultExpireAfterDays, limitDays);

            // Versioning is always switched on, since the version limits only apply when it is
            // enabled.
            list.EnableVersioning = true;
            versionPolicyManager.DefaultTrimMode = versionType;
            list.MajorVersionLimit = (int)majorversionLimit;
            // The day count is written only for ExpireAfter. In the other modes the stored days on
            // the server are left as they were.
            if (versionType == VersionPolicyTrimMode.ExpireAfter) versionPolicyManager.DefaultExpireAfterDays = (int)limitDays;

            list.Update();
            // This context is queued with its pending update and runs in the final branch of
            // Execute().
            clientContexts["UpdateVersionHistoryLimitForList"] = clientContext;
        }

        /// <summary>
        /// Determines whether a list exists in the site.
        /// </summary>
        /// <param name="listName">
        /// The name of the list to be validated.
        /// </param>
        /// <returns>
        /// True if the list exists, else False.
        /// </returns>
        public bool IsListExists(string listName)
        {
            // Any exception, including connection problems, is reported as the list not existing.
            try
            {
                var list = getterClientContext.Web.Lists.GetByTitle(listName);
                getterClientContext.Load(list);
                getterClientContext.ExecuteQuery();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the ID of list.
        /// </summary>
        /// <param name="listName">
        /// The name of the list.
        /// </param>
        /// <returns>
        /// The ID of the list.
        /// </returns>
        public Guid GetListIdByName(string listName)
        {
            var list = GetListByName(listName);
            // Guid.Empty means the list could not be read.
            return list != null ? list.Id : Guid.Empty;
        }

        /// <summary>
        /// Gets the list with the specified name.
        /// </summary>
        /// <param name="listName">
        /// The name of the list.
        /// </param>
        /// <returns>
        /// The list.
        /// </returns>
        public List GetListByName(string listName)
        {
            var list = getterClientContext.Web.Lists.GetByTitle(listName);
            getterClientContext.Load(list);
            if (GetterFunctionExecute())
                return list;
            else return null;
        }

        /// <summary>
        /// Gets the list with the specified ID.
        /// </summary>
        /// <param name="id">
        /// The ID of the list to get.
        /// </param>
        /// <returns>
        /// The list.
        /// </returns>
        public List GetListByID(Guid id)
        {
            var list = getterClientContext.Web.Lists.GetById(id);
            getterClientContext.Load(list);
            if (GetterFunctionExecute())
                return list;
            else return null;
        }

        /// <summary>
        /// Hides or unhides the specified list.
        /// </summary>
        /// <param name="listName">
        /// Name of the list to be hidden or unhidden.
        /// </param>
        /// <param name="hide">
        /// True to hide the list, False to show the list.
        /// </param>
        public void HideOrUnhideTheList(string listName, bool hide)
        {
            // Like the other "General" methods, this only queues the change. Nothing is sent until
            // Execute().
            clientContexts["General"] = clientContext;

            var list = clientContext.Web.Lists.GetByTitle(listName);
            list.Hidden = hide;
            list.Update();
        }

        /// <summary>
        /// Deletes the specified list.
        /// </summary>
        /// <param name="listName">
        /// Name of the list to be deleted.
        /// </param>
        public void DeleteList(string listName)
        {
            clientContexts["General"] = clientContext;

            var list = clientContext.Web.Lists.GetByTitle(listName);
            list.DeleteObject();
        }

        /// <summary>
        /// Creates a new column in the specified list
        /// </summary>
        /// <param name="listName">
        /// Name of the list.
        /// </param>
        /// <param name="fieldElements">
        /// Properties of field to be created.
        /// </param>
        /// <param name="addToDefaultView">
        /// Whether to add the column to defalt view. Default value is true.
        /// </param>
        public void CreateColumn(string listName, FieldElements fieldElements, bool addToDefaultView = true)
        {
            clientContexts["General"] = clientContext;

            // The column is defined as a field XML element built from fieldElements.
            string fieldXmlString = "<Field " + FieldElements.ConvertToFieldString(fieldElements) + "></Field>";
            var list = clientContext.Web.Lists.GetByTitle(listName);
            // AddFieldOptions.DefaultValue applies the server's default handling for the new
            // field.
            var field = list.Fields.AddFieldAsXml(fieldXmlString, addToDefaultView, AddFieldOptions.DefaultValue);
        }

        /// <summary>
        /// Updates the fields in the default view based on the specified parameters.
        /// </summary>
        /// <param name="listName">
        /// The name of the list.
        /// </param>
        /// <param name="fieldName">
        /// The name of the field to be updated.
        /// </param>
        /// <param name="toAdd">
        /// Whether to add the field in view or not.
        /// </param>
        public void AddOrRemoveColumnInDefaultView(string listName, string fieldName, bool toAdd)
        {
            var clientContext = spoClientContext.GetSiteClientContext(siteUrl);
            var list = clientContext.Web.Lists.GetByTitle(listName);
            var views = list.Views;
            clientContext.Load(views);
            // Views are fetched first so the default view can be found. Only the first default
            // view is changed.
            if (ExecuteClientContext(clientContext))
            {
                foreach (var view in views)
                {
                    if (view.DefaultView)
                    {
                        if (toAdd) view.ViewFields.Add(fieldName);
                        else view.ViewFields.Remove(fieldName);

                        view.Update();
                        break;
                    }
                }
                // The pending view update is queued on this context and runs in its own branch of
                // Execute().
                clientContexts["AddOrRemoveColumnInDefaultView"] = clientContext;
            }
        }

        /// <summary>
        /// Renames a column in specified list.
        /// </summary>
        /// <param name="listName">
        /// The name of the list.
        /// </param>
        /// <param name="oldColumnName">
        /// Old name of the column.
        /// </param>
        /// <param name="newColumnName">
        /// New name of the column.
        /// </param>
        public void RenameColumn(string listName, string oldColumnName, string newColumnName)
        {
            clientContexts["General"] = clientContext;

            var list = clientContext.Web.Lists.GetByTitle(listName);
            // Looks up the column by internal name or title, so either name works for the old
            // name.
            var field = list.Fields.GetByInternalNameOrTitle(oldColumnName);
            field.Title = newColumnName;
            field.Update();
        }

        /// <summary>
        /// Updates the specified column to required or optional based on parameter.
        /// </summary>
        /// <param name="listName">
        /// The name of the list.
        /// </param>
        /// <param name="columnName">
        /// The name of the column to be updated.
        /// </param>
        /// <param name="required">
        /// True to set the column as required, False to set as optional.
        /// </param>
        public void AddOrRemoveRequiredInColumn(string listName, string columnName, bool required)
        {
            clientContexts["General"] = clientContext;

            var list = clientContext.Web.Lists.GetByTitle(listName);
            var field = list.Fields.GetByInternalNameOrTitle(columnName);
            field.Required = required;
            field.Update();
        }

        /// <summary>
        /// Deletes the specified column from specified list.
        /// </summary>
        /// <param name="listName">
        /// The name of the list.
        /// </param>
        /// <param name="columnName">
        /// The name of the column to be deleted.
        /// </param>
        public void DeleteColumn(string listName, string columnName)
        {
            clientContexts["General"] = clientContext;

            var list = clientContext.Web.Lists.GetByTitle(listName);
            var field = list.Fields.GetByInternalNameOrTitle(columnName);
            field.DeleteObject();
        }

        /// <summary>
        /// Gets the specified column from specified list.
        /// </summary>
        /// <param name="listName">
        /// The name of the list.
        /// </param>
        /// <param name="columnName">
        /// The name of the column.
        /// </param>
        /// <returns>
        /// The column object with specified name in list.
        /// </returns>
        public Field GetColumn(string listName, string columnName)
        {
            var list = getterClientContext.Web.Lists.GetByTitle(listName);
            // Looks up by title only, unlike the edit methods, so an internal name that differs
            // from the title is not found.
            var field = list.Fields.GetByTitle(columnName);
            getterClientContext.Load(field);
            if (GetterFunctionExecute())
                return field;
            else return null;
        }

        /// <summary>
        /// Determines whether or not the column exists in list.
        /// </summary>
        /// <param name="listName">
        /// The name of the list.
        /// </param>
        /// <param name="columnName">
        /// The name of the column to be validated.
        /// </param>
        /// <returns>
        /// True if the column exists in list, else False.
        /// </returns>
        public bool IsColumnExist(string listName, string columnName)
        {
            // Any failed lookup, not only a missing column, counts as not existing.
            return GetColumn(listName, columnName) != null;
        }

        /// <summary>
        /// Gets all items inside a SharePoint List.
        /// </summary>
        /// <param name="listName">
        /// The name of the list.
        /// </param>
        /// <returns>
        /// Items from the list.
        /// </returns>
        public ListItemCollection GetAllListItemsFromDefaultView(string listName)
        {
            var list = getterClientContext.Web.Lists.GetByTitle(listName);
            var view = list.DefaultView;
            getterClientContext.Load(view);
            if (GetterFunctionExecute())
            {
                // The default view's XML is used as the CAML query, so its filters and row limit
                // also apply here.
                var items = GetListItemUsingQuery(listName, view.ListViewXml);
                return items;
            }
            else return null;
        }

        /// <summary>
        /// Gets all items inside a SharePoint List.
        /// </summary>
        /// <param name="listName">
        /// The name of the list.
        /// </param>
        /// <returns>
        /// Items from the list.
        /// </returns>
        public ListItemCollection GetListItemUsingQuery(string listName, string query)
        {
            var list = getterClientContext.Web.Lists.GetByTitle(listName);

            var camlQuery = new CamlQuery();
            camlQuery.ViewXml = query;

            var items = list.GetItems(camlQuery);

            getterClientContext.Load(items);
            if (GetterFunctionExecute())
                return items;
            else return null;
        }

        /// <summary>
        /// Writes column names of the list to the log.
        /// </summary>
        /// <param name="listName">
        /// Name of the list.
        /// </param>
        public void PrintAllColumnNames(string listName)
        {
            var list = getterClientContext.Web.Lists.GetByTitle(listName);
            var fields = list.Fields;
            getterClientContext.Load(fields);
            if (GetterFunctionExecute())
            {
                foreach (var field in fields)
                    Log.Info($"Title: {field.Title}, InternalName: {field.InternalName}, TypeAsString: {field.TypeAsString}.");
            }
        }

        /// <summary>
        /// Creates a new item in specified list.
        /// </summary>
        /// <param name="listName">
        /// The name of the list.
        /// </param>
        /// <param name="items">
        /// A dictionary of items to be created in the format of Key-Value pair.
        /// <para>Eg. Name-Sample, Age-100</para>
        /// </param>
        public void CreateListItem(string listName, Dictionary<string, object> items)
        {
            CreateOrUpdateListItem(listName, items);
        }

        /// <summary>
        /// Updates the existing item in list based on provided ID.
        /// </summary>
        /// <param name="listName">
        /// The name of the list.
        /// </param>
        /// <param name="items">
        /// A dictionary of items to be updated in the format of Key-Value pair.
        /// <para>Eg. Name-Sample, Age-100</para>
        /// </param>
        /// <param name="itemId">
        /// The ID of the item to be updated.
        /// </param>
        public void UpdateListItem(string listName, Dictionary<string, object> items, int itemId = 0)
        {
            CreateOrUpdateListItem(listName, items, itemId);
        }

        /// <summary>
        /// Creates a new item in list or updates the existing item based on the provided IDs.
        /// </summary>
        /// <param name="listName">
        /// The name of the list
        /// </param>
        /// <param name="items">
        /// A dictionary of items to be created in the format of Key-Value pair.
        /// <para>Eg. Name-Sample, Age-100</para>
        /// </param>
        /// <param name="itemId">
        /// The ID of an existing item to be updated.
        /// <para>Leave blank or provide 0 to create a new item, else update an existing item.</para>
        /// </param>
        public void CreateOrUpdateListItem(string listName, Dictionary<string, object> items, int itemId = 0)
        {
            clientContexts["General"] = clientContext;

            ListItem listItem;
            var itemCreateInfo = new ListItemCreationInformation();
            var list = clientContext.Web.Lists.GetByTitle(listName);
            // An itemId of 0 creates a new item. Any other value edits the existing item with that
            // id.
            if (itemId == 0)
                listItem = list.AddItem(itemCreateInfo);
            else
                listItem = list.GetItemById(itemId);

            // Keys are field names. A value assigned twice keeps the last one.
            foreach (var item in items)
                listItem[item.Key] = item.Value;

            listItem.Update();
        }

        /// <summary>
        /// Delete a list item.
        /// </summary>
        /// <param name="listName">
        /// The name of the list.
        /// </param>
        /// <param name="itemId">
        /// The ID of the item to be deleted.
        /// </param>
        public void DeleteListItem(string listName, int itemId)
        {
            clientContexts["General"] = clientContext;

            var list = clientContext.Web.Lists.GetByTitle(listName);
            var listItem = list.GetItemById(itemId);
            listItem.DeleteObject();
        }

        /// <summary>
        /// Executes on client context aka getter function queries used for retrieving info.
        /// </summary>
        /// <returns>
        /// True if managed successfully, else false.
        /// </returns>
        public bool GetterFunctionExecute()
        {
            // Read failures are logged and returned as false, so callers get null instead of an
            // exception.
            try
            {
                return ExecuteClientContext(getterClientContext);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Getter query failed for site {siteUrl}", true);
                return false;
            }
        }

        /// <summary>
        /// Executes queries pertaining to the respective actions in the object.
        /// </summary>
        /// <returns>
        /// True on successsful execution, else False.
        /// </returns>
        public bool Execute()
        {
            bool isManaged = true;
            // Each key runs once. A second call that queues under the same key replaces the
            // earlier entry, so only the last value is applied, while actionSequenceIdLink keeps
            // an id for every call. "General" is the shared key for edits batched on
            // clientContext.
            foreach (var action in clientContexts.Keys)
            {
                bool isSecretMembersAdded = false;
                try
                {
                    // When management mode is off for an action's sequence ids, nothing is sent
                    // and that action is neither marked successful nor failed, but the overall
                    // result becomes false.
                    if (actionSequenceIdLink.ContainsKey(action) && Office365.Mgmt.Utils.GeneralHelpers.IsManagementModeEnabled(tenantId, actionSequenceIdLink[action]) == false)
                    {
                        isManaged = false;
                        continue;
                    }

                    if (action == "RestoreList")
                    {
                        if (clientContexts[action] == null)
                            throw new Exception($"The list {libraryName} was not found in the recycle bin of the site {siteUrl}");
                        ExecuteClientContext((ClientContext)clientContexts[action]);
                    }
                    else if (action == "AddOrRemoveColumnInDefaultView")
                    {
                        ExecuteClientContext((ClientContext)clientContexts[action]);
                    }
                    else if (action == "CreateFileRequestLink")
                    {
                        var arguments = (List<object>)clientContexts[action];
                        // The list id comes from targetObject, so this path needs an instance
                        // built with a library name and a successful Get().
                        var response = HttpClientUtil.Post<Dictionary<string, object>>($"{siteUrl}/_api/web/Lists('{targetObject.Id}')/GetItemById('{arguments[0]}')/ShareLink",
                            tenantId,
                            arguments[1],
                            null,
                            null,
                            false,
                            new Dictionary<string, object>
                            {
                                { "Authorization", $"Bearer {ServiceApplicationInfoCache.FetchAccessTokenByCert(tenantId, $"https://{spoClientContext.HostName}.sharepoint.com/.default", false)}" },
                                { "Accept", "application/json" }
                            },
                            true);

                        // The created link's URL becomes the step's output value.
                        ManagementTaskContext.GetCurrentContext()?.setOutputValue(((response["sharingLinkInfo"] as JObject)["Url"])?.ToString(), outputParams);
                    }
                    else if (action == "AddSecretMemberToList")
                    {
                        isSecretMembersAdded = true;
                        var clientContext = spoClientContext.GetSiteClientContext(siteUrl);
                        var attributes = (List<object>)clientContexts[action];
                        var secretMembers = (List<string>)attributes[1];
                        var list = clientContext.Web.GetListByTitle(libraryName);

                        // Members are sent one request at a time, so one failure does not stop the
                        // others. The index lines up with actionSequenceIdLink[action] because
                        // each queued member added exactly one sequence id, in the same order.
                        for (int index = 0; index < secretMembers.Count; index++)
                        {
                            try
                            {
                                var roleDefinition = new RoleDefinitionBindingCollection(clientContext);
                                // attributes[0] was already mapped to "Full Control" when it was
                                // queued, so this comparison finds nothing left to map.
                                roleDefinition.Add(clientContext.Web.RoleDefinitions.GetByName((string)(attributes[0] == "FullControl" ? "Full Control" : attributes[0])));
                                list.RoleAssignments.Add(clientContext.Web.EnsureUser(secretMembers[index]), roleDefinition);
                                clientContext.ExecuteQuery();
                                ManagementTaskContext.GetCurrentContext().UpdateSuccess(new List<string>() { actionSequenceIdLink[action][index] });
                            }
                            catch (Exception e)
                            {
                                isManaged = false;
                                ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string>() { actionSequenceIdLink[action][index] },
                                 e.Message);
                            }
                        }
                    }
                    else if (action == "RemoveSecretMemberFromList")
                    {
                        isSecretMembersAdded = true;
                        var clientContext = spoClientContext.GetSiteClientContext(siteUrl);
                        var list = clientContext.Web.GetListByTitle(libraryName);
                        var secretMembers = (List<string>)clientContexts[action];

                        for (int index = 0; index < secretMembers.Count; index++)
                        {
                            try
                            {
                                list.RoleAssignments.GetByPrincipal(clientContext.Web.EnsureUser(secretMembers[index])).DeleteObject();
                                clientContext.ExecuteQuery();
                                ManagementTaskContext.GetCurrentContext().UpdateSuccess(new List<string>() { actionSequenceIdLink[action][index] });
                            }
                            catch (Exception e)
                            {
                                isManaged = false;
                                ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string>() { actionSequenceIdLink[action][index] },
                                 e.Message);
                            }
                        }
                    }
                    else if (clientContexts[action] is Action action1)
                    {
                        // Queued Actions set properties on objectToUpdate, which was taken from
                        // clientContext. The ExecuteQuery call that follows sends them, along with
                        // anything else still pending on that context, such as "General" edits
                        // that have not run yet.
                        action1.Invoke();
                        clientContext.ExecuteQuery();
                    }
                    else
                    {
                        ExecuteClientContext((ClientContext)clientContexts[action]);
                    }

                    // The secret-member branches report success and failure per member, so the
                    // whole-action success report is skipped for them.
                    if (!isSecretMembersAdded)
                        ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(actionSequenceIdLink[action]);
                }
                catch (Exception e)
                {
                    executionErrorMessage = e.Message;
                    // Without a current task context, the error is reported against an empty id
                    // list.
                    Office365.Mgmt.Utils.GeneralHelpers.UpdateExectutionError(e, ManagementTaskContext.GetCurrentContext() != null ? actionSequenceIdLink[action] : new List<string>(), "csom");
                    isManaged = false;
                }

            }
            return isManaged;
        }

        /// <summary>
        /// Runs the batch. Failures surface as exceptions, never as false. The context is not
        /// disposed: clientContext, getterClientContext and the contexts kept for Execute() take
        /// further loads, writes and executes after a batch.
        /// </summary>
        private bool ExecuteClientContext(ClientContext clientContext)
        {
            clientContext.ExecuteQuery();
            return true;
        }

    }
}
