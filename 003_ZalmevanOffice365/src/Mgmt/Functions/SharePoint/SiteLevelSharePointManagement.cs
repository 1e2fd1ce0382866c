/*
 * Manages one SharePoint Online site through CSOM in two phases. First, the update methods record
 * change information on the current management task, form sequence ids in actionSequenceIdLink and
 * queue work in clientContexts. Later, Execute sends that work and reports the result for each
 * sequence id. Queued values can be closures, prepared client contexts, parameter lists, base64
 * strings or helper objects, and Execute chooses how to run each one from the part of its key
 * before the first '|'. Closures run against the shared clientContext, which Execute sends but
 * does not dispose, while dedicated contexts are sent and disposed through ExecuteClientContext.
 * Reads go through a separate getter context, and a static query returns owned sites from the
 * local database.
 */
using Zalmevan.Office365.Mgmt;
using Zalmevan.Office365.Mgmt.Functions.SharePoint.Helper;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Microsoft.Identity.Client;
using Microsoft.SharePoint.ApplicationPages.ClientPickerQuery;
using Microsoft.SharePoint.Client;
using ActionExecutionStatus = Zalmevan.ProductCore.Essentials.Mgmt.Enum.ActionExecutionStatus;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.SharePoint.PersistentObjects;
using Microsoft.Online.SharePoint.TenantAdministration;
using NHibernate;
using NHibernate.Criterion;
using System.Net;
using System.Text.RegularExpressions;
using Group = Microsoft.SharePoint.Client.Group;
using NHibernate.Util;
using Zalmevan.ProductCore.Utils;
using Zalmevan.Common.Utils;
using FileInfo = Zalmevan.ProductCore.Utils.FileInfo;
using Zalmevan.Office365.SharePoint.Util;

namespace Zalmevan.Office365.Mgmt.Functions.SharePoint
{
    public partial class SiteLevelSharePointManagement : IManagementFunction<Web>
    {
        public Web objectToUpdate { get; set; }
        /// <summary>
        /// Web as it was before the change. Its loaded properties supply the old values in change
        /// records, and UpdateSiteName, UpdateSiteTheme and UpdateAccessRequestSettings branch on
        /// it or read it directly. It therefore needs the properties Getsite loads, ParentWeb
        /// included.
        /// </summary>
        public Web targetObject { get; set; }

        public bool isObjectToBeAdded { get; set; }

        public Dictionary<string, object> propertiesToBeUpdated { get; set; }
        /// <summary>
        /// Output map handed to the task context when CreateSubSite publishes the URL of the new
        /// subsite.
        /// </summary>
        public Dictionary<string, string> outputParams { get; set; }

        /// <summary>
        /// Message of the last exception caught in Execute; it stays empty if no queued entry
        /// throws.
        /// </summary>
        public string executionErrorMessage = string.Empty;
        /// <summary>
        /// Context that queued closures act on and that Execute sends after each closure without
        /// disposing it, so several actions can share it. IsSiteAvailableByContextChange and
        /// GetWebIdByContextChange replace it with a context for the URL they probe.
        /// </summary>
        public ClientContext clientContext;
        /// <summary>
        /// Second context for the same site, used for reads in Getsite so they do not mix with
        /// queued writes; GetterFunctionExecute sends and then disposes it.
        /// </summary>
        public ClientContext getterClientContext;
        /// <summary>
        /// Name of the most recent action queued; most methods also use it as their clientContexts
        /// key.
        /// </summary>
        public string action;
        /// <summary>
        /// Group helper from the latest default-group call; the same object is stored in
        /// clientContexts under its group key.
        /// </summary>
        public SiteLevelGroupManagement siteGroupMgmt;
        /// <summary>
        /// Web of the clientContext created in Initialize. Closures capture this field, and it
        /// keeps pointing at that context even after clientContext is replaced.
        /// </summary>
        public Web web;

        /// <summary>
        /// Queued work per action key, run by Execute. The value type depends on the key: an
        /// Action, a List&lt;object&gt; of Actions or parameters, a ClientContext, a base64 string,
        /// a SiteLevelGroupManagement or a FunctionManager.
        /// </summary>
        private Dictionary<string, object> clientContexts;
        /// <summary>
        /// Per action key, the task sequence ids formed by FormActionSequenceIdLink. Batched cases
        /// in Execute index this list at the same position as the queued item, so each queued user
        /// or member needs exactly one id, formed in the same order.
        /// </summary>
        private Dictionary<string, List<string>> actionSequenceIdLink;

        /// <summary>
        /// Binds to a site by tenant id and URL; all three full constructors go through Initialize.
        /// </summary>
        public SiteLevelSharePointManagement(int tenantId, string siteUrl)
        {
            Initialize(tenantId, siteUrl);
        }

        public SiteLevelSharePointManagement(TenantMgmt tenantInfo, string siteUrl)
        {
            Initialize(tenantInfo.tenantId, siteUrl);
        }

        public SiteLevelSharePointManagement(SharePointManagement sharePointManagement)
        {
            Initialize(sharePointManagement.tenantId, sharePointManagement.siteUrl);
        }

        /// <summary>
        /// Builds one SPOClientContext for the tenant and opens two independent contexts for the
        /// same site, one for queued writes and one for Getsite reads. It also creates empty
        /// queues, so every queue method depends on this having run.
        /// </summary>
        private void Initialize(int tenantId, string siteUrl)
        {
            this.tenantId = tenantId;
            this.siteUrl = siteUrl;
            spoClientContext = new SPOClientContext(tenantId);
            clientContext = spoClientContext.GetSiteClientContext(siteUrl);
            getterClientContext = spoClientContext.GetSiteClientContext(siteUrl);
            web = clientContext.Web;
            clientContexts = new Dictionary<string, object>();
            actionSequenceIdLink = new Dictionary<string, List<string>>();
        }

        public SPOClientContext spoClientContext;

        public int tenantId;
        public string siteUrl;

        /// <summary>
        /// Opens only the tenant-level SPOClientContext; clientContext, web and both queues stay
        /// unset. This form suits the ByContextChange probes, which open their own site context,
        /// and not the queue methods.
        /// </summary>
        public SiteLevelSharePointManagement(int tenantId)
        {
            this.tenantId = tenantId;
            siteUrl = siteUrl;
            spoClientContext = new SPOClientContext(tenantId);
        }

        /// <summary>
        /// The site counts as available when Getsite returns a web, which it does only if loading
        /// succeeds.
        /// </summary>
        public bool IsSiteAvailble()
        {
            Log.Info($"Checking IsSiteAvailable: {tenantId}|{siteUrl}");

            return Get() != null;
        }

        /// <summary>
        /// A URL counts as taken when its web loads, or when the tenant's deleted-site list holds a
        /// site at that URL. Only when both lookups throw is it reported free. The first attempt
        /// replaces this instance's clientContext with a context for the probed URL.
        /// </summary>
        public bool IsSiteAvailableByContextChange(string siteUrl)
        {
            try
            {
                clientContext = spoClientContext.GetSiteClientContext(siteUrl);
                var webs = clientContext.Web;
                clientContext.Load(webs);
                clientContext.ExecuteQuery();

                return true;
            }
            catch
            {

                try
                {
                    // This local clientContext shadows the field, so the tenant admin context does
                    // not replace the instance's site context.
                    var clientContext = spoClientContext.GetTenantClientContext();
                    Microsoft.Online.SharePoint.TenantAdministration.Tenant tenant = new Microsoft.Online.SharePoint.TenantAdministration.Tenant(clientContext);
                    var properties = tenant.GetDeletedSitePropertiesByUrl(siteUrl);

                    clientContext.Load(properties);
                    clientContext.ExecuteQuery();

                    return true;
                }
                catch
                {
                    return false;
                }

            }

        }

