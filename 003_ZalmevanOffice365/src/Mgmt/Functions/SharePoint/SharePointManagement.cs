/*
 * Manages one SharePoint Online site collection for a tenant: it reads the site and its properties
 * and stages changes to sharing, storage, hubs, domains, version history, permission levels and
 * group membership. Most action methods follow one pattern. They link the action in
 * actionSequenceIdLink, then record before and after values through
 * ManagementTaskContext.AddChangeInfo, taking the before values from targetSiteProperties or
 * targetObject, which Get fills. They then store a pending item in clientContexts under an
 * operation key. That item may be a ClientContext with queued requests, an Action closure over
 * siteProperties or tenant, a helper management object, or null when the change does not apply. A
 * few methods first run a query at once to read current state, and the site-scoped methods need a
 * site URL, because site, siteProperties and siteUrl are only set when Initialize receives one.
 */
using System.Data;
using System.Reflection;
using Zalmevan.Common;
using Zalmevan.Configurations;
using Zalmevan.Office365.Mgmt.ManagementObjects;
using Zalmevan.Office365.Mgmt.Utils;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Zalmevan.Office365.Operations;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Zalmevan.Office365.Mgmt.Functions.SharePoint.Helper;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Utils;
using Microsoft.Identity.Client;
using Microsoft.Online.SharePoint.TenantManagement;
using NPOI.Util;
using NPOI.Util.Collections;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http.Headers;
using RoleDefinitionCreationInformation = Microsoft.SharePoint.Client.RoleDefinitionCreationInformation;
using GeneralHelpers = Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using Zalmevan.Office365.Mgmt.ManagementEnums;
using Zalmevan.Office365.SharePoint.Util;

namespace Zalmevan.Office365.Mgmt.Functions.SharePoint
{
    public partial class SharePointManagement : IManagementFunction<Site>
    {
        /// <summary>
        /// Tenant identifier passed to every context, Graph client and helper object this class
        /// creates.
        /// </summary>
        public int tenantId;
        public string siteUrl;
        public string action;
        /// <summary>
        /// Tenant-admin context that tenant and siteProperties are bound to, so the stored closures
        /// that write through them queue their requests here.
        /// </summary>
        public ClientContext clientContext;
        /// <summary>
        /// Second tenant-admin context used only by GetSite and GetSiteProperties, so executing a
        /// read there does not send requests already pending on clientContext.
        /// </summary>
        public ClientContext getterClientContext;

        public Tenant tenant;
        /// <summary>
        /// Site object for siteUrl, requested but not loaded in Initialize; the permission-level
        /// and feature closures use it later, and it stays null when no site URL was given.
        /// </summary>
        public Site site;
        /// <summary>
        /// Source of fresh tenant and site contexts; several methods take their own context from it
        /// so their requests are held apart from clientContext.
        /// </summary>
        public SPOClientContext spoClientContext;
        
        public O365GroupManagement groupMgmt;
        public SiteLevelGroupManagement siteGroupMgmt;

        /// <summary>
        /// Pending work keyed by operation name, or by operation plus group title for the root-site
        /// group actions. Values are of mixed types: ClientContext, Action, group or site helper
        /// objects, SiteRename, a privacy string, a user list, or null for a change that does not
        /// apply. A later call with the same key overwrites the entry or, for some actions, extends
        /// it.
        /// </summary>
        private Dictionary<string, object> clientContexts;
        /// <summary>
        /// Per-operation sequence ids filled by GeneralHelpers.FormActionSequenceIdLink, which each
        /// action method calls so its work item can be tied to the current task step.
        /// </summary>
        private Dictionary<string, List<string>> actionSequenceIdLink;

        public Site objectToUpdate { get; set; }
        /// <summary>
        /// Properties handle for siteUrl obtained in Initialize; the stored closures write new
        /// values to it and call Update, so it is the write target and not a source of current
        /// values.
        /// </summary>
        public SiteProperties siteProperties {get;set;}
        /// <summary>
        /// Loaded current properties, set by Get and used as the before side of change info;
        /// several methods read its members directly, so Get must run before them.
        /// </summary>
        public SiteProperties targetSiteProperties { get; set; }
        /// <summary>
        /// Site loaded by Get; a non-empty GroupId selects the group-backed paths that go through
        /// Microsoft Graph.
        /// </summary>
        public Site targetObject { get; set; }
        public bool isObjectToBeAdded { get; set; }
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }
        public Dictionary<string, string> outputParams { get; set; }
        
        public Microsoft.Graph.GraphServiceClient graphClient;

        #region Constructors
        /// <summary>
        /// All four constructors reduce to Initialize; the TenantMgmt overloads use only its
        /// tenantId.
        /// </summary>
        public SharePointManagement(int tenantId)
        {
            Initialize(tenantId);
        }

        public SharePointManagement(int tenantId, string siteUrl)
        {
            Initialize(tenantId, siteUrl);
        }
        
        public SharePointManagement(TenantMgmt tenantInfo)
        {
            Initialize(tenantInfo.tenantId);
        }

        public SharePointManagement(TenantMgmt tenantInfo, string siteUrl)
        {
            Initialize(tenantInfo.tenantId, siteUrl);
        }

        /// <summary>
        /// Builds the shared state: two independent tenant contexts, a Tenant on the writing one,
        /// empty pending-work maps and a Graph client. With a siteUrl it also requests the Site and
        /// SiteProperties objects, which are only bound to clientContext here and not loaded.
        /// </summary>
        private void Initialize(int tenantId, string siteUrl=null)
        {
            this.tenantId = tenantId;
            this.spoClientContext = new SPOClientContext(tenantId);
            this.clientContext = spoClientContext.GetTenantClientContext();
            this.getterClientContext = spoClientContext.GetTenantClientContext();
            this.tenant = new Tenant(clientContext);
            clientContexts = new Dictionary<string, object>();
            actionSequenceIdLink = new Dictionary<string, List<string>>();
            this.graphClient = Zalmevan.Office365.Util.MicrosoftGraphUtil.ConnectDirectory(tenantId);

            if (siteUrl != null)
            {
                this.siteUrl = siteUrl;
                this.site = tenant.GetSiteByUrl(siteUrl);
                this.siteProperties = tenant.GetSitePropertiesByUrl(siteUrl, true);
            }
        }
        #endregion
        
        #region UpdateActionCaller

        /// <summary>
        /// Routes one property key to its update method, unboxing the value to that method's
        /// parameter type. Keys are compared with lowercased constants, so callers must pass
        /// lowercase keys. A key matching none of the six branches is ignored without error, and a
        /// value boxed as a different type throws InvalidCastException at the cast.
        /// </summary>
        private void UpdateActionCaller(string key, object value)
        {
            if (key == "O365.SpoSiteProperties:SharingCapability".ToLower()) 
                UpdateExternalSharingSettings((int)value);
            else if (key == "O365.SpoSiteProperties:DefaultSharingLinkType".ToLower()) 
                UpdateDefaultSharingLinkType((int)value);
            else if (key == "O365.SpoSiteProperties:DefaultLinkPermission".ToLower()) 
                UpdateDefaultLinkPermission((int)value);
            else if (key == "O365.SpoSiteProperties:DisableCompanyWideSharingLinks".ToLower()) 
                UpdateCompanyWideSharingLink((CompanyWideSharingLinksPolicy)value);
            else if (key == "O365.SpoSite:LockState".ToLower()) 
                UpdateSiteLockState((SiteLockState)value);
            else if (key == "O365.SpoSiteProperties:DenyAddAndCustomizePages".ToLower()) 
                UpdateCustomScriptsStatus((DenyAddAndCustomizePagesStatus)value);


        }

        #endregion

