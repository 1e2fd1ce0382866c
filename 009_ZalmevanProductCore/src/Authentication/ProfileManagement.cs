/*
 * Manages administrator accounts: switching an account between super admin and delegated admin,
 * adding admins, sending invitations, and keeping role-based delegation within license limits.
 * UpdateAdminPrivilege, UpdatePermissions and SendInvite do not act at once; they queue UpdateRole
 * or Invite through the base class's AddAction using the reflected MethodInfo fields, so a
 * constructor or ConstructorCallBack must set targetObject first. UpdateRole runs under a static
 * lock, validates, saves the account, then rebuilds delegation, caches and audit records. Track
 * and TrackAudit turn an old and a new product-delegation map into added and removed audit
 * entries, while static helpers count, filter or disable accounts holding granular roles.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Zalmevan.Common.Constants;
using Zalmevan.Configurations.Entities;
using Zalmevan.Configurations.Enums;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Authentication
{
  /// <summary>Entity Management class for Technician.</summary>
  public class ProfileManagement : Zalmevan.ProductCore.Entity.Monitoring.MonitoringEntityManagement<Account>
  {
    /// <summary>Default constructor</summary>
    public ProfileManagement() {}

    /// <summary>Constructor to assign the add or modify Technician</summary>
    /// <param name="objectId">ObjectId</param>
    public ProfileManagement(System.Guid objectId) =>
    this.targetObject = this.objectToUpdate = Enumerable.FirstOrDefault<Account>(Enumerable.Where<Account>((IEnumerable<Account>) Zalmevan.ProductCore.Essentials.Caching.TableCache.GetAll<Account>(), (System.Func<Account, bool>) (a => a.objectId == objectId)));

    /// <summary>Constructor to assign the add or modify technician by id</summary>
    /// <param name="id">id</param>
    public ProfileManagement(long id) =>
    this.targetObject = this.objectToUpdate = Zalmevan.ProductCore.Essentials.Caching.TableCache.Get<Account>(id.ToString());

    /// <summary>Object constructor for Validations, if any, can be declared here</summary>
    /// <param name="account">account</param>
    protected override void ConstructorCallBack(Account account) =>
    this.targetObject = this.objectToUpdate = account;

    /// <summary>Updates the admin privilege for the tech</summary>
    /// <param name="isSuperAdmin">Updates the given target object privilege</param>
    public void UpdateAdminPrivilege(bool isSuperAdmin)
    {
      // Queues the same UpdateRole method that UpdatePermissions uses, under a different action
      // name, with the flag as its only argument. No delegation data is touched here, so when the
      // queued UpdateRole runs for a delegated admin it works from whatever DelegationInfo and
      // allowedProducts targetObject already carries.
      this.AddAction("UpdateAdminPrivilege", (MethodInfo) ProfileManagement.UpdateRoleMethodInfo, new object[1]{ isSuperAdmin
      });
    }

    /// <summary>Update the permissions for the tech</summary>
    /// <param name="isSuperAdmin">Updates the given target object privilege</param>
    /// <param name="delegationInfo">Delegation info</param>
    public void UpdatePermissions(bool isSuperAdmin, string delegationInfo)
    {
      // Delegation data is refreshed only when the account is becoming or staying a delegated
      // admin; for a super admin the stored DelegationInfo is left alone, and UpdateRole later
      // empties its product delegation instead.
      if (!isSuperAdmin)
      {
        // A null or empty delegationInfo keeps the account's current DelegationInfo, so the
        // product list below is then recomputed from the existing value rather than cleared.
        if (!Zalmevan.Common.Extensions.StringExtensions.IsNullOrEmpty(delegationInfo))
          this.targetObject.DelegationInfo = delegationInfo;
        // allowedProducts must be set before the queued action runs, because UpdateRole passes it
        // to AccountManager.DelegateProducts in its delegated-admin branch.
        this.targetObject.allowedProducts = Zalmevan.ProductCore.Authentication.Models.ProductDelegationData.GetEnabledProducts(this.targetObject.DelegationInfo);
      }
      // The in-memory changes made above are not saved here; they reach storage only when the
      // queued UpdateRole calls AccountManager.UpdateTechnician. If the action never runs,
      // targetObject keeps the unsaved values.
      this.AddAction("UpdatePermissions", (MethodInfo) ProfileManagement.UpdateRoleMethodInfo, new object[1]
      {
        isSuperAdmin
      });
    }

    /// <summary>
    /// Invoked by reflection through UpdateRoleMethodInfo and reports a success flag plus a
    /// user-facing message instead of throwing. Checks run in a fixed order before anything is
    /// changed: caller permission, self-edit, last enabled super admin, then, when demoting, email
    /// authorization and the role-delegation license. A failed check returns before any field of
    /// targetObject is touched.
    /// </summary>
    private (bool success, string msg) UpdateRole(bool isSuperAdmin)
    {
      // The static lock serializes every UpdateRole call in the process, so two role changes
      // cannot interleave their super-admin and license counts with their updates.
      lock (ProfileManagement.updateRoleLockObj)
      {
        Zalmevan.ProductCore.Essentials.Tracking.Tracker.UpdateUserEvent("AdminMgmt", "UpdateRoleSettings");
        Zalmevan.Common.Utils.Log.Info((string) $"Update account  id {(object) this.targetObject.id} to  Status {(object) isSuperAdmin}");
        // The delegation context of the current call supplies the acting user's id, used for the
        // permission check, the self-edit check and the audit entry written after a successful
        // save.
        Zalmevan.ProductCore.Essentials.Delegation.DelegationContext currentContext = Zalmevan.ProductCore.Essentials.Delegation.DelegationContext.GetCurrentContext();
        long userId = currentContext.userId;
        // The super-admin requirement is checked only in user scope; when isUserScope is false the
        // caller's own role is not examined here.
        if (currentContext.isUserScope && !Account.IsSuperAdmin(userId))
        {
          string msg1 = "Only SuperAdmin can perform change role operation.";
          Zalmevan.ProductCore.Essentials.Tracking.Tracker.UpdateUserEvent("AdminMgmt-Error", "ChangeRole - " + msg1);
          return (false, msg1);
        }
        // Compares the caller's id with the target's id, so an admin cannot promote or demote
        // their own account.
        if (userId == this.targetObject.id)
          return (false, "You can't update role to your own account.");
        // Refuses to demote an enabled super admin when the enabled super-admin count is exactly
        // 1. Example: two enabled super admins give a count of 2, so the demotion proceeds; with
        // one, it is refused. A disabled super admin (accountStatus false) skips this check.
        if (this.targetObject.accountStatus && this.targetObject.isSuperAdmin && !isSuperAdmin && AccountManager.GetEnabledSuperAdminCount() == 1)
          return (false, "Product requires at least one SuperAdmin.");
        // The remaining checks apply only when the target is to become a delegated admin.
        if (!isSuperAdmin)
        {
          // Demotion is blocked while the email handler reports an active product account for this
          // user.
          if (Zalmevan.ProductCore.Essentials.EmailHandler.MailAppSettings.UserHasProductAccount(this.targetObject.id))
            return (false, "The email authorization given by this user is still active. Before removing Super Admin access, please update email authorization by navigating to 'Settings > Notification Setup > Email Config'.");
          // The license check applies only when the account does not yet have a granular role but
          // its delegation info enables at least one product whose delegation has one, meaning the
          // change would take up an additional role-delegation slot.
          if (!this.targetObject.hasGranularRole && !Zalmevan.Common.Extensions.StringExtensions.IsNullOrEmpty(this.targetObject.DelegationInfo) && Enumerable.Any<System.Collections.Generic.KeyValuePair<int, Zalmevan.ProductCore.Authentication.Models.ProductDelegationData>>((System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<int, Zalmevan.ProductCore.Authentication.Models.ProductDelegationData>>) Zalmevan.ProductCore.Authentication.Models.ProductDelegationData.GetEnabledProductDelegationObject(this.targetObject.DelegationInfo), (System.Func<System.Collections.Generic.KeyValuePair<int, Zalmevan.ProductCore.Authentication.Models.ProductDelegationData>, bool>) (x => x.Value.HasGranularRole())))
          {
            Zalmevan.ProductCore.Essentials.License.FeaturePack featurePack = Zalmevan.ProductCore.Essentials.License.LicenseManagement.GetFeaturePack(Zalmevan.ProductCore.Essentials.License.FeatureNames.Delegation, Zalmevan.ProductCore.Essentials.License.FeatureNames.RoleDelegate);
            // With a partially allowed pack, the change passes only while freeLimit exceeds the
            // number of enabled accounts that already have granular roles. Example: freeLimit 1
            // and one such account gives 1 > 1 false, so it is refused; with none, 1 > 0 holds and
            // the change continues. A null pack skips the check.
            if (featurePack != null && featurePack.isPartiallyAllowed && !(featurePack.freeLimit > Enumerable.Count<Account>(Enumerable.Where<Account>(Zalmevan.ProductCore.Essentials.Caching.TableCache.Get<Account>(), (System.Func<Account, bool>) (a => global::Zalmevan.ProductCore.Entity.Costing.CostableEntityExtension.IsEnabled<Account>(a) && a.hasGranularRole)))))
            {
              string msg = "Please upgrade to Pro or Pro Plus pack to use role based delegation feature.";
              return (false, msg);
            }
          }
        }
        // Fields are reset to a baseline before the first save: hasGranularRole false and
        // UserRoleType 2. AdminType becomes 1 for a super admin and otherwise keeps its value
        // until the delegated-admin branch recomputes all three.
        this.targetObject.isSuperAdmin = isSuperAdmin;
        this.targetObject.hasGranularRole = false;
        this.targetObject.UserRoleType = 2;
        this.targetObject.AdminType = isSuperAdmin ? 1 : this.targetObject.AdminType;
        // Reads the pre-change state from the database rather than the cache, because targetObject
        // may already hold a DelegationInfo replaced by UpdatePermissions. oldState is null when
        // no stored row has this id.
        var oldState = Enumerable.FirstOrDefault(Enumerable.Select(Enumerable.Where<Account>(Zalmevan.ProductCore.Persistence.DBService.FetchDatabaseItems<Account>(), (System.Func<Account, bool>) (x => x.id == this.targetObject.id)), x => new { x.DelegationInfo, x.isSuperAdmin }));
        // The old per-product delegation map is kept only for the audit comparison in Track; with
        // no stored row it is built from a null DelegationInfo.
        Dictionary<int, Zalmevan.ProductCore.Authentication.Models.ProductDelegationData> oldPrdDelegationInfo = Zalmevan.ProductCore.Authentication.Models.ProductDelegationData.GetEnabledProductDelegationObject(oldState?.DelegationInfo);
        // Starts empty and is filled only after the first save succeeds: one entry 0 for a super
        // admin, or the products with management access for a delegated admin.
        this.targetObject.ProductsWithManagementAccess = new List<int>();
        // First save. If it fails, none of the delegation, cache or audit work below runs and the
        // error path at the end returns false.
        if (AccountManager.UpdateTechnician(this.targetObject))
        {
          // The role audit entry is written only when the stored super-admin flag actually differs
          // from the new one; re-saving the same role records nothing here.
          if (oldState != null && oldState.isSuperAdmin != isSuperAdmin)
            Zalmevan.ProductCore.Essentials.Tracking.AccountAuditTracker.AddAccountAuditTrack(userId, ModulesEnum.Common, SubModulesEnum.Technician, ActionName.UpdateRole, this.targetObject.loginName, (object) this.targetObject.id, (object) this.targetObject, isSuperAdmin ? "Super Admin" : "Delegated Admin");
          // Super-admin branch: removes scope and role delegation, clears cached dashboard stats
          // and assigned roles, recomputes alert-policy and scheduled-report permissions for this
          // one account, and empties its product delegation.
          if (this.targetObject.isSuperAdmin)
          {
            // The list is reset just above, so after this step it holds 0 as its single entry.
            this.targetObject.ProductsWithManagementAccess.Add(0);
            AccountScopeDelegationManager.CleanDelegationForUser(this.targetObject.id);
            // Each cache clear and recompute here is passed a set holding only this account's id,
            // so other accounts' cached data is left in place.
            Zalmevan.ProductCore.Essentials.Reporting.Dashboard.DashboardStatsCache.DeleteStats(new System.Collections.Generic.HashSet<long>()
            {
              this.targetObject.id
            }, true);
            Zalmevan.ProductCore.Essentials.Delegation.Roles.DelegationProfileManager.ClearAssignedRolesCache(this.targetObject.id);
            Zalmevan.ProductCore.Essentials.Alerting.Delegation.AlertPolicyPermissionManager.Recompute(0L, new System.Collections.Generic.HashSet<long>()
            {
              this.targetObject.id
            });
            Zalmevan.ProductCore.Essentials.Reporting.Scheduler.ScheduleReportPermissionManager.Recompute(0, new System.Collections.Generic.HashSet<long>()
            {
              this.targetObject.id
            });
            // An empty product list is passed, so no product-level delegation remains for the
            // account.
            AccountManager.DelegateProducts(this.targetObject.id, new System.Collections.Generic.List<int>());
          }
          else if (!Zalmevan.Common.Extensions.StringExtensions.IsNullOrEmpty(this.targetObject.DelegationInfo))
          {
            // Any exception while rebuilding delegation is logged and swallowed. The method still
            // goes on to refresh caches and return success, since the first save already
            // succeeded, so the account may be left with partial delegation.
            try
            {
              // Parses only the enabled products from DelegationInfo; the map is keyed by product
              // id and is reused for scopes, roles and the audit comparison below.
              Dictionary<int, Zalmevan.ProductCore.Authentication.Models.ProductDelegationData> delegationList = Zalmevan.ProductCore.Authentication.Models.ProductDelegationData.GetEnabledProductDelegationObject(this.targetObject.DelegationInfo);
              // Recomputed from the parsed data after being cleared before the first save, so the
              // stored flag follows the current delegation.
              this.targetObject.hasGranularRole = Enumerable.Any<System.Collections.Generic.KeyValuePair<int, Zalmevan.ProductCore.Authentication.Models.ProductDelegationData>>((System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<int, Zalmevan.ProductCore.Authentication.Models.ProductDelegationData>>) delegationList, (System.Func<System.Collections.Generic.KeyValuePair<int, Zalmevan.ProductCore.Authentication.Models.ProductDelegationData>, bool>) (x => ((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) x.Value).HasGranularRole()));
              // Adds the product id of each delegation entry whose HasManagementAccess is true.
              this.targetObject.ProductsWithManagementAccess.AddRange(Enumerable.Select<Zalmevan.ProductCore.Authentication.Models.ProductDelegationData, int>(Enumerable.Where<Zalmevan.ProductCore.Authentication.Models.ProductDelegationData>((System.Collections.Generic.IEnumerable<Zalmevan.ProductCore.Authentication.Models.ProductDelegationData>) delegationList.Values, (System.Func<Zalmevan.ProductCore.Authentication.Models.ProductDelegationData, bool>) (x => x.HasManagementAccess())), (System.Func<Zalmevan.ProductCore.Authentication.Models.ProductDelegationData, int>) (x => x.productId)));
              // UserRoleType is 1 when no product grants management access and 2 otherwise.
              // Example: two delegated products, neither with management access, give a count of
              // 0, so the value is 1.
              this.targetObject.UserRoleType = this.targetObject.ProductsWithManagementAccess.Count <= 0 ? 1 : 2;
              // AdminType is picked by priority: 2 if any product has full access; else 3 if any
              // product has a container whose roles are exactly [0] and whose scope count is not
              // zero (a null scope list also passes); else 4. Example: a container with roles [0]
              // and scopes [5] gives 3; roles [0, 7] gives 4.
              if (Enumerable.Any<System.Collections.Generic.KeyValuePair<int, Zalmevan.ProductCore.Authentication.Models.ProductDelegationData>>((System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<int, Zalmevan.ProductCore.Authentication.Models.ProductDelegationData>>) delegationList, (System.Func<System.Collections.Generic.KeyValuePair<int, Zalmevan.ProductCore.Authentication.Models.ProductDelegationData>, bool>) (x => ((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) x.Value).hasFullAccess)))
                this.targetObject.AdminType = 2;
              else if (Enumerable.Any<System.Collections.Generic.KeyValuePair<int, Zalmevan.ProductCore.Authentication.Models.ProductDelegationData>>((System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<int, Zalmevan.ProductCore.Authentication.Models.ProductDelegationData>>) delegationList, (System.Func<System.Collections.Generic.KeyValuePair<int, Zalmevan.ProductCore.Authentication.Models.ProductDelegationData>, bool>) (x => Enumerable.Any<Zalmevan.ProductCore.Authentication.Models.RolesContainer>((System.Collections.Generic.IEnumerable<Zalmevan.ProductCore.Authentication.Models.RolesContainer>) ((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) x.Value).roleContainers, (System.Func<Zalmevan.ProductCore.Authentication.Models.RolesContainer, bool>) (rc => rc?.roles?.Count == 1 && rc.roles[0] == 0 && rc?.scopes?.Count<int>() != 0)))))
                this.targetObject.AdminType = 3;
              else
                this.targetObject.AdminType = 4;
              // Scopes, roles and products are applied from the same parsed map, so all three come
              // from one reading of DelegationInfo.
              AccountScopeDelegationManager.DelegateScopes(this.targetObject.id, delegationList);
              Zalmevan.ProductCore.Essentials.Delegation.Roles.DelegationProfileManager.DelegateRoles(this.targetObject.id, delegationList);
              AccountManager.DelegateProducts(this.targetObject.id, this.targetObject.allowedProducts);
              // When the account was a super admin before, the old map is replaced by an empty
              // one, so every current product is audited as newly added.
              if (oldState != null && oldState.isSuperAdmin)
                ProfileManagement.Track(this.targetObject.id, delegationList, new Dictionary<int, Zalmevan.ProductCore.Authentication.Models.ProductDelegationData>());
              else
                ProfileManagement.Track(this.targetObject.id, delegationList, oldPrdDelegationInfo);
              // Called after scopes, roles and products have been delegated, so it runs against
              // the new assignments. The account is then saved a second time to store the
              // recomputed hasGranularRole, UserRoleType, AdminType and product list; the result
              // of that save is not checked.
              Zalmevan.ProductCore.Essentials.Delegation.Roles.DelegationProfileManager.Initialize();
              AccountManager.UpdateTechnician(this.targetObject);
            }
            catch (Exception ex)
            {
              // The account id is part of the message so the failed switch can be traced to one
              // account.
              Zalmevan.Common.Utils.Log.Exception(ex, "Unable to switch to delegated admin " + this.targetObject.id.ToString(), true);
            }
          }
          // Post-update refresh runs in both branches, and also for a delegated admin with no
          // delegation info, who skips both branches.
          Zalmevan.ProductCore.Essentials.Delegation.DynamicScope.UserScopeCache.Reinitialize(this.targetObject.id);
          // Recomputes access counts for this account once per scope id listed in ScopeInfoCache,
          // looking up each scope's control in DelegationManager.MapById.
          foreach (int scope in (IEnumerable<int>) Zalmevan.ProductCore.Essentials.Caching.ScopeInfoCache.Scopes)
            Zalmevan.ProductCore.Essentials.Delegation.Persistence.DelegatedItemAccessCount.ComputeUserAccess(Zalmevan.ProductCore.Essentials.Delegation.DelegationManager.MapById[scope], this.targetObject.id);
          Zalmevan.ProductCore.Essentials.Delegation.ConfigurationProfileDelegation.UpdateFilterWiseRecordForUser(this.targetObject.id, null, null);
          // The sidebar links are told about the role change for this one account id.
          Zalmevan.ProductCore.Essentials.ReportBoard.SidebarLinks.onRoleUpdate(new System.Collections.Generic.HashSet<long>()
          {
            this.targetObject.id
          });
          // The message uses the login name rather than the id, since it is shown to the caller.
          return (true, this.targetObject.loginName + " role updated successfully");
        }
        // Reached only when the first save failed.
        Zalmevan.ProductCore.Essentials.Tracking.Tracker.UpdateUserEvent("AdminMgmt-Error", "Enable/Disable error");
        // The in-memory account already carries the new role fields even though the save failed;
        // its computed properties are re-derived from those values before the error message is
        // returned.
        this.targetObject.PopulateComputedProps();
        return (false, "Error occurred on updating the role for " + this.targetObject.loginName);
      }
    }

    /// <summary>Add  Administrator objects</summary>
    /// <param name="productUsersToBeAdded">productUsersToBeAdded</param>
    /// <param name="isSuperAdmin">isSuperAdmin</param>
    /// <param name="delegationInfo">delegationInfo</param>
    /// <param name="templateIdToSendInvite">templateIdToSendInvite</param>
    public void AddAdmins(string productUsersToBeAdded, bool isSuperAdmin, string delegationInfo, int templateIdToSendInvite)
    {
      // Computed once outside the lambda, so every account passed through preActionCode is given
      // the same list object.
      List<int> allowedProducts = Zalmevan.ProductCore.Authentication.Models.ProductDelegationData.GetEnabledProducts(delegationInfo);
      // Copies the role flag, invite template, raw delegation info and product list onto each
      // account handed to this delegate; it is passed to PrepareDataForAddEntitiesAndAddAction
      // together with the raw productUsersToBeAdded string.
      Action<Account> preActionCode = (Action<Account>) (account =>
      {
        account.isSuperAdmin = isSuperAdmin;
        account.TemplateIdToSendInvite = templateIdToSendInvite;
        account.DelegationInfo = delegationInfo;
        account.allowedProducts = allowedProducts;
      });
      this.PrepareDataForAddEntitiesAndAddAction("AddAdmins", productUsersToBeAdded, preActionCode);
    }

    /// <summary>Programmatically send invitation to target system users</summary>
    /// <param name="templateId">templateId of chosen email template</param>
    public void SendInvite(int templateId)
    {
      // A template id of 0 queues nothing and only logs an error, so no invitation is attempted
      // for it.
      if (templateId == 0)
      {
        Zalmevan.Common.Utils.Log.Error("Action called with templateId => 0");
      }
      else
      {
        // Queues the static Invite through InviteMethodInfo with the target's id and the chosen
        // template; the two arguments are in the order Invite declares them.
        this.AddAction("SendInvite", (MethodInfo) ProfileManagement.InviteMethodInfo, new object[2]
        {
          (object) this.targetObject.id,
          (object) templateId
        });
      }
    }

    /// <summary>Send Invitation for the system user or not</summary>
    /// <param name="id">id</param>
    /// <param name="templateId">templateId of chosen email template</param>
    /// <returns>status</returns>
    public static (bool success, string msg) Invite(long id, int templateId)
    {
      // result stays false on every early return and on the send-failure path; msg is assigned on
      // every path before the final return.
      bool result = false;
      Zalmevan.Common.Utils.Log.Info((string) $"sendInvite id => {(object) id} | templateId => {(object) templateId}");
      string msg;
      try
      {
        // The sender is the user in the current delegation context; their account is fetched once
        // and reused both for the permission check and as the mail's sender.
        long userId = Zalmevan.ProductCore.Essentials.Delegation.DelegationContext.GetCurrentContext().userId;
        Account accountWhoIsSendingMail = AccountManager.GetTechnicianById(userId);
        if (!Account.IsSuperAdmin(userId, accountWhoIsSendingMail))
        {
          msg = "Only SuperAdmin can invite an account.";
          Zalmevan.ProductCore.Essentials.Tracking.Tracker.UpdateUserEvent("AdminMgmt", "Error -" + msg);
          return (false, msg);
        }
        // The target is looked up by id through AccountManager rather than taken from
        // targetObject, since this method is static.
        Account technicianById = AccountManager.GetTechnicianById(id);
        if (technicianById == null)
        {
          Zalmevan.Common.Utils.Log.Error((string) $" There is not matching accounts for the requested id {(object) id} in sendInvite");
          msg = "Administrator does not exists";
          Zalmevan.ProductCore.Essentials.Tracking.Tracker.UpdateUserEvent("AdminMgmt-Error", "Invite- Administrator does not exists");
          return (false, msg);
        }
        // Nito.AsyncEx AsyncContext.Run blocks the current thread until the asynchronous mail send
        // completes and returns its boolean result.
        result = Nito.AsyncEx.AsyncContext.Run<bool>((System.Func<Task<bool>>) (() => Zalmevan.ProductCore.Essentials.Alerting.SendTemplateMail.Invite(technicianById, accountWhoIsSendingMail, templateId)));
        if (result)
        {
          // isInvited is read before it is overwritten, so the tracking event can tell a first
          // invite from a reinvite.
          bool canSendReinvite = technicianById.isInvited;
          // After a successful send the pending template id is cleared to 0 and the account is
          // marked invited, then saved.
          technicianById.TemplateIdToSendInvite = 0;
          technicianById.isInvited = true;
          AccountManager.UpdateTechnician(technicianById);
          msg = "Invitation mail has been sent to " + technicianById.loginName + ".";
          Zalmevan.ProductCore.Essentials.Tracking.Tracker.UpdateUserEvent("AdminMgmt", canSendReinvite ? "Reinvite" : "invite");
        }
        else
        {
          // On a failed send nothing on the account is changed or saved; only the message and the
          // error event differ.
          msg = "Invitation mail has not been sent to " + technicianById.loginName + ".";
          Zalmevan.ProductCore.Essentials.Tracking.Tracker.UpdateUserEvent("AdminMgmt-Error", technicianById.isInvited ? "Reinvite" : "invite");
        }
        // The audit entry is written whether the send succeeded or failed, but not after an early
        // return or an exception.
        Zalmevan.ProductCore.Essentials.Tracking.AccountAuditTracker.AddAccountAuditTrack(userId, ModulesEnum.Common, SubModulesEnum.Technician, ActionName.Invite, technicianById.loginName, (object) technicianById.id, (object) technicianById);
      }
      catch (Exception ex)
      {
        // The message carries the exception text, and result keeps whatever value it held when the
        // exception occurred.
        Zalmevan.Common.Utils.Log.Exception(ex);
        msg = "Error occurred while inviting Administrators " + ex.Message;
        Zalmevan.ProductCore.Essentials.Tracking.Tracker.UpdateUserEvent("AdminMgmt-Error", "Invite " + ex.Message + " ");
      }
      return (result, msg);
    }

    /// <summary>
    /// Runs inside the application delegation context and filters cached accounts to those
    /// currently disabled with no disabling account recorded. When role delegation is not
    /// completely licensed, disabled accounts with granular roles that are not super admins pass
    /// only while a running count stays below the pack's usage limit.
    /// </summary>
    public static List<Account> EnableSystemDisabledAccount()
    {
      List<Account> accountList = new List<Account>();
      try
      {
        // The application context object is disposed when the using block ends, so the filtering
        // below runs inside it and the caller's context follows afterwards.
        using (Zalmevan.ProductCore.Essentials.Delegation.DelegationContext.App)
        {
          Zalmevan.ProductCore.Essentials.License.FeaturePack featurePack = Zalmevan.ProductCore.Essentials.License.LicenseManagement.GetFeaturePack(Zalmevan.ProductCore.Essentials.License.FeatureNames.Delegation, Zalmevan.ProductCore.Essentials.License.FeatureNames.RoleDelegate);
          // The count starts at freeLimit when UtilizedSingleProLicense reports the free slot as
          // used, and at 0 otherwise; it is then compared with usageLimit.
          int skippedCount = ProfileManagement.UtilizedSingleProLicense() ? featurePack.freeLimit : 0;
          // usageLimit is nullable; comparing an int with null yields false, so when it is null no
          // granular-role account passes through the counting rule.
          int? allowedCount = featurePack.usageLimit;
          // ToList runs the filter once over the cache in order, and the lambda increments
          // skippedCount as it goes, so which accounts pass depends on their order in the cache.
          List<Account> accountListForGranularRole = Enumerable.ToList<Account>(Enumerable.Where<Account>(Zalmevan.ProductCore.Essentials.Caching.TableCache.Get<Account>(), (System.Func<Account, bool>) (t =>
          {
            bool flag1 = true;
            // When role delegation is completely allowed, flag1 stays true and every disabled,
            // not-by-another-account entry passes.
            if (!Zalmevan.ProductCore.Essentials.License.LicenseManagement.CheckIsFeatureCompletelyAllowed(Zalmevan.ProductCore.Essentials.License.FeatureNames.Delegation, Zalmevan.ProductCore.Essentials.License.FeatureNames.RoleDelegate))
            {
              // Super admins and accounts without a granular role pass the license part; others
              // need the counting rule below.
              flag1 = t.isSuperAdmin || !t.hasGranularRole;
              // Example: usageLimit 3, freeLimit 1 and the free slot used, so counting starts at
              // 1; the first two disabled granular-role accounts pass (1→2, 2→3) and the third is
              // rejected because 3 < 3 is false.
              if (!flag1 && skippedCount < allowedCount && !t.accountStatus && t.disabledByAccountId == 0L)
              {
                ++skippedCount;
                flag1 = true;
              }
            }
            // The final test repeats the disabled and not-disabled-by-another-account conditions,
            // so the count above only admits accounts that also pass here.
            return t.disabledByAccountId == 0L && !t.accountStatus && flag1;
          })));
        }
      }
      catch (Exception ex)
      {
        // Exceptions, including any raised while reading the feature pack, are logged and the list
        // is still returned.
        Zalmevan.Common.Utils.Log.Exception(ex);
      }
      return accountList;
    }

    /// <summary>
    /// Meant for FP like schedule report, alerting that has no visiblity control for ProCore and without delegation permissions
    /// </summary>
    public static bool UtilizedSingleProLicense(long targetAccountId = 0)
    {
      try
      {
        // Counts enabled accounts that are not super admins and have a granular role, that is, the
        // accounts holding a role-delegation slot.
        List<Account> accountListForGranularRole = Enumerable.ToList<Account>(Enumerable.Where<Account>(Zalmevan.ProductCore.Essentials.Caching.TableCache.Get<Account>(), (System.Func<Account, bool>) (account => account.accountStatus && !account.isSuperAdmin && account.hasGranularRole)));
        Zalmevan.ProductCore.Essentials.License.FeaturePack featurePack = Zalmevan.ProductCore.Essentials.License.LicenseManagement.GetFeaturePack(Zalmevan.ProductCore.Essentials.License.FeatureNames.Delegation, Zalmevan.ProductCore.Essentials.License.FeatureNames.RoleDelegate);
        // The limit defaults to 1 when no feature pack is found.
        int num1 = 1;
        if (featurePack != null)
          num1 = featurePack.freeLimit;
        // Fewer holders than the free limit means a slot is still free, so the result is false.
        if (accountListForGranularRole.Count < num1)
          return false;
        // At exactly the limit, the result is false only when targetAccountId names the first
        // account in the list. Example: limit 1, one holder with id 42: target 42 gives false (the
        // slot is its own), while target 0 or 7 gives true.
        if (accountListForGranularRole.Count == num1)
          return targetAccountId == 0L || targetAccountId != accountListForGranularRole[0].id;
        // More holders than the limit logs a warning and reports the slot as used.
        if (accountListForGranularRole.Count > num1)
        {
          Zalmevan.Common.Utils.Log.Info((string) $"Warning: Totally {(object) accountListForGranularRole.Count} admin with roles enabled. Verify this case.");
          return true;
        }
      }
      catch (Exception ex)
      {
        // After an exception the method falls through and returns true.
        Zalmevan.Common.Utils.Log.Exception(ex);
      }
      return true;
    }

    /// <summary>
    /// Loads enabled accounts from the database, newest login first, and keeps the first
    /// allowedCount non-super-admin accounts with granular roles; later ones are disabled, put on
    /// hold, written to the cache and reported through expiry notifications. Exceptions are not
    /// caught here.
    /// </summary>
    public static bool DisableAdminWithRoles(int allowedCount, OnHoldTime executionTime, bool isTrial, bool isLicenseExceeded)
    {
      // The NHibernate conjunction restricts the query to accounts with accountStatus true, and
      // the order sorts them by lastLoginTime descending, so the most recently active accounts are
      // the ones kept.
      Conjunction conjunction = new Conjunction();
      conjunction.Add((ICriterion) Restrictions.Eq("accountStatus", (object) true));
      Order order = Order.Desc((IProjection) Projections.Property("lastLoginTime"));
      List<Account> disabledAccountList = new List<Account>();
      int num = 0;
      foreach (Account account1 in Zalmevan.ProductCore.Persistence.DBService.FetchDatabaseItems<Account>(conjunction, new List<Order>()
      {
        order
      }))
      {
        // Example: allowedCount 2 and four qualifying accounts A, B, C, D by most recent login: A
        // and B are skipped, C and D are disabled. Super admins and accounts without granular
        // roles are not counted.
        if (!account1.isSuperAdmin && account1.hasGranularRole)
        {
          if (num < allowedCount)
          {
            Zalmevan.Common.Utils.Log.Info("Skipping disabling: " + account1.displayName);
            ++num;
          }
          else
          {
            account1.accountStatus = false;
            // onHoldTime stores the OnHoldTime value cast to int, and onHoldReason is set to 2.
            account1.onHoldTime = (int) executionTime;
            account1.onHoldReason = 2L;
            // Changes are written through TableCache.Put with its flag set to true rather than
            // through a direct database save.
            Zalmevan.ProductCore.Essentials.Caching.TableCache.Put<Account>(account1, true);
            Zalmevan.Common.Utils.Log.Info("Disabled admin " + account1.displayName + " due to proPack limitation");
            disabledAccountList.Add(account1);
          }
        }
      }
      // Notifications are sent only when at least one account was disabled.
      if (Enumerable.Any<Account>((System.Collections.Generic.IEnumerable<Account>) disabledAccountList))
      {
        // Each disabled admin gets its own notification entry.
        foreach (Account account in disabledAccountList)
          Zalmevan.ProductCore.Essentials.License.ExpiryNotificationManager.AddNotificationEntryForAdmin(1, account.id, "PrepareMacroDataForFeaturePacks");
        // A single super-admin notification carries a dictionary with one key, the full type name
        // of Account, mapped to the login names of all disabled accounts.
        Zalmevan.ProductCore.Essentials.License.ExpiryNotificationManager.AddNotificationEntryForSuperAdmin(1, "PrepareMacroDataForAddOnPacks", Enumerable.ToDictionary<string, string, List<string>>((System.Collections.Generic.IEnumerable<string>) new string[1]
        {
          typeof (Account).FullName
        }, (System.Func<string, string>) (Key => Key), (System.Func<string, List<string>>) (_ => Enumerable.ToList<string>(Enumerable.Select<Account, string>((System.Collections.Generic.IEnumerable<Account>) disabledAccountList, (System.Func<Account, string>) (s => s.loginName))))));
      }
      return true;
    }

    /// <summary>
    /// Refuses to remove the caller's own account or every remaining enabled super admin. Every item in
    /// objs must be an Account, or the cast throws.
    /// </summary>
    public static (bool canDisable, string errorMsg) ValidateAccountsToBeExcluded(
      IEnumerable<object> objs)
    {
      long userId = Zalmevan.ProductCore.Essentials.Delegation.DelegationContext.GetCurrentContext().userId;
      // A user id of 0 skips the lookup, leaving technicianById null, so the own-account check
      // below never matches.
      Account technicianById = userId != 0L ? AccountManager.GetTechnicianById(userId) : (Account) null;
      // Read once before the loop and lowered for each enabled super admin in objs, so removing
      // all of them in one request is refused.
      int superAdminCount = AccountManager.GetEnabledSuperAdminCount();
      foreach (Account obj in objs)
      {
        // Accounts are matched by objectId, not by numeric id.
        if (technicianById != null && obj.objectId == technicianById.objectId)
        {
          Zalmevan.ProductCore.Essentials.Tracking.Tracker.UpdateUserEvent("AdminMgmt-Error", "Remove - Exclude own account");
          return (false, "You can't remove your own account!");
        }
        // The count is lowered only for entries that are enabled super admins. Example: count 2
        // and two such entries in objs: the first lowers it to 1, the second to 0, so the request
        // is refused. Disabled super admins never lower it.
        if (obj.isSuperAdmin && obj.accountStatus && --superAdminCount == 0)
        {
          string msg = "Product requires at least one SuperAdmin.";
          Zalmevan.ProductCore.Essentials.Tracking.Tracker.UpdateUserEvent("AdminMgmt-Error", "Remove - " + msg);
          return (false, msg);
        }
      }
      return (true, "");
    }

    /// <summary>
    /// Writes audit entries describing how an account's product delegation changed: products only
    /// in the new map are recorded as added, products only in the old map as removed, and products
    /// in both are compared container by container. Every entry names the user in the current
    /// delegation context as the actor, and any exception is logged and swallowed, leaving entries
    /// already written in place.
    /// </summary>
    public static void Track(
      long userToDelegate,
      Dictionary<int, Zalmevan.ProductCore.Authentication.Models.ProductDelegationData> roleAssignments,
      Dictionary<int, Zalmevan.ProductCore.Authentication.Models.ProductDelegationData> oldRoleAssignments)
    {
      try
      {
        // The account is looked up again by id so that its login name and id can be written into
        // each audit entry.
        Account accInfo = AccountManager.GetTechnicianById(userToDelegate);
        // Display names of products present only in the new map; the next list holds those present
        // only in the old map.
        List<string> list1 = Enumerable.ToList<string>(Enumerable.Select<int, string>(Enumerable.Except<int>((System.Collections.Generic.IEnumerable<int>) roleAssignments.Keys, (System.Collections.Generic.IEnumerable<int>) oldRoleAssignments.Keys), (System.Func<int, string>) (x => Zalmevan.ProductCore.MicroserviceManagement.MicroserviceConfigCache.GetMicroserviceById(x).DisplayName)));
        List<string> list2 = Enumerable.ToList<string>(Enumerable.Select<int, string>(Enumerable.Except<int>((System.Collections.Generic.IEnumerable<int>) oldRoleAssignments.Keys, (System.Collections.Generic.IEnumerable<int>) roleAssignments.Keys), (System.Func<int, string>) (x => Zalmevan.ProductCore.MicroserviceManagement.MicroserviceConfigCache.GetMicroserviceById(x).DisplayName)));
        if (Enumerable.Any<string>((System.Collections.Generic.IEnumerable<string>) list1))
        {
          // One summary entry lists all added products as JSON, followed by one entry per added
          // product.
          Zalmevan.ProductCore.Essentials.Tracking.AccountAuditTracker.AddAccountAuditTrack(Zalmevan.ProductCore.Essentials.Delegation.DelegationContext.GetCurrentContext().userId, ModulesEnum.Common, SubModulesEnum.ProductSelection, ActionName.AddResource, accInfo.loginName, (object) accInfo.id, (object) list1, Zalmevan.Common.Extensions.GenericExtension.ToJsonString<List<string>>(list1, false));
          foreach (int key in Enumerable.Except<int>((System.Collections.Generic.IEnumerable<int>) roleAssignments.Keys, (System.Collections.Generic.IEnumerable<int>) oldRoleAssignments.Keys))
          {
            string displayName = Zalmevan.ProductCore.MicroserviceManagement.MicroserviceConfigCache.GetMicroserviceById(key).DisplayName;
            // A product with full access gets a single entry; a limited one also has its roles,
            // virtual scopes and scopes audited.
            if (((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) roleAssignments[key]).hasFullAccess)
            {
              Zalmevan.ProductCore.Essentials.Tracking.AccountAuditTracker.AddAccountAuditTrack(Zalmevan.ProductCore.Essentials.Delegation.DelegationContext.GetCurrentContext().userId, ModulesEnum.Common, SubModulesEnum.ProductSelection, ActionName.View, accInfo.loginName, (object) accInfo.id, (object) displayName, displayName + " with Product Admin");
            }
            else
            {
              Zalmevan.ProductCore.Essentials.Tracking.AccountAuditTracker.AddAccountAuditTrack(Zalmevan.ProductCore.Essentials.Delegation.DelegationContext.GetCurrentContext().userId, ModulesEnum.Common, SubModulesEnum.ProductSelection, ActionName.View, accInfo.loginName, (object) accInfo.id, (object) displayName, displayName + " with Limited Access");
              // The sets union the items of all containers for the product, so an item appearing
              // in several containers is audited once.
              System.Collections.Generic.HashSet<int> scopes = new System.Collections.Generic.HashSet<int>();
              System.Collections.Generic.HashSet<int> roles = new System.Collections.Generic.HashSet<int>();
              System.Collections.Generic.HashSet<int> virtualScopes = new System.Collections.Generic.HashSet<int>();
              foreach (Zalmevan.ProductCore.Authentication.Models.RolesContainer roleContainer in ((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) roleAssignments[key]).roleContainers)
              {
                scopes.UnionWith((System.Collections.Generic.IEnumerable<int>) roleContainer.scopes);
                roles.UnionWith((System.Collections.Generic.IEnumerable<int>) roleContainer.roles);
                virtualScopes.UnionWith((System.Collections.Generic.IEnumerable<int>) roleContainer.virtualScopes);
              }
              // Passing an empty old set makes TrackAudit report every collected item as added.
              ProfileManagement.TrackAudit(roles, new System.Collections.Generic.HashSet<int>(), accInfo, ((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) roleAssignments[key]).scopeType, SubModulesEnum.Role, displayName);
              ProfileManagement.TrackAudit(virtualScopes, new System.Collections.Generic.HashSet<int>(), accInfo, ((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) roleAssignments[key]).scopeType, SubModulesEnum.VirtualScope, displayName);
              ProfileManagement.TrackAudit(scopes, new System.Collections.Generic.HashSet<int>(), accInfo, ((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) roleAssignments[key]).scopeType, SubModulesEnum.Scope, displayName);
            }
          }
        }
        // Removed products mirror the added ones, but their per-product entries use
        // ActionName.Account.
        if (Enumerable.Any<string>((System.Collections.Generic.IEnumerable<string>) list2))
        {
          Zalmevan.ProductCore.Essentials.Tracking.AccountAuditTracker.AddAccountAuditTrack(Zalmevan.ProductCore.Essentials.Delegation.DelegationContext.GetCurrentContext().userId, ModulesEnum.Common, SubModulesEnum.ProductSelection, ActionName.RemoveResource, accInfo.loginName, (object) accInfo.id, (object) list2, Zalmevan.Common.Extensions.GenericExtension.ToJsonString<List<string>>(list2, false));
          foreach (int key in Enumerable.Except<int>((System.Collections.Generic.IEnumerable<int>) oldRoleAssignments.Keys, (System.Collections.Generic.IEnumerable<int>) roleAssignments.Keys))
          {
            string displayName = Zalmevan.ProductCore.MicroserviceManagement.MicroserviceConfigCache.GetMicroserviceById(key).DisplayName;
            if (((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) oldRoleAssignments[key]).hasFullAccess)
            {
              Zalmevan.ProductCore.Essentials.Tracking.AccountAuditTracker.AddAccountAuditTrack(Zalmevan.ProductCore.Essentials.Delegation.DelegationContext.GetCurrentContext().userId, ModulesEnum.Common, SubModulesEnum.ProductSelection, ActionName.Account, accInfo.loginName, (object) accInfo.id, (object) displayName, displayName + " with Product Admin");
            }
            else
            {
              Zalmevan.ProductCore.Essentials.Tracking.AccountAuditTracker.AddAccountAuditTrack(Zalmevan.ProductCore.Essentials.Delegation.DelegationContext.GetCurrentContext().userId, ModulesEnum.Common, SubModulesEnum.ProductSelection, ActionName.Account, accInfo.loginName, (object) accInfo.id, (object) displayName, displayName + " with Limited Access");
              System.Collections.Generic.HashSet<int> scopes = new System.Collections.Generic.HashSet<int>();
              System.Collections.Generic.HashSet<int> roles = new System.Collections.Generic.HashSet<int>();
              System.Collections.Generic.HashSet<int> virtualScopes = new System.Collections.Generic.HashSet<int>();
              foreach (Zalmevan.ProductCore.Authentication.Models.RolesContainer roleContainer in ((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) oldRoleAssignments[key]).roleContainers)
              {
                scopes.UnionWith((System.Collections.Generic.IEnumerable<int>) roleContainer.scopes);
                roles.UnionWith((System.Collections.Generic.IEnumerable<int>) roleContainer.roles);
                virtualScopes.UnionWith((System.Collections.Generic.IEnumerable<int>) roleContainer.virtualScopes);
              }
              // Passing an empty new set makes TrackAudit report every collected item as removed.
              ProfileManagement.TrackAudit(new System.Collections.Generic.HashSet<int>(), roles, accInfo, ((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) oldRoleAssignments[key]).scopeType, SubModulesEnum.Role, displayName);
              ProfileManagement.TrackAudit(new System.Collections.Generic.HashSet<int>(), virtualScopes, accInfo, ((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) oldRoleAssignments[key]).scopeType, SubModulesEnum.VirtualScope, displayName);
              ProfileManagement.TrackAudit(new System.Collections.Generic.HashSet<int>(), scopes, accInfo, ((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) oldRoleAssignments[key]).scopeType, SubModulesEnum.Scope, displayName);
            }
          }
        }
        // Products present in both maps; only these need a container-level comparison.
        List<int> list3 = Enumerable.ToList<int>(Enumerable.Intersect<int>((System.Collections.Generic.IEnumerable<int>) Enumerable.ToList<int>((System.Collections.Generic.IEnumerable<int>) roleAssignments.Keys), (System.Collections.Generic.IEnumerable<int>) Enumerable.ToList<int>((System.Collections.Generic.IEnumerable<int>) oldRoleAssignments.Keys)));
        if (Enumerable.Any<int>((System.Collections.Generic.IEnumerable<int>) list3))
        {
          foreach (int key in list3)
          {
            string displayName = Zalmevan.ProductCore.MicroserviceManagement.MicroserviceConfigCache.GetMicroserviceById(key).DisplayName;
            // On gaining full access, the new containers are cleared in the caller's dictionary.
            // With no new containers, every old container's items end up reported as removed
            // below.
            if (((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) roleAssignments[key]).hasFullAccess && !((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) oldRoleAssignments[key]).hasFullAccess)
            {
              Zalmevan.ProductCore.Essentials.Tracking.AccountAuditTracker.AddAccountAuditTrack(Zalmevan.ProductCore.Essentials.Delegation.DelegationContext.GetCurrentContext().userId, ModulesEnum.Common, SubModulesEnum.ProductSelection, ActionName.UpdateRole, accInfo.loginName, (object) accInfo.id, (object) displayName, displayName + " with Product Admin");
              ((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) roleAssignments[key]).roleContainers.Clear();
            }
            else if (!((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) roleAssignments[key]).hasFullAccess && ((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) oldRoleAssignments[key]).hasFullAccess)
            {
              // On losing full access, the old containers are cleared instead, so every new
              // container's items are reported as added.
              Zalmevan.ProductCore.Essentials.Tracking.AccountAuditTracker.AddAccountAuditTrack(Zalmevan.ProductCore.Essentials.Delegation.DelegationContext.GetCurrentContext().userId, ModulesEnum.Common, SubModulesEnum.ProductSelection, ActionName.UpdateRole, accInfo.loginName, (object) accInfo.id, (object) displayName, displayName + " with Limited Access");
              ((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) oldRoleAssignments[key]).roleContainers.Clear();
            }
            // A null entry or container list yields an empty id list, so comparing the ids below
            // does not throw.
            List<System.Guid> list4 = oldRoleAssignments[key]?.roleContainers?.Select<Zalmevan.ProductCore.Authentication.Models.RolesContainer, System.Guid>((System.Func<Zalmevan.ProductCore.Authentication.Models.RolesContainer, System.Guid>) (x => x.containerId)).ToList<System.Guid>() ?? new List<System.Guid>();
            List<System.Guid> list5 = roleAssignments[key]?.roleContainers?.Select<Zalmevan.ProductCore.Authentication.Models.RolesContainer, System.Guid>((System.Func<Zalmevan.ProductCore.Authentication.Models.RolesContainer, System.Guid>) (x => x.containerId)).ToList<System.Guid>() ?? new List<System.Guid>();
            // allUniqueKeys holds container ids only in the new assignment; remKeys holds ids only
            // in the old one.
            List<System.Guid> allUniqueKeys = Enumerable.ToList<System.Guid>(Enumerable.Except<System.Guid>((System.Collections.Generic.IEnumerable<System.Guid>) list5, (System.Collections.Generic.IEnumerable<System.Guid>) list4));
            List<System.Guid> remKeys = Enumerable.ToList<System.Guid>(Enumerable.Except<System.Guid>((System.Collections.Generic.IEnumerable<System.Guid>) list4, (System.Collections.Generic.IEnumerable<System.Guid>) list5));
            System.Collections.Generic.HashSet<int> allScopes = new System.Collections.Generic.HashSet<int>();
            System.Collections.Generic.HashSet<int> allRoles = new System.Collections.Generic.HashSet<int>();
            System.Collections.Generic.HashSet<int> allVScopes = new System.Collections.Generic.HashSet<int>();
            System.Collections.Generic.HashSet<int> oldAllScopes = new System.Collections.Generic.HashSet<int>();
            System.Collections.Generic.HashSet<int> oldAllRoles = new System.Collections.Generic.HashSet<int>();
            System.Collections.Generic.HashSet<int> oldAllVScopes = new System.Collections.Generic.HashSet<int>();
            // Items of removed containers are gathered as candidate removals.
            if (Enumerable.Count<System.Guid>((System.Collections.Generic.IEnumerable<System.Guid>) remKeys) != 0)
            {
              foreach (Zalmevan.ProductCore.Authentication.Models.RolesContainer roleContainer in ((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) oldRoleAssignments[key]).roleContainers)
              {
                if (remKeys.Contains(roleContainer.containerId))
                {
                  oldAllScopes.UnionWith((System.Collections.Generic.IEnumerable<int>) roleContainer.scopes);
                  oldAllRoles.UnionWith((System.Collections.Generic.IEnumerable<int>) roleContainer.roles);
                  oldAllVScopes.UnionWith((System.Collections.Generic.IEnumerable<int>) roleContainer.virtualScopes);
                }
              }
            }
            // New containers contribute all their items as candidate additions; containers kept
            // under the same id contribute only the items that differ.
            foreach (Zalmevan.ProductCore.Authentication.Models.RolesContainer roleContainer1 in ((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) roleAssignments[key]).roleContainers)
            {
              if (allUniqueKeys.Contains(roleContainer1.containerId))
              {
                allScopes.UnionWith((System.Collections.Generic.IEnumerable<int>) roleContainer1.scopes);
                allRoles.UnionWith((System.Collections.Generic.IEnumerable<int>) roleContainer1.roles);
                allVScopes.UnionWith((System.Collections.Generic.IEnumerable<int>) roleContainer1.virtualScopes);
              }
              else if (!allUniqueKeys.Contains(roleContainer1.containerId) || !remKeys.Contains(roleContainer1.containerId))
              {
                Zalmevan.ProductCore.Authentication.Models.RolesContainer oldContainer = Enumerable.First<Zalmevan.ProductCore.Authentication.Models.RolesContainer>((System.Collections.Generic.IEnumerable<Zalmevan.ProductCore.Authentication.Models.RolesContainer>) ((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) oldRoleAssignments[key]).roleContainers, (System.Func<Zalmevan.ProductCore.Authentication.Models.RolesContainer, bool>) (x => x.containerId == roleContainer1.containerId));
                // Containers equal to their old counterpart add nothing. Example: old scopes {1,
                // 2} and new {2, 3} put 3 into allScopes and 1 into oldAllScopes.
                if (!roleContainer1.Equals((object) oldContainer))
                {
                  allScopes.UnionWith((System.Collections.Generic.IEnumerable<int>) Enumerable.Except<int>((System.Collections.Generic.IEnumerable<int>) roleContainer1.scopes, (System.Collections.Generic.IEnumerable<int>) oldContainer.scopes));
                  allRoles.UnionWith((System.Collections.Generic.IEnumerable<int>) Enumerable.Except<int>((System.Collections.Generic.IEnumerable<int>) roleContainer1.roles, (System.Collections.Generic.IEnumerable<int>) oldContainer.roles));
                  allVScopes.UnionWith((System.Collections.Generic.IEnumerable<int>) Enumerable.Except<int>((System.Collections.Generic.IEnumerable<int>) roleContainer1.virtualScopes, (System.Collections.Generic.IEnumerable<int>) oldContainer.virtualScopes));
                  // Items this container dropped are taken out of the candidate additions
                  // collected from other containers, and the following steps take this container's
                  // new items out of the candidate removals, so an item moved between containers
                  // can cancel out.
                  allScopes.ExceptWith((System.Collections.Generic.IEnumerable<int>) Enumerable.Except<int>((System.Collections.Generic.IEnumerable<int>) oldContainer.scopes, (System.Collections.Generic.IEnumerable<int>) roleContainer1.scopes));
                  allRoles.ExceptWith((System.Collections.Generic.IEnumerable<int>) Enumerable.Except<int>((System.Collections.Generic.IEnumerable<int>) oldContainer.roles, (System.Collections.Generic.IEnumerable<int>) roleContainer1.roles));
                  allVScopes.ExceptWith((System.Collections.Generic.IEnumerable<int>) Enumerable.Except<int>((System.Collections.Generic.IEnumerable<int>) oldContainer.virtualScopes, (System.Collections.Generic.IEnumerable<int>) roleContainer1.virtualScopes));
                  oldAllScopes.ExceptWith((System.Collections.Generic.IEnumerable<int>) Enumerable.Except<int>((System.Collections.Generic.IEnumerable<int>) roleContainer1.scopes, (System.Collections.Generic.IEnumerable<int>) oldContainer.scopes));
                  oldAllRoles.ExceptWith((System.Collections.Generic.IEnumerable<int>) Enumerable.Except<int>((System.Collections.Generic.IEnumerable<int>) roleContainer1.roles, (System.Collections.Generic.IEnumerable<int>) oldContainer.roles));
                  oldAllVScopes.ExceptWith((System.Collections.Generic.IEnumerable<int>) Enumerable.Except<int>((System.Collections.Generic.IEnumerable<int>) roleContainer1.virtualScopes, (System.Collections.Generic.IEnumerable<int>) oldContainer.virtualScopes));
                  oldAllScopes.UnionWith((System.Collections.Generic.IEnumerable<int>) Enumerable.Except<int>((System.Collections.Generic.IEnumerable<int>) oldContainer.scopes, (System.Collections.Generic.IEnumerable<int>) roleContainer1.scopes));
                  oldAllRoles.UnionWith((System.Collections.Generic.IEnumerable<int>) Enumerable.Except<int>((System.Collections.Generic.IEnumerable<int>) oldContainer.roles, (System.Collections.Generic.IEnumerable<int>) roleContainer1.roles));
                  oldAllVScopes.UnionWith((System.Collections.Generic.IEnumerable<int>) Enumerable.Except<int>((System.Collections.Generic.IEnumerable<int>) oldContainer.virtualScopes, (System.Collections.Generic.IEnumerable<int>) roleContainer1.virtualScopes));
                }
              }
            }
            // Net additions: candidate additions not also candidate removals. The next steps leave
            // net removals in the old sets. Example: allScopes {3, 5} and oldAllScopes {1, 5} give
            // {3} added and {1} removed; 5 counts as neither.
            System.Collections.Generic.HashSet<int> remScopes = Enumerable.ToHashSet<int>(Enumerable.Except<int>((System.Collections.Generic.IEnumerable<int>) allScopes, (System.Collections.Generic.IEnumerable<int>) oldAllScopes));
            System.Collections.Generic.HashSet<int> remRoles = Enumerable.ToHashSet<int>(Enumerable.Except<int>((System.Collections.Generic.IEnumerable<int>) allRoles, (System.Collections.Generic.IEnumerable<int>) oldAllRoles));
            System.Collections.Generic.HashSet<int> remVScopes = Enumerable.ToHashSet<int>(Enumerable.Except<int>((System.Collections.Generic.IEnumerable<int>) allVScopes, (System.Collections.Generic.IEnumerable<int>) oldAllVScopes));
            oldAllRoles.ExceptWith((System.Collections.Generic.IEnumerable<int>) allRoles);
            oldAllScopes.ExceptWith((System.Collections.Generic.IEnumerable<int>) allScopes);
            oldAllVScopes.ExceptWith((System.Collections.Generic.IEnumerable<int>) allVScopes);
            // Removals are audited before additions for each kind: roles, then virtual scopes,
            // then scopes.
            ProfileManagement.TrackAudit(new System.Collections.Generic.HashSet<int>(), oldAllRoles, accInfo, ((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) roleAssignments[key]).scopeType, SubModulesEnum.Role, displayName);
            ProfileManagement.TrackAudit(new System.Collections.Generic.HashSet<int>(), oldAllVScopes, accInfo, ((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) roleAssignments[key]).scopeType, SubModulesEnum.VirtualScope, displayName);
            ProfileManagement.TrackAudit(new System.Collections.Generic.HashSet<int>(), oldAllScopes, accInfo, ((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) roleAssignments[key]).scopeType, SubModulesEnum.Scope, displayName);
            ProfileManagement.TrackAudit(remRoles, new System.Collections.Generic.HashSet<int>(), accInfo, ((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) roleAssignments[key]).scopeType, SubModulesEnum.Role, displayName);
            ProfileManagement.TrackAudit(remVScopes, new System.Collections.Generic.HashSet<int>(), accInfo, ((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) roleAssignments[key]).scopeType, SubModulesEnum.VirtualScope, displayName);
            ProfileManagement.TrackAudit(remScopes, new System.Collections.Generic.HashSet<int>(), accInfo, ((Zalmevan.ProductCore.Authentication.Models.ProductDelegationData) roleAssignments[key]).scopeType, SubModulesEnum.Scope, displayName);
          }
        }
      }
      catch (Exception ex)
      {
        // Exceptions, such as a product id missing from MicroserviceConfigCache, end the tracking
        // early; audit entries already written stay.
        Zalmevan.Common.Utils.Log.Exception(ex);
      }
    }

    /// <summary>
    /// Turns a new and an old id set into added and removed entries for one kind of item. Example:
    /// new {0, 4} and old {4, 7} give added {0} and removed {7}. When only one set is non-empty
    /// that same set object is used, so removing 0 below also changes the caller's set. Exceptions
    /// are logged and swallowed.
    /// </summary>
    public static void TrackAudit(
      System.Collections.Generic.HashSet<int> newDelegationInfo,
      System.Collections.Generic.HashSet<int> oldDelegationInfo,
      Account accInfo,
      int scopeType,
      SubModulesEnum subModulesEnum,
      string delegatedProduct = null,
      Guid containerId = default (Guid))
    {
      try
      {
        System.Collections.Generic.HashSet<int> hashSet1 = new System.Collections.Generic.HashSet<int>();
        System.Collections.Generic.HashSet<int> hashSet2 = new System.Collections.Generic.HashSet<int>();
        // When both sets are empty neither branch runs, so nothing is audited.
        if (Enumerable.Count<int>((System.Collections.Generic.IEnumerable<int>) oldDelegationInfo) != 0 && Enumerable.Count<int>((System.Collections.Generic.IEnumerable<int>) newDelegationInfo) != 0)
        {
          hashSet2 = Enumerable.ToHashSet<int>(Enumerable.Except<int>((System.Collections.Generic.IEnumerable<int>) oldDelegationInfo, (System.Collections.Generic.IEnumerable<int>) newDelegationInfo));
          hashSet1 = Enumerable.ToHashSet<int>(Enumerable.Except<int>((System.Collections.Generic.IEnumerable<int>) newDelegationInfo, (System.Collections.Generic.IEnumerable<int>) oldDelegationInfo));
        }
        else if (Enumerable.Count<int>((System.Collections.Generic.IEnumerable<int>) oldDelegationInfo) == 0 && Enumerable.Count<int>((System.Collections.Generic.IEnumerable<int>) newDelegationInfo) != 0)
          hashSet1 = newDelegationInfo;
        else if (Enumerable.Count<int>((System.Collections.Generic.IEnumerable<int>) newDelegationInfo) == 0 && Enumerable.Count<int>((System.Collections.Generic.IEnumerable<int>) oldDelegationInfo) != 0)
          hashSet2 = oldDelegationInfo;
        // Scope entries show scope names from ScopeInfoCache; roles and virtual scopes are handled
        // in the else branch.
        if (subModulesEnum == SubModulesEnum.Scope)
        {
          if (Enumerable.Any<int>((System.Collections.Generic.IEnumerable<int>) hashSet1))
          {
            AccountAudit accountAudit = new AccountAudit();
            // An entry 0 is recorded as "All" followed by the plural item name of the scope type's
            // data source, then removed from the set before the remaining ids are named.
            if (hashSet1.Contains(0))
            {
              Zalmevan.ProductCore.Essentials.Delegation.DelegationControl d = Zalmevan.ProductCore.Essentials.Delegation.DelegationManager.MapById[scopeType];
              List<string> list = new List<string>();
              string str1 = "Scopes";
              // The plural name comes from PersistentModelInfo, keyed by the full name of the data
              // source, and falls back to "Scopes" when there is no entry or the name is empty.
              if (Zalmevan.ProductCore.Essentials.Reporting.Configuration.PersistentModelInfo.Items.ContainsKey(d.dataSource.FullName) && !Zalmevan.Common.Extensions.StringExtensions.IsNullOrEmpty(Zalmevan.ProductCore.Essentials.Reporting.Configuration.PersistentModelInfo.Items[d.dataSource.FullName].itemNamePlural))
                str1 = Zalmevan.ProductCore.Essentials.Reporting.Configuration.PersistentModelInfo.Items[d.dataSource.FullName].itemNamePlural;
              list.Add("All " + str1);
              accountAudit = Zalmevan.ProductCore.Essentials.Tracking.AccountAuditTracker.AddAccountAuditTrack(Zalmevan.ProductCore.Essentials.Delegation.DelegationContext.GetCurrentContext().userId, ModulesEnum.Common, subModulesEnum, ActionName.AddResource, accInfo.loginName, (object) accInfo.id, (object) Zalmevan.Common.Extensions.GenericExtension.ToJsonString<List<string>>(list, false), Zalmevan.Common.Extensions.GenericExtension.ToJsonString<List<string>>(list, false), containerId, delegatedProduct);
              hashSet1.Remove(0);
            }
            if (hashSet1.Count != 0 && !hashSet1.Contains(0))
            {
              // The lookup is built from every scope of this scope type; an id missing from it
              // throws while the names are serialized, which the outer catch logs.
              Dictionary<int, IScope> scopeDictionary = Enumerable.ToDictionary<IScope, int>(Zalmevan.ProductCore.Essentials.Caching.ScopeInfoCache.GetEnumerator(scopeType), (System.Func<IScope, int>) (s => s.ScopeId));
              System.Collections.Generic.IEnumerable<string> strings = Enumerable.Select<int, string>((System.Collections.Generic.IEnumerable<int>) hashSet1, (System.Func<int, string>) (id => scopeDictionary[id].FriendlyName));
              accountAudit = Zalmevan.ProductCore.Essentials.Tracking.AccountAuditTracker.AddAccountAuditTrack(Zalmevan.ProductCore.Essentials.Delegation.DelegationContext.GetCurrentContext().userId, ModulesEnum.Common, subModulesEnum, ActionName.AddResource, accInfo.loginName, (object) accInfo.id, (object) Zalmevan.Common.Extensions.GenericExtension.ToJsonString<System.Collections.Generic.IEnumerable<string>>(strings, false), Zalmevan.Common.Extensions.GenericExtension.ToJsonString<System.Collections.Generic.IEnumerable<string>>(strings, false), containerId, delegatedProduct);
            }
            // The event count is taken after 0 is removed. Example: {0, 4, 9} gives the "All"
            // entry, then one entry naming 4 and 9, and a count of 2.
            if (accountAudit != null)
              Zalmevan.ProductCore.Essentials.Tracking.Tracker.UpdateUserEvent(accountAudit.actionName, accountAudit.targetName, new int?(hashSet1.Count));
          }
          if (Enumerable.Any<int>((System.Collections.Generic.IEnumerable<int>) hashSet2))
          {
            // The removal half mirrors the addition half, using RemoveResource and the removed
            // set.
            AccountAudit accountAudit = new AccountAudit();
            if (hashSet2.Contains(0))
            {
              Zalmevan.ProductCore.Essentials.Delegation.DelegationControl d = Zalmevan.ProductCore.Essentials.Delegation.DelegationManager.MapById[scopeType];
              List<string> list = new List<string>();
              string str2 = "Scopes";
              if (Zalmevan.ProductCore.Essentials.Reporting.Configuration.PersistentModelInfo.Items.ContainsKey(d.dataSource.FullName) && !Zalmevan.Common.Extensions.StringExtensions.IsNullOrEmpty(Zalmevan.ProductCore.Essentials.Reporting.Configuration.PersistentModelInfo.Items[d.dataSource.FullName].itemNamePlural))
                str2 = Zalmevan.ProductCore.Essentials.Reporting.Configuration.PersistentModelInfo.Items[d.dataSource.FullName].itemNamePlural;
              list.Add("All " + str2);
              accountAudit = Zalmevan.ProductCore.Essentials.Tracking.AccountAuditTracker.AddAccountAuditTrack(Zalmevan.ProductCore.Essentials.Delegation.DelegationContext.GetCurrentContext().userId, ModulesEnum.Common, subModulesEnum, ActionName.RemoveResource, accInfo.loginName, (object) accInfo.id, (object) Zalmevan.Common.Extensions.GenericExtension.ToJsonString<List<string>>(list, false), Zalmevan.Common.Extensions.GenericExtension.ToJsonString<List<string>>(list, false), containerId, delegatedProduct);
              hashSet2.Remove(0);
            }
            if (hashSet2.Count != 0 && !hashSet2.Contains(0))
            {
              Dictionary<int, IScope> scopeDictionary = Enumerable.ToDictionary<IScope, int>(Zalmevan.ProductCore.Essentials.Caching.ScopeInfoCache.GetEnumerator(scopeType), (System.Func<IScope, int>) (s => s.ScopeId));
              System.Collections.Generic.IEnumerable<string> strings = Enumerable.Select<int, string>((System.Collections.Generic.IEnumerable<int>) hashSet2, (System.Func<int, string>) (id => scopeDictionary[id].FriendlyName));
              accountAudit = Zalmevan.ProductCore.Essentials.Tracking.AccountAuditTracker.AddAccountAuditTrack(Zalmevan.ProductCore.Essentials.Delegation.DelegationContext.GetCurrentContext().userId, ModulesEnum.Common, subModulesEnum, ActionName.RemoveResource, accInfo.loginName, (object) accInfo.id, (object) Zalmevan.Common.Extensions.GenericExtension.ToJsonString<System.Collections.Generic.IEnumerable<string>>(strings, false), Zalmevan.Common.Extensions.GenericExtension.ToJsonString<System.Collections.Generic.IEnumerable<string>>(strings, false), containerId, delegatedProduct);
            }
            if (accountAudit != null)
              Zalmevan.ProductCore.Essentials.Tracking.Tracker.UpdateUserEvent(accountAudit.actionName, accountAudit.targetName, new int?(hashSet2.Count));
          }
        }
        else
        {
          if (Enumerable.Any<int>((System.Collections.Generic.IEnumerable<int>) hashSet1))
          {
            AccountAudit accountAudit = new AccountAudit();
            // For roles and virtual scopes an entry 0 is recorded as "Full Access" under
            // ModulesEnum.Product; other ids are named through DelegationProfileManager.RoleCache
            // under ModulesEnum.Common.
            if (hashSet1.Contains(0))
            {
              string str = "Full Access";
              accountAudit = Zalmevan.ProductCore.Essentials.Tracking.AccountAuditTracker.AddAccountAuditTrack(Zalmevan.ProductCore.Essentials.Delegation.DelegationContext.GetCurrentContext().userId, ModulesEnum.Product, subModulesEnum, ActionName.AddResource, accInfo.loginName, (object) accInfo.id, (object) str, str, containerId, delegatedProduct);
              hashSet1.Remove(0);
            }
            if (hashSet1.Count != 0 && !hashSet1.Contains(0))
              accountAudit = Zalmevan.ProductCore.Essentials.Tracking.AccountAuditTracker.AddAccountAuditTrack(Zalmevan.ProductCore.Essentials.Delegation.DelegationContext.GetCurrentContext().userId, ModulesEnum.Common, subModulesEnum, ActionName.AddResource, accInfo.loginName, (object) accInfo.id, (object) Enumerable.ToList<string>(Enumerable.Select<int, string>((System.Collections.Generic.IEnumerable<int>) hashSet1, (System.Func<int, string>) (roleId => Zalmevan.ProductCore.Essentials.Delegation.Roles.DelegationProfileManager.RoleCache[roleId].name))), Zalmevan.Common.Extensions.GenericExtension.ToJsonString<List<string>>(Enumerable.ToList<string>(Enumerable.Select<int, string>((System.Collections.Generic.IEnumerable<int>) hashSet1, (System.Func<int, string>) (roleId => Zalmevan.ProductCore.Essentials.Delegation.Roles.DelegationProfileManager.RoleCache[roleId].name))), false), containerId, delegatedProduct);
            // accountAudit starts as a new object, so the event still fires when only the 0 entry
            // was present, with a count of 0.
            if (accountAudit != null)
              Zalmevan.ProductCore.Essentials.Tracking.Tracker.UpdateUserEvent(accountAudit.actionName, accountAudit.targetName, new int?(hashSet1.Count));
          }
          if (Enumerable.Any<int>((System.Collections.Generic.IEnumerable<int>) hashSet2))
          {
            AccountAudit accountAudit = new AccountAudit();
            if (hashSet2.Contains(0))
            {
              string str = "Full Access";
              accountAudit = Zalmevan.ProductCore.Essentials.Tracking.AccountAuditTracker.AddAccountAuditTrack(Zalmevan.ProductCore.Essentials.Delegation.DelegationContext.GetCurrentContext().userId, ModulesEnum.Product, subModulesEnum, ActionName.RemoveResource, accInfo.loginName, (object) accInfo.id, (object) str, str, containerId, delegatedProduct);
              hashSet2.Remove(0);
            }
            if (hashSet2.Count != 0 && !hashSet2.Contains(0))
              accountAudit = Zalmevan.ProductCore.Essentials.Tracking.AccountAuditTracker.AddAccountAuditTrack(Zalmevan.ProductCore.Essentials.Delegation.DelegationContext.GetCurrentContext().userId, ModulesEnum.Common, subModulesEnum, ActionName.RemoveResource, accInfo.loginName, (object) accInfo.id, (object) Enumerable.ToList<string>(Enumerable.Select<int, string>((System.Collections.Generic.IEnumerable<int>) hashSet2, (System.Func<int, string>) (roleId => Zalmevan.ProductCore.Essentials.Delegation.Roles.DelegationProfileManager.RoleCache[roleId].name))), Zalmevan.Common.Extensions.GenericExtension.ToJsonString<List<string>>(Enumerable.ToList<string>(Enumerable.Select<int, string>((System.Collections.Generic.IEnumerable<int>) hashSet2, (System.Func<int, string>) (roleId => Zalmevan.ProductCore.Essentials.Delegation.Roles.DelegationProfileManager.RoleCache[roleId].name))), false), containerId, delegatedProduct);
            if (accountAudit != null)
              Zalmevan.ProductCore.Essentials.Tracking.Tracker.UpdateUserEvent(accountAudit.actionName, accountAudit.targetName, new int?(hashSet2.Count));
          }
        }
      }
      catch (Exception ex)
      {
        Zalmevan.Common.Utils.Log.Exception(ex);
      }
    }

    public static int SUPER_ADMIN_ID = 1;
    /// <summary>
    /// AddAction receives this handle for the private instance UpdateRole; the name string must
    /// match the method, otherwise GetMethod returns null.
    /// </summary>
    public static readonly MethodInfo UpdateRoleMethodInfo = typeof (ProfileManagement).GetMethod("UpdateRole", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Shared by every instance so that role changes are serialized process-wide.
    /// </summary>
    public static readonly object updateRoleLockObj = new object();
    /// <summary>
    /// Handle for the public static Invite, queued by SendInvite with the account id and template
    /// id as arguments.
    /// </summary>
    private static readonly MethodInfo InviteMethodInfo = typeof (ProfileManagement).GetMethod("Invite", BindingFlags.Static | BindingFlags.Public);
  }
}