        /// <summary>
        /// Returns the web id of another URL as a string, or null when loading fails for any
        /// reason. Like the availability probe, it leaves clientContext pointing at that URL.
        /// </summary>
        public string GetWebIdByContextChange(string siteUrl)
        {
            try
            {
                clientContext = spoClientContext.GetSiteClientContext(siteUrl);
                var webs = clientContext.Web;
                clientContext.Load(webs, w => w.Id);
                clientContext.ExecuteQuery();

                Guid id = webs.Id;
                return id.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a free URL leaf from the title, queues the subsite creation on clientContext and
        /// records change info. Nothing is sent until Execute reaches the 'General' entry.
        /// </summary>
        public void CreateSubSite(string title, ManagementEnums.SharePointSiteTemplate template, string description, bool isInherited)
        {
            GeneralHelpers.FormActionSequenceIdLink("General", actionSequenceIdLink);
            WebCreationInformation webInfo = new WebCreationInformation();
            webInfo.Title = title;
            webInfo.WebTemplate = SpoTemplateHelper.GetSiteTemplateIDByTemplateName(template);
            // Spaces become underscores and every character other than letters, digits and
            // underscore is dropped: 'Team Docs 2!' becomes 'Team_Docs_2'.
            string temp_title = Regex.Replace(title.Replace(" ", "_"), @"[^a-zA-Z0-9_]", String.Empty);
            var newSubSite = siteUrl + "/" + temp_title;
            var rnd = new Random();
            // A separate instance does the probing because each probe replaces the prober's
            // clientContext. Probing on this instance would move the queued creation onto a
            // context for another URL.
            var clientContextChecker = new SiteLevelSharePointManagement(tenantId);
            var index = 0;
            // The first try is the plain name; later tries append a random suffix from 1 to 1000,
            // such as '/Team_Docs_2_417'. The loop has no try limit and stops at the first URL the
            // probe reports free, which includes any probe whose lookups both throw.
            while (true)
            {
                string siteUrlToCheck;
                if (index == 0)
                {
                    siteUrlToCheck = newSubSite;
                }
                else
                {
                    var randomNumber = rnd.Next(1, 1001);
                    siteUrlToCheck = $"{newSubSite}_{randomNumber}";
                }

                if (!clientContextChecker.IsSiteAvailableByContextChange(siteUrlToCheck))
                {
                    newSubSite = siteUrlToCheck;
                    break;
                }

                index++;
            }
            // Only the last path segment is sent, because WebCreationInformation.Url is relative
            // to the parent web: '.../sites/a/Team_Docs_2' gives 'Team_Docs_2'.
            webInfo.Url = newSubSite.Trim('/').Split('/').Last();
            webInfo.Description = description;
            webInfo.UseSamePermissionsAsParentSite = isInherited;


            clientContext.Web.Webs.Add(webInfo);

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:Title".ToLower(), null, title);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:WebTemplate".ToLower(), null, template);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:Url".ToLower(), null, newSubSite);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:Description".ToLower(), null, description);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:InheritFromParent".ToLower(), null, isInherited);

            // The full URL of the new subsite becomes the function's output value.
            ManagementTaskContext.GetCurrentContext()?.setOutputValue(newSubSite, outputParams);
            // The web creation is already queued on clientContext. An Action lets Execute send it
            // without disposing the shared context.
            clientContexts["General"] = new Action(() => { });
        }

        /// <summary>
        /// Renames either a site collection or a subsite. For the root web of a site collection it
        /// uses tenant site properties, and Execute also patches the Microsoft 365 group. For a
        /// subsite it sets the web title. A null ParentWeb server object on targetObject marks the
        /// root, and a null targetObject takes the subsite path.
        /// </summary>
        public void UpdateSiteName(string name)
        {
            if (targetObject != null && targetObject.ParentWeb.ServerObjectIsNull == true)
            {
                action = "UpdateSiteCollectionName";
                ClientContext tenantContext = spoClientContext.GetTenantClientContext();
                Microsoft.Online.SharePoint.TenantAdministration.Tenant tenant = new Microsoft.Online.SharePoint.TenantAdministration.Tenant(tenantContext);
                // Site and properties are loaded at once so the old title can be recorded and the
                // group id captured; the Title update itself is queued on tenantContext and sent
                // by Execute.
                var site = tenant.GetSiteByUrl(siteUrl);
                var siteProperties = tenant.GetSitePropertiesByUrl(siteUrl, true);
                tenantContext.Load(site, s => s.GroupId);
                tenantContext.Load(siteProperties);
                tenantContext.ExecuteQuery();

                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:Title".ToLower(), siteProperties.Title, name);
                siteProperties.Title = name;
                siteProperties.Update();
                // Execute reads this list by position: the context to send, the group id as text,
                // and the new name for the Graph displayName.
                clientContexts[action] = new List<object> { tenantContext, site.GroupId.ToString(), name };
            }
            else
            {
                action = "UpdateSubSiteName";
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:Title".ToLower(), targetObject?.Title, name);
                // The closure runs only in Execute, where the default case invokes it and then
                // sends the shared clientContext.
                clientContexts[action] = new Action(() =>
                {
                    web.Title = name;
                    web.Update();
                });
            }
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
        }

        /// <summary>
        /// Same closure pattern as the subsite rename: the description is set on the shared web
        /// only when Execute runs.
        /// </summary>
        public void UpdateSiteDescription(string description)
        {
            action = "UpdateSiteDescription";
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:Description".ToLower(), targetObject?.Description, description);
            clientContexts[action] = new Action(() =>
            {
                web.Description = description;
                web.Update();
            });
        }
        /// <summary>
        /// Keeps only the text after the last comma, so a data URI such as
        /// 'data:image/png;base64,AAAA' becomes 'AAAA', and a bare base64 string passes unchanged.
        /// Execute uploads the image and sets SiteLogoUrl to it.
        /// </summary>
        public void UpdateSiteLogo(string base64String)
        {
            GeneralHelpers.FormActionSequenceIdLink("UpdateSiteLogo", actionSequenceIdLink);
            base64String = base64String.Split(",").Last();
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:SiteLogo".ToLower(), null, base64String);
            clientContexts["UpdateSiteLogo"] = base64String;
        }
        /// <summary>
        /// Uses the same trimming as UpdateSiteLogo; Execute uploads the image and registers it
        /// through the site icon REST endpoint.
        /// </summary>
        public void UpdateSiteLogoThumbnail(string base64String)
        {
            GeneralHelpers.FormActionSequenceIdLink("UpdateSiteLogoThumbnail", actionSequenceIdLink);
            base64String = base64String.Split(",").Last();
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:LogoThumbnail".ToLower(), null, base64String);
            clientContexts["UpdateSiteLogoThumbnail"] = base64String;
        }
        /// <summary>
        /// Takes a logo URL that already exists in SharePoint, so no upload happens; the closure
        /// only sets SiteLogoUrl.
        /// </summary>
        public void UpdateSiteLogoFromSpo(string siteLogoUrl)
        {
            action = "UpdateSiteLogoFromSpo";
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:SiteLogoUrl".ToLower(), targetObject?.SiteLogoUrl, siteLogoUrl);
            clientContexts[action] = new Action(() =>
            {
                web.SiteLogoUrl = siteLogoUrl;
                web.Update();
            });
        }
        public void UpdateSiteLogoDescription(string description)
        {
            action = "UpdateSiteLogoDescription";
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:Description".ToLower(), targetObject?.SiteLogoDescription, description);
            clientContexts[action] = new Action(() =>
            {
                web.SiteLogoDescription = description;
                web.Update();
            });
        }

        /// <summary>
        /// Queues deletion of the web bound in Initialize, which is the web at siteUrl, and records
        /// that URL.
        /// </summary>
        public void DeleteSubSite()
        {
            action = "DeleteSubSite";
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:Url".ToLower(), null, siteUrl);
            clientContexts[action] = new Action(() => web.DeleteObject());
        }