        /// <summary>
        /// A single entry runs under the current task step. With several entries, each gets its own
        /// sub-sequence so every property's change info is recorded separately, and the parent
        /// step's message is then rewritten to point at them. A null or empty map records an
        /// empty-input step instead.
        /// </summary>
        public void UpdateSiteCollectionProperties(Dictionary<string, object> toUpdate)
        {
            if (!toUpdate.IsNullOrEmpty())
            {
                if (toUpdate.Count <= 1)
                {
                    UpdateActionCaller(toUpdate.FirstOrDefault().Key, toUpdate.FirstOrDefault().Value);
                }
                else
                {
                    // Parent ids are captured before NewSubSequence moves the context on; the
                    // casts require a current task context to exist.
                    int parentSeqId = (int)ManagementTaskContext.GetCurrentContext()?.sequenceId;
                    int parentSubSeqId = (int)ManagementTaskContext.GetCurrentContext()?.subSequenceId;
                    foreach (var entry in toUpdate)
                    {
                        // Opened before UpdateActionCaller so that the called method's sequence
                        // link and change info attach to the new sub-step.
                        ManagementTaskContext.GetCurrentContext().NewSubSequence();
                        UpdateActionCaller(entry.Key, entry.Value);
                    }

                    // The message uses the title from targetSiteProperties when Get loaded it, and
                    // the raw URL otherwise.
                    ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(parentSeqId,parentSubSeqId,
                      $"Updated properties for the site collection {targetSiteProperties?.Title ?? siteUrl}. See below for more information.");
                }
            }
            else
            {
                Zalmevan.Office365.Mgmt.Utils.GeneralHelpers.UpdateEmptyProperties(OfficeConst.O365EmptyInputParameters.UpdateSiteCollectionEmptyProperties,
                    $"No input values were provided to update the properties of the site collection '{targetObject?.Url ?? siteUrl}'",actionSequenceIdLink);
            }
        }

        /// <summary>
        /// Without retry, one attempt is made. With retry there are up to three attempts, each
        /// failed one followed by a 30-second sleep, so the worst case blocks about 90 seconds
        /// before returning Guid.Empty.
        /// </summary>
        public Guid GetSpoSiteGuid(bool withRetry=false)
        {
            // The Site is requested fresh from tenant, so the id belongs to siteUrl as it is
            // currently set.
            Site getSite = tenant.GetSiteByUrl(this.siteUrl);
            var retries = 3;
            do
            {
                clientContext.Load(getSite);
                clientContexts[OfficeConst.O365Ops.General] = clientContext;
                if (Execute())
                    return getSite.Id;
                if (!withRetry)
                    break;
                retries--;
                Thread.Sleep(30000);

            } while (retries != 0);

            return Guid.Empty;
        }

