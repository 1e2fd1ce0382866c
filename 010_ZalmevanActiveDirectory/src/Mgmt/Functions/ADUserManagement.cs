/*
 * Manages one directory user account for a tenant through System.DirectoryServices and
 * System.DirectoryServices.AccountManagement. Lookups load the user into the cached `user` and
 * `result` fields. Most edit methods change `user` in memory, stage it under an action key and
 * record a sequence id for that key in the current management task. Execute then walks the staged
 * keys, commits each entry or raises the failure stored for it, and reports success or error per
 * sequence id. Finally it disposes the entries it holds. Edit methods need the user loaded by Get
 * or GetUser first, unless they call Get themselves. Some steps act on the directory at once, such
 * as SetPassword, the management-mode password flags and PwdSetExpiryDate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.Common.Utils;
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.Common;
using System.IO;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.ActiveDirectory.Controllers;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Mgmt.Action;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ActiveDirectory.Mgmt.Functions.Common;
using static Zalmevan.ActiveDirectory.Mgmt.Functions.Common.ADCommonMgmtFunctions;
using Zalmevan.ActiveDirectory.Operations.Helper;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using System.Text.RegularExpressions;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using System.DirectoryServices.ActiveDirectory;
using Zalmevan.ActiveDirectory.Mgmt.Utils;


namespace Zalmevan.ActiveDirectory.Mgmt.Functions
{
    public class ADUserManagement : IManagementFunction<ADUsers>
    {
        /// <summary>
        /// Object type name given to GetObjectDetails by GetUser, DeleteUser and PwdSetExpiryDate.
        /// </summary>
        public static string SyncObjectName = "user";
        /// <summary>
        /// Written into change records in place of the password, so the password text itself is not
        /// recorded.
        /// </summary>
        private const string PasswordMask = "********";
        /// <summary>
        /// Staged work: action key mapped to the directory entry that Execute commits or acts on
        /// for that key. For deletedObject the entry is the user's parent container, not the user.
        /// </summary>
        private Dictionary<string, DirectoryEntry> actionToExecute;
        /// <summary>
        /// Action key mapped to the task sequence ids that Execute reports against. For memberOf it
        /// holds one id per group, and Execute pairs them by position with groupToUpdate.
        /// </summary>
        private Dictionary<string, List<string>> actionSequenceIdLink;
        /// <summary>
        /// Group DN mapped to a group entry whose membership was changed in memory. Execute commits
        /// these one by one under memberOf and disposes them in its finally block.
        /// </summary>
        private Dictionary<string, DirectoryEntry> groupToUpdate;
        /// <summary>
        /// Outcome of the password flag changes made at once in management mode, under
        /// "changepassword" with a "success" or "error" entry. Execute rethrows the stored error.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> executedResult;
        /// <summary>
        /// Messages for the restore action; Execute throws the "error" value when it holds text.
        /// Entries are added with Add, so a second "error" in one instance throws
        /// ArgumentException.
        /// </summary>
        private Dictionary<string, string> restoreMsg;
        /// <summary>
        /// Target container bound by MoveUser; Execute moves the staged user into it and then
        /// disposes it.
        /// </summary>
        private DirectoryEntry movePath;
        public ADDomains domainDetails;
        public int tenantId;
        /// <summary>
        /// userId holds whatever identity string the constructor received; Get looks the user up by
        /// it and AllowToChangePwd passes it to FindByIdentity as a GUID.
        /// </summary>
        public string? userId, distinguishedName, SamAccountName;
        /// <summary>
        /// Domain root bound by Initialize; group searches start from it, and Execute disposes it.
        /// </summary>
        private DirectoryEntry? directoryEntry;
        /// <summary>
        /// Principal context used only by AllowToChangePwd, for the UserPrincipal password
        /// settings.
        /// </summary>
        PrincipalContext? directoryContext;
        /// <summary>
        /// Entry filled by GetUser; the edit methods write into it and stage it.
        /// </summary>
        private DirectoryEntry? user;
        /// <summary>
        /// Search result of the last GetUser, read by GetUserLogonHours; PwdSetExpiryDate
        /// overwrites it.
        /// </summary>
        private SearchResult? result;
        public ADUsers? objectToUpdate { get; set; }
        public ADUsers? targetObject { get; set; }
        public Dictionary<string, object?>? propertiesToBeUpdated { get; set; }
        public bool isObjectToBeAdded { get; set; }
        public Dictionary<string, string>? outputParams { get; set; }
        public string? action = null;
        /// <summary>
        /// Sets only directoryEntry, leaving domainDetails, the principal context and every staging
        /// dictionary null. Staging methods and Execute therefore need one of the tenant
        /// constructors.
        /// </summary>
        public ADUserManagement(DirectoryEntry directoryEntry)
        {
            this.directoryEntry = directoryEntry;
        }

        /// <summary>
        /// The DistinguishedName argument goes into userId, the second Initialize parameter, so Get
        /// looks the user up by that string; the distinguishedName field stays null.
        /// </summary>
        public ADUserManagement(ADTenantMgmt tenantInfo, string? DistinguishedName, string? SamAccountName)
        {
            Initialize(tenantInfo.tenantId, DistinguishedName, SamAccountName);
        }

        /// <summary>
        /// The GUID is stored as text in its default hyphenated form and used as userId.
        /// </summary>
        public ADUserManagement(ADTenantMgmt tenantInfo, Guid userGuid)
        {
            Initialize(tenantInfo.tenantId, userGuid.ToString());
        }

        /// <summary>
        /// Without an identity userId stays null; this suits CreateUser, which builds its own
        /// entry.
        /// </summary>
        public ADUserManagement(ADTenantMgmt tenantInfo)
        {
            Initialize(tenantInfo.tenantId);
        }
        public ADUserManagement(ADTenantMgmt tenantId, string userUpn)
        {
            Initialize(tenantId.tenantId, userUpn);
        }

        /// <summary>
        /// Reads the domain row from TableCache by the tenant id as text (tenant 7 gives key "7")
        /// and binds the domain root. Builds the principal context with the stored user name and
        /// decrypted password when UserName is set, and with the current security context
        /// otherwise. All staging dictionaries are created empty here, so later calls can add to
        /// them.
        /// </summary>
        private void Initialize(int tenantId, string? userGuid = null, string? SamAccountName = null)
        {
            domainDetails = TableCache.Get<ADDomains>(tenantId.ToString());
            directoryEntry = EnterIntoDomain(domainDetails);
            directoryContext = domainDetails.UserName != null ? new PrincipalContext(ContextType.Domain, domainDetails.DomainName, domainDetails.UserName, SecurityHelper.Decrypt(domainDetails.PassWord)) : new PrincipalContext(ContextType.Domain, domainDetails.DomainName);
            this.tenantId = tenantId;
            this.userId = userGuid;
            this.SamAccountName = SamAccountName;
            if (userId != null) userId = (string)userId;
            propertiesToBeUpdated = new Dictionary<string, object?>();
            actionToExecute = new Dictionary<string, DirectoryEntry>();
            groupToUpdate = new Dictionary<string, DirectoryEntry>();
            actionSequenceIdLink = new Dictionary<string, List<string>>();
            restoreMsg = new Dictionary<string, string>();
            executedResult = new Dictionary<string, Dictionary<string, string>>();

        }

        /// <summary>
        /// Passes false because the argument is the disabled state, recorded as AccountDisabled;
        /// DisableUser passes true.
        /// </summary>
        public void EnableUser()
        {
            UpdateAccountStatus(false);
        }

        public void DisableUser()
        {
            UpdateAccountStatus(true);
        }

        /// <summary>
        /// UpdateStatus returns the old value and the changed entry. The change record and the
        /// EnableDisable staging happen only when a task context exists; without one the method
        /// returns right after UpdateStatus and nothing is staged for Execute.
        /// </summary>
        public void UpdateAccountStatus(bool status)
        {
            var changes = ADCommonMgmtFunctions.UpdateStatus(directoryEntry, status, tenantId, userId, "ADUsers", "user");
            var context = ManagementTaskContext.GetCurrentContext();
            if (context == null) return;
            context.AddChangeInfo<ADUsers>("AccountDisabled", changes?.oldValue ?? null, status);
            GeneralHelpers.FormActionSequenceIdLink("EnableDisable", actionSequenceIdLink);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "EnableDisable", (changes?.objectEntry) ?? null);
        }

        /// <summary>
        /// Returns a new ADUsers with default values, without reading the directory.
        /// </summary>
        public ADUsers? GetProp()
        {
            try
            {
                var userDetails = new ADUsers();
                return userDetails;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                return null;
            }
        }

        public ADUsers? Get()
        {
            return GetUser(userId);
        }

        /// <summary>
        /// Fills user and result for the edit methods that follow. The conversion uses the search
        /// result with the null-forgiving operator, so it expects the user to be found.
        /// </summary>
        public ADUsers? GetUser(string usernameToChange)
        {
            var UserDetails = ADCommonMgmtFunctions.GetObjectDetails(directoryEntry, "ADUsers", usernameToChange, SyncObjectName);
            user = UserDetails.directoryEntryValue;
            result = UserDetails.searchResultValue;
            return ADCommonMgmtFunctions.ConvertDirectoryEntryToPersistentClass(UserDetails.searchResultValue!, typeof(ADUsers));
        }


        /// <summary>
        /// Calls Get first, so the list is built from a freshly loaded entry.
        /// </summary>
        public List<ADGroups>? GetGroupList()
        {
            Get();
            return ADCommonMgmtFunctions.GetMemberOfList(user!, directoryEntry!);
        }

        /// <summary>
        /// Passes the manager DN, or null when the attribute is empty, with false as the last
        /// argument, while GetMember passes the user's own id with true.
        /// </summary>
        public ADUsers? GetMemberManager()
        {
            Get();
            return GetMemberDetail(tenantId, user!.Properties["manager"].Value?.ToString(), directoryEntry!, false);

        }

        public ADUsers? GetMember()
        {
            Get();
            return GetMemberDetail(tenantId, userId, directoryEntry!, true);

        }

        /// <summary>
        /// Puts the group resolved from primaryGroupID first, then the memberOf groups whose
        /// GroupType is one of the two listed values. Any failure is logged and returns null rather
        /// than a partial list.
        /// </summary>
        public List<ADGroups>? GetGroupWithPrimaryGrp()
        {
            Get();
            var groupTypeProperty = "GroupType";
            var groupTypeValues = new List<object> { -2147483646, -2147483640 };
            var memberOf = new List<ADGroups>();
            try
            {
                memberOf.Add(GetPrimaryGroupIdDetail(domainDetails, user!.Properties["primaryGroupID"].Value?.ToString(), directoryEntry!, false));
                memberOf.AddRange(ADCommonMgmtFunctions.GetMemberOfList(user!, directoryEntry!, groupTypeProperty, groupTypeValues));
                return memberOf;

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// The account is created in the directory only when the tenant's enabled modules include
        /// ManagementMode. Otherwise only createuser is staged, with the cached user entry, which
        /// is null on an instance that never ran Get.
        /// </summary>
        public void CreateUser(string firstName, string displayName, string userPrincipalName, string samAccountName, string passWord, string path, bool accountEnabled, Dictionary<string, object?>? otherProperties = null)
        {
            var tenantInfo = ScopeInfoCache<AdTenantInfo>.Get(tenantId);
            if (tenantInfo?.enabledModules != null && ((ADModuleType)tenantInfo.enabledModules).HasFlag(ADModuleType.ManagementMode))
            {
                try
                {
                    bool isFailedMode = false;
                    var RgiData = TableCache.Get<ADDomains>(tenantId.ToString());
                    // The container named by path is disposed when the using block ends, while the
                    // new child entry stays staged for Execute.
                    using (var enterCountainer = EnterIntoDomain(RgiData, path))
                    {
                        // The CN comes from displayName; "Sales Desk" becomes "CN=Sales Desk".
                        var newUser = enterCountainer.Children.Add("CN=" + displayName, "user");
                        newUser.Properties["givenName"].Value = firstName;
                        newUser.Properties["displayName"].Value = displayName;
                        newUser.Properties["sAMAccountName"].Value = samAccountName;
                        newUser.Properties["userPrincipalName"].Value = userPrincipalName;
                        // This first commit creates the object, because SetPassword through Invoke
                        // works only on an object that already exists in the directory.
                        newUser.CommitChanges();
                        // The accountEnabled argument is written as the accountdisabled flag
                        // value. Passing newUser makes UpadteADFlag set the flag on that entry
                        // only, with no staging or change record.
                        UpadteADFlag(new Dictionary<string, object?>()
                    {
                        {"activedirectory.user:accountdisabled", accountEnabled}
                    }, newUser);
                        try
                        {
                            // SetPassword takes effect at once. A failure is logged and switches
                            // the staging to CreationFails instead of createuser.
                            newUser.Invoke("SetPassword", new[] { passWord });
                            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADUsers>("Password", null, PasswordMask);
                        }
                        catch (Exception ex)
                        {
                            isFailedMode = true;
                            Log.Exception(ex);
                        }
                        // CreationFails stages the new entry so that Execute throws its password
                        // message against the sequence id; the AccountDisabled change record then
                        // shows true.
                        if (isFailedMode)
                        {
                            GeneralHelpers.FormActionSequenceIdLink("CreationFails", actionSequenceIdLink);
                            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "CreationFails", newUser);
                            accountEnabled = true;
                        }
                        else
                        {
                            GeneralHelpers.FormActionSequenceIdLink(ActionToTake.createuser.ToString(), actionSequenceIdLink);
                            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, ActionToTake.createuser.ToString(), newUser);
                        }
                        // Initial values are recorded with null as the old value, since the object
                        // did not exist before.
                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADUsers>("GivenName", null, firstName);
                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADUsers>("DisplayName", null, displayName);
                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADUsers>("UserPrincipalName", null, userPrincipalName);
                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADUsers>("SamAccountName", null, samAccountName);
                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADUsers>("UserOUPath", null, path);
                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADUsers>("AccountDisabled", null, accountEnabled);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while creating is stored as the restore error and staged under
                    // restore, so Execute reports it against that sequence id.
                    Log.Exception(ex);
                    restoreMsg.Add("error", ex.Message);
                    GeneralHelpers.FormActionSequenceIdLink("restore", actionSequenceIdLink);
                    ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "restore", user);
                }
            }
            else
            {
                GeneralHelpers.FormActionSequenceIdLink(ActionToTake.createuser.ToString(), actionSequenceIdLink);
                ADCommonMgmtFunctions.ActionToExecute(actionToExecute, ActionToTake.createuser.ToString(), user);
            }
        }

        /// <summary>
        /// Runs only in management mode; outside it nothing is staged. RestoreViaPS returns success
        /// and error text, both kept in restoreMsg. Execute throws the error only when it is
        /// non-null, non-empty and not a lone newline.
        /// </summary>
        public void RestoreUser()
        {
            var tenantInfo = ScopeInfoCache<AdTenantInfo>.Get(tenantId);
            if (tenantInfo?.enabledModules != null && ((ADModuleType)tenantInfo.enabledModules).HasFlag(ADModuleType.ManagementMode))
            {

                string? errorStr = null;
                string? successMsg = null;

                RestoreViaPS(domainDetails, userId, out successMsg, out errorStr);
                restoreMsg.Add("success", successMsg);
                restoreMsg.Add("error", errorStr);
                GeneralHelpers.FormActionSequenceIdLink("restore", actionSequenceIdLink);
                ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "restore", user);
            }
        }

        /// <summary>
        /// A null argument clears its attribute, since setting a property's Value to null empties
        /// it. SetCountry forms its own updateTabProperties sequence id, so this call adds two.
        /// </summary>
        public void EditAddress(string? street, string? PoBNumber, string? city, string? state, string? postalCode, int country)
        {
            GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            user!.Properties["streetAddress"].Value = street;
            user.Properties["PostOfficeBox"].Value = PoBNumber;
            user.Properties["l"].Value = city;
            user.Properties["st"].Value = state;
            user.Properties["postalCode"].Value = postalCode;
            SetCountry(country);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", user);
        }

        /// <summary>
        /// Each argument replaces the stored value and null clears it; none of these changes is
        /// written to the task's change record.
        /// </summary>
        public void ChangeNames(string? firstName, string? initial, string? lastName, string? displayName, string? samAccName, string? upName)
        {
            GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            user!.Properties["GivenName"].Value = firstName;
            user.Properties["Initials"].Value = initial;
            user.Properties["Sn"].Value = lastName;
            user.Properties["DisplayName"].Value = displayName;
            user.Properties["SamAccountName"].Value = samAccName;
            user.Properties["UserPrincipalName"].Value = upName;
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, ActionToTake.updateTabProperties.ToString(), user);
        }

        /// <summary>
        /// SetHomeDrive runs with isCorrct true; choosing noDrive clears both homeDrive and the
        /// homeDirectory just set.
        /// </summary>
        public void changeUserProfileDetails(string profilePath, string? scriptpath, string homeDirectory, int homeDrive)
        {
            GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            user!.Properties["profilePath"].Value = profilePath;
            user.Properties["scriptPath"].Value = scriptpath;
            user.Properties["homeDirectory"].Value = homeDirectory;
            SetHomeDrive(homeDrive, true);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, ActionToTake.updateTabProperties.ToString(), user);
        }

        /// <summary>
        /// Loads the user, then clears homeDirectory and homeDrive only where they hold a value.
        /// </summary>
        public void RemoveHomeDirectory()
        {
            Get();
            GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            if (user!.Properties["homeDirectory"].Count > 0) user.Properties["homeDirectory"].Clear();
            if (user.Properties["homeDrive"].Count > 0) user.Properties["homeDrive"].Clear();
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, ActionToTake.updateTabProperties.ToString(), user);
        }

        /// <summary>
        /// The manager is written as given, so it must already be a DN; AddManager resolves it
        /// first instead.
        /// </summary>
        public void changeOrganizationDetails(string? title, string? department, string? company, string? manager)
        {
            GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            user!.Properties["title"].Value = title;
            user.Properties["department"].Value = department;
            user.Properties["company"].Value = company;
            user.Properties["manager"].Value = manager;
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, ActionToTake.updateTabProperties.ToString(), user);
        }

        public void UpdateUserAccidentalDeletion(bool state)
        {
            UserAccdidentalDeletion(state, true);
        }


        /// <summary>
        /// The old value is recorded as the opposite of the new state. isSeqReq is false when
        /// UpdateProperties calls this, because that caller forms the sequence id itself.
        /// </summary>
        public void UserAccdidentalDeletion(bool state, bool isSeqReq)
        {
            if (isSeqReq) GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADUsers>("isProtectAccidentalDeletion", !state, state);
            ADCommonMgmtFunctions.updateAccidentalDeletion(user!, state);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", user);
        }

        /// <summary>
        /// Reads the user again by userId and stages its parent container under deletedObject.
        /// Execute removes the cached user from that parent's children, so Get or GetUser must have
        /// run first. When the lookup finds nothing, nothing is staged.
        /// </summary>
        public void DeleteUser()
        {
            var result = ADCommonMgmtFunctions.GetObjectDetails(directoryEntry, "ADUsers", userId, SyncObjectName).searchResultValue;
            if (result != null)
            {
                GeneralHelpers.FormActionSequenceIdLink("deletedObject", actionSequenceIdLink);
                using (DirectoryEntry realTimeData = result.GetDirectoryEntry())
                {
                    ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "deletedObject", realTimeData.Parent);
                }
            }
        }
        /// <summary>
        /// The old department is read before the overwrite; the read tolerates an unloaded user,
        /// but the write does not.
        /// </summary>
        public void ChangeDepartment(string? Department)
        {
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADUsers>("Department", user?.Properties["department"].Value?.ToString(), Department);
            GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            user!.Properties["department"].Value = Department;
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", user);
        }

        /// <summary>
        /// Loads the user first, then lets the helper set the remote desktop host services setting
        /// on the cached entry.
        /// </summary>
        public void DisableRDHostService()
        {
            Get();
            GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            RDCSManagementHelper.SetRDSHostServices(user!, true);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", user);
        }

        /// <summary>
        /// Writing 0 to lockoutTime is how a directory account is unlocked; the change takes effect
        /// when Execute commits updateTabProperties.
        /// </summary>
        public void UnLockUser()
        {
            Get();
            GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            user!.Properties["lockoutTime"].Value = 0;
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", user);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(this, "activedirectory.user:islockedout", "isLockedOut", false);

        }

        /// <summary>
        /// UpdateMemberSequenceId adds one sequence id per group under a summary message; 3 DNs
        /// give "from given 3 group's". The groups from removeMemberof go first, then the earlier
        /// groupToUpdate entries. ToDictionary throws ArgumentException if the same group DN is
        /// already staged.
        /// </summary>
        public void RemoveFromGroup(List<string> groupDnList)
        {
            actionSequenceIdLink = ADGeneralHelpers.UpdateMemberSequenceId("memberOf", new Dictionary<string, List<string>> { { "activedirectory.group:groupslist", groupDnList } }, $"Attempted to remove user '{user!.Properties["sAMAccountName"]?.Value}' from given {groupDnList.Count} group's. See below for more details.", actionSequenceIdLink);
            groupToUpdate = ADCommonMgmtFunctions.removeMemberof(user!.Properties["distinguishedName"].Value?.ToString()!, directoryEntry!, groupDnList).Concat(groupToUpdate).ToDictionary(x => x.Key, x => x.Value);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "memberOf", user);
        }

        /// <summary>
        /// memberOf lists the groups other than the primary one, so the primary membership is left
        /// as it is. An empty list stages a restore error that Execute raises.
        /// </summary>
        public void RemoveUserFromAllGroups()
        {
            Get();
            if (user!.Properties["memberOf"].Count > 0)
            {
                var memberOfValues = user.Properties["memberOf"].Cast<string>().ToList();
                actionSequenceIdLink = ADGeneralHelpers.UpdateMemberSequenceId("memberOf", new Dictionary<string, List<string>> { { "activedirectory.group:groupslist", memberOfValues } }, $"Attempted to remove user '{user.Properties["sAMAccountName"]?.Value}' from all group, Except primary group . See below for more details.", actionSequenceIdLink);
                foreach (string dn in memberOfValues)
                {
                    try
                    {
                        // Each group is found from the domain root by its escaped DN, loading only
                        // the member attribute.
                        using (DirectorySearcher filterName = new DirectorySearcher(directoryEntry!))
                        {
                            // Filter special characters of the DN are escaped (RFC 4515)
                            // before it is put into the LDAP filter.
                            filterName.Filter = "(DistinguishedName=" + EscapeLdapFilterValue(dn) + ")";
                            filterName.PropertiesToLoad.Add("member");
                            // FindOne returns null when no group matches; the next line then
                            // throws, and the catch logs it and skips that group.
                            SearchResult result = filterName.FindOne();
                            DirectoryEntry obj1 = result.GetDirectoryEntry();
                            ADCommonMgmtFunctions.removeMembers(obj1, user!.Properties["distinguishedName"]?.Value!.ToString()!);
                            // Add throws on a DN that is already staged; the catch logs it and the
                            // remaining groups still run.
                            groupToUpdate.Add(dn, obj1);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }
                }
                ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "memberOf", user);
            }
            else
            {
                restoreMsg.Add("error", "User belongs only to the primary group and is not part of any other groups.");
                GeneralHelpers.FormActionSequenceIdLink("restore", actionSequenceIdLink);
                ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "restore", user);
            }
        }

        /// <summary>
        /// Loads the user, then applies the must-change-at-next-logon option with isAllow true.
        /// </summary>
        public void ChangePasswordAtNextLogon()
        {
            Get();
            AllowToChangePwd(true);
        }

        /// <summary>
        /// isPasswdCantChange true (the default) handles the change-at-next-logon option, and false
        /// handles the cannot-change-password option, as the two UpdateProperties cases show. With
        /// seqReq the changepassword key is staged up front; without it, it is staged at the end
        /// only outside management mode.
        /// </summary>
        public void AllowToChangePwd(bool isAllow, bool isPasswdCantChange = true, bool seqReq = true)
        {
            if (seqReq)
            {
                GeneralHelpers.FormActionSequenceIdLink("changepassword", actionSequenceIdLink);
                ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "changepassword", user);
            }
            var tenantInfo = ScopeInfoCache<AdTenantInfo>.Get(tenantId);
            // In management mode the changes are written to the directory at once, and the outcome
            // goes into executedResult for Execute to report.
            if (tenantInfo?.enabledModules != null && ((ADModuleType)tenantInfo.enabledModules).HasFlag(ADModuleType.ManagementMode))
            {
                try
                {

                    if (!executedResult.ContainsKey("changepassword")) executedResult["changepassword"] = new Dictionary<string, string>();
                    if (isPasswdCantChange)
                    {
                        if (isAllow)
                        {
                            // Clears bit 0x10000 of userAccountControl and keeps the other bits;
                            // 66048 (0x10200) becomes 512 (0x200).
                            var flags = (int)user!.Properties["userAccountControl"].Value!;
                            flags &= ~0x10000;
                            user.Properties["userAccountControl"].Value = flags;
                            user.CommitChanges();
                            // FindByIdentity looks the account up by userId as a GUID. It then
                            // clears the cannot-change-password setting and expires the password
                            // now, saving after each step.
                            UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(directoryContext, IdentityType.Guid, userId);
                            userPrincipal.UserCannotChangePassword = false;
                            userPrincipal.Save();
                            userPrincipal.ExpirePasswordNow();
                            userPrincipal.Save();

                        }
                        else
                        {
                            // pwdLastSet = -1 stamps the password as just set, which clears "must
                            // change at next logon". The value is committed here, like the other
                            // password flags.
                            user!.Properties["pwdLastSet"].Value = -1;
                            user.CommitChanges();
                        }
                    }

                    else
                    {
                        // In this branch isAllow sets pwdLastSet to -1 and turns the
                        // cannot-change-password setting on; a false isAllow only turns it off.
                        UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(directoryContext, IdentityType.Guid, userId);
                        if (isAllow)
                        {
                            user!.Properties["pwdLastSet"].Value = -1;
                            user.CommitChanges();
                            userPrincipal.UserCannotChangePassword = true;
                            userPrincipal.Save();
                        }
                        else
                        {
                            userPrincipal.UserCannotChangePassword = false;
                            userPrincipal.Save();
                        }
                    }
                    // The success text is written only when every step above ran without throwing.
                    executedResult["changepassword"]["success"] = "Action Execute Successfully";
                }
                catch (Exception ex)
                {
                    executedResult["changepassword"]["error"] = ex.Message;
                }
            }
            else if (!seqReq)
            {
                // Outside management mode, with seqReq false, this is the only place the
                // changepassword key is staged.
                GeneralHelpers.FormActionSequenceIdLink("changepassword", actionSequenceIdLink);
                ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "changepassword", user);
            }
        }

        /// <summary>
        /// The change record is added before anything else, with the mask instead of the password.
        /// SetPassword takes effect at once. On success the flag step runs with seqReq false and
        /// updateTabProperties is staged; any failure stages setpasswordFail instead.
        /// </summary>
        public void ResetPassword(string password, bool isChangePwdAtNxtLogon)
        {
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(this, "activedirectory.user:password", "password", PasswordMask);
            try { user!.Invoke("SetPassword", new[] { password }); GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink); AllowToChangePwd(isChangePwdAtNxtLogon, seqReq: false); ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", user); }
            catch { GeneralHelpers.FormActionSequenceIdLink("setpasswordFail", actionSequenceIdLink); ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "setpasswordFail", user); };
        }

        /// <summary>
        /// Records the old CN, renames the entry to "CN=" plus the new name, stages it, and then
        /// copies the renamed user's details into the task outputs.
        /// </summary>
        public void Rename(string newName)
        {
            GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADUsers>("Cn", user?.Properties["cn"].Value?.ToString(), newName);
            user!.Rename("CN=" + newName);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", user);
            updateOutputProps(user);
        }

        public void UpdateDisplayName(string newDisplayName)
        {
            // Goes through the default branch of UpdateProperties, which writes the string to the
            // displayname attribute.
            UpdateProperties(new Dictionary<string, object?>() { { "activedirectory.user:displayname", newDisplayName } });
        }

        public void MoveUser(string path)
        {
            GeneralHelpers.FormActionSequenceIdLink("moveObject", actionSequenceIdLink);
            // PrepereOUwithADSPathHelp returns an array whose first element ConvertOuPathToLdap
            // turns into the old path for the change record.
            string[] ouPath = (string[])ADCommonFunctions.PrepereOUwithADSPathHelp(user!.Properties["distinguishedName"].Value!.ToString()!, domainDetails.DistinguishedName);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADUsers>("UserOUPath", ConvertOuPathToLdap(ouPath[0]), path);
            // movePath is replaced on each call, so if MoveUser runs twice the last target wins.
            movePath = EnterIntoDomain(domainDetails, path);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "moveObject", user);
        }

        public static string ConvertOuPathToLdap(string input)
        {
            string[] parts = input.Split('/');
            string dlcName = parts[0];
            string[] ouParts = new string[parts.Length - 1];
            Array.Copy(parts, 1, ouParts, 0, parts.Length - 1);
            Array.Reverse(ouParts);
            string ldapPath = $"LDAP://{dlcName}/";
            int index = 0;
            foreach (var part in ouParts)
            {
                ldapPath += index == 0 ? $"OU={part}" : $",OU={part}";
                index++;
            }
            var tmp = dlcName.Split('.');
            foreach (var t in tmp)
            {
                ldapPath += ",DC=" + t;
            }
            return ldapPath;
        }

        public void PwdSetExpiryDate(DateTime expirationDate)
        {
            // The user is read again by userId, and the result field is replaced with this lookup.
            result = ADCommonMgmtFunctions.GetObjectDetails(directoryEntry, "ADUsers", userId, SyncObjectName).searchResultValue;
            if (result != null)
            {
                // pwdLastSet is written at once, not through the staged actions. A user that cannot
                // be found is only logged. The directory takes only 0 or -1 here: a date that has
                // come expires the password now (0); a later one stamps it as just set (-1), so it
                // expires after the domain's maximum password age.
                int pwdLastSet = expirationDate.ToUniversalTime() <= DateTime.UtcNow ? 0 : -1;
                using (DirectoryEntry realTimeData = result.GetDirectoryEntry())
                {
                    realTimeData.Properties["pwdLastSet"].Value = pwdLastSet;
                    realTimeData.CommitChanges();
                }
            }
            else
            {
                Log.Error("The User not Found ");
            }
        }

        public void AddManager(string UserPath)
        {
            // RequireParamPrepare turns the given user reference into that user's
            // distinguishedName, which is both recorded and set as manager.
            var managerPath = ADCommonMgmtFunctions.RequireParamPrepare(domainDetails, UserPath, "distinguishedName");
            GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADUsers>("Manager", user!.Properties["manager"].Value?.ToString(), managerPath);
            ADCommonMgmtFunctions.AddManager(managerPath, user, false);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", user);

        }

        public void RemoveManager()
        {
            // Records the old manager DN against null, then clears the attribute; the change is
            // committed by Execute.
            GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADUsers>("Manager", user?.Properties["manager"].Value?.ToString(), null);
            user!.Properties["manager"].Clear();
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", user);
        }

        /// <summary>
        /// isUpdateAction is true when UpdateProperties calls this, because that caller forms the
        /// sequence id itself. Whatever the date, updateTabProperties is staged at the end.
        /// </summary>
        public void updateAccountExpire(DateTime? expirationDate, bool isUpdateAction)
        {
            if (!isUpdateAction) GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            // The search is rooted at the cached user entry, and accountExpires is read from the
            // first hit.
            using (DirectorySearcher searcher = new DirectorySearcher(user))
            {
                SearchResult userResult = searcher.FindOne();
                long oldExpirationDateFileTicks = userResult.Properties["accountExpires"].Count > 0 ? (long)userResult.Properties["accountExpires"][0] : 0;
                // A stored 0 or long.MaxValue is shown as 9999-12-31 23:59:59 UTC; any other
                // stored value is shown one day earlier than the date it converts to.
                DateTime? oldDate = oldExpirationDateFileTicks != 0 && oldExpirationDateFileTicks != long.MaxValue
                    ? DateTime.SpecifyKind(DateTime.FromFileTime(oldExpirationDateFileTicks).AddDays(-1), DateTimeKind.Utc)
                    : new DateTime(9999, 12, 31, 23, 59, 59, DateTimeKind.Utc);
                // A null expirationDate is recorded as null in this change record, and the code
                // below then handles it in its null branch.
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADUsers>("AccountExpires", oldDate, expirationDate.HasValue ? DateTime.SpecifyKind(expirationDate.Value, DateTimeKind.Utc) : (DateTime?)null);
                if (expirationDate != null && expirationDate != new DateTime(9999, 12, 31, 23, 59, 59, DateTimeKind.Utc))
                {
                    var dDate = expirationDate.Value;
                    // One day is added before storing, the inverse of the AddDays(-1) in the read
                    // above, so a date written here reads back as the same date.
                    dDate = dDate.AddDays(1);
                    long fileTimeExpiration = dDate.Ticks - 504911232000000000;
                    user!.Properties["accountExpires"].Value = fileTimeExpiration.ToString();
                }
                else
                {
                    // "9223372036854775807" equals long.MaxValue, which the read above turns back
                    // into the 9999-12-31 date. A null date writes nothing.
                    if (expirationDate == new DateTime(9999, 12, 31, 23, 59, 59, DateTimeKind.Utc)) user!.Properties["accountExpires"].Value = "9223372036854775807";
                }
                ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", user);
            }
        }

        public void SetAccountExpire(DateTime? expirationDate)
        {
            updateAccountExpire(expirationDate, false);
        }

        public void GetAccountExpire(Dictionary<string, dynamic?> toUpdate)
        {
            // Reads the date from the update dictionary; isUpdateAction true means no sequence id
            // is formed here.
            updateAccountExpire(toUpdate["activedirectory.user:accountexpires"], true);
        }

        public void updatePrimaryGroup(string objectSid, bool isUpdateAction)
        {
            if (!isUpdateAction) GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADUsers>("primaryGroupName", user!.Properties["primarygroupid"]?.Value, objectSid);
            // The primary group id is the last dash-separated part of the SID, so
            // "S-1-5-21-1-2-3-1105" stores 1105. A non-numeric tail makes Convert.ToInt32 throw
            // FormatException.
            user!.Properties["primaryGroupID"].Value = Convert.ToInt32(objectSid.Split('-').Last());
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, ActionToTake.updateTabProperties.ToString(), user);
        }

        public void SetPrimaryGroup(string objectSid)
        {
            // RequireParamPrepare resolves the given group reference to its objectSid before the
            // id is taken from it.
            var objectSids = ADCommonMgmtFunctions.RequireParamPrepare(domainDetails, objectSid, "objectSid");
            updatePrimaryGroup(objectSids, false);
        }

        public void GetPrimaryGroup(Dictionary<string, dynamic?> toUpdate)
        {
            // The value is converted to text and then handled as a SID, with no new sequence id.
            updatePrimaryGroup(toUpdate["activedirectory.user:primarygroupname"].ToString(), true);
        }

        public void GetMemberDetails(Dictionary<string, dynamic?> toUpdate)
        {
            // The memberof value is expected to be a list of group DNs, which AddToGroup stages.
            AddToGroup(toUpdate["activedirectory.user:memberof"]);
        }

        /// <summary>
        /// No sequence id is formed here; UpdateProperties, the only caller shown, forms it. The
        /// old value is converted by Ipv4_ClientTransfer for the change record, and a null address
        /// clears the attribute.
        /// </summary>
        public void SetIPV4(string ipAddress)
        {
            string? framedRadiusValue = user!.Properties["msRADIUSFramedIPAddress"].Value?.ToString();
            if (framedRadiusValue != null) framedRadiusValue = ActiveDirectoryClientTransform.Ipv4_ClientTransfer(framedRadiusValue);

            if (ipAddress == null)
            {
                user.Properties["msRADIUSFramedIPAddress"].Clear();
            }
            else
            {
                byte[] addressBytes = System.Net.IPAddress.Parse(ipAddress).GetAddressBytes();
                Array.Reverse(addressBytes);
                user.Properties["msRADIUSFramedIPAddress"].Value = BitConverter.ToInt32(addressBytes, 0);
            }
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, ActionToTake.updateTabProperties.ToString(), user);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADUsers>("msRadiusFramedIpAddress", framedRadiusValue, ipAddress);
        }

        public void SetNetworkAccessPermission(int option)
        {
            var originalValue = (bool?)user!.Properties["msNpAllowDialin"].Value;
            // The old value uses the same coding as option: true is 1, false is 2, and no value is
            // 0.
            int oldVal = originalValue != null ? (originalValue.Value ? 1 : 2) : 0;
            bool? networkAccessPermission = null;
            // Option 1 allows, 2 denies and any other number stores null, which clears the
            // attribute.
            switch (option)
            {
                case 1:
                    networkAccessPermission = true;
                    break;
                case 2:
                    networkAccessPermission = false;
                    break;
                default:
                    break;
            }

            user.Properties["msNpAllowDialin"].Value = networkAccessPermission;
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, ActionToTake.updateTabProperties.ToString(), user);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADUsers>("msNpAllowDialin", oldVal, option);
        }

        public void SetCountry(int countryInt)
        {
            GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            // The enum member's name is written to the c attribute. An int with no member gives
            // its digits, since Enum.ToString writes an undefined value as a number.
            CountryCode country = (CountryCode)countryInt;
            user!.Properties["c"].Value = country.ToString();
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", user);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(this, "activedirectory.user:c", "c", country.ToString());
        }

        /// <summary>
        /// With isCorrct true the drive is written and staged; with false, failDrive is staged so
        /// that Execute throws "Needed Home Directory Value too". isSeqReq opens a new task
        /// subsequence first.
        /// </summary>
        public void SetHomeDrive(int driveInt, bool isCorrct, bool isSeqReq = false)
        {
            if (isCorrct)
            {
                int oldValue = 0;
                // The stored drive such as "H:" becomes "h" before TryParse, which is
                // case-sensitive here; an unset or unknown drive is recorded as 0.
                var value = user!.Properties["homeDrive"]?.Value?.ToString()?.ToLower().Replace(":", "") ?? "noDrive";
                if (Enum.TryParse(value, out DriveNames driveName))
                {
                    oldValue = (int)driveName;
                }
                DriveNames drive = (DriveNames)driveInt;
                // noDrive clears both homeDrive and homeDirectory; any other member is written
                // with a colon, so member h becomes "h:".
                if (drive != DriveNames.noDrive) user.Properties["homeDrive"].Value = drive.ToString() + ":"; else { user.Properties["homeDrive"].Clear(); user.Properties["homeDirectory"].Clear(); }
                ADCommonMgmtFunctions.ActionToExecute(actionToExecute, ActionToTake.updateTabProperties.ToString(), user);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADUsers>("HomeDrive", oldValue, driveInt);
            }
            else
            {
                if (isSeqReq) ManagementTaskContext.GetCurrentContext().NewSubSequence(true, true);
                GeneralHelpers.FormActionSequenceIdLink("failDrive", actionSequenceIdLink);
                ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "failDrive", user);
            }

        }

        public void UpadteFlagProperties(Dictionary<string, dynamic?> toUpdate)
        {
            UpadteADFlag(toUpdate, null);
        }
        /// <summary>
        /// Each key has the form "prefix:flag", and dashes in the flag name become underscores.
        /// With an entry passed in, the method returns after the first key: one flag is set on that
        /// entry, with no change record and no staging. Otherwise each flag is set on the cached
        /// user and recorded with its old value.
        /// </summary>
        public bool UpadteADFlag(Dictionary<string, dynamic?> toUpdate, DirectoryEntry? passedObjectInstance)
        {
            foreach (string value in toUpdate.Keys)
            {
                var ADEntryrt = value.Split(':');
                var flagKey = ADEntryrt[1].Replace('-', '_');
                if (passedObjectInstance != null)
                {
                    FlagAttributeManagement(passedObjectInstance, flagKey, (bool)toUpdate[value]);
                    return true;
                }
                bool oldValue = GetFlageOldValue(flagKey, user!);
                FlagAttributeManagement(user!, flagKey, (bool)toUpdate[value]);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(value, oldValue, (bool)toUpdate[value]);
            }
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, ActionToTake.updateTabProperties.ToString(), user);
            return true;
        }


        /// <summary>
        /// Enabling writes service type 4 and stores the callback number, or clears it when the
        /// number is empty. Disabling clears both attributes.
        /// </summary>
        public void SetCallBackOption(bool isenableCallBack, string callBackNumber = null)
        {
            GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            if (isenableCallBack)
            {
                if (string.IsNullOrEmpty(callBackNumber))
                {
                    user!.Properties["msRADIUSServiceType"].Value = 4;
                    user.Properties["msRADIUSCallbackNumber"].Clear();
                    user.Properties["msRADIUSCallbackNumber"].Clear();

                }
                else
                {
                    user!.Properties["msRADIUSCallbackNumber"].Value = callBackNumber;
                    user.Properties["msRADIUSServiceType"].Value = 4;
                }
            }
            else
            {
                user!.Properties["msRADIUSServiceType"].Clear();
                user.Properties["msRADIUSCallbackNumber"].Clear();
            }
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, ActionToTake.updateTabProperties.ToString(), user);

        }

        public void AddToGroup(List<string> UserPath)
        {
            // Mirrors RemoveFromGroup: it adds one sequence id per group, puts the new group
            // entries ahead of any already staged, and ToDictionary throws on a repeated group DN.
            this.actionSequenceIdLink = ADGeneralHelpers.UpdateMemberSequenceId("memberOf", new Dictionary<string, List<string>> { { "activedirectory.group:groupslist", UserPath } }, $"Attempted to add user '{user!.Properties["sAMAccountName"]?.Value}' to given {UserPath.Count} group's. See below for more details.", this.actionSequenceIdLink);
            groupToUpdate = ADCommonMgmtFunctions.AddToGroup(UserPath, directoryEntry!, user!.Properties["distinguishedName"].Value?.ToString()).Concat(groupToUpdate).ToDictionary(x => x.Key, x => x.Value);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, ActionToTake.memberOf.ToString(), user);
        }

        public void UpdateProfilePhoto(string photo)
        {
            SetProfilePhoto(photo, false);
        }
        /// <summary>
        /// Keeps only the text after the last comma, so "data:image/png;base64,AAAA" yields "AAAA",
        /// and strips whitespace before decoding. Invalid Base64 makes FromBase64String throw
        /// FormatException. A null photo clears the attribute, and the old photo is recorded as
        /// Base64.
        /// </summary>
        public void SetProfilePhoto(string? photo, bool isUpdateAction)
        {
            string? photoText = null;
            if (!isUpdateAction) GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            var originalValue = user!.Properties["thumbnailPhoto"]?.Value as byte[];
            var previous = originalValue != null ? Convert.ToBase64String(originalValue) : null;
            if (photo != null)
            {
                photoText = photo?.Split(',').Last();
                photoText = Regex.Replace(photoText, @"\s+", "");
                byte[] imageData = Convert.FromBase64String(photoText);
                user.Properties["thumbnailPhoto"].Value = imageData;
            }
            else
                user.Properties["thumbnailPhoto"].Clear();
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADUsers>("ThumbnailPhoto", previous, photoText);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, ActionToTake.updateTabProperties.ToString(), user);
        }
        /// <summary>
        /// Handles a batch of "activedirectory.user:name" keys. After the first key only, one
        /// updateTabProperties sequence id is formed for the keys that share it. Later keys for
        /// memberof, the password options or an incomplete homedrive open a new subsequence first.
        /// </summary>
        public void UpdateProperties(Dictionary<string, dynamic?> toUpdate)
        {
            bool failAction = false;
            var allowchange = true;
            // Property names in this list are all routed to the flag case, whatever their value.
            var flag_button_actionLink = new List<string> { "accountdisabled", "trustedtoauthfordelegation", "dontreqpreauth", "usedeskeyonly", "notdelegated", "smartcardrequired", "dontexpirepassword", "normalaccount", "encryptedtextpasswordallowed", "passwdnotreqd", "aes_128", "aes_256" };

            // These four keys are moved behind the rest, so the keys that may open their own
            // subsequence are handled after the shared one.
            var skipWithoutSeq = new HashSet<string?>(new List<string> { "activedirectory.user:homedrive", "activedirectory.user:userchangepwdatnxtlogon", "activedirectory.user:passwdcantchange", "activedirectory.user:memberof" });

            var toListA = new List<KeyValuePair<string, dynamic?>>();
            var toListB = new List<KeyValuePair<string, dynamic?>>();

            foreach (var kvp in toUpdate)
            {
                if (skipWithoutSeq.Contains(kvp.Key)) toListB.Add(kvp);
                else toListA.Add(kvp);
            }

            var modifiedToUpdate = toListA.Concat(toListB).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            foreach (var key in modifiedToUpdate.Keys)
            {
                string Key = ManagementObjectManager.GetPropertyName<ADUsers>(key);
                if (flag_button_actionLink.Contains(Key.ToLower())) Key = "flag";
                switch (Key.ToLower())
                {
                    case "homedrive":
                        // isCorrect is true only when homedirectory is in the same batch. A
                        // nonzero drive without it stages failDrive, while 0 always clears the
                        // drive and directory.
                        bool isCorrect = toUpdate.ContainsKey("activedirectory.user:homedirectory");
                        var value = (int)toUpdate[key];
                        if (value != 0)
                            SetHomeDrive((int)toUpdate[key], isCorrect, failAction);
                        else SetHomeDrive((int)toUpdate[key], true);
                        break;
                    case "msradiusframedipaddress":
                        SetIPV4((string)toUpdate[key]);
                        break;
                    case "accountexpires":
                        GetAccountExpire(toUpdate);
                        break;
                    case "msnpallowdialin":
                        SetNetworkAccessPermission((int)toUpdate[key]);
                        break;
                    case "memberof":
                        if (failAction) ManagementTaskContext.GetCurrentContext().NewSubSequence(true, true);
                        GetMemberDetails(toUpdate);
                        break;
                    case "primarygroupname":
                        GetPrimaryGroup(toUpdate);
                        break;
                    case "flag":
                        // Each flag key goes to UpadteFlagProperties alone, so its old value is
                        // recorded and updateTabProperties is staged.
                        UpadteFlagProperties(new Dictionary<string, dynamic?> { { key, (bool)toUpdate[key] } });
                        break;
                    case "thumbnailphoto":
                        SetProfilePhoto((string)toUpdate[key], true);
                        break;
                    case "userchangepwdatnxtlogon":
                        // allowchange lets only the first of the two password keys stage
                        // changepassword with seqReq true; later password keys in the batch pass
                        // false.
                        if (failAction && allowchange) ManagementTaskContext.GetCurrentContext().NewSubSequence(true, true);
                        AllowToChangePwd((bool)toUpdate[key], seqReq: allowchange);
                        allowchange = false;
                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(this, key, Key, toUpdate[key]);
                        break;
                    case "passwdcantchange":
                        if (failAction && allowchange) ManagementTaskContext.GetCurrentContext().NewSubSequence(true, true);
                        AllowToChangePwd((bool)toUpdate[key], false, allowchange);
                        allowchange = false;
                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(this, key, Key, toUpdate[key]);
                        break;
                    default:
                        // Any other key maps to an attribute by swapping underscores for dashes,
                        // so "activedirectory.user:extension_attr" writes "extension-attr". Only
                        // string values are written and null clears the attribute;
                        // isprotectaccidentaldeletion goes to its own method.
                        var value2 = key.Split(':');
                        var value3 = value2[1].Replace('_', '-');

                        if (toUpdate[key] is string) user!.Properties[value3].Value = toUpdate[key];
                        if (value3 == "isprotectaccidentaldeletion") UserAccdidentalDeletion((bool)toUpdate[key], false);
                        else if (toUpdate[key] == null) user!.Properties[value3].Clear();
                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(this, key, Key, toUpdate[key]);
                        ADCommonMgmtFunctions.ActionToExecute(actionToExecute, ActionToTake.updateTabProperties.ToString(), user);
                        break;
                }
                // failAction works as an "after the first key" marker: the shared sequence id is
                // formed once, after the first key has been handled.
                if (!failAction && toListA != null) GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
                failAction = true;
            }
        }

        public void updateOutputProps(DirectoryEntry result)
        {
            // Reads the entry's details again and converts them to ADUsers, then the task copies
            // the values named in outputParams into its outputs.
            DirectoryEntityData UserDetails = ADCommonMgmtFunctions.GetObjectDetails(result, "ADUsers");
            ADUsers userDetails = (ADUsers)ADCommonMgmtFunctions.ConvertDirectoryEntryToPersistentClass(UserDetails.searchResultValue!, typeof(ADUsers));
            ManagementTaskContext.GetCurrentContext()?.setOutputValues(userDetails, outputParams);
        }

        public string? GetUserLogonHours()
        {
            // Uses the result stored by the last GetUser and prints each byte as two hex digits,
            // so bytes 255 and 0 give "FF 00"; no value gives null.
            byte[]? hours = ADObjectTransformer.LogonHoursTransformer(result!, "LogonHours", null, domainDetails.id);
            return hours != null ? string.Join(" ", hours.Select(b => b.ToString("X2"))) : null;
        }

        public void SetUserLogonHours(string? userLogonHours)
        {
            string? existing = GetUserLogonHours();
            if (userLogonHours != null)
            {
                // OrderingLogonHours turns the text into the stored byte order for this domain,
                // and the change is recorded in the same hex form as the old value.
                byte[] logonHours = ADObjectTransformer.OrderingLogonHours(userLogonHours, domainDetails);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADUsers>("LogonHours", existing, string.Join(" ", logonHours.Select(b => b.ToString("X2"))));
                user!.Properties["LogonHours"].Value = logonHours;
            }
            else
            {
                user!.Properties["LogonHours"].Clear();
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADUsers>("LogonHours", existing, userLogonHours);
            }
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, ActionToTake.setuserlogonhours.ToString(), user);
            GeneralHelpers.FormActionSequenceIdLink("setuserlogonhours", actionSequenceIdLink);
        }
        public void SetUserWorkstations(string? workStation)
        {
            // The old value is recorded as stored; a null workStation clears the attribute rather
            // than writing an empty value.
            var oldValue = user!.Properties["userWorkstations"].Value;
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADUsers>("UserWorkstations", oldValue, workStation);
            if (workStation != null) user.Properties["userWorkstations"].Value = workStation; else user.Properties["userWorkstations"].Clear();
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, ActionToTake.setuserlogonworkstation.ToString(), user);
            GeneralHelpers.FormActionSequenceIdLink("setuserlogonworkstation", actionSequenceIdLink);
        }
        public void SetAllComputerToUserWorkstation()
        {
            // Clearing userWorkstations removes the per-computer logon restriction.
            SetUserWorkstations(null);
        }

        public bool IsAdminUser(out string? groupName)
        {
            try
            {
                var memberOf = user!.Properties["memberOf"];
                // The cast throws when primaryGroupID is missing, and the catch then returns false
                // with a null group name.
                int primaryGroupID = (int)user!.Properties["primaryGroupID"]?.Value!;

                // A primary group id of 544 or 519 counts as admin before memberOf is checked.
                if (primaryGroupID == 544 || primaryGroupID == 519)
                {
                    groupName = primaryGroupID == 544 ? "Administrators" : "Enterprise Admins";
                    return true;
                }

                if (memberOf != null)
                {
                    foreach (var group in memberOf)
                    {
                        var groupDn = group.ToString();
                        // Takes the first CN part of each group DN, so "CN=Enterprise
                        // Admins,CN=Users,DC=corp,DC=local" gives "Enterprise Admins", compared
                        // without regard to case.
                        var groupNamePart = groupDn?.Split(',')
                                                      .FirstOrDefault(part => part.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))?
                                                      .Substring(3);

                        if (!string.IsNullOrEmpty(groupNamePart) &&
                            (string.Equals(groupNamePart, "Administrators", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(groupNamePart, "Enterprise Admins", StringComparison.OrdinalIgnoreCase)))
                        {
                            groupName = groupNamePart;
                            return true;
                        }
                    }
                }

                groupName = null;
                return false;
            }
            catch
            {

                groupName = null;
                return false;
            }
        }

        /// <summary>
        /// Returns true only when no key was skipped, blocked or failed. Each key is handled in its
        /// own try block, so one failure does not stop the others. The finally block disposes the
        /// domain root and the staged entries, so Execute is the last call on an instance.
        /// </summary>
        public bool Execute()
        {
            var output = true;
            ManagementTaskContext? currentTask = ManagementTaskContext.GetCurrentContext();
            try
            {
                // The account name comes from the cached user, or else from the first staged entry
                // that yields one, and the admin check uses it.
                string? sAMAccountName = user?.Properties["sAMAccountName"][0]?.ToString();
                foreach (string key in actionToExecute.Keys)
                {
                    if (sAMAccountName == null)
                        sAMAccountName = actionToExecute[key]?.Properties["sAMAccountName"][0]?.ToString();
                    var failedMsg = false;
                    try
                    {
                        // A key whose sequence ids are not enabled for management mode is skipped,
                        // with no success reported and the result set to false.
                        if (actionSequenceIdLink.ContainsKey(key) && !ADGeneralHelpers.IsManagementModeEnabled(tenantId, actionSequenceIdLink[key]))
                        {
                            output = false;
                            failedMsg = true;
                            continue;
                        }
                        // For each key, the account is checked for administrator rights on the
                        // domain controller with the stored credentials. Unless the tenant's
                        // action config allows managing admins, the key is blocked and an error
                        // message is set on its ids.
                        if (ADCommonFunctions.IsUserAdministrator(domainDetails.dcName, sAMAccountName, SecurityHelper.Decrypt(domainDetails.PassWord), 0, domainDetails.UserName) && !ActionConfig.VerifyMgmtActionsOnADAdmin(tenantId) && !failedMsg)
                        {
                            output = false;
                            failedMsg = true;
                            ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(actionSequenceIdLink[key], "Restricted! You can't execute actions on users who are Admins. If you'd like us to enable this for you, please contact support@vendor.example");
                        }
                        else
                        {
                            switch (key)
                            {
                                case "updateTabProperties":
                                    actionToExecute[key].CommitChanges();
                                    break;
                                case "createuser":
                                    actionToExecute[key].CommitChanges();
                                    updateOutputProps(actionToExecute[key]);
                                    break;
                                case "memberOf":
                                    // failedMsg is set so the blanket success below is skipped;
                                    // success is reported per group instead. A group commit that
                                    // throws stops the remaining groups, and the catch records the
                                    // error for the key.
                                    failedMsg = true;
                                    int n = 0;
                                    foreach (string groupPath in groupToUpdate.Keys)
                                    {
                                        groupToUpdate[groupPath].CommitChanges();
                                        ManagementTaskContext.GetCurrentContext().UpdateSuccess(new List<string>() { actionSequenceIdLink[key][n] });
                                        n++;
                                    }
                                    break;
                                case "deletedObject":
                                    try
                                    {
                                        // Removes the cached user from the staged parent
                                        // container; the exact access-denied message from the
                                        // directory is replaced with a clearer one.
                                        actionToExecute[key].Children.Remove(user);
                                        actionToExecute[key].CommitChanges();
                                    }
                                    catch (Exception ex)
                                    {
                                        if (ex.Message == "Access is denied.\r\n")
                                            throw new Exception($"Unable to delete user '{user!.Properties["sAMAccountName"]?.Value}' either you don't have sufficient privileges or the user is protected from accidental deletion.");
                                        throw;
                                    }
                                    break;
                                case "moveObject":
                                    actionToExecute[key].MoveTo(movePath);
                                    actionToExecute[key].CommitChanges();
                                    break;

                                case "EnableDisable":
                                    actionToExecute[key].CommitChanges();
                                    break;
                                case "setuserlogonhours":
                                    actionToExecute[key].CommitChanges();
                                    break;
                                case "setuserlogonworkstation":
                                    actionToExecute[key].CommitChanges();
                                    break;
                                case "failDrive":
                                    // failDrive, setpasswordFail and CreationFails are markers
                                    // that always throw, so the catch below records their message
                                    // against the key's sequence ids.
                                    failedMsg = true;
                                    throw new Exception("Needed Home Directory Value too");
                                case "changepassword":
                                    if (executedResult["changepassword"].ContainsKey("error"))
                                        throw new Exception(executedResult["changepassword"]["error"]);
                                    break;
                                case "setpasswordFail":
                                    throw new Exception("The password does not meet the password policy requirements");
                                case "CreationFails":
                                    throw new Exception($"The password does not meet the password policy requirements. User '{actionToExecute[key].Properties["sAMAccountName"]?.Value}' was created with below config but account stays effectively unusable until a password is set.");

                                case "restore":
                                    // Throws only when the restore error holds text other than a
                                    // lone newline.
                                    if (restoreMsg["error"] != null && restoreMsg["error"] != "\n" && restoreMsg["error"] != "")
                                        throw new Exception(restoreMsg["error"]);
                                    break;
                                default:
                                    Log.Info("ADUserManagement had undefine action : " + key);
                                    break;
                            }
                        }
                        if (!failedMsg)
                        {
                            // Reached for keys that committed without throwing and were not
                            // already reported one group at a time.
                            ManagementTaskContext.GetCurrentContext().UpdateSuccess(actionSequenceIdLink[key]);
                        }
                    }
                    catch (Exception ex)
                    {
                        output = false;
                        // Marks the run as failed and records the error against the key's sequence
                        // ids, then goes on with the next key.
                        ADGeneralHelpers.UpdateExectutionError(ex, actionSequenceIdLink[key], "graphapi");
                    }
                }
            }
            finally
            {
                // Group entries are disposed and the dictionary cleared even when an action threw.
                if (groupToUpdate != null)
                {
                    foreach (var groupEntry in groupToUpdate.Values)
                    {
                        groupEntry?.Dispose();
                    }
                    groupToUpdate.Clear();
                }
                if (actionToExecute != null)
                {
                    // The domain root, cached user, move target and every staged entry are
                    // disposed, and the staging dictionary is cleared.
                    directoryEntry!.Dispose();
                    if (user != null) user.Dispose();
                    if (movePath != null) movePath.Dispose();
                    foreach (var entry in actionToExecute.Values)
                    {
                        entry?.Dispose();
                    }
                    actionToExecute.Clear();
                }
            }
            return output;
        }
    }
}