        /// <summary>
        /// One admin, or an empty list, is recorded under the current sequence. With several
        /// admins, each one gets a new sub-sequence so its result is reported separately, and the
        /// parent sequence receives a summary message.
        /// </summary>
        public void AddSiteAdmin(List<string> admins)
        {
            action = "AddSiteAdmin";
            if (admins.Count <= 1)
            {
                GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:SiteAdmins".ToLower(), null, admins);
                // The closure checks the user's current admin flag with its own ExecuteQuery and
                // throws if the user is already an admin, so Execute marks only that user as
                // failed.
                Action addSiteAdmin = () =>
                {
                    var user = clientContext.Web.EnsureUser(admins.FirstOrDefault());
                    clientContext.Load(user, u => u.IsSiteAdmin);
                    clientContext.ExecuteQuery();
                    if (user.IsSiteAdmin) throw new Exception("The user " + admins.FirstOrDefault() + " is already an admin.");
                    user.IsSiteAdmin = true;
                    user.Update();
                };
                // Appends to the action's list, so repeated calls accumulate closures whose
                // positions match the sequence ids formed for them.
                ExpressionCheckAndAdd(addSiteAdmin, action);
            }
            else
            {
                // Sequence ids are read before NewSubSequence changes them, so the summary message
                // lands on the original entry.
                var sequenceId = ManagementTaskContext.GetCurrentContext()!.sequenceId;
                var subSequenceId = ManagementTaskContext.GetCurrentContext()!.subSequenceId;
                foreach (string admin in admins)
                {
                    ManagementTaskContext.GetCurrentContext()?.NewSubSequence();
                    GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:SiteAdmins".ToLower(), null, new List<string> { admin });
                    Action addSiteAdmin = () =>
                    {
                        var user = clientContext.Web.EnsureUser(admin);
                        clientContext.Load(user, u => u.IsSiteAdmin);
                        clientContext.ExecuteQuery();
                        if (user.IsSiteAdmin) throw new Exception("The user " + admin + " is already an admin.");
                        user.IsSiteAdmin = true;
                        user.Update();
                    };
                    ExpressionCheckAndAdd(addSiteAdmin, action);
                }
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(sequenceId, subSequenceId, $"Added Admins for site {siteUrl}. See below for more information.", ActionExecutionStatus.Success);
            }
        }

        /// <summary>
        /// Mirrors AddSiteAdmin: each closure throws if the user is not an admin, and otherwise
        /// clears the flag.
        /// </summary>
        public void RemoveSiteAdmin(List<string> adminsToRemove)
        {
            action = "RemoveSiteAdmin";
            if (adminsToRemove.Count <= 1)
            {
                GeneralHelpers.FormActionSequenceIdLink("RemoveSiteAdmin", actionSequenceIdLink);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:SiteAdmins".ToLower(), null, adminsToRemove);
                Action removeSiteAdmin = () =>
                {
                    var user = clientContext.Web.EnsureUser(adminsToRemove.FirstOrDefault());
                    clientContext.Load(user, u => u.IsSiteAdmin);
                    clientContext.ExecuteQuery();
                    if (!user.IsSiteAdmin) throw new Exception("The user " + adminsToRemove.FirstOrDefault() + " is not an admin.");
                    user.IsSiteAdmin = false;
                    user.Update();
                };
                ExpressionCheckAndAdd(removeSiteAdmin, action);
            }
            else
            {
                var sequenceId = ManagementTaskContext.GetCurrentContext()!.sequenceId;
                var subSequenceId = ManagementTaskContext.GetCurrentContext()!.subSequenceId;
                foreach (string admin in adminsToRemove)
                {
                    ManagementTaskContext.GetCurrentContext()?.NewSubSequence();
                    GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:SiteAdmins".ToLower(), null, new List<string> { admin });
                    Action removeSiteAdmin = () =>
                    {
                        var user = clientContext.Web.EnsureUser(admin);
                        clientContext.Load(user, u => u.IsSiteAdmin);
                        clientContext.ExecuteQuery();
                        if (!user.IsSiteAdmin) throw new Exception("The user " + admin + " is not an admin.");
                        user.IsSiteAdmin = false;
                        user.Update();
                    };
                    ExpressionCheckAndAdd(removeSiteAdmin, action);
                }
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(sequenceId, subSequenceId, $"Removed Admins from site {siteUrl}. See below for more information.", ActionExecutionStatus.Success);
            }
        }

        /// <summary>
        /// Unlike most updates, this one loads the current sharing state at call time and queues
        /// the change on a dedicated context, which Execute sends and disposes.
        /// </summary>
        public void UpdateSiteSharingPermission(int permission)
        {
            GeneralHelpers.FormActionSequenceIdLink("SiteSharing", actionSequenceIdLink);
            ClientContext context = spoClientContext.GetSiteClientContext(siteUrl);
            clientContexts["SiteSharing"] = context;
            int type = 0;
            try
            {
                context.Load(context.Web);
                context.Load(context.Web, x => x.MembersCanShare);
                context.Load(context.Web.AssociatedMemberGroup);
                context.ExecuteQuery();

                // The current state uses the same codes as the input: 0 means members can share
                // and manage membership, 1 means members can share but not manage membership, 2
                // means members cannot share. If the load fails, the error is logged and the old
                // value is reported as 0.
                if (context.Web.MembersCanShare)
                {
                    if (!context.Web.AssociatedMemberGroup.AllowMembersEditMembership)
                        type = 1;
                }
                else
                    type = 2;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:SiteSharingSetting".ToLower(), type, permission);

            // Values other than 0, 1 or 2 change no property, but both Update calls are still
            // queued.
            if (permission == 0)
            {
                context.Web.MembersCanShare = true;
                context.Web.AssociatedMemberGroup.AllowMembersEditMembership = true;
            }
            else if (permission == 1)
            {
                context.Web.MembersCanShare = true;
                context.Web.AssociatedMemberGroup.AllowMembersEditMembership = false;
            }
            else if (permission == 2)
            {
                context.Web.MembersCanShare = false;
                context.Web.AssociatedMemberGroup.AllowMembersEditMembership = false;
            }

            context.Web.Update();
            context.Web.AssociatedMemberGroup.Update();
        }

        /// <summary>
        /// The old value comes from targetObject, and the new flag is written to
        /// ExcludeFromOfflineClient inside the closure.
        /// </summary>
        public void UpdateOfflineClientAvailability(bool sync)
        {
            action = "UpdateOfflineClientAvailability";
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:ExcludeFromOfflineClient".ToLower(), targetObject?.ExcludeFromOfflineClient, sync);

            clientContexts[action] = new Action(() =>
            {
                web.ExcludeFromOfflineClient = sync;
                web.Update();
            });
        }

        /// <summary>
        /// Records the permission level and invitation flag; subject and message are recorded only
        /// when an invitation is sent.
        /// </summary>
        private void SecretMembersChangeInfoSetter(ManagementEnums.SitePermissionLevel permissoionLevel, bool sendMail, string? subject = null, string? message = null)
        {
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:PermissionLevel".ToLower(), null, permissoionLevel);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:SendInvitation".ToLower(), null, sendMail);
            if (sendMail)
            {
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:EmailSubject".ToLower(), null, subject);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:EmailMessage".ToLower(), null, message);
            }
        }

