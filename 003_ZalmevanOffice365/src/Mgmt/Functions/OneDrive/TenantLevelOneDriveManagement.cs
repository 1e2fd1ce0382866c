/*
 * Queues tenant-wide OneDrive setting changes for SharePoint Online and applies them later in one
 * Execute pass. Each Update, Add or Remove method registers its action name through
 * FormActionSequenceIdLink and, when a task context exists, records the old and new value. It then
 * stores a deferred payload in actionToExecute: a delegate that sets a property on the shared
 * tenant, a ClientContext holding a pending update, or a list of group ids. Execute walks the
 * queued actions, checks management mode for each one, runs it and reports success or error per
 * action. Get reads current settings through its own context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Microsoft.SharePoint.ApplicationPages.ClientPickerQuery;
using Microsoft.SharePoint.Client;
using Microsoft.Online.SharePoint.TenantAdministration;
using Zalmevan.Office365.Mgmt.Utils;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Microsoft.Online.SharePoint.TenantManagement;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Util;

namespace Zalmevan.Office365.Mgmt.Functions.OneDrive {
  public class TenantLevelOneDriveManagement: IManagementFunction<Tenant>
  {
    public int tenantId;
    public ClientContext clientContext;
    /// <summary>
    /// Changed by the queued delegates; their updates are sent through clientContext when Execute
    /// invokes each delegate.
    /// </summary>
    public Tenant tenant;
    public Tenant objectToUpdate { get; set; }
    /// <summary>
    /// Source of the old values in change info. When it is null, old values are recorded as null,
    /// except in UpdateFileRequestFromAnyone, which loads it.
    /// </summary>
    public Tenant targetObject { get; set; }
    public bool isObjectToBeAdded { get; set; }
    public Dictionary<string, object> propertiesToBeUpdated { get; set;}
    public SPOClientContext spoClientContext;
    /// <summary>
    /// Get loads through this context rather than clientContext, where the delegates' updates are
    /// sent.
    /// </summary>
    public ClientContext getterContext;
    /// <summary>
    /// Keyed by action name, so calling the same method twice replaces the earlier payload. Values
    /// are an Action, a ClientContext, null, or a List&lt;string&gt; of group ids.
    /// </summary>
    private Dictionary<string, object> actionToExecute;
    /// <summary>
    /// Maps action names to the ids used for the management-mode check and for per-action success
    /// and error reporting.
    /// </summary>
    private Dictionary<string, List<string>> actionSequenceIdLink;
    string action;

    public TenantLevelOneDriveManagement(int tenantId)
    {
      Initialize(tenantId);
    }

    public TenantLevelOneDriveManagement(TenantMgmt tenantInfo)
    {
      Initialize(tenantInfo.tenantId);
    }

    private void Initialize(int tenantId)
    {
      this.tenantId = tenantId;
      spoClientContext = new SPOClientContext(tenantId);
      clientContext = spoClientContext.GetTenantClientContext();
      tenant = new Tenant(clientContext);
      actionSequenceIdLink = new Dictionary<string, List<string>>();
      actionToExecute = new Dictionary<string, object>();
      getterContext = spoClientContext.GetTenantClientContext();
    }

    public Tenant Get()
    {
      // The function id is looked up by name and used only for the execution status recorded
      // below.
      int functionId = ManagementFunctionInfo.Get("TenantLevelOneDriveManagement.Get").functionId;
      try
      {
        Tenant tenant = new Tenant(getterContext);
        getterContext.Load(tenant);
        getterContext.ExecuteQuery();
        GeneralHelpers.updateCurrentExecutionStatus(true,functionId,null,"graphapi");
        return tenant;
      }
      catch (Exception ex)
      {
        Log.Exception(ex);
        GeneralHelpers.updateCurrentExecutionStatus(false,functionId,ex,"csom");
        // On failure the exception is logged, a failure status is recorded, and null is returned
        // instead of throwing.
        return null;
      }
    }

    public void UpdateOneDriveExternalSharingSettings(int sharingCapability)
    {
      action = "UpdateOneDriveExternalSharingSettings";
      Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
      // The old enum value is cast to int? so it is recorded in the same numeric form as the new
      // value.
      ManagementTaskContext.GetCurrentContext()?.AddChangeInfo($"O365.SpoTenant:{nameof(Tenant.ODBSharingCapability)}".ToLower(),(int?)targetObject?.ODBSharingCapability, sharingCapability);
      actionToExecute[action] = new Action(() =>
      {
        // Nothing reaches the service here; Execute invokes this delegate and then runs
        // clientContext.ExecuteQuery.
        tenant.ODBSharingCapability = (SharingCapabilities)sharingCapability;
        tenant.Update();
      });
    }

    public void UpdateOneDriveRetentionPeriod(int days)
    {
      action = "UpdateOneDriveRetentionPeriod";
      Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
      ManagementTaskContext.GetCurrentContext()?.AddChangeInfo($"O365.SpoTenant:{nameof(Tenant.OrphanedPersonalSitesRetentionPeriod)}".ToLower(), targetObject?.OrphanedPersonalSitesRetentionPeriod,days);
      actionToExecute[action] = new Action(() =>
      {
        tenant.OrphanedPersonalSitesRetentionPeriod = days;
        tenant.Update();
      });
    }

    public void UpdateStorageConfiguration(long storageBytes)
    {
      action = "UpdateStorageConfiguration";
      Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
      // The quota is held in megabytes, so the old value is scaled to bytes to compare with the
      // byte input.
      ManagementTaskContext.GetCurrentContext()?.AddChangeInfo($"O365.SpoTenant:{nameof(Tenant.OneDriveStorageQuota)}".ToLower(), targetObject?.OneDriveStorageQuota* 1048576, storageBytes);
      actionToExecute[action] = new Action(() =>
      {
        // Integer division truncates. For example, 1099511627776 bytes becomes 1048576 MB, and
        // anything below 1048576 bytes becomes 0.
        tenant.OneDriveStorageQuota = storageBytes/ 1048576L;
        tenant.Update();
      });
    }

    public void UpdateBlockedUploadFileTypes(string fileTypes)
    {
      action = "UpdateBlockedUploadFileTypes";
      Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
      // The current list is joined with commas to match the format of the fileTypes input.
      var blockedFileExtensions = targetObject == null ? null : string.Join(',', targetObject.ExcludedFileExtensionsForSyncClient);
      ManagementTaskContext.GetCurrentContext()?.AddChangeInfo($"O365.SpoTenant:{nameof(Tenant.ExcludedFileExtensionsForSyncClient)}".ToLower(), blockedFileExtensions, fileTypes);
      actionToExecute[action] = new Action(() =>
      {
        // Entries are split on commas without trimming, so "exe, dll" yields "exe" and " dll".
        tenant.ExcludedFileExtensionsForSyncClient = fileTypes.Split(',').ToList();
        tenant.Update();
      });
    }

    public void UpdateFileRequestFromAnyone(bool status, int? days = -1)
    {
      // The default of -1 becomes 0. An explicit null stays null, which leaves the expiration
      // setting unchanged below.
      days = days == -1 ? 0 : days;
      action = "UpdateFileRequestFromAnyone";
      Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
      // Enabling file requests requires tenant sharing set to anyone and folder anonymous links
      // set to edit, read from the tenant (loaded here when it wasn't). Otherwise a null entry is
      // queued so Execute reports the failure message instead of applying it. Disabling is always queued.
      targetObject ??= Get();
      if (status && (targetObject.SharingCapability != SharingCapabilities.ExternalUserAndGuestSharing ||
        targetObject.FolderAnonymousLinkType != AnonymousLinkType.Edit)) {
          actionToExecute[action] = null;
          return;
        }

      // Unlike the delegate-based methods, this change is staged on a separate context, which
      // becomes the payload; Execute sends it and then disposes it.
      var ctx = spoClientContext.GetTenantClientContext();
      var tenant = new Tenant(ctx);

      tenant.OneDriveRequestFilesLinkEnabled = status;
      ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoTenant:CoreRequestFilesLinkEnabled".ToLower(),targetObject?.OneDriveRequestFilesLinkEnabled , status);
      if (days != null)
      {
        tenant.OneDriveRequestFilesLinkExpirationInDays = (int)days;
        // A current value of -1 is recorded as 0, matching the mapping of the input above.
        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoTenant:CoreRequestFilesLinkExpirationInDays".ToLower(),targetObject?.OneDriveRequestFilesLinkExpirationInDays == -1 ? 0 : targetObject?.OneDriveRequestFilesLinkExpirationInDays, days);
      }
      tenant.Update();
      actionToExecute[action] = ctx;
    }

    public void AddAccessRestriction(List<string> groupsToAdd)
    {
      Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.FormActionSequenceIdLink("AddAccessRestriction", actionSequenceIdLink);
      ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoTenant:SecurityGroup".ToLower(),null, groupsToAdd);
      // Only raw ids are stored; Execute resolves them to security groups and merges them into the
      // tenant list.
      actionToExecute["AddAccessRestriction"] = groupsToAdd;
    }

    public void RemoveAccessRestriction(List<string> groupsToRemove)
    {
      Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.FormActionSequenceIdLink("RemoveAccessRestriction", actionSequenceIdLink);
      ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.SpoTenant:SecurityGroup".ToLower(), null, groupsToRemove);
      actionToExecute["RemoveAccessRestriction"] = groupsToRemove;
    }

    public bool Execute()
    {
      bool isSuccess=true;
      foreach (string executionSequence in actionToExecute.Keys)
      {
        bool preRequisiteCheckFailed = false;
        // Each action has its own try, so one failing action is recorded and the loop moves on to
        // the rest.
        try
        {
          // Actions with no sequence-id entry skip this check. A disabled action is marked failed
          // and skipped, with no success or error recorded here.
          if (actionSequenceIdLink.ContainsKey(executionSequence) && !GeneralHelpers.IsManagementModeEnabled(tenantId, actionSequenceIdLink[executionSequence]))
          {
            isSuccess = false;
            preRequisiteCheckFailed = true;
            continue;
          }          
          switch (executionSequence)
          {
            case "UpdateFileRequestFromAnyone":
              // A null payload means the prerequisite check failed; throwing sends the message to
              // the catch below, which records it as the action's error.
              if (actionToExecute[executionSequence] == null)
                throw new Exception("File Requests can't be enabled due to the following issue(s):  External sharing setting: Not set to 'Anyone.'  Folder permissions: Must be set to 'View, Edit, and Upload.' Please ensure these settings are updated and try again.");
              ExecuteClientContext((ClientContext)actionToExecute[executionSequence]);
              break;
            case "AddAccessRestriction":
              List<string> errorNote = new List<string>();
              var adminCtx = spoClientContext.GetTenantClientContext();
              var adminTenant = new Tenant(adminCtx);
              adminCtx.Load(adminTenant, t => t.AllowSelectSGsInODBListInTenant);
              adminCtx.ExecuteQuery();
              // The current allowed-group list is read fresh, and newly resolved keys are appended
              // to it.
              var groupIdTitleMapping = adminTenant.AllowSelectSGsInODBListInTenant ?? new List<string>();
              var peoplePickerQueryParameters = new ClientPeoplePickerQueryParameters();
              peoplePickerQueryParameters.AllowEmailAddresses = true;
              // The people picker is limited to security groups, with up to 30 suggestions from
              // the listed principal sources.
              peoplePickerQueryParameters.MaximumEntitySuggestions = 30;
              peoplePickerQueryParameters.PrincipalSource = PrincipalSource.UserInfoList | PrincipalSource.Windows | PrincipalSource.MembershipProvider | PrincipalSource.RoleProvider;
              peoplePickerQueryParameters.PrincipalType = PrincipalType.SecurityGroup;
              peoplePickerQueryParameters.SharePointGroupID = 0;
              foreach (string guid in (List<string>)actionToExecute[executionSequence])
              {
                peoplePickerQueryParameters.QueryString = guid;
                var clientResult = ClientPeoplePickerWebServiceInterface.ClientPeoplePickerResolveUser(adminCtx, peoplePickerQueryParameters);
                try
                {
                  adminCtx.ExecuteQuery();
                  // The stored entry is the Key field of the resolved entity's JSON. A group that
                  // is already in the list is reported rather than added twice.
                  var securityGroupID = JObject.Parse(clientResult.Value)?["Key"]?.ToString();
                  if ((securityGroupID != null) && (!groupIdTitleMapping.Contains(securityGroupID))) groupIdTitleMapping.Add(securityGroupID);
                  else{                   
                    errorNote.Add($"Group {guid} is already added.");
                  }
                }
                catch (Exception ex)
                {
                  // A group that fails to resolve is logged and skipped with an error note, so it
                  // marks the action as failed.
                  Log.Exception(ex, $"Group id {guid} " + clientResult.Value);
                  errorNote.Add($"Group {guid} could not be resolved.");
                }
              }
              // Any note marks the action failed and stops the success report. Groups that did
              // resolve are still saved below.
              if(errorNote.Count > 0) {
                isSuccess = false;
                preRequisiteCheckFailed = true;
                ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage(actionSequenceIdLink[executionSequence], errorNote);
              }
              adminTenant.AllowSelectSGsInODBListInTenant = groupIdTitleMapping;
              adminTenant.Update();
              ExecuteClientContext(adminCtx);
              break;
            case "RemoveAccessRestriction":
              List<string> err = new List<string>();
              var adminctx = spoClientContext.GetTenantClientContext();
              var admintenant = new Tenant(adminctx);
              adminctx.Load(admintenant, t => t.AllowSelectSGsInODBListInTenant);
              adminctx.ExecuteQuery();
              // Existing entries are keyed by the text after their last '|', so callers pass bare
              // ids; "a|b|abc" is matched by "abc". Two entries with the same trailing id make
              // ToDictionary throw.
              var groupToDel = admintenant.AllowSelectSGsInODBListInTenant?.ToDictionary(key => key.Split('|').Last()) ?? new Dictionary<string, string>();
              foreach(string guid in (List<string>)actionToExecute[executionSequence])
              {
                if(groupToDel.ContainsKey(guid)) groupToDel.Remove(guid);
                else err.Add($"Group {guid} does not exist.");
              }
              // Unknown ids are reported as errors, but the remaining removals are still saved.
              if(err.Count > 0) {
                isSuccess = false;
                preRequisiteCheckFailed = true;
                ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage(actionSequenceIdLink[executionSequence], err);
              }
              admintenant.AllowSelectSGsInODBListInTenant = groupToDel.Values.ToList();
              admintenant.Update();
              ExecuteClientContext(adminctx);
              break;
            default:
              // The delegates only set properties on the shared tenant; the ExecuteQuery that
              // follows sends that update.
              if (actionToExecute[executionSequence] is Action)
              {
                ((Action)(actionToExecute[executionSequence])).Invoke();
                clientContext.ExecuteQuery();
              }
              else
                ExecuteClientContext((ClientContext)actionToExecute[executionSequence]);
              break;
          }
          // Success is reported only when no management-mode check or group error has already
          // marked the action failed.
          if (!preRequisiteCheckFailed) ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(actionSequenceIdLink[executionSequence]);
        }
        catch (Exception ex)
        {
          // Without a task context, the error is recorded against an empty id list.
          var actionSequenceId = ManagementTaskContext.GetCurrentContext() != null ? actionSequenceIdLink[executionSequence] : new List<string>();
          GeneralHelpers.UpdateExectutionError(ex, actionSequenceId,"csom");
          isSuccess = false;
        }
      }
      return isSuccess;
    }

    private bool ExecuteClientContext(ClientContext clientContext)
    {
      // The context is disposed after the query, so contexts passed here cannot be reused. If
      // ExecuteQuery throws, disposal is skipped.
      clientContext.ExecuteQuery();
      clientContext.Dispose();
      return true;
    }
  }
}
