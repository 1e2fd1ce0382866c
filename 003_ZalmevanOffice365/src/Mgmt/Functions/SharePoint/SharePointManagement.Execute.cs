using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Nito.AsyncEx;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Mgmt.ManagementObjects;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Utils;
using GeneralHelpers = Zalmevan.Office365.Mgmt.Utils.GeneralHelpers;

namespace Zalmevan.Office365.Mgmt.Functions.SharePoint
{
    public partial class SharePointManagement
    {
        /// <summary>
        /// Runs the queued actions in the order they were queued. A payload is what the action
        /// queued: a client context with pending requests, a deferred CSOM change on the shared
        /// tenant context, the Graph group of a new group site, the new privacy, a site rename, or
        /// another management function whose own Execute runs it and reports its items. A null
        /// payload is an action that cannot be applied to this site, except for a group site's
        /// deletion, which goes through its group. A failing action marks its sequence ids failed
        /// and makes the result false; the rest still run. Nothing queued returns false.
        /// </summary>
        public bool Execute()
        {
            bool status = true;
            foreach (string actionName in clientContexts.Keys)
            {
                bool sequenceValueUpdated = false;
                actionSequenceIdLink.TryGetValue(actionName, out List<string> sequenceIds);
                try
                {
                    if (sequenceIds != null && !GeneralHelpers.IsManagementModeEnabled(tenantId, sequenceIds))
                    {
                        status = false;
                        continue;
                    }
                    object payload = clientContexts[actionName];
                    switch (payload)
                    {
                        case null when actionName == OfficeConst.O365Ops.DeleteGroupSite:
                            AsyncContext.Run(() => graphClient.Groups[targetObject.GroupId.ToString()].DeleteAsync());
                            break;
                        case null:
                            sequenceValueUpdated = true;
                            status = false;
                            if (sequenceIds != null)
                                ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage(sequenceIds, $"The action could not be applied to the site '{siteUrl}'.");
                            break;
                        case ClientContext context:
                            ExecuteClientContext(context);
                            break;
                        case Action change:
                            // Deferred changes are made on the shared tenant context's objects and
                            // sent with it.
                            change();
                            clientContext.ExecuteQuery();
                            break;
                        case Microsoft.Graph.Models.Group group:
                            var createdGroup = AsyncContext.Run(() => graphClient.Groups.PostAsync(group));
                            ManagementTaskContext.GetCurrentContext()?.setOutputValue(createdGroup?.Id, outputParams);
                            break;
                        case string privacy when actionName == OfficeConst.O365Ops.UpdatePrivacy:
                            if (targetObject is { GroupId: var groupId } && groupId != Guid.Empty)
                                AsyncContext.Run(() => graphClient.Groups[groupId.ToString()].PatchAsync(new Microsoft.Graph.Models.Group { Visibility = privacy }));
                            else
                                throw new InvalidOperationException($"The site '{siteUrl}' has no group, so its privacy cannot be changed.");
                            break;
                        case SiteRename siteRename:
                            // Renames run as a rename job on the admin site, which takes a token
                            // for SharePoint rather than for Graph.
                            var accessToken = ServiceApplicationInfoCache.FetchAccessTokenByCert(tenantId, spoClientContext.AdminSiteFullScope, true);
                            var renameJob = HttpClientUtil.Post<SiteRename>(spoClientContext.AdminSiteUrl.TrimEnd('/') + "/_api/SiteRenameJobs?api-version=1.4.7", tenantId, siteRename,
                                isAccessTokenRequired: false, headers: new Dictionary<string, object> { { "Authorization", $"Bearer {accessToken}" }, { "Accept", "application/json" } });
                            ManagementTaskContext.GetCurrentContext()?.setOutputValue(renameJob?.JobState, outputParams);
                            break;
                        case O365GroupManagement groupManagement:
                            sequenceValueUpdated = true;
                            status &= groupManagement.Execute();
                            break;
                        case SiteLevelGroupManagement siteLevelGroupManagement:
                            sequenceValueUpdated = true;
                            status &= siteLevelGroupManagement.Execute();
                            break;
                        case SiteLevelSharePointManagement siteLevelSharePointManagement:
                            sequenceValueUpdated = true;
                            status &= siteLevelSharePointManagement.Execute();
                            break;
                        default:
                            throw new NotSupportedException($"The action '{actionName}' cannot be run on the site '{siteUrl}'.");
                    }
                    if (!sequenceValueUpdated && sequenceIds != null)
                        ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(sequenceIds);
                }
                catch (Exception ex)
                {
                    status = false;
                    Log.Exception(ex, "SiteUrl " + siteUrl);
                    GeneralHelpers.UpdateExectutionError(ex, sequenceIds ?? new List<string>());
                }
            }
            if (clientContexts.Count == 0)
                status = false;
            return status;
        }
    }
}