        /// <summary>
        /// Records change info per member and gathers all members into one 'AddSecretMember' entry;
        /// Execute then shares the site with each member in turn.
        /// </summary>
        public void AddSecretMembers(ManagementEnums.SitePermissionLevel permissoionLevel, List<string> members, bool sendMail, string? subject = null, string? message = null)
        {
            // Role definitions are looked up by display name, so the enum name FullControl is
            // stored as 'Full Control'; other names are used as they are.
            string roleDefinition = Enum.GetName(typeof(ManagementEnums.SitePermissionLevel), permissoionLevel);
            if (members.Count <= 1)
            {
                GeneralHelpers.FormActionSequenceIdLink("AddSecretMember", actionSequenceIdLink);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:Members".ToLower(), null, members);
                SecretMembersChangeInfoSetter(permissoionLevel, sendMail, subject, message);
            }
            else
            {
                SecretMembersChangeInfoSetter(permissoionLevel, sendMail, subject, message);

                var sequenceId = ManagementTaskContext.GetCurrentContext()!.sequenceId;
                var subSequenceId = ManagementTaskContext.GetCurrentContext()!.subSequenceId;
                foreach (string member in members)
                {
                    ManagementTaskContext.GetCurrentContext()!.NewSubSequence();
                    GeneralHelpers.FormActionSequenceIdLink("AddSecretMember", actionSequenceIdLink);
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:Members".ToLower(), null, new List<string> { member });
                }
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(sequenceId, subSequenceId, $"Added Secret Members to site {siteUrl}. See below for more information.", ActionExecutionStatus.Success);
            }
            // A later call only appends its members to index 1. Role, invitation flag, subject and
            // message stay as the first call set them.
            if (clientContexts.ContainsKey("AddSecretMember"))
            {
                var prevmembers = (List<object>)clientContexts["AddSecretMember"];
                ((List<string>)prevmembers[1]).AddRange(members);
            }
            else
                clientContexts["AddSecretMember"] = new List<object> { roleDefinition == "FullControl" ? "Full Control" : roleDefinition, members.ToList(), sendMail, subject, message };

        }

        /// <summary>
        /// Gathers members into one 'RemoveSecretMembers' list; Execute deletes each member's role
        /// assignment on the web.
        /// </summary>
        public void RemoveSecretMembers(List<string> members)
        {
            if (members.Count <= 1)
            {
                GeneralHelpers.FormActionSequenceIdLink("RemoveSecretMembers", actionSequenceIdLink);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:Members".ToLower(), null, members);

            }
            else
            {
                var sequenceId = ManagementTaskContext.GetCurrentContext()!.sequenceId;
                var subSequenceId = ManagementTaskContext.GetCurrentContext()!.subSequenceId;
                foreach (string member in members)
                {
                    ManagementTaskContext.GetCurrentContext()!.NewSubSequence();
                    GeneralHelpers.FormActionSequenceIdLink("RemoveSecretMembers", actionSequenceIdLink);
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:Members".ToLower(), null, new List<string> { member});

                }
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(sequenceId, subSequenceId, $"Removed Secret Members from site {siteUrl}. See below for more information.", ActionExecutionStatus.Success);
            }

            if (clientContexts.ContainsKey("RemoveSecretMembers"))
                ((List<string>)clientContexts["RemoveSecretMembers"]).AddRange(members);
            else
                clientContexts["RemoveSecretMembers"] = members.ToList();
        }

        /// <summary>
        /// The closure sets HideTitleInHeader on the shared web; the old value comes from
        /// targetObject.
        /// </summary>
        public void UpdateTitleHideStatus(bool value)
        {
            action = "UpdateTitleHideStatus";
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:HideTitle".ToLower(), targetObject?.HideTitleInHeader, value);

            clientContexts[action] = new Action(() =>
            {
                web.HideTitleInHeader = value;
                web.Update();
            });
        }

        /// <summary>
        /// targetObject must be set with ParentWeb loaded, because both are read here without null
        /// checks.
        /// </summary>
        public void UpdateSiteTheme(ManagementEnums.SpoSiteColor themePalette, ManagementEnums.SpoSiteFont fontScheme)
        {
            GeneralHelpers.FormActionSequenceIdLink("UpdateTheme", actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:Theme".ToLower(), null, themePalette);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:Font".ToLower(), null, fontScheme);

            // A subsite takes theme files from its parent web's catalog and a root web from its
            // own. A palette value named P gives '/sites/a/_catalogs/theme/15/P.spcolor'.
            var serverUrl = (!targetObject.ParentWeb.ServerObjectIsNull.Value) ? targetObject.ParentWeb.ServerRelativeUrl : targetObject.ServerRelativeUrl;
            clientContexts["UpdateTheme"] = new List<object> { serverUrl + "/_catalogs/theme/15/" + themePalette.ToString() + ".spcolor", serverUrl + "/_catalogs/theme/15/" + fontScheme.ToString() + ".spfont" };
        }

        public void UpdateAccessRequestSettings(bool accessRequest)
        {
            action = "UpdateAccessRequestSettings";
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            // The old value counts as enabled when the default access request setting is used or
            // any request email is set.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:UseAccessRequestDefault".ToLower(), targetObject.UseAccessRequestDefault || targetObject.RequestAccessEmail != "", accessRequest);
            clientContexts[action] = new Action(() =>
            {
                // Turning requests off also clears the request email before the default flag is
                // set.
                if (!accessRequest)
                    web.RequestAccessEmail = "";

                web.SetUseAccessRequestDefaultAndUpdate(accessRequest);
                web.Update();
            });
        }
        public void UpdateInheritStatusOfSubSite(bool inherit)
        {
            action = "UpdateInheritStatusOfSubSite";
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            // Old value is the inverse of HasUniqueRoleAssignments, so a web with its own
            // permissions reports false.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                "O365.SpoWeb:InheritFromParent".ToLower(),
                !targetObject?.HasUniqueRoleAssignments,
                inherit
            );