        public void CreateSiteCollection(string title, string url, SharePointSiteTemplate template, string owner)
        {
            // Group-backed sites are not created through CSOM; a Graph group object is built, and
            // that unsent object is the only work item stored under CreateGroupSite.
            if (template is SharePointSiteTemplate.TeamSiteWithO365Group)
            {
                action = OfficeConst.O365Ops.CreateGroupSite;
                var group = new Microsoft.Graph.Models.Group();
                group.AdditionalData = new Dictionary<string, object>();
                // Looks the owner up in Graph, blocking on .Result, so the group can bind the
                // owner by directory id.
                group.AdditionalData["owners@odata.bind"] = new List<string>()
                    { "https://graph.microsoft.com/v1.0/users/" + graphClient.Users[owner].GetAsync().Result.Id };
                group.DisplayName = title;
                group.MailEnabled = true;
                group.MailNickname = url.Trim('/').Split('/').Last();
                group.SecurityEnabled = false;
                group.GroupTypes = new List<string>() { "Unified" };
                clientContexts[action] = group;

            }
            else
            {
                action = OfficeConst.O365Ops.General;
                clientContexts[action] = clientContext;
                // Other templates go through the tenant admin API. CreateSite only queues the
                // request on clientContext, which is stored under General, so no site exists until
                // that context is executed.
                var siteCreationProp = new SiteCreationProperties();
                siteCreationProp.Url = url;
                siteCreationProp.Title = title;
                siteCreationProp.Owner = owner;
                siteCreationProp.Template = SpoTemplateHelper.GetSiteTemplateIDByTemplateName(template);
                SpoOperation operation = tenant.CreateSite(siteCreationProp);
            }
                
                // Runs for both branches after the work item is stored, so change info and the
                // output URL are recorded before creation has been sent.
                GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:Title".ToLower(),null,title);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:Url".ToLower(),null,url);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:Template".ToLower(),null,template);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:Owner".ToLower(),null,owner);
                
                // The requested URL becomes the task's output value through outputParams.
                ManagementTaskContext.GetCurrentContext()?.setOutputValue(url,outputParams);


        }

        public void CreateSpoSite(string title, SharePointSiteTemplate template, string owner)
        {
            string teamSiteNameBeginning= System.Text.RegularExpressions.Regex.Replace(title.Replace(" ", "_"), "[^a-zA-Z0-9_]", string.Empty);

            string siteUrl = GetAvailableSiteAddress("https://" + this.spoClientContext.HostName + ".sharepoint.com/sites/" + teamSiteNameBeginning);
            CreateSiteCollection(title, siteUrl, template, owner);
        }

        /// <summary>
        /// Returns the first candidate for which IsSiteAvailableByContextChange returns false. The
        /// first candidate is the URL unchanged; later ones append '_' and a random number from 1
        /// to 1000, e.g. '.../sites/Sales_Ops_417'. Suffixes may repeat, and the loop has no upper
        /// bound, so it keeps probing while every candidate reports true.
        /// </summary>
        public string GetAvailableSiteAddress(string siteUrl)
        {
            var spo = new SiteLevelSharePointManagement(tenantId);
            var random = new Random();
            int i = 0;
            while (true)
            {
                var tmp = i == 0 ? siteUrl : siteUrl + "_" + random.Next(1, 1001);
                if (!spo.IsSiteAvailableByContextChange(tmp))
                {
                    return siteUrl = tmp;
                }
                i++;
            }
        }

        /// <summary>
        /// Group-backed sites store a null item under DeleteGroupSite, where the key alone marks
        /// the request. Plain sites store a closure whose RemoveSite call queues on clientContext
        /// only when the closure is invoked.
        /// </summary>
        public void DeleteSpoSite()
        {
            if (targetObject is { GroupId: var groupId } && groupId != Guid.Empty)
            {
                action = OfficeConst.O365Ops.DeleteGroupSite;
                clientContexts[action] = null;
            }
            else
            {
                action = OfficeConst.O365Ops.DeleteSpoSite;
                
                clientContexts[action] = (Action)(() => {
                SpoOperation operation = tenant.RemoveSite(this.siteUrl);
            });
            }
            
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
        }

        /// <summary>
        /// Uses its own tenant context, so the restore request is queued separately and stored
        /// under RestoreSite; it is not sent here.
        /// </summary>
        public void RestoreDeletedSite()
        {
            GeneralHelpers.FormActionSequenceIdLink(OfficeConst.O365Ops.RestoreSite, actionSequenceIdLink);
            var loclClientContext = spoClientContext.GetTenantClientContext();
            var localTenant = new Tenant(loclClientContext);
            SpoOperation operation = localTenant.RestoreDeletedSite(this.siteUrl);
            clientContexts[OfficeConst.O365Ops.RestoreSite] = loclClientContext;
            
        }

        /// <summary>
        /// Same shape as RestoreDeletedSite: RemoveDeletedSite for the URL is queued on a separate
        /// context under its own key.
        /// </summary>
        public void DeleteSiteFromRecyclebin()
        {
            GeneralHelpers.FormActionSequenceIdLink(OfficeConst.O365Ops.DeleteSiteFromRecyclebin, actionSequenceIdLink);
            var loclClientContext = spoClientContext.GetTenantClientContext();
            var localTenant = new Tenant(loclClientContext);
            SpoOperation operation = localTenant.RemoveDeletedSite(this.siteUrl);
            clientContexts[OfficeConst.O365Ops.DeleteSiteFromRecyclebin] = loclClientContext;

        }
        
        /// <summary>
        /// Records old and new privacy and stores the requested enum name as a string under
        /// UpdatePrivacy.
        /// </summary>
        public void UpdatePrivacy(GroupSitePrivacy sitePrivacy)
        {
            GeneralHelpers.FormActionSequenceIdLink(OfficeConst.O365Ops.UpdatePrivacy, actionSequenceIdLink);
            object previousSitePrivacy = null;
            // Previous privacy is known only for group-backed sites. Graph visibility is fetched
            // with just that field selected and parsed case-sensitively into GroupSitePrivacy; a
            // site without a group, or a value that does not parse, leaves it null.
            if(targetObject is {GroupId: var groupId} && groupId != Guid.Empty)
            {
                var group=graphClient.Groups[targetObject.GroupId.ToString()].GetAsync(querySelector => {
                    querySelector.QueryParameters.Select = new []{ "visibility" };
                }).Result;
                Enum.TryParse(typeof(GroupSitePrivacy), group.Visibility, out previousSitePrivacy);
            }
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:Privacy".ToLower(), previousSitePrivacy, sitePrivacy);
            clientContexts[OfficeConst.O365Ops.UpdatePrivacy] = sitePrivacy.ToString();
            
        }
        

        #region Group Management

        /// <summary>
        /// Additions accumulate on one O365GroupManagement stored under the action key, so repeated
        /// calls in one run extend the same batch instead of replacing it. Sites without a group
        /// store null.
        /// </summary>
        public void AddGroupMembers(List<string> members)
        {
            action = OfficeConst.O365Ops.AddGroupMembers;
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            if (targetObject is { GroupId: var groupId } && groupId != Guid.Empty)
            {
                if (clientContexts.ContainsKey(action))
                    groupMgmt = (O365GroupManagement)clientContexts[action];
                else groupMgmt = new O365GroupManagement(tenantId, targetObject.GroupId.ToString());

                groupMgmt.AddMembership((members),"members", "o365.sposite:memberslist");
                clientContexts[action]= groupMgmt;
            }

            else
                clientContexts[action] = null;
        }

        /// <summary>
        /// Mirror of AddGroupMembers using RemoveMembership; it reuses the instance under the
        /// RemoveGroupMembers key, not the one holding additions.
        /// </summary>
        public void RemoveGroupMembers(List<string> members)
        {
            action = OfficeConst.O365Ops.RemoveGroupMembers;
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            if (targetObject is { GroupId: var groupId } && groupId != Guid.Empty)
            {
                if (clientContexts.ContainsKey(action))
                    groupMgmt = (O365GroupManagement)clientContexts[action];
                else 
                     groupMgmt = new O365GroupManagement(tenantId, targetObject.GroupId.ToString());
                
                groupMgmt.RemoveMembership((members), "o365.sposite:memberslist",  OfficeConst.O365Ops.RemoveMember, "members");
                clientContexts[action]= groupMgmt;
            }
            else
                clientContexts[action] = null;
        }

        /// <summary>
        /// Same accumulation as AddGroupMembers, kept separately under AddGroupOwners.
        /// </summary>
        public void AddGroupOwners(List<string> owners)
        {
            action = OfficeConst.O365Ops.AddGroupOwners;
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            if (targetObject is { GroupId: var groupId } && groupId != Guid.Empty)
            {
                if(clientContexts.ContainsKey(action))
                    groupMgmt = (O365GroupManagement)clientContexts[action];
                else
                    groupMgmt = new O365GroupManagement(tenantId, targetObject.GroupId.ToString());
                
                groupMgmt.AddMembership((owners),"owners", "o365.sposite:ownerslist");
                clientContexts[action] = groupMgmt;
            }
            else
                clientContexts[action] = null;
            
        }

        /// <summary>
        /// Removal counterpart of AddGroupOwners under its own key.
        /// </summary>
        public void RemoveGroupOwners(List<string> owners)
        {
            action = OfficeConst.O365Ops.RemoveGroupOwners;
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            if (targetObject is { GroupId: var groupId } && groupId != Guid.Empty)
            {
                if (clientContexts.ContainsKey(action))
                    groupMgmt = (O365GroupManagement)clientContexts[action];
                else
                    groupMgmt = new O365GroupManagement(tenantId, targetObject.GroupId.ToString());
                groupMgmt.RemoveMembership((owners),"o365.sposite:ownerslist", OfficeConst.O365Ops.RemoveOwner, "owners");
                clientContexts[action] = groupMgmt;
            }
            else
                clientContexts[action] = null;
        }

        #endregion

        #region Object Security Management

        /// <summary>
        /// The permission mask is written through the non-public High and Low properties of
        /// BasePermissions by reflection. Selected input bits are moved from the site and list
        /// masks into the high word, and the remaining bits are ORed into the low word. The Add is
        /// deferred to a closure on site.RootWeb, so site must be set.
        /// </summary>
        public void CreateCustomPermissionLevel(string name, string description, long sitePermission, long listPermission, long personalPermission)
        {
            action = OfficeConst.O365Ops.CreateCustomPermissionLevel;
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            uint high = 0x0;
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:Name".ToLower(), null, name);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:Description".ToLower(), null, description);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:SitePermssionLevelList".ToLower(), null, sitePermission);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:ListPermssionLevelList".ToLower(), null, listPermission);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:PersonalPermssionLevelList".ToLower(), null, personalPermission);
            RoleDefinitionCreationInformation role = new RoleDefinitionCreationInformation();
            role.BasePermissions = new BasePermissions();
            role.Name = name;
            role.Description = description;
            Type basePermissionType = typeof(BasePermissions);
            PropertyInfo higherPermissionPropInfo = basePermissionType.GetProperty("High", BindingFlags.NonPublic | BindingFlags.Instance);
            PropertyInfo lowerPermissionPropInfo = basePermissionType.GetProperty("Low", BindingFlags.NonPublic | BindingFlags.Instance);

            // Example: sitePermission 0x51 (bits 0, 4 and 6) builds high 0x40000050 (bit 30 from
            // bit 0, 64 from bit 6, 16 from bit 4) and leaves 0 for the low word. Each moved bit
            // is cleared so it is not also ORed into Low.
            if ((sitePermission & 1) == 1)
            {
                high = high | (1 << 30);
                sitePermission = sitePermission & ~1;
            }

            if ((sitePermission & (1 << 6)) == (1 << 6))
            {
                high = high | 64;
                sitePermission = sitePermission & ~(1 << 6);
            }

            if ((sitePermission & (1 << 5)) == (1 << 5))
            {
                high = high | 32;
                sitePermission = sitePermission & ~(1 << 5);
            }

            if ((sitePermission & (1 << 4)) == (1 << 4))
            {
                high = high | 16;
                sitePermission = sitePermission & ~(1 << 4);
            }

            // Bit 8 keeps its position but moves from the low word to the high word.
            if ((sitePermission & (1 << 8)) == (1 << 8))
            {
                high = high | (1 << 8);
                sitePermission = sitePermission & ~(1 << 8);
            }

            // Only bit 9 of listPermission is remapped, to bit 7 of high; e.g. listPermission
            // 0x200 adds 0x80 to high and becomes 0.
            if ((listPermission & (1 << 9)) == (1 << 9))
            {
                high = high | (1 << 7);
                listPermission = listPermission & ~(1 << 9);
            }

            higherPermissionPropInfo.SetValue(role.BasePermissions, high);
            // The three masks are ORed and cast to uint, so any bits above 31 in the long inputs
            // are dropped by the cast.
            lowerPermissionPropInfo.SetValue(role.BasePermissions, (uint)(sitePermission | listPermission | personalPermission));
            // The role is added only when the stored closure runs.
            clientContexts[action] = (Action)(() => { site.RootWeb.RoleDefinitions.Add(role); });
        }

        /// <summary>
        /// Deletion is deferred to a closure that looks the role up by name on site.RootWeb.
        /// </summary>
        public void RemoveCustomPermissionLevel(string name)
        {
            action = OfficeConst.O365Ops.RemoveCustomPermissionLevel;
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:Name".ToLower(), null, name);
            clientContexts[action] = (Action)(() => site.RootWeb.RoleDefinitions.GetByName(name).DeleteObject());
        }

        /// <summary>
        /// Reads the feature with the given id at once on a separate context: a null server object
        /// means the feature is not active, so !ServerObjectIsNull is the old value. Adding or
        /// removing it is deferred to a closure on site.Features.
        /// </summary>
        public void UpdateLimitedAccessUserPermissionLockdownMode(bool lockdownMode)
        {
            action = OfficeConst.O365Ops.UpdateLimitedAccessUserPermissionLockdownMode;
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            var clientContext = spoClientContext.GetTenantClientContext();
            var tenant = new Tenant(clientContext);
            var featureSite = tenant.GetSiteByUrl(siteUrl);
            var loginNamePolicyFeature = featureSite.Features.GetById(new Guid("7c637b23-06c4-472d-9a9a-7c175762c5c4"));
            clientContext.Load(loginNamePolicyFeature);
            clientContext.ExecuteQuery();
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:LimitedAccessUserPermissionMode".ToLower(),
                !loginNamePolicyFeature.ServerObjectIsNull, lockdownMode);
            clientContexts[action] = (Action)(() =>
            {
                if(lockdownMode)
                    site.Features.Add(new Guid("7c637b23-06c4-472d-9a9a-7c175762c5c4"), false,
                        FeatureDefinitionScope.None);
                else
                    site.Features.Remove(new Guid("7c637b23-06c4-472d-9a9a-7c175762c5c4"), false);
            });
        }

        /// <summary>
        /// One user records one step. With several users, each gets a sub-step with its own
        /// sequence link and change info, and the parent message is rewritten afterwards. Users
        /// from repeated calls are appended to one list under the action key; the first call stores
        /// a ToList copy, so later AddRange calls leave the caller's list untouched.
        /// </summary>
        public void BlockDownloadForUsers(List<string> users)
        {
            action = OfficeConst.O365Ops.BlockDownloadForUsers;
            if (users.Count <= 1)
            {
                GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:Members".ToLower(), null,
                    users.ToJsonString());
            }
            else
            {
                // Parent ids must be read before the first NewSubSequence, and the casts require a
                // current task context.
                int parentSeqId = (int)ManagementTaskContext.GetCurrentContext()?.sequenceId;
                int parentSubSeqId = (int)ManagementTaskContext.GetCurrentContext()?.subSequenceId;

                foreach (var user in users)
                {
                    ManagementTaskContext.GetCurrentContext().NewSubSequence();
                    GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:Members".ToLower(),null, new List<string>{user}.ToJsonString());
                }
              
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(parentSeqId,
                    parentSubSeqId,
                    $"Blocked Download Access for Users in site {siteUrl}. See below for more information.");
            }

            if(clientContexts.ContainsKey(action))
                ((List<string>)clientContexts[action]).AddRange(users);
            else
                clientContexts[action] = users.ToList();
        }

        #endregion

        #region Share Management

        /// <summary>
        /// The old value is the loaded SharingCapability as an int, or null when
        /// targetSiteProperties is not loaded. The closure casts the raw int to SharingCapabilities
        /// on siteProperties and queues Update.
        /// </summary>
        public void UpdateExternalSharingSettings(int sharingCapability)
        {
            action = OfficeConst.O365Ops.UpdateExternalSharingSettings;
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSiteProperties:SharingCapability".ToLower(), targetSiteProperties?.SharingCapability is null ? null : (int?)targetSiteProperties?.SharingCapability, sharingCapability);
            clientContexts[action] = (Action)(() =>
            {
                siteProperties.SharingCapability = (SharingCapabilities)sharingCapability;
                siteProperties.Update();
            });
        }

        /// <summary>
        /// Value 4 is handled as the separate boolean 'link to existing access' rather than as a
        /// SharingLinkType. Other values clear that flag and set the type, e.g. 2 sets
        /// DefaultLinkToExistingAccess false and DefaultSharingLinkType to (SharingLinkType)2. The
        /// old value is encoded the same way, so 4 is reported whenever the flag is on.
        /// </summary>
        public void UpdateDefaultSharingLinkType(int defaultLinkType)
        {
            action = OfficeConst.O365Ops.UpdateDefaultSharingLinkType;
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSiteProperties:DefaultSharingLinkType".ToLower(),
                targetSiteProperties.DefaultLinkToExistingAccess ? 4 : (int)targetSiteProperties.DefaultSharingLinkType, defaultLinkType);
            clientContexts[action] = (Action)(() =>
            {
                if (defaultLinkType == 4)
                    siteProperties.DefaultLinkToExistingAccess = true;
                else
                {
                    siteProperties.DefaultLinkToExistingAccess = false;
                    siteProperties.DefaultSharingLinkType = (SharingLinkType)defaultLinkType;
                }

                siteProperties.Update();
            });
        }

        /// <summary>
        /// The old value is cast to int straight from targetSiteProperties, so loaded properties
        /// are needed; the closure writes the raw int as SharingPermissionType.
        /// </summary>
        public void UpdateDefaultLinkPermission(int deafultLinkPermission)
        {
            action = OfficeConst.O365Ops.UpdateDefaultLinkPermission;
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSiteProperties:DefaultLinkPermission".ToLower()
                ,(int)targetSiteProperties?.DefaultLinkPermission, deafultLinkPermission);
            clientContexts[action] = (Action)(() =>
            {
                siteProperties.DefaultLinkPermission = (SharingPermissionType)deafultLinkPermission;
                siteProperties.Update();
            });
        }
        
        

        public void UpdateAnonymousLinkExpirationInDays(bool overrideTenant, int expireDays)
        {
            action = OfficeConst.O365Ops.UpdateAnonymousLinkExpirationInDays;
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSiteProperties:OverrideTenantAnonymousLinkExpirationPolicy".ToLower(),targetSiteProperties.AnonymousLinkExpirationInDays, expireDays);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSiteProperties:RequireAnonymousLinksExpireInDays".ToLower(),targetSiteProperties.AnonymousLinkExpirationInDays, expireDays);
            
            // The override flag and the day count are written together and sent in one Update.
            clientContexts[action] = (Action)(() =>
            {
                siteProperties.OverrideTenantAnonymousLinkExpirationPolicy = overrideTenant;
                siteProperties.AnonymousLinkExpirationInDays = expireDays;
                siteProperties.Update();
            });
        }

        /// <summary>
        /// Reads tenant admin settings over REST with a bearer token from
        /// ServiceApplicationInfoCache. With automatic quota on, a null item is stored and nothing
        /// changes; if the read fails, the error is logged and the quota is set as if it were
        /// manual. Only supplied limits are set, on a fresh context stored under
        /// SiteStorageConfiguration.
        /// </summary>
        public void UpdateSiteStorageConfiguration(long? storageBytes, long? warningBytes)
        {
            GeneralHelpers.FormActionSequenceIdLink(OfficeConst.O365Ops.SiteStorageConfiguration, actionSequenceIdLink);
            SPOTenantAdminSettings spoTenantAdminSettings = null;
            try
            {
                spoTenantAdminSettings = HttpClientUtil.Get<SPOTenantAdminSettings>(spoClientContext.AdminSiteUrl + "_api/TenantAdminSettings/", tenantId, false,
                    new Dictionary<string, object>
                    {
                        { "Authorization", "Bearer " + ServiceApplicationInfoCache.FetchAccessTokenByCert(tenantId, spoClientContext.AdminSiteFullScope) },
                        { "Accept", "application/json" }
                    }, true);
            }
            catch (Exception ex)
            {
                Zalmevan.Common.Utils.Log.Exception(ex);
            }
          
            
            if(spoTenantAdminSettings is not null && spoTenantAdminSettings.AutoQuotaEnabled.Value)
                clientContexts[OfficeConst.O365Ops.SiteStorageConfiguration] = null;
            else
            {
                ClientContext clientContext = spoClientContext.GetTenantClientContext();
                Tenant tenant = new Tenant(clientContext);
                SiteProperties siteProperties = tenant.GetSitePropertiesByUrl(this.siteUrl, false);

                if(storageBytes.HasValue){
                    // Bytes become whole megabytes by integer division, e.g. 5368709120 gives 5120
                    // and 1572864 gives 1.
                    siteProperties.StorageMaximumLevel = storageBytes.GetValueOrDefault() / (1024 * 1024);
                    // The old value is scaled back by 1048576 so both sides of the change info are
                    // in bytes.
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSiteProperties:StorageMaximumLevel".ToLower(), targetSiteProperties?.StorageMaximumLevel * 1048576, storageBytes);
                    }
                if(warningBytes.HasValue){
                    siteProperties.StorageWarningLevel = warningBytes.GetValueOrDefault() / (1024 * 1024);
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSiteProperties:StorageWarningLevel".ToLower(), targetSiteProperties?.StorageWarningLevel * 1048576, warningBytes);
                    }
                
                siteProperties.Update();
                clientContexts[OfficeConst.O365Ops.SiteStorageConfiguration] = clientContext;
            }
        }

        /// <summary>
        /// An input of -1 is normalized to 0 before being recorded or applied, and the old value
        /// gets the same treatment. Enabling is queued only when the tenant, read at once, allows
        /// ExternalUserAndGuestSharing with folder anonymous links of type Edit; otherwise a null
        /// item is stored. Disabling always proceeds.
        /// </summary>
        public void UpdateFileRequestFromAnyOneForSite(bool accessType, int days)
        {
            if(days==-1)
                days=0;
            GeneralHelpers.FormActionSequenceIdLink(OfficeConst.O365Ops.FileRequestFromAnyOneForSite, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSiteProperties:RequestFilesLinkEnabled".ToLower(), targetSiteProperties?.RequestFilesLinkEnabled , accessType);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSiteProperties:RequestFilesLinkExpirationInDays".ToLower(), targetSiteProperties?.RequestFilesLinkExpirationInDays is -1 ? 0 : targetSiteProperties?.RequestFilesLinkExpirationInDays, days);
            ClientContext clientContext = spoClientContext.GetTenantClientContext();
            Tenant tenant = new Tenant(clientContext);
            // Only the two tenant fields the check needs are loaded.
            clientContext.Load(tenant, t => t.SharingCapability, t => t.FolderAnonymousLinkType);
            clientContext.ExecuteQuery();
            if (accessType && (tenant.SharingCapability != SharingCapabilities.ExternalUserAndGuestSharing ||
                tenant.FolderAnonymousLinkType != AnonymousLinkType.Edit))
            {
                clientContexts[OfficeConst.O365Ops.FileRequestFromAnyOneForSite] = null;
            }
            else
            {
                // Properties are changed on this method's own context rather than on
                // siteProperties, and that context is stored as the work item.
                SiteProperties siteProperties = tenant.GetSitePropertiesByUrl(siteUrl, true);
                siteProperties.RequestFilesLinkEnabled = accessType;
                siteProperties.RequestFilesLinkExpirationInDays = days;
                siteProperties.Update();
                clientContexts[OfficeConst.O365Ops.FileRequestFromAnyOneForSite] = clientContext;
            }
        }

        public void UpdateCompanyWideSharingLink(CompanyWideSharingLinksPolicy value)
        {
            action = OfficeConst.O365Ops.UpdateCompanyWideSharingLink;
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSiteProperties:DisableCompanyWideSharingLinks".ToLower(),targetSiteProperties?.DisableCompanyWideSharingLinks, value);
            clientContexts[action] = (Action)(() =>
            {
                siteProperties.DisableCompanyWideSharingLinks = value;
                siteProperties.Update();
            });
        }

        /// <summary>
        /// LockState is a string on SiteProperties, so the old value is parsed back into
        /// SiteLockState (null if it does not parse) and the new value is written as the enum name.
        /// </summary>
        public void UpdateSiteLockState(SiteLockState lockState)
        {
            action= OfficeConst.O365Ops.UpdateSiteLockState;
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            object previousSiteLockState=null;
            Enum.TryParse(typeof(SiteLockState), targetSiteProperties?.LockState, out previousSiteLockState);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:LockState".ToLower(), previousSiteLockState, lockState);
            clientContexts[action] = (Action)(() =>
            {
                siteProperties.LockState = lockState.ToString();
                siteProperties.Update();
            });
        }

        /// <summary>
        /// The old 'no expiry' value is derived as ExternalUserExpirationInDays == 0. With
        /// autoExpire true the closure sets the days to 0; with false it leaves the day count alone
        /// and writes only the override flag.
        /// </summary>
        public void UpdateGuestUserAutoExpireSetting(bool tenantOverride, bool autoExpire)
        {
            action = OfficeConst.O365Ops.UpdateGuestUserAutoExpireSetting;
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSiteProperties:OverrideTenantExternalUserExpirationPolicy".ToLower(), targetSiteProperties?.OverrideTenantExternalUserExpirationPolicy, tenantOverride);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSiteProperties:ExternalUserNoExpiry".ToLower(), targetSiteProperties.ExternalUserExpirationInDays == 0 ? true : false, autoExpire);
            clientContexts[action] = (Action)(() =>
            {
                siteProperties.OverrideTenantExternalUserExpirationPolicy = tenantOverride;
                if(autoExpire)
                    siteProperties.ExternalUserExpirationInDays = 0;
                siteProperties.Update();
            });
        }

        public void UpdateGuestUserExpirationDays(bool tenantOverride, int days)
        {
            action = OfficeConst.O365Ops.UpdateGuestUserExpirationDays;
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSiteProperties:OverrideTenantExternalUserExpirationPolicy".ToLower(),targetSiteProperties?.OverrideTenantExternalUserExpirationPolicy, tenantOverride);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSiteProperties:ExternalUserExpirationInDays".ToLower(),targetSiteProperties?.ExternalUserExpirationInDays, days);
            clientContexts[action] = (Action)(() =>
            {
                siteProperties.OverrideTenantExternalUserExpirationPolicy = tenantOverride;
                siteProperties.ExternalUserExpirationInDays = days;
                siteProperties.Update();
            });
        }
        public void UpdateCustomScriptsStatus(DenyAddAndCustomizePagesStatus status)
        {
            action = OfficeConst.O365Ops.UpdateCustomScriptsStatus;
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSiteProperties:DenyAddAndCustomizePages".ToLower(), targetSiteProperties?.DenyAddAndCustomizePages, status);
            clientContexts[action] = (Action)(() =>
            {
                siteProperties.DenyAddAndCustomizePages = status;
                siteProperties.Update();
            });
            
        }

        /// <summary>
        /// The parameter shadows the siteUrl field: the target is the new URL, while the source
        /// comes from targetSiteProperties.Url, so Get must have run. The rename is stored as an
        /// unsent SiteRename under UpdateUrl.
        /// </summary>
        public void UpdateSiteUrl(string siteUrl)
        {
            GeneralHelpers.FormActionSequenceIdLink(OfficeConst.O365Ops.UpdateUrl, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:Url".ToLower(), targetSiteProperties?.Url, siteUrl);
            SiteRename siterename = new SiteRename();
            siterename.SourceUrl = targetSiteProperties.Url;
            siterename.TargetUrl = siteUrl;
            clientContexts[OfficeConst.O365Ops.UpdateUrl] = siterename;
        }

        /// <summary>
        /// Registering and unregistering both run through tenant for the current siteUrl when the
        /// closure is invoked.
        /// </summary>
        public void RegisterSiteAsHubSite(bool status)
        {
            action = OfficeConst.O365Ops.RegisterSiteAsHubSite;
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSiteProperties:RegisterAsHubSite".ToLower(), targetSiteProperties?.IsHubSite, status);
            clientContexts[action] = (Action)(() =>
            {
                if(status)
                    tenant.RegisterHubSite(siteUrl);
                else
                    tenant.UnregisterHubSite(siteUrl);
            });
        }

        /// <summary>
        /// Disconnecting ignores hubsiteId, though the id is still recorded as the new parent hub
        /// in change info.
        /// </summary>
        public void AssociateWithExistingHubsite(bool associate, Guid hubsiteId)
        {
            action = OfficeConst.O365Ops.AssociateWithExistingHubsite;
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSiteProperties:RegisterAsHubSite".ToLower(), targetSiteProperties?.IsHubSite, associate);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:ParentHubSiteId".ToLower(), targetSiteProperties?.HubSiteId, hubsiteId);
            clientContexts[action] = (Action)(() =>
            {
                if(associate)
                    tenant.ConnectSiteToHubSiteById(siteUrl, hubsiteId);
                else
                    tenant.DisconnectSiteFromHubSite(siteUrl);
            });
        }

        /// <summary>
        /// Only hub sites change. Their hub properties are loaded at once on a fresh context, and
        /// each key is mapped to a HubSiteProperties property name. The current value is read
        /// through a cached property descriptor for change info, then replaced. Sites that are not
        /// hubs, or not loaded, store a null item, and an empty map records an empty-input step.
        /// </summary>
        public void UpdateHubSiteSettings(Dictionary<string, object> toUpdate)
        {
            if (!toUpdate.IsNullOrEmpty())
            {
                GeneralHelpers.FormActionSequenceIdLink(OfficeConst.O365Ops.UpdateHubSiteSettings, actionSequenceIdLink);
                if(targetSiteProperties is not null && targetSiteProperties.IsHubSite)
                {
                    var clientContext = spoClientContext.GetTenantClientContext();
                    var tenant = new Tenant(clientContext);
                    var hubSiteProperties = tenant.GetHubSitePropertiesByUrl(siteUrl);
                    clientContext.Load(hubSiteProperties);
                    clientContext.ExecuteQuery();
                    var propertyDescriptorCollection = PropertyDescriptorCollectionCache.Get(typeof(HubSiteProperties));
                    foreach (var entry in toUpdate)
                    {
                        try
                        {
                            string propertyName = ManagementObjectManager.GetPropertyName<HubSiteProperties>(entry.Key);
                            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(entry.Key, propertyDescriptorCollection[propertyName].GetValue(hubSiteProperties), entry.Value);
                            propertyDescriptorCollection[propertyName].SetValue(hubSiteProperties, entry.Value);
                            // Update is queued after each property; the queued updates go out
                            // together when the stored context is executed.
                            hubSiteProperties.Update();
                        }
                        catch (Exception ex)
                        {
                            // A failing entry, such as an unknown key or a value of the wrong
                            // type, is logged with its key and value while the remaining entries
                            // continue.
                            Zalmevan.Common.Utils.Log.Exception(ex, $"{entry.Key} {entry.Value}");
                        }
                    }

                    clientContexts[OfficeConst.O365Ops.UpdateHubSiteSettings] = clientContext;

                }
                else
                     clientContexts[OfficeConst.O365Ops.UpdateHubSiteSettings] = null;
            }
            else
            {
                Zalmevan.Office365.Mgmt.Utils.GeneralHelpers.UpdateEmptyProperties(OfficeConst.O365EmptyInputParameters.UpdateHubSiteEmptyProperties,
                    $"No input values were provided to update the properties of the hub site'{targetObject?.Url ?? siteUrl}'",actionSequenceIdLink);
            }
        }

        public void ArchiveSite()
        {
            action = OfficeConst.O365Ops.ArchiveSite;
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            // Archiving is deferred to a closure calling ArchiveSiteByUrl for siteUrl.
            clientContexts[action] = (Action)(() =>
            {
                SpoOperation operation = tenant.ArchiveSiteByUrl(this.siteUrl);
            });
        }

        public void UnArchiveSite()
        {
            action = OfficeConst.O365Ops.UnArchiveSite;
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            // Unarchiving is deferred the same way through UnarchiveSiteByUrl.
            clientContexts[action] = (Action)(() =>
            {
                SpoOperation operation = tenant.UnarchiveSiteByUrl(this.siteUrl);
            });
        }

        /// <summary>
        /// Appends to the existing allowed list with a comma, e.g. 'a.com' plus 'b.com' gives
        /// 'a.com,b.com', and switches the mode to AllowList. Nothing is deduplicated, so a domain
        /// already listed appears twice.
        /// </summary>
        public void AddAllowedDomainsForSite(string domains)
        {
            action = OfficeConst.O365Ops.AddAllowedDomainsForSite;
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            if (targetSiteProperties.SharingAllowedDomainList.IsNotNullOrNonEmpty())
            {
                domains = targetSiteProperties.SharingAllowedDomainList + "," + domains;
            }
            clientContexts[action] = (Action)(() =>
            {
                siteProperties.SharingAllowedDomainList = domains;
                siteProperties.SharingDomainRestrictionMode = SharingDomainRestrictionModes.AllowList;
                siteProperties.Update();
            });
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSiteProperties:DomainRestrictionMode".ToLower(), targetSiteProperties?.SharingDomainRestrictionMode, SharingDomainRestrictionModes.AllowList);
            DomainActionChangeInfoSetter(domains);
        }
        
        /// <summary>
        /// Blocked-list counterpart of AddAllowedDomainsForSite: the same comma join, with the mode
        /// set to BlockList.
        /// </summary>
        public void AddBlockedDomainsForSite(string domains)
        {
            action = OfficeConst.O365Ops.AddBlockedDomainsForSite;
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            if (targetSiteProperties.SharingBlockedDomainList.IsNotNullOrNonEmpty())
            {
                domains = targetSiteProperties.SharingBlockedDomainList + "," + domains;
            }
            clientContexts[action] = (Action)(() =>
            {
                siteProperties.SharingBlockedDomainList = domains;
                siteProperties.SharingDomainRestrictionMode = SharingDomainRestrictionModes.BlockList;
                siteProperties.Update();
            });
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSiteProperties:DomainRestrictionMode".ToLower(), targetSiteProperties?.SharingDomainRestrictionMode, SharingDomainRestrictionModes.BlockList);
            DomainActionChangeInfoSetter(domains);
        }
        /// <summary>
        /// Replaces the list for the chosen mode rather than appending; null domains become an
        /// empty string, which clears that list. For a mode other than AllowList or BlockList, only
        /// the mode is written and both lists stay as they are.
        /// </summary>
        public void UpdateAllowedOrBlockedDomainsForSite(SharingDomainRestrictionModes restrict, string domains = null)
        {
            action = OfficeConst.O365Ops.UpdateAllowedOrBlockedDomainsForSite;
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSiteProperties:DomainRestrictionMode".ToLower(), targetSiteProperties?.SharingDomainRestrictionMode, restrict);
            domains = domains ?? string.Empty;
            clientContexts[action] = (Action)(() =>
            {
                siteProperties.SharingDomainRestrictionMode = restrict;
                if (restrict == SharingDomainRestrictionModes.AllowList)
                    siteProperties.SharingAllowedDomainList = domains;
                else if (restrict == SharingDomainRestrictionModes.BlockList)
                    siteProperties.SharingBlockedDomainList = domains;
                siteProperties.Update();
            });
            DomainActionChangeInfoSetter(domains);

        }

        /// <summary>
        /// Takes the old list matching the site's current restriction mode so the before value is
        /// comparable, with both sides lowercased; under any other mode the old side is null.
        /// </summary>
        private void DomainActionChangeInfoSetter(string domains)
        {
            if (targetSiteProperties?.SharingDomainRestrictionMode == SharingDomainRestrictionModes.AllowList)
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSiteProperties:Domains".ToLower(), targetSiteProperties?.SharingAllowedDomainList?.ToLower(), domains?.ToLower());
            else if (targetSiteProperties?.SharingDomainRestrictionMode == SharingDomainRestrictionModes.BlockList)
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSiteProperties:Domains".ToLower(), targetSiteProperties?.SharingBlockedDomainList?.ToLower(), domains?.ToLower());
            else
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSiteProperties:Domains".ToLower(), null, domains?.ToLower());

        }
        #endregion
        
        #region Root Site Management

        /// <summary>
        /// Resolves the group title from groupType at once (a site query), records it as context
        /// data, and queues the users on the SiteLevelGroupManagement kept under 'action|title'.
        /// </summary>
        public void AddUserToSiteGroupInRootSite(int groupType, List<string> users)
        {
            action = OfficeConst.O365Ops.AddUserToSiteGroupInRootSite;
            var groupTitle = GetDefaultGroupNameByType(groupType);
            ManagementTaskContext.GetCurrentContext()?.AddContextData(new Dictionary<string, object>()
                { { "O365.SpoSite:Group.Title".ToLower(), groupTitle } });
            // One SiteLevelGroupManagement is reused across calls for this action and group, so
            // each group collects only its own users.
            string groupKey = action + "|" + groupTitle;
            if(clientContexts.ContainsKey(groupKey))
                siteGroupMgmt=(SiteLevelGroupManagement)clientContexts[groupKey];
            else 
                siteGroupMgmt = new SiteLevelGroupManagement(tenantId, siteUrl, groupTitle);
            siteGroupMgmt.AddUserToSiteGroup(users);
            clientContexts[groupKey] = siteGroupMgmt;
            
        }
        /// <summary>
        /// Removal counterpart with its own key, so additions and removals for one group are held
        /// by different instances.
        /// </summary>
        public void RemoveUserFromSiteGroupInRootSite(int groupType, List<string> users)
        {
            action = OfficeConst.O365Ops.RemoveUserFromSiteGroupInRootSite;
            var groupTitle = GetDefaultGroupNameByType(groupType);
            ManagementTaskContext.GetCurrentContext()?.AddContextData(new Dictionary<string, object>()
                { { "O365.SpoSite:Group.Title".ToLower(), groupTitle } });
            string groupKey = action + "|" + groupTitle;
            if (clientContexts.ContainsKey(groupKey))
                siteGroupMgmt=(SiteLevelGroupManagement)clientContexts[groupKey];
            else 
                 siteGroupMgmt = new SiteLevelGroupManagement(tenantId, siteUrl, groupTitle);
            siteGroupMgmt.RemoveUserFromSiteGroup(users);
            clientContexts[groupKey] = siteGroupMgmt;
        }
        /// <summary>
        /// Delegates to a SiteLevelSharePointManagement built from this instance and stores that
        /// helper as the work item.
        /// </summary>
        public void UpdateSiteSharingPermissionForRootSite(int permission)
        {
            GeneralHelpers.FormActionSequenceIdLink(OfficeConst.O365Ops.SiteSharingPermission, actionSequenceIdLink);
            var siteLevelSharepointMgmt = new SiteLevelSharePointManagement(this);
            siteLevelSharepointMgmt.UpdateSiteSharingPermission(permission);
            clientContexts[OfficeConst.O365Ops.SiteSharingPermission] = siteLevelSharepointMgmt;
        }

        /// <summary>
        /// Checks the site at once on a separate context. RemoveSite is queued and the context
        /// stored only when the template name contains 'REDIRECTSITE'; any other site stores null
        /// and is left alone.
        /// </summary>
        public void DeleteRedirectSite()
        {
            GeneralHelpers.FormActionSequenceIdLink(OfficeConst.O365Ops.DeleteRedirectSite, actionSequenceIdLink);
            var loclClientContext = spoClientContext.GetTenantClientContext();
            var tenant_ = new Tenant(loclClientContext);
            SiteProperties siteProperties = tenant_.GetSitePropertiesByUrl(siteUrl, true);
            loclClientContext.Load(siteProperties);
            loclClientContext.ExecuteQuery();
            if(siteProperties.Template.Contains("REDIRECTSITE"))
            {
                tenant_.RemoveSite(siteUrl);
                clientContexts[OfficeConst.O365Ops.DeleteRedirectSite] = loclClientContext;
            }
            else
                clientContexts[OfficeConst.O365Ops.DeleteRedirectSite] = null;
        }
        
        /// <summary>
        /// Sets the version policy applied to new libraries on the site. Current limits are read
        /// right away, with missing or non-positive values falling back to 500 versions and 30
        /// days. Requested values are then completed for the chosen mode and both sides recorded.
        /// The matching Set call is queued on a fresh context.
        /// </summary>
        public void UpdateVersionHistoryLimitForSite(VersionPolicyTrimMode versionType, int? majorversionLimit, int? limitDays)
        {
            GeneralHelpers.FormActionSequenceIdLink(OfficeConst.O365Ops.UpdateVersionHistoryLimitForSite, actionSequenceIdLink);
            ClientContext siteClientContext = spoClientContext.GetTenantClientContext();
            Tenant localTenant = new Tenant(siteClientContext);
            Site site = localTenant.GetSiteByUrl(siteUrl);
            SiteVersionPolicyManager siteVersionPolicyManager = site.VersionPolicyForNewLibrariesTemplate;
            VersionPolicyManager defaultVersionPolicies = siteVersionPolicyManager.VersionPolicies;
            siteClientContext.Load(siteVersionPolicyManager, v => v.MajorVersionLimit);
			siteClientContext.Load(defaultVersionPolicies, v => v.DefaultExpireAfterDays, v => v.DefaultTrimMode);
            siteClientContext.ExecuteQuery();
            VersionPolicyTrimMode defaultTrimMode = VersionPolicyTrimMode.AutoExpiration;
            // A read that throws leaves the fallback in place: AutoExpiration for the mode, 30 for
            // the days.
            try
            {
                defaultTrimMode = defaultVersionPolicies.DefaultTrimMode;
            }
            catch (Exception)
            {
            }
            var createNoOfVersions = siteVersionPolicyManager?.MajorVersionLimit ?? 500;
            createNoOfVersions = createNoOfVersions <= 0 ? 500 : createNoOfVersions;
            var expireAfterDays = 30;
            try
            {
                expireAfterDays = defaultVersionPolicies.DefaultExpireAfterDays;
            }
            catch(Exception)
            {
            }
            expireAfterDays = expireAfterDays <= 0 ? 30 : expireAfterDays;

            // Example: ExpireAfter with majorversionLimit null, limitDays 90 and a current limit
            // of 0 gives 500 versions and 90 days, so SetExpireAfter(500, 90) is queued.
            // AutoExpiration forces both requested values to 0, and NoExpiration forces the days
            // to 0 while keeping any given version count.
            if(versionType == VersionPolicyTrimMode.AutoExpiration)
            {
                limitDays = 0;
                majorversionLimit = 0;
            }
            else if(versionType == VersionPolicyTrimMode.NoExpiration)
            {
                limitDays = 0;
                majorversionLimit = majorversionLimit ?? createNoOfVersions;
            }
            else if(versionType == VersionPolicyTrimMode.ExpireAfter)
            {
                majorversionLimit = majorversionLimit ?? createNoOfVersions;
                limitDays = limitDays ?? expireAfterDays;
            }

            // Old values are reported in the same shape as new ones: under a current
            // AutoExpiration both are 0, and under NoExpiration the days are 0.
            if (defaultTrimMode == VersionPolicyTrimMode.AutoExpiration)
            {
                createNoOfVersions = 0;
                expireAfterDays = 0;
            }
            else if (defaultTrimMode == VersionPolicyTrimMode.NoExpiration)
                expireAfterDays = 0;

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:VersionHistoryLimit".ToLower(), defaultTrimMode, versionType);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:MajorVersionLimit".ToLower(), createNoOfVersions, majorversionLimit);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:ExpireVersionsAfterDays".ToLower(), expireAfterDays, limitDays);

            // Any mode other than NoExpiration or ExpireAfter falls through to SetAutoExpiration;
            // for those two modes, .Value has a value because both fields were filled above.
            if (versionType == VersionPolicyTrimMode.NoExpiration)
                siteVersionPolicyManager.SetNoExpiration(majorversionLimit.Value);
            else if (versionType == VersionPolicyTrimMode.ExpireAfter)
                siteVersionPolicyManager.SetExpireAfter(majorversionLimit.Value, limitDays.Value);
            else
                siteVersionPolicyManager.SetAutoExpiration();

            clientContexts[OfficeConst.O365Ops.UpdateVersionHistoryLimitForSite] = siteClientContext;
            
        }
        /// <summary>
        /// Only flags passed as non-null go into the update map, under lowercase keys, so
        /// unspecified settings stay unchanged. The group is loaded into its own helper first so
        /// the helper has a target. The helper is stored under the literal key 'UpdateSiteGroup'.
        /// </summary>
        public void UpdateSiteGroupInRootSite( int groupType, bool? allowMembersEditMemberShip=null, bool? allowReuestToJoin=null,  bool? autoAccept=null, bool? membersViewMembership=null)
        {
            var groupTitle = GetDefaultGroupNameByType(groupType);
            var siteLevelGroupManagement = new SiteLevelGroupManagement(tenantId, siteUrl, groupTitle);
            siteLevelGroupManagement.targetObject = siteLevelGroupManagement.Get();
            ManagementTaskContext.GetCurrentContext()?.AddContextData(new Dictionary<string,object>(){{"O365.SpoSite:Group.Title".ToLower(),groupTitle}});
            Dictionary<string, object> propertiesToBeUpdated = new Dictionary<string, object>();
            if (allowMembersEditMemberShip.HasValue)
                propertiesToBeUpdated["O365.SpoSite:Group.AllowMembersEditMembership".ToLower()] =
                    allowMembersEditMemberShip;
            if (allowReuestToJoin.HasValue)
                propertiesToBeUpdated["O365.SpoSite:Group.AllowRequestToJoinLeave".ToLower()] =
                    allowReuestToJoin;
            if (autoAccept.HasValue)
                propertiesToBeUpdated["O365.SpoSite:Group.AutoAcceptRequestToJoinLeave".ToLower()] =
                    autoAccept;
            if (membersViewMembership.HasValue)
                propertiesToBeUpdated["O365.SpoSite:Group.OnlyAllowMembersViewMembership".ToLower()] =
                    membersViewMembership;
            
            siteLevelGroupManagement.UpdateSiteGroup(propertiesToBeUpdated);
            clientContexts["UpdateSiteGroup"] = siteLevelGroupManagement;
        }
        /// <summary>
        /// A site-level helper for siteUrl stages the checkout change on every document library and
        /// is stored under UpdateCheckout.
        /// </summary>
        public void UpdateCheckoutForAllDocumentLibraryInRootSite(bool checkout)
        {
            GeneralHelpers.FormActionSequenceIdLink(OfficeConst.O365Ops.UpdateCheckout, actionSequenceIdLink);
            var sharepointMgmt = new SiteLevelSharePointManagement(tenantId, siteUrl);
            sharepointMgmt.UpdateCheckoutForAllDocumentLibrary(checkout);
            clientContexts[OfficeConst.O365Ops.UpdateCheckout] = sharepointMgmt;
        }
        #endregion

        /// <summary>
        /// Maps 0 to the web's owner group, 1 to its member group and any other value to its
        /// visitor group. It loads that group at once and returns its title, and records groupType
        /// as change info for every caller.
        /// </summary>
        public string GetDefaultGroupNameByType(int groupType)
        {
            var siteClientContext = spoClientContext.GetSiteClientContext(siteUrl);
            Group associatedGroup;
            if (groupType == 0)
                associatedGroup = siteClientContext.Web.AssociatedOwnerGroup;
            else if (groupType == 1)
                associatedGroup = siteClientContext.Web.AssociatedMemberGroup;
            else
                associatedGroup = siteClientContext.Web.AssociatedVisitorGroup;

            siteClientContext.Load(associatedGroup);
            siteClientContext.ExecuteQuery();
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:GroupType".ToLower(), null, groupType);
            return associatedGroup.Title;
        }
        
        /// <summary>
        /// Reads SharingCapability on a fresh context, which ExecuteClientContext disposes; on any
        /// error it logs and returns 1 as the fallback.
        /// </summary>
        public int GetExternalSharingSetting()
        {
            try
            {
                ClientContext clientContext = spoClientContext.GetTenantClientContext();
                var tenant = new Tenant(clientContext);
                var siteProperties = tenant.GetSitePropertiesByUrl(siteUrl, true);
                clientContext.Load(siteProperties);
                ExecuteClientContext(clientContext);
                return (int)siteProperties.SharingCapability;
            }
            catch (Exception ex)
            {
                Zalmevan.Common.Utils.Log.Exception(ex, "Error while getting External Sharing Setting for site - " + siteUrl);
                return 1;
            }

        }
        
        /// <summary>
        /// Same read pattern; returns -1 when the read fails.
        /// </summary>
        public int GetAnonymousLinkExpirationInDays()
        {
            try
            {
                ClientContext clientContext = spoClientContext.GetTenantClientContext();
                var tenant = new Tenant(clientContext);
                var siteProperties = tenant.GetSitePropertiesByUrl(siteUrl, true);
                clientContext.Load(siteProperties);
                ExecuteClientContext(clientContext);
                return siteProperties.AnonymousLinkExpirationInDays;
            }
            catch (Exception ex)
            {
                Zalmevan.Common.Utils.Log.Exception(ex, "Error while getting Anonymous Link Expiry Days for site - " + siteUrl);
                return -1;
            }

        }

        /// <summary>
        /// Returns false, not null, when the read fails, and the exception is not logged.
        /// </summary>
        public bool? GetOverrideTenantAnonymousLinkExpirationPolicy()
        {
            try{
                ClientContext clientContext = spoClientContext.GetTenantClientContext();
                var tenant = new Tenant(clientContext);
                var siteProperties = tenant.GetSitePropertiesByUrl(siteUrl, true);
                clientContext.Load(siteProperties);
                ExecuteClientContext(clientContext);
                return siteProperties.OverrideTenantAnonymousLinkExpirationPolicy;
            }
            catch(Exception)
            {
                return false;
            }
        }

        

        #region Get Functions

        /// <summary>
        /// Loads targetSiteProperties, then the site, and returns the site. GetSiteProperties
        /// handles its own errors, so a failed properties read leaves targetSiteProperties null
        /// while the site read still runs. Only an exception from GetSite is logged, reported as a
        /// failed execution status and turned into a null result.
        /// </summary>
        public Site Get()
        {
            var actionId = ManagementFunctionInfo.Get("SharePointManagement.Get").functionId;
            try
            {
                targetSiteProperties = GetSiteProperties();
                return GetSite(actionId);
            }
            catch (Exception ex)
            {
                Zalmevan.Common.Utils.Log.Exception(ex,"SiteUrl : "+siteUrl);
                Zalmevan.Office365.Mgmt.Utils.GeneralHelpers.updateCurrentExecutionStatus(false, actionId, ex, "csom");
                return null;
            }
        }

        /// <summary>
        /// Loads only the listed site fields on getterClientContext; other Site members stay
        /// unloaded and throw if read. Success is reported for actionId after the query.
        /// </summary>
        public Site GetSite(int actionId=0)
        {
            Tenant tenant = new Tenant(getterClientContext);
            Site site = tenant.GetSiteByUrl(siteUrl);
            getterClientContext.Load(site, s => s.GroupId, s => s.Id, s => s.ServerRelativeUrl, s => s.Url, s=>s.Owner, s=>s.Usage);
            getterClientContext.ExecuteQuery();
            Zalmevan.Office365.Mgmt.Utils.GeneralHelpers.updateCurrentExecutionStatus(true, actionId, null, "graphapi");
            return site;
        }

        /// <summary>
        /// Loads all properties with detail (the true argument) on getterClientContext, and logs
        /// and returns null on failure.
        /// </summary>
        public SiteProperties GetSiteProperties()
        {
            try{
            Tenant tenant = new Tenant(getterClientContext);
            var siteProperties = tenant.GetSitePropertiesByUrl(siteUrl, true);
            getterClientContext.Load(siteProperties);
            getterClientContext.ExecuteQuery();
            return siteProperties;
            }
            catch(Exception ex)
            {
                Zalmevan.Common.Utils.Log.Exception(ex, "SiteUrl : "+siteUrl);
                return null;
            }
        }

        /// <summary>
        /// Returns the group's members through a fresh helper, or null for a site without a group
        /// or before Get has set targetObject.
        /// </summary>
        public object GetO365GroupMembers()
        {
            if (targetObject is { GroupId: var groupId } && groupId != Guid.Empty)
            {
                var groupMgmt = new O365GroupManagement(tenantId, targetObject.GroupId.ToString());
                return groupMgmt.GetGroupMember();
            }
            return null;
        }
        /// <summary>
        /// Owner counterpart of GetO365GroupMembers, with the same null cases.
        /// </summary>
        public object GetO365GroupOwners()
        {
            if (targetObject is { GroupId: var groupId } && groupId != Guid.Empty)
            {
                var groupMgmt = new O365GroupManagement(tenantId, targetObject.GroupId.ToString());
                return groupMgmt.GetGroupOwner();
            }
            return null;
        }

        #endregion
        /// <summary>
        /// Sends the queued requests and disposes the context, so it cannot be reused. It returns
        /// true when ExecuteQuery does not throw; otherwise the exception propagates to the caller.
        /// </summary>
        public bool ExecuteClientContext(ClientContext clientContext)
        {
            clientContext.ExecuteQuery();
            clientContext.Dispose();
            return true;
        }
       
    }
}