            clientContexts[action] = new Action(() =>
            {
                // ResetRoleInheritance drops the web's own permissions. BreakRoleInheritance(true,
                // false) copies the inherited assignments and leaves child scopes unchanged.
                if (inherit) web.ResetRoleInheritance();
                else web.BreakRoleInheritance(true, false);
            });
        }

        /// <summary>
        /// Appends a closure to the list under actionName, creating the list on first use; Execute
        /// runs these lists as batches reported by position.
        /// </summary>
        private void ExpressionCheckAndAdd(Action action, string actionName)
        {
            if (clientContexts.ContainsKey(actionName))
                ((List<object>)clientContexts[actionName]).Add(action);
            else
                clientContexts[actionName] = new List<object> { action };
        }

        /// <summary>
        /// Each closure finds the user by email among the site users and sets Expiration to the
        /// given time, converted to local time and written as text.
        /// </summary>
        public void ExtendGuestExpiration(List<string> users, DateTime extendedTime)
        {
            action = "ExtendGuestExpiration";
            if (users.Count <= 1)
            {
                GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:Members".ToLower(), null, users);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:GuestUserExpirationDate".ToLower(), null, extendedTime);
                Action extendGuestExpiration = () =>
                {
                    var user = web.SiteUsers.GetByEmail(users.FirstOrDefault());
                    user.Expiration = extendedTime.ToLocalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                    user.Update();
                };
                ExpressionCheckAndAdd(extendGuestExpiration, action);
            }
            else
            {
                var sequenceId = ManagementTaskContext.GetCurrentContext()!.sequenceId;
                var subSequenceId = ManagementTaskContext.GetCurrentContext()!.subSequenceId;
                foreach (string upn in users)
                {
                    ManagementTaskContext.GetCurrentContext()!.NewSubSequence();
                    GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:Members".ToLower(), null, new List<string> { upn });
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:GuestUserExpirationDate".ToLower(), null, extendedTime);
                    Action extendGuestExpiration = () =>
                    {
                        var user = web.SiteUsers.GetByEmail(upn);
                        user.Expiration = extendedTime.ToLocalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                        user.Update();
                    };
                    ExpressionCheckAndAdd(extendGuestExpiration, action);
                }
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(sequenceId, subSequenceId, $"Extended Guest Expiration in site {siteUrl}. See below for more information.", ActionExecutionStatus.Success);
            }
        }

        /// <summary>
        /// Each closure expires the matching site user; nothing is checked when it is queued, so an
        /// unknown email fails only during Execute.
        /// </summary>
        public void RemoveGuestAccess(List<string> users)
        {
            action = "RemoveGuestAccess";
            if (users.Count <= 1)
            {
                GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:Members".ToLower(), null, users);
                Action removeGuestExpiration = () =>
                {
                    var user = web.SiteUsers.GetByEmail(users.FirstOrDefault());
                    user.Expire();
                };
                ExpressionCheckAndAdd(removeGuestExpiration, action);
            }
            else
            {
                var sequenceId = ManagementTaskContext.GetCurrentContext()!.sequenceId;
                var subSequenceId = ManagementTaskContext.GetCurrentContext()!.subSequenceId;
                foreach (string upn in users)
                {
                    ManagementTaskContext.GetCurrentContext()!.NewSubSequence();
                    GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:Members".ToLower(), null, new List<string> { upn });
                    Action removeGuestExpiration = () =>
                    {
                        var user = web.SiteUsers.GetByEmail(upn);
                        user.Expire();
                    };
                    ExpressionCheckAndAdd(removeGuestExpiration, action);
                }
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(sequenceId, subSequenceId, $"Removed Guest Access in site {siteUrl}. See below for more information.", ActionExecutionStatus.Success);
            }
        }

        /// <summary>
        /// Reads whether the site feature with this id is active, then queues its activation or
        /// removal on a new context that Execute sends and disposes.
        /// </summary>
        public void UpdateUserPageAddingFeatureStatus(bool status)
        {
            action = "UpdateUserPageAddingFeatureStatus";
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            var featureId = new Guid("b6917cb1-93a0-4b97-a84d-7cf49975d4ec");

            var clientContext = spoClientContext.GetSiteClientContext(siteUrl);
            var getFeature = clientContext.Web.Features;

            var feature = getFeature.GetById(featureId);

            clientContext.Load(feature);
            clientContext.ExecuteQuery();

            // Old value is true when the feature object is present, false when absent, and null
            // when presence was not reported.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:UserAddPagesFeature".ToLower(), feature.ServerObjectIsNull != null ? !feature.ServerObjectIsNull.Value : null, status);

            // Add with force false and scope None activates the feature; Remove with force false
            // deactivates it.
            if(status) 
                clientContext.Web.Features.Add(featureId, false, FeatureDefinitionScope.None);
            else
                clientContext.Web.Features.Remove(featureId, false);

            clientContexts[action] = clientContext;
        }

        /// <summary>
        /// The closure writes NavAudienceTargetingEnabled; the old value is taken from targetObject
        /// when it is set.
        /// </summary>
        public void UpdateAudienceTargetingStatus(bool status)
        {
            action = "UpdateAudienceTargetingStatus";
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:NavAudienceTargetingEnabled".ToLower(), targetObject?.NavAudienceTargetingEnabled, status);
            clientContexts[action] = new Action(() =>
            {
                web.NavAudienceTargetingEnabled = status;
                web.Update();
            });
        }

        /// <summary>
        /// The input is stored as CommentsOnSitePagesDisabled as given, so true disables page
        /// comments.
        /// </summary>
        public void AllowCommentsSectionInPage(bool status)
        {
            action = "AllowCommentsSectionInPage";
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:CommentsOnSitePagesDisabled".ToLower(), targetObject?.CommentsOnSitePagesDisabled, status);
            clientContexts[action] = new Action(() =>
            {
                GeneralHelpers.FormActionSequenceIdLink("Temp", actionSequenceIdLink);
                web.CommentsOnSitePagesDisabled = status;
                web.Update();
            });
        }

        /// <summary>
        /// Replaced by each of the two all-library methods; the instance stored in clientContexts
        /// is the one Execute finalizes.
        /// </summary>
        public FunctionManager functionManager;
        /// <summary>
        /// TriggerFunctionManger prepares the per-library updates on the new FunctionManager;
        /// Execute calls FinalExecute(false) on it under 'AllDocLibraryCheckout'.
        /// </summary>
        public void UpdateCheckoutForAllDocumentLibrary(bool value)
        {
            functionManager = new FunctionManager();
            Dictionary<string, object> propertiesToBeUpdated = new Dictionary<string, object> { { "O365.SpoList:ForceCheckout".ToLower(), value } };
            TriggerFunctionManger("SiteLevelListManagement.UpdateCheckout", propertiesToBeUpdated, $"Updated checkout setting for all document library in site {siteUrl}. Please see below for more details");
            clientContexts["AllDocLibraryCheckout"] = functionManager;
        }

        public void UpdateOfflineClientAvailabilityForAllDocumentLibrary(bool value)
        {
            // Same flow as the checkout method; the work is stored under
            // 'AllDocumentLibraryOffline'.
            functionManager = new FunctionManager();
            Dictionary<string, object> propertiesToBeUpdated = new Dictionary<string, object> { { "O365.SpoList:ExcludeFromOfflineClient".ToLower(), value } };
            TriggerFunctionManger("SiteLevelListManagement.UpdateOfflineClientAvailability", propertiesToBeUpdated, $"Updated offline client availability setting for all document library in site {siteUrl}. Please see below for more details");
            clientContexts["AllDocumentLibraryOffline"] = functionManager;
        }

        /// <summary>
        /// Resolves the default group's title and adds it to the task's context data. One
        /// SiteLevelGroupManagement per group then collects the users.
        /// </summary>
        public void AddUsersToDefaultSiteGroup(int groupType, List<string> users)
        {
            action = "AddUsersToSiteGroup";
            string groupName = GetDefaultGroupNameByType(groupType);
            var context = ManagementTaskContext.GetCurrentContext();
            context?.AddContextData(new Dictionary<string, object> { { "O365.SpoSite:Group.Title".ToLower(), groupName } });
            // One SiteLevelGroupManagement is reused across calls for this action and group, so
            // each group collects only its own users.
            string groupKey = action + "|" + groupName;
            if (clientContexts.ContainsKey(groupKey))
                siteGroupMgmt = (SiteLevelGroupManagement)clientContexts[groupKey];
            else
                siteGroupMgmt = new SiteLevelGroupManagement(tenantId, siteUrl, groupName);
            siteGroupMgmt.AddUserToSiteGroup(users);
            clientContexts[groupKey] = siteGroupMgmt;
        }
        /// <summary>
        /// Mirror of AddUsersToDefaultSiteGroup with its own key prefix, so additions and removals
        /// for one group are kept in separate helpers.
        /// </summary>
        public void RemoveUsersFromDefaultSiteGroup(int groupType, List<string> users)
        {
            action = "RemoveUsersFromSiteGroup";
            string groupName = GetDefaultGroupNameByType(groupType);
            var context = ManagementTaskContext.GetCurrentContext();
            context?.AddContextData(new Dictionary<string, object> { { "O365.SpoSite:Group.Title".ToLower(), groupName } });

            string groupKey = action + "|" + groupName;
            if (clientContexts.ContainsKey(groupKey))
                siteGroupMgmt = (SiteLevelGroupManagement)clientContexts[groupKey];
            else
                siteGroupMgmt = new SiteLevelGroupManagement(tenantId, siteUrl, groupName);
            siteGroupMgmt.RemoveUserFromSiteGroup(users);
            clientContexts[groupKey] = siteGroupMgmt;
        }
        /// <summary>
        /// 0 selects the owner group, 1 the member group, and any other value the visitor group.
        /// The title is loaded with an immediate query on a separate context.
        /// </summary>
        public string GetDefaultGroupNameByType(int groupType)
        {
            ClientContext groupClientContext = spoClientContext.GetSiteClientContext(siteUrl);

            var group = groupType == 0 ? groupClientContext.Web.AssociatedOwnerGroup :
                                        groupType == 1 ? groupClientContext.Web.AssociatedMemberGroup :
                                        groupClientContext.Web.AssociatedVisitorGroup;

            groupClientContext.Load(group);
            groupClientContext.ExecuteQuery();
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:GroupType".ToLower(), null, groupType);

            return group.Title;
        }

        /// <summary>
        /// For site admins, the old user's admin flag is checked at once. If the user is not an
        /// admin, a null entry makes Execute fail this action with a verification message.
        /// Otherwise the new user is promoted and the old user demoted, both queued on a dedicated
        /// context.
        /// </summary>
        public void ReplaceSiteMembership(ManagementEnums.SpoMembershipType groupType, string oldUser, string newUser)
        {
            GeneralHelpers.FormActionSequenceIdLink("ReplaceSiteMembership", actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:MembershipType".ToLower(), null, groupType);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:Group.ExistingUser".ToLower(), null, oldUser);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:Group.NewUser".ToLower(), null, newUser);
            ClientContext replaceSiteMembershipClientContext = spoClientContext.GetSiteClientContext(siteUrl);

            if (groupType == ManagementEnums.SpoMembershipType.SiteAdmin)
            {
                var user = replaceSiteMembershipClientContext.Web.EnsureUser(oldUser);
                replaceSiteMembershipClientContext.Load(user, u => u.IsSiteAdmin);
                replaceSiteMembershipClientContext.ExecuteQuery();

                if (!user.IsSiteAdmin)
                {
                    clientContexts["ReplaceSiteMembership"] = null;
                    return;
                }


                var toUser = replaceSiteMembershipClientContext.Web.EnsureUser(newUser);
                toUser.IsSiteAdmin = true;
                toUser.Update();

                user.IsSiteAdmin = false;
                user.Update();
            }
            else
            {
                // For groups, removal of the old user and addition of the new one are queued on
                // the chosen default group of the same context.
                Group toGetGroup = groupType == ManagementEnums.SpoMembershipType.OwnerGroup ? replaceSiteMembershipClientContext.Web.AssociatedOwnerGroup :
                                   groupType == ManagementEnums.SpoMembershipType.MemberGroup ? replaceSiteMembershipClientContext.Web.AssociatedMemberGroup :
                                   replaceSiteMembershipClientContext.Web.AssociatedVisitorGroup;
                toGetGroup.Users.Remove(replaceSiteMembershipClientContext.Web.EnsureUser(oldUser));
                toGetGroup.Users.AddUser(replaceSiteMembershipClientContext.Web.EnsureUser(newUser));
            }
            clientContexts["ReplaceSiteMembership"] = replaceSiteMembershipClientContext;
        }

        /// <summary>
        /// Performs the same steps as ReplaceSiteMembership with the arguments as given and under
        /// the same key. A call after ReplaceSiteMembership therefore replaces its queued context
        /// but forms one more sequence id.
        /// </summary>
        public void ReplaceSiteMembershipRevert(ManagementEnums.SpoMembershipType groupType, string oldUser, string newUser)
        {
            GeneralHelpers.FormActionSequenceIdLink("ReplaceSiteMembership", actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:MembershipType".ToLower(), null, groupType);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:Group.ExistingUser".ToLower(), null, oldUser);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoSite:Group.NewUser".ToLower(), null, newUser);
            ClientContext replaceSiteMembershipClientContext = spoClientContext.GetSiteClientContext(siteUrl);

            if (groupType == ManagementEnums.SpoMembershipType.SiteAdmin)
            {
                var user = replaceSiteMembershipClientContext.Web.EnsureUser(oldUser);
                replaceSiteMembershipClientContext.Load(user, u => u.IsSiteAdmin);
                replaceSiteMembershipClientContext.ExecuteQuery();

                if (!user.IsSiteAdmin)
                {
                    clientContexts["ReplaceSiteMembership"] = null;
                    return;
                }


                var toUser = replaceSiteMembershipClientContext.Web.EnsureUser(newUser);
                toUser.IsSiteAdmin = true;
                toUser.Update();

                user.IsSiteAdmin = false;
                user.Update();
            }
            else
            {
                Group toGetGroup = groupType == ManagementEnums.SpoMembershipType.OwnerGroup ? replaceSiteMembershipClientContext.Web.AssociatedOwnerGroup :
                                   groupType == ManagementEnums.SpoMembershipType.MemberGroup ? replaceSiteMembershipClientContext.Web.AssociatedMemberGroup :
                                   replaceSiteMembershipClientContext.Web.AssociatedVisitorGroup;
                toGetGroup.Users.Remove(replaceSiteMembershipClientContext.Web.EnsureUser(oldUser));
                toGetGroup.Users.AddUser(replaceSiteMembershipClientContext.Web.EnsureUser(newUser));
            }
            clientContexts["ReplaceSiteMembership"] = replaceSiteMembershipClientContext;
        }

        /// <summary>
        /// The closure clears every role binding on the user's assignment on the web and binds the
        /// single named role, mapping FullControl to 'Full Control'.
        /// </summary>
        public void UpdateUserPermission(ManagementEnums.SitePermissionLevel permission, string user)
        {
            action = "UpdateUserPermission";
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:PermissionLevel".ToLower(), null, permission);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoWeb:UserId".ToLower(), null, user);

            clientContexts[action] = new Action(() =>
            {
                var roleAssignment = web.RoleAssignments.GetByPrincipal(web.EnsureUser(user));
                roleAssignment.RoleDefinitionBindings.RemoveAll();
                string roleType = permission.ToString();
                roleAssignment.RoleDefinitionBindings.Add(web.RoleDefinitions.GetByName(roleType == "FullControl" ? "Full Control" : roleType));
                roleAssignment.Update();
            });
        }

        /// <summary>
        /// Maps a property key to its update method, and keys not listed are ignored. The value is
        /// cast to the method's parameter type, so a value of another type throws
        /// InvalidCastException.
        /// </summary>
        private void UpdateActionCaller(string key, object value)
        {

            if (key == "O365.SpoSite:Title".ToLower())
                UpdateSiteName((string)value);
            else if (key == "O365.SpoWeb:Description".ToLower())
                UpdateSiteDescription((string)value);
            else if (key == "O365.SpoWeb:SiteLogoDescription".ToLower())
                UpdateSiteLogoDescription((string)value);
            else if (key == "O365.SpoWeb:SiteLogoUrl".ToLower())
                UpdateSiteLogoFromSpo((string)value);
            else if (key == "O365.SpoWeb:NavAudienceTargetingEnabled".ToLower())
                UpdateAudienceTargetingStatus((bool)value);
            else if (key == "O365.SpoWeb:UseAccessRequestDefault".ToLower())
                UpdateAccessRequestSettings((bool)value);
            else if (key == "O365.SpoWeb:CommentsOnSitePagesDisabled".ToLower())
                AllowCommentsSectionInPage((bool)value);
            else if (key == "O365.SpoWeb:HideTitle".ToLower())
                UpdateTitleHideStatus((bool)value);
            else if (key == "O365.SpoWeb:SiteSharingSetting".ToLower())
                UpdateSiteSharingPermission((int)value);
            else if (key == "O365.SpoWeb:ExcludeFromOfflineClient".ToLower())
                UpdateOfflineClientAvailability((bool)value);
        }

        /// <summary>
        /// Null or empty input records an empty-properties entry. A single key calls its update
        /// directly, and several keys each get a sub-sequence under a summary on the original
        /// sequence.
        /// </summary>
        public void UpdateSiteProperties(Dictionary<string, object> toUpdate)
        {
            if (!toUpdate.IsNullOrEmpty())
            {
                if (toUpdate.Count <= 1)
                {
                    UpdateActionCaller(toUpdate.FirstOrDefault().Key, toUpdate.FirstOrDefault().Value);
                }
                else
                {
                    var sequenceId = ManagementTaskContext.GetCurrentContext()!.sequenceId;
                    var subSequenceId = ManagementTaskContext.GetCurrentContext()!.subSequenceId;
                    foreach (var kv in toUpdate)
                    {
                        ManagementTaskContext.GetCurrentContext()!.NewSubSequence();
                        UpdateActionCaller(kv.Key, kv.Value);
                    }
                    ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(sequenceId, subSequenceId, $"Updated properties for the site {targetObject?.Title}. See below for more information.", ActionExecutionStatus.Success);
                }
            }
            else
            {
                Zalmevan.Office365.Mgmt.Utils.GeneralHelpers.UpdateEmptyProperties("UpdateSiteEmptyProperties", $"No input values were provided to update the properties of the site '{targetObject?.Title ?? siteUrl}'", actionSequenceIdLink);
            }
        }

        /// <summary>
        /// Loads the listed web properties on the getter context and reports the execution status
        /// for actionId. On any failure it reports the exception and returns null.
        /// </summary>
        public Web Getsite(int actionId = 0)
        {
            try
            {
                var web = getterClientContext.Web;
                // ParentWeb is among the loaded fields; the update methods read its
                // ServerObjectIsNull on targetObject to tell a root web from a subsite.
                getterClientContext.Load(web, w => w.HideTitleInHeader, w => w.ExcludeFromOfflineClient, w => w.Description, w => w.SiteLogoDescription, w => w.SiteLogoUrl,
                                            w => w.Id, w => w.Title, w => w.ServerRelativeUrl, w => w.ParentWeb, w => w.UseAccessRequestDefault, w => w.Url,
                                            w => w.HasUniqueRoleAssignments, w => w.NoCrawl, w => w.RequestAccessEmail, w => w.NavAudienceTargetingEnabled, w => w.CommentsOnSitePagesDisabled);
                getterClientContext.ExecuteQuery();
                Zalmevan.Office365.Mgmt.Utils.GeneralHelpers.updateCurrentExecutionStatus(true, actionId, null, "graphapi");
                return web;
            }
            catch (Exception ex)
            {
                Zalmevan.Office365.Mgmt.Utils.GeneralHelpers.updateCurrentExecutionStatus(false, actionId, ex, "csom");
                return null;
            }
        }

        /// <summary>
        /// Looks up the registered function id of this getter and passes it on, so the status is
        /// reported against that function.
        /// </summary>
        public Web Get()
        {
            var actionId = ManagementFunctionInfo.Get("SiteLevelSharePointManagement.Get").functionId;
            return Getsite(actionId);
        }

        /// <summary>
        /// Reads owner memberships from the local store for one email and tenant, with the
        /// partition id applied. With two projected columns, each result element is an object array
        /// of group title and web URL.
        /// </summary>
        public static List<object> getSiteUserOwned(string userId, int tenantId)
        {
            List<object> result = new List<object>();
            using (var session = DBService.GetSession())
            {
                var criteria = session.CreateCriteria<SpoSiteGroupMember>();
                PartitionRecordManager.UpdatePartitionId(criteria);
                var conjunction = Restrictions.Conjunction();
                conjunction.Add(Restrictions.Eq("email", userId));
                conjunction.Add(Restrictions.Eq("tenantId", tenantId));
                conjunction.Add(Restrictions.Eq("isOwner", true));
                var projections = Projections.ProjectionList();
                projections.Add(Projections.Property("groupTitle"));
                projections.Add(Projections.Property("webUrl"));

                result = criteria.Add(conjunction).SetProjection(projections).List<object>().ToList();

                return result;
            }
        }
        /// <summary>
        /// Sends the getter context and disposes it, so Getsite cannot use it again afterwards.
        /// </summary>
        public bool GetterFunctionExecute()
        {
            return ExecuteClientContext(getterClientContext);
        }

        /// <summary>
        /// Ensures the Site Assets library exists, picks a free file name by probing paths under
        /// listName, and uploads the decoded bytes to the Site Assets list.
        /// </summary>
        public string UploadFileInSiteList(string listName, string fileName, string extension, string base64String)
        {

            ClientContext clientContext = spoClientContext.GetSiteClientContext(siteUrl);
            clientContext.Web.Lists.EnsureSiteAssetsLibrary();
            var webs = clientContext.Web;
            clientContext.Load(webs, r => r.ServerRelativeUrl);
            clientContext.ExecuteQuery();

            var result = fileName;
            var idx = 1;
            // A successful load means the file exists, so the next name is tried: '__siteIcon__',
            // then '__siteIcon__(1)', then '__siteIcon__(2)'. Any ServerException ends the probe
            // and keeps the current name.
            while (true)
            {
                try
                {
                    var checkFile = webs.GetFileByServerRelativeUrl($"{webs.ServerRelativeUrl}/{listName}/{result}{extension}");
                    clientContext.Load(checkFile);
                    clientContext.ExecuteQuery();

                    result = $"{fileName}({idx++})";
                }
                catch (ServerException ex)
                {
                    break;
                }
            }
            // Convert.FromBase64String throws FormatException on invalid input, which in Execute
            // fails the logo entry.
            byte[] base64 = Convert.FromBase64String(base64String);

            var fileCreationInformation = new FileCreationInformation
            {
                Content = base64,
                Overwrite = true,
                Url = result + extension
            };

            var list = webs.Lists.GetByTitle("Site Assets");
            var file = list.RootFolder.Files.Add(fileCreationInformation);
            clientContext.ExecuteQuery();
            // The returned URL is built from siteUrl, listName and the chosen name rather than
            // read back from the uploaded file.
            var fileUrl = $"{siteUrl}/{listName}/{result}{extension}";
            return fileUrl;
        }

        /// <summary>
        /// Runs every queued entry and catches failures per entry, so one failing action does not
        /// stop the rest. Returns false if any entry fails or is skipped.
        /// </summary>
        public bool Execute()
        {
            bool responseResult = true;
            foreach (var actionName in clientContexts.Keys)
            {
                // Set for entries that report success per item themselves and for skipped entries,
                // so the blanket success report after the switch is not made for them.
                var isBatchEnabled = false;
                try
                {
                    // Entries whose ids fail the tenant management-mode check are skipped and
                    // counted as failures. Keys with no formed ids, such as the 'action|group'
                    // keys, bypass the check.
                    if (actionSequenceIdLink.ContainsKey(actionName) && !Zalmevan.Office365.Mgmt.Utils.GeneralHelpers.IsManagementModeEnabled(tenantId, actionSequenceIdLink[actionName]))
                    {
                        responseResult = false;
                        isBatchEnabled = true;
                        continue;
                    }
                    // Keys of the form 'action|group title' are routed by the part before the bar.
                    switch (actionName.Split('|')[0])
                    {
                        case "UpdateSiteCollectionName":
                            {
                                var detailsList = (List<object>)clientContexts[actionName];
                                // The tenant context carrying the Title update is sent and
                                // disposed before the group rename.
                                ExecuteClientContext((ClientContext)detailsList[0]);
                                // The Graph group is renamed only when the site has a non-empty
                                // group id; a failed PATCH marks the run false without throwing.
                                if ((string)detailsList[1] != Guid.Empty.ToString())
                                {
                                    var response = HttpClientUtil.Patch($"https://graph.microsoft.com/v1.0/groups/{detailsList[1]}", tenantId, new Dictionary<string, object>() { { "displayName", detailsList[2] } });
                                    if (!response.IsSuccessStatusCode) responseResult = false;
                                }
                            }
                            break;

                        case "AddSiteAdmin":
                        case "RemoveSiteAdmin":
                        case "RemoveGuestAccess":
                        case "ExtendGuestExpiration":
                            {
                                isBatchEnabled = true;
                                var userActions = (List<object>)clientContexts[actionName];
                                // Each closure is run and sent alone, so one user's failure does
                                // not block the others; position i selects that user's sequence
                                // id.
                                for (int i = 0; i < userActions.Count; i++)
                                {
                                    if (userActions[i] is Action userAction)
                                    {
                                        try
                                        {
                                            userAction.Invoke();
                                            // The closure queued its update on the shared
                                            // clientContext, and this call sends it.
                                            clientContext.ExecuteQuery();
                                            ManagementTaskContext.GetCurrentContext().UpdateSuccess(new List<string> { actionSequenceIdLink[actionName][i] });
                                        }
                                        catch (Exception ex)
                                        {
                                            responseResult = false;
                                            Log.Exception(ex, "SiteUrl " + siteUrl);
                                            ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string> { actionSequenceIdLink[actionName][i] }, ex.Message);
                                        }
                                    }
                                }
                                break;
                            }

                        case "UpdateSiteLogo":
                            {
                                var clientContext = spoClientContext.GetSiteClientContext(siteUrl);
                                // UploadFileInSiteList uploads through its own context and returns
                                // the file URL that becomes SiteLogoUrl.
                                clientContext.Web.SiteLogoUrl = UploadFileInSiteList("SiteAssets", "__rectSitelogo__", ".png", (string)clientContexts[actionName]);
                                clientContext.Web.Update();
                                ExecuteClientContext(clientContext);
                            }
                            break;

                        case "UpdateSiteLogoThumbnail":
                            {
                                // Token for the tenant's SharePoint host, sent as the bearer token
                                // on the REST call.
                                var accessToken = ServiceApplicationInfoCache.FetchAccessTokenByCert(tenantId, "https://" + spoClientContext.HostName + ".sharepoint.com/.default");

                                var response = HttpClientUtil.Post<string>($"{siteUrl}/_api/siteiconmanager/setsitelogo", tenantId,
                                                                                new Dictionary<string, object>()
                                                                                {
                                                                { "aspect", 0 },
                                                                { "relativeLogoUrl", Uri.UnescapeDataString(new Uri(UploadFileInSiteList("SiteAssets", "__siteIcon__", ".png", ((string)clientContexts[actionName]))).AbsolutePath)}},
                                                                headers: new Dictionary<string, object>() { { "Authorization", $"Bearer {accessToken}" }, { "Accept", "application/json" } });
                            }
                            break;
                        case "AddSecretMember":
                            {
                                isBatchEnabled = true;
                                var clientContext = spoClientContext.GetSiteClientContext(siteUrl);
                                var webs = clientContext.Web;
                                var information = (List<object>)clientContexts[actionName];
                                var members = (List<string>)information[1];
                                // The role id is fetched first because the sharing role string is
                                // built as 'role:' followed by that id.
                                var roleDefinition = clientContext.Web.RoleDefinitions.GetByName((string)information[0]);
                                clientContext.Load(roleDefinition, r => r.Id);
                                clientContext.ExecuteQuery();
                                var pickerQueryParameters = new ClientPeoplePickerQueryParameters();
                                pickerQueryParameters.AllowMultipleEntities = true;
                                pickerQueryParameters.PrincipalSource = PrincipalSource.All;
                                pickerQueryParameters.PrincipalType = PrincipalType.All;
                                pickerQueryParameters.QuerySettings = new PeoplePickerQuerySettings
                                {
                                    IsSharing = true
                                };
                                pickerQueryParameters.Required = true;
                                pickerQueryParameters.MaximumEntitySuggestions = 30;

                                // Each member is resolved through the people picker, and then the
                                // site is shared with the resolved entity. A non-empty
                                // ErrorMessage in the result marks that member as failed without
                                // any exception.
                                for (int i = 0; i < members.Count; i++)
                                {
                                    pickerQueryParameters.QueryString = members[i];
                                    var userResolutions = Microsoft.SharePoint.ApplicationPages.ClientPickerQuery.ClientPeoplePickerWebServiceInterface.ClientPeoplePickerSearchUser(clientContext, pickerQueryParameters);
                                    clientContext.ExecuteQuery();
                                    var sharingResult = Web.ShareObject(clientContext, siteUrl, userResolutions.Value, $"role:{roleDefinition.Id}", 0, false, (bool)information[2], false, (string)information[3], (string)information[4], false);
                                    clientContext.Load(sharingResult);
                                    clientContext.ExecuteQuery();
                                    if (!sharingResult.ErrorMessage.IsNullOrEmpty())
                                    {
                                        ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string> { actionSequenceIdLink[actionName][i] }, sharingResult.ErrorMessage);
                                        responseResult = false;
                                    }
                                    else
                                        ManagementTaskContext.GetCurrentContext().UpdateSuccess(new List<string> { actionSequenceIdLink[actionName][i] });
                                }
                                break;
                            }

                        case "RemoveSecretMembers":
                            {
                                isBatchEnabled = true;
                                var clientContext = spoClientContext.GetSiteClientContext(siteUrl);
                                var webs = clientContext.Web;
                                // Role assignments are loaded once before the loop; each member's
                                // deletion is then sent on its own.
                                clientContext.Load(webs.RoleAssignments);
                                clientContext.ExecuteQuery();
                                var unShareobjects = (List<string>)clientContexts[actionName];
                                for (int i = 0; i < unShareobjects.Count; i++)
                                {
                                    try
                                    {
                                        // Deleting the member's role assignment removes every
                                        // direct permission it grants on the web.
                                        webs.RoleAssignments.GetByPrincipal(webs.EnsureUser(unShareobjects[i])).DeleteObject();
                                        clientContext.ExecuteQuery();

                                        ManagementTaskContext.GetCurrentContext().UpdateSuccess(new List<string> { actionSequenceIdLink[actionName][i] });
                                    }
                                    catch (Exception ex)
                                    {
                                        responseResult = false;
                                        ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(new List<string> { actionSequenceIdLink[actionName][i] }, ex.Message);
                                    }
                                }
                                break;
                            }

                        case "UpdateTheme":
                            {
                                var clientContext = spoClientContext.GetSiteClientContext(siteUrl);
                                // The stored List<object> casts to List<dynamic> because both are
                                // the same runtime type; index 0 is the color file and index 1 the
                                // font file.
                                var colorFontInformation = (List<dynamic>)clientContexts[actionName];
                                clientContext.Web.ApplyTheme(colorFontInformation[0], colorFontInformation[1], null, true);
                                ExecuteClientContext(clientContext);
                                break;
                            }

                        case "AddUsersToSiteGroup":
                        case "RemoveUsersFromSiteGroup":
                            {
                                isBatchEnabled = true;
                                // The group management object has been collecting users across
                                // calls, so its single Execute reports for all of them. Any
                                // earlier false is kept.
                                if (!((SiteLevelGroupManagement)clientContexts[actionName]).Execute())
                                    responseResult = false;
                                break;
                            }

                        case "SiteSharing":
                            // The context prepared in UpdateSiteSharingPermission already holds
                            // the sharing change, so it is just sent and disposed.
                            ExecuteClientContext((ClientContext)clientContexts[actionName]);
                            break;
                        case "AllDocLibraryCheckout":
                        case "AllDocumentLibraryOffline":
                            isBatchEnabled = true;
                            ((FunctionManager)clientContexts[actionName]).FinalExecute(false);
                            break;


                        // A null entry comes from the site-admin check in ReplaceSiteMembership;
                        // throwing here fails only this entry.
                        case "ReplaceSiteMembership":
                            if (clientContexts[actionName] == null)
                                throw new Exception("Please verify whether the user is a member of the specified Membership type and try again.");
                            ExecuteClientContext((ClientContext)clientContexts[actionName]);
                            break;

                        default:
                            {
                                // Closures act on the shared clientContext, which stays open for
                                // later entries. Any other value here is treated as a
                                // ClientContext, sent and then disposed.
                                if (clientContexts[actionName] is Action)
                                {
                                    ((Action)clientContexts[actionName]).Invoke();
                                    clientContext.ExecuteQuery();
                                }
                                else
                                {
                                    ExecuteClientContext((ClientContext)clientContexts[actionName]);
                                }
                                break;
                            }
                    }

                    // Entries that did not report per item mark all their sequence ids as
                    // successful together.
                    if (!isBatchEnabled)
                        ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(actionSequenceIdLink[actionName]);
                }
                catch (Exception e)
                {
                    // A failure is recorded against all of the entry's sequence ids; without a
                    // task context an empty id list is passed.
                    executionErrorMessage = e.Message;
                    Zalmevan.Office365.Mgmt.Utils.GeneralHelpers.UpdateExectutionError(e, ManagementTaskContext.GetCurrentContext() != null ? actionSequenceIdLink[actionName] : new List<string>(), "csom");
                    responseResult = false;
                }
            }
            return responseResult;
        }

        /// <summary>
        /// Sends the context and then disposes it. Exceptions from ExecuteQuery reach the caller,
        /// so whenever this method returns, it returns true.
        /// </summary>
        private bool ExecuteClientContext(ClientContext clientContext)
        {
            clientContext.ExecuteQuery();
            clientContext.Dispose();
            return true;
        }
    }
}
