/*
 * Reads and changes one Active Directory group for a tenant by queuing changes and committing them
 * later. A constructor loads the tenant's cached domain details and opens a domain root entry. Get
 * or GetGroup then loads the group into the shared group entry, which most change methods edit.
 * Each change method records change info, registers sequence ids for an action name and queues a
 * DirectoryEntry under that name. Membership changes on other groups also fill groupToUpdate, and
 * restore or failure text goes into restoreMsg. Execute walks the queued actions, commits or moves
 * their entries, reports success or error per sequence id and disposes the entries, so it has to
 * come after all queuing calls.
 */
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.ActiveDirectory.Controllers;
using Zalmevan.ActiveDirectory.Mgmt.Functions.Common;
using Zalmevan.ActiveDirectory.Mgmt.Utils;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using Zalmevan.ProductCore.Essentials.Security;

namespace Zalmevan.ActiveDirectory.Mgmt.Functions;

public class ADGroupManagement : IManagementFunction<ADGroups>
{
    public int tenantId;
    /// <summary>
    /// Maps an action name to the entry that Execute commits, moves or deletes from for that
    /// action, with one entry per name.
    /// </summary>
    private Dictionary<string, DirectoryEntry> actionToExecute;
    /// <summary>
    /// Maps an action name to the task sequence ids that Execute marks as succeeded or failed for
    /// that action.
    /// </summary>
    private Dictionary<string, List<string>> actionSequenceIdLink;
    /// <summary>
    /// Entries of other groups whose member lists were changed by AddToGroup or RemoveFromGroup;
    /// Execute commits each of them under the memberOf action.
    /// </summary>
    private Dictionary<string, DirectoryEntry> groupToUpdate;
    /// <summary>
    /// Holds the success and error texts of a restore or a failed create; an error text with
    /// content makes Execute fail the restore action.
    /// </summary>
    private Dictionary<string, string> restoreMsg;
    public string action = null;
    /// <summary>
    /// Target container for MoveGroup, opened when the move is queued and disposed at the end of
    /// Execute.
    /// </summary>
    DirectoryEntry movePath;

    public static string SyncObjectName = "group";
    public string? SamAccountName;
    public string? groupId;
    private SearchResult result;
    private DirectoryEntry directoryEntry;
    /// <summary>
    /// Set only by GetGroup, so Get has to run before any method that reads or edits the group or
    /// that Execute uses it for.
    /// </summary>
    private DirectoryEntry group;
    public ADDomains domainDetails;
    public ADGroups objectToUpdate { get; set; }
    public ADGroups targetObject { get; set; }
    public Dictionary<string, object> propertiesToBeUpdated { get; set; }
    public bool isObjectToBeAdded { get; set; }
    public Dictionary<string, string> outputParams { get; set; }

    public ADGroupManagement(int tenantId)
    {
        this.Initialize(tenantId);
    }

    public ADGroupManagement(int tenantId, string SamAccountName)
    {
        this.Initialize(tenantId, SamAccountName, null);
    }

    /// <summary>
    /// The distinguished name is stored as groupId, so GetGroup looks the group up by that value.
    /// </summary>
    public ADGroupManagement(ADTenantMgmt tenantId, string? SamAccountName, string? objectDistinguishedName)
    {
        this.Initialize(tenantId.tenantId, objectDistinguishedName, SamAccountName);
    }

    public ADGroupManagement(ADTenantMgmt tenantInfo)
    {
        this.Initialize(tenantInfo.tenantId, null, null);
    }

    public ADGroupManagement(ADTenantMgmt tenantInfo, Guid GroupId)
    {
        // The GUID is kept in string form as groupId, the key used by Get, GetMemberList and
        // DeleteGroup.
        this.Initialize(tenantInfo.tenantId, GroupId.ToString(), null);
    }

    public ADGroupManagement(ADTenantMgmt tenantInfo, string GroupIdString)
    {
        this.Initialize(tenantInfo.tenantId, GroupIdString, null);
    }

    private void Initialize(int tenantId, string? groupId = null, string? SamAccountName = null)
    {
        this.tenantId = tenantId;
        this.SamAccountName = SamAccountName;
        this.groupId = groupId;

        // Domain details are cached per tenant and keyed by the tenant id as a string;
        // directoryEntry stays open until Execute disposes it.
        this.domainDetails = TableCache.Get<ADDomains>(tenantId.ToString());
        this.directoryEntry = ADCommonMgmtFunctions.EnterIntoDomain(this.domainDetails, null);

        this.propertiesToBeUpdated = new Dictionary<string, object>();
        this.actionToExecute = new Dictionary<string, DirectoryEntry>();
        this.actionSequenceIdLink = new Dictionary<string, List<string>>();
        this.groupToUpdate = new Dictionary<string, DirectoryEntry>();
        this.restoreMsg = new Dictionary<string, string>();
    }

    // Read 
    public ADGroups Get()
    {
        return this.GetGroup(this.groupId);
    }

    public ADGroups GetGroup(string usernameToChange)
    {
        // Looks the group up under the domain root by the given value, keeps the found entry in
        // group for later edits, and converts the search result into an ADGroups object.
        var getGroup = ADCommonMgmtFunctions.GetObjectDetails(this.directoryEntry, nameof(ADGroups), usernameToChange, ADGroupManagement.SyncObjectName, true);
        this.group = getGroup.directoryEntryValue;
        return ADCommonMgmtFunctions.ConvertDirectoryEntryToPersistentClass(getGroup.searchResultValue, typeof(ADGroups));
    }
    
    public ADUsers GetMemberManager()
    {
        Get();
        // managedBy holds the manager's distinguished name; an unset value passes null to
        // GetMemberDetail.
        return ADCommonMgmtFunctions.GetMemberDetail(tenantId, group.Properties["managedBy"].Value?.ToString(),
            directoryEntry);
    }

    public List<ADGroups> GetGroupList()
    {
        Get();
        return ADCommonMgmtFunctions.GetMemberOfList(group, directoryEntry);
    }

    public List<ADUsers> GetMemberList()
    {
        try
        {
            List<ADUsers> users = new List<ADUsers>();
            ADDomains domainDetails = TableCache.Get<ADDomains>(tenantId.ToString());
            // Binds with the tenant's stored account and its decrypted password when a user name
            // is set; otherwise the context uses the current process identity.
            using (PrincipalContext context = domainDetails.UserName != null
                       ? new PrincipalContext(ContextType.Domain, domainDetails.DomainName, domainDetails.UserName,
                           SecurityHelper.Decrypt(domainDetails.PassWord))
                       : new PrincipalContext(ContextType.Domain, domainDetails.DomainName))
            {
                // Finds the group by GUID, so groupId must hold a GUID string here; a missing
                // group yields an empty list, while any exception is logged and yields null.
                GroupPrincipal groupDetail = GroupPrincipal.FindByIdentity(context, IdentityType.Guid, groupId);
                if (groupDetail != null)
                {
                    foreach (Principal members in groupDetail.GetMembers())
                    {
                        // Only user members are returned, and nested groups and other principal
                        // types are skipped; each user is read again by distinguished name so it
                        // converts like other ADUsers reads.
                        if (members is UserPrincipal)
                        {
                            SearchResult u = ADCommonMgmtFunctions.GetObjectDetails(this.directoryEntry, nameof(ADUsers), members.DistinguishedName,"user",false).searchResultValue;
                        
                            users.Add(ADCommonMgmtFunctions.ConvertDirectoryEntryToPersistentClass(u,typeof(ADUsers)));
                        }
                    }
                }
                else
                {
                    Log.Info("Group not found.");
                }
            }

            return users;
        }
        catch (Exception ex)
        {
            Log.Error(ex.Message);
            return null;
        }
    }
    public List<ADUsers> GetGroupMember()
    {
        try
        {
            using (DirectorySearcher ds = new DirectorySearcher(ADCommonFunctions.directoryEntry1(tenantId)))
            {
                // The account name is escaped so characters such as * or ( match literally instead
                // of changing the filter.
                ds.Filter = "(&(objectClass=group)(sAMAccountName=" + EscapeLdapFilterValue(SamAccountName) + "))";
                SearchResult result  = ds.FindOne();
                ResultPropertyValueCollection members = result.Properties["Member"];

                return null;
            }

        }
        catch (Exception ex)
        {
            Log.Exception(ex, null, true);
            return null;
        }
    }

    /// <summary>
    /// Escapes backslash, asterisk, parentheses and NUL as a backslash plus two hex digits, the
    /// LDAP filter form; for example a*(b) becomes a\2a\28b\29. Null or empty input is returned
    /// unchanged.
    /// </summary>
    private static string EscapeLdapFilterValue(string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        var escaped = new System.Text.StringBuilder();
        foreach (char c in value)
        {
            switch (c)
            {
                case '\\': escaped.Append("\\5c"); break;
                case '*': escaped.Append("\\2a"); break;
                case '(': escaped.Append("\\28"); break;
                case ')': escaped.Append("\\29"); break;
                case '\0': escaped.Append("\\00"); break;
                default: escaped.Append(c); break;
            }
        }
        return escaped.ToString();
    }

    // Create

    public void CreateGroup(string name, string SamAccountName, int groupType, string path,
        Dictionary<string, object>? otherProperties = null)
    {
        // enabledModules is read as a flag set; a missing tenant entry or a null value makes
        // .Value throw, and nothing here catches that.
        long? enabledModules = ScopeInfoCache<AdTenantInfo>.Get(tenantId, false)?.enabledModules;
        if (((ADModuleType)enabledModules.Value).HasFlag(ADModuleType.ManagementMode))
        {
            try
            {
                GeneralHelpers.FormActionSequenceIdLink("CreateGroup", actionSequenceIdLink);
                ADDomains domainDetails = TableCache.Get<ADDomains>(tenantId.ToString());
                // Binds to the container given by path with the tenant's credentials; the new
                // child is named CN= plus the account name and is written only when Execute
                // commits it.
                using (DirectoryEntry jaAdRoot = new DirectoryEntry(path, domainDetails.UserName,
                           SecurityHelper.Decrypt(domainDetails.PassWord)))
                {
                    var newGroup = jaAdRoot.Children.Add("CN=" + SamAccountName, "group");
                    newGroup.Properties["Name"].Value = name;
                    newGroup.Properties["samAccountName"].Value = SamAccountName;
                    newGroup.Properties["groupType"].Value = groupType;
                    ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "CreateGroup", newGroup);
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADGroups>("Name", null, name);
                    ManagementTaskContext.GetCurrentContext()
                        ?.AddChangeInfo<ADGroups>("SamAccountName", null, SamAccountName);
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADGroups>("GroupType", null, groupType);
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADGroups>("GroupOUPath", null, path);
                }
            }
            catch (Exception ex)
            {
                // A failure becomes a queued restore action that carries the message, so Execute
                // throws it in the restore case and reports it against the restore sequence ids.
                restoreMsg.Add("error", ex.Message);
                GeneralHelpers.FormActionSequenceIdLink("restore", actionSequenceIdLink);
                ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "restore", group);
            }
        }

        else
        {
            // Outside management mode no entry is built, but the action is still registered with
            // the current group entry so Execute reaches it and applies its management-mode check.
            GeneralHelpers.FormActionSequenceIdLink("CreateGroup", actionSequenceIdLink);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "CreateGroup", group);
        }
    }

    public void AddMemberToGrp(List<string> members)
    {
        AddMember(members);
    }
    public void AddMember(List<string> MembersList)
    {

        // The change info and the cached member values are only staged here; nothing reaches the
        // directory until Execute commits updateTabProperties.
        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADGroups>(this,
            "activedirectory.group:memberslist", "memberslist", MembersList);
        GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
        foreach (var dn in MembersList)
        {
            // Each value is a member distinguished name appended to the group's member attribute.
            group.Properties["member"].Add(dn);
        }

        ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", group);
    }

    public void ChangeGroupType(int groupType)
    {
        UpdateChangeGroupType(groupType, false);
    }
    /// <summary>
    /// isUpdateAction is true when the call comes through UpdateProperties, which registers the
    /// updateTabProperties link once itself, so the link is not registered twice.
    /// </summary>
    public void UpdateChangeGroupType(int groupType, bool isUpdateAction = false)
    {
        if (!isUpdateAction) GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
        // The old value is read before the assignment so the change info shows both the old and
        // the new value.
        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("activedirectory.group:grouptype",
            group.Properties["grouptype"].Value?.ToString(), groupType);
        group.Properties["groupType"].Value = groupType;
        ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", group);
    }
    public void SetChangeGroupType(int groupType)
    {
        UpdateChangeGroupType(groupType, true);
    }

    // Restore 
    public void RestoreGroup()
    {
        long? enabledModules = ScopeInfoCache<AdTenantInfo>.Get(tenantId, false)?.enabledModules;
        if (((ADModuleType)enabledModules.Value).HasFlag(ADModuleType.ManagementMode))
        {
            string successMsg = null;
            string errorMsg = null;
            // RestoreViaPS reports through out parameters. Both texts go into restoreMsg, and Add
            // throws if an error entry is already there, for example after a failed CreateGroup on
            // the same instance.
            ADCommonMgmtFunctions.RestoreViaPS(domainDetails, groupId, out successMsg, out errorMsg);
            restoreMsg.Add("success", successMsg);
            restoreMsg.Add("error", errorMsg);
            GeneralHelpers.FormActionSequenceIdLink("restore", actionSequenceIdLink);
            // Execute's restore case fails only when the error text is not null, empty or a lone
            // newline.
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "restore", group);
        }
        else
        {
            GeneralHelpers.FormActionSequenceIdLink("restore", actionSequenceIdLink);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "restore", group);
        }
    }

    public void RemoveFromGroup(List<string> groupDnList) // groupsDn
    {
        // UpdateMemberSequenceId returns a replacement link map with memberOf ids for the given
        // group list, so the field is reassigned rather than edited.
        this.actionSequenceIdLink = ADGeneralHelpers.UpdateMemberSequenceId("memberOf",
            new Dictionary<string, List<string>>()
                { { "activedirectory.group:groupslist", groupDnList } },
            $"Attempted to remove group '{group.Properties["sAMAccountName"]?.Value}' from given {groupDnList.Count} group's. See below for more details.",
            actionSequenceIdLink);

        // removeMemberof returns the affected group entries keyed per group. The new entries come
        // first and earlier ones follow, and ToDictionary throws if the same key appears in both.
        groupToUpdate = ADCommonMgmtFunctions.removeMemberof(group.Properties["distinguishedName"].Value?.ToString(), directoryEntry, groupDnList)
            .Concat(groupToUpdate)
            .ToDictionary(x => x.Key, x => x.Value);

        // The group is queued under memberOf, but for that action Execute commits the entries in
        // groupToUpdate, not this entry.
        ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "memberOf", group);
    }

    public void removeMember(List<string> userDistinguishedNames)
    {
        GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
        foreach (var dn in userDistinguishedNames)
        {
            group.Properties["member"].Remove(dn);
        }

        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADGroups>(this,
            "activedirectory.group:memberslist", "memberslist", userDistinguishedNames);
        ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", group);
    }


    public void DeleteGroup()
    {
        // The group is looked up again by groupId, and only a found result queues the delete; the
        // entry queued is the group's parent container.
        var result = ADCommonMgmtFunctions.GetObjectDetails(directoryEntry, nameof(ADGroups), groupId, ADGroupManagement.SyncObjectName,true).searchResultValue;
        if (result is not null)
        {
            GeneralHelpers.FormActionSequenceIdLink("deletedObject", actionSequenceIdLink);
            using (DirectoryEntry de = result.GetDirectoryEntry())
            {
                // Parent gives a separate container entry that outlives this using block; Execute
                // removes group from its children and disposes it in its finally block.
                ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "deletedObject", de.Parent);
            }
        }
    }
    public void MoveGroup(string path)
    {
        // The helper splits the current distinguished name against the domain's, and its first
        // element is the current OU, which is converted to LDAP form as the change info's old
        // value.
        string[] previousPath= (string[])ADCommonFunctions.PrepereOUwithADSPathHelp(group.Properties["distinguishedName"].Value.ToString(), domainDetails.DistinguishedName);
        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADGroups>("GroupOUPath", ADUserManagement.ConvertOuPathToLdap(previousPath[0]), path);
        GeneralHelpers.FormActionSequenceIdLink("moveObject", actionSequenceIdLink);
        // The target container is opened now and kept in movePath, and Execute moves group into
        // it.
        movePath = ADCommonMgmtFunctions.EnterIntoDomain(domainDetails,path);
        ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "moveObject", group);
    }
    
    public void AddManager(string UserPath)
    {
        // The given user path is resolved to the user's distinguished name before it is stored as
        // managedBy.
        string userDistingushedName = ADCommonMgmtFunctions.RequireParamPrepare(domainDetails, UserPath, "distinguishedName");
        UpdateAddManager(userDistingushedName, false);
    }
    
    public void UpdateAddManager(string UserPath, bool isUpdateAction = false)
    {
        if (!isUpdateAction) GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADGroups>("ManagedBy",
            group.Properties["managedby"].Value?.ToString(), UserPath);
        // The helper writes managedBy on the cached group; the commit happens in Execute under
        // updateTabProperties.
        ADCommonMgmtFunctions.AddManager(UserPath, group, true);
        ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", group);
    }

    public void SetAddManager(string UserPath)
    {
        UpdateAddManager(UserPath, true);
    }

    public void RemoveManager()
    {
        GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("activedirectory.group:managedby",
            group.Properties["managedby"].Value?.ToString(), null);
        // Clearing the attribute removes the manager; the old value was captured above for the
        // change info.
        group.Properties["managedby"].Clear();
        ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", group);
    }

    public void UpdateManagerCanUpdateMembershipList(bool state)
    {
        this.ManagerCanUpdateMemberList(state: state, isUpdateAction: false, isSeqReq: false);
    }

    /// <summary>
    /// Needs a manager on the group: the manager's SID gains or loses an allow rule for writing a
    /// property in the group's security descriptor. With no manager, the noManager action is queued
    /// instead, and Execute fails it with a message that names the group.
    /// </summary>
    public void ManagerCanUpdateMemberList(bool state, bool isUpdateAction = false, bool isSeqReq = false)
    {
        if (group.Properties["ManagedBy"].Count != 0)
        {
            string managedBy = group.Properties["ManagedBy"].Value.ToString();
            GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            // The old state is logged as the inverse of the requested one; the current ACL is not
            // consulted for it.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("activedirectory.group:mngrupdatemembership",
                !(state), state);

            // The security descriptor is loaded into the cache first, so ObjectSecurity reflects
            // the stored ACL before it is edited.
            group.RefreshCache(new string[] { "ntSecurityDescriptor" });
            var acl = group.ObjectSecurity;
            System.Security.Principal.SecurityIdentifier sid;
            using (DirectoryEntry managerEntry = ADCommonFunctions.GetPrincipalOwner(managedBy,domainDetails))
            {
                // objectSid is the binary SID, read from offset 0 of the byte array.
                sid = new System.Security.Principal.SecurityIdentifier((byte[])managerEntry.Properties["objectSid"].Value, 0);
            }
            var ManagerGuid = new Guid("bf9679c0-0de6-11d0-a285-00aa003049e2");
            // The rule allows WriteProperty only on the property with this GUID and only on the
            // group object, with no inheritance; when state is false, RemoveAccessRule drops a
            // matching allow rule.
            var rule = new ActiveDirectoryAccessRule(sid, ActiveDirectoryRights.WriteProperty, System.Security.AccessControl.AccessControlType.Allow, ManagerGuid, ActiveDirectorySecurityInheritance.None);
            if (state)
                acl.AddAccessRule(rule);
            else
                acl.RemoveAccessRule(rule);
            // Assigning ObjectSecurity back stages the edited descriptor for the next commit.
            group.ObjectSecurity = acl;
            // The "updateTabProperties" action is queued here in every mode, so the edited ACL is
            // committed even when no other property of the call queues it.
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", group);
        }
        else
        {
            // isSeqReq is true when UpdateProperties has already handled another key, so the
            // noManager error gets its own subsequence.
            if (isSeqReq)
                ManagementTaskContext.GetCurrentContext().NewSubSequence();
            GeneralHelpers.FormActionSequenceIdLink("noManager", actionSequenceIdLink);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "noManager", group);
        }
        
        
    }

    public void SetManagerCanUpdateMemberList(bool state, bool isSeqReq)
    {
        this.ManagerCanUpdateMemberList(state: state, isUpdateAction: true, isSeqReq: isSeqReq);
    }

    public void GroupToAdd(List<string> groupList)
    {
        AddToGroup(groupList);
    }
    public void AddToGroup(List<string> groupPath)
    {
        this.actionSequenceIdLink = ADGeneralHelpers.UpdateMemberSequenceId("memberOf",
            new Dictionary<string, List<string>>() { { "activedirectory.group:groupslist", groupPath } },
            $"Attempted to add {groupPath.Count} user's in group '{group.Properties["sAMAccountName"]?.Value}'. See below for more details.",
            actionSequenceIdLink);

        groupToUpdate = ADCommonMgmtFunctions.AddToGroup(groupPath, directoryEntry, group.Properties["DistinguishedName"][0].ToString())
            .Concat(groupToUpdate)
            .ToDictionary(x => x.Key, x => x.Value);

        ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "memberOf", group);
    }

    public void AddMemberGroup(List<string> MembersList)
    {
        AddToGroup(MembersList);
    }
    public void UpdateGroupAccidentalDeletion(bool state)
    {
        GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
        ADCommonMgmtFunctions.updateAccidentalDeletion(group, state);
        ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", group);
    }
    /// <summary>
    /// Applies a map of property keys to values and handles the manager-membership key last, so it
    /// runs after any managedBy change in the same call.
    /// </summary>
    public void UpdateProperties(Dictionary<string, object> toUpdate)
    {
        Boolean update = false;

        var nonDeferred = new List<KeyValuePair<string, object>>();
        var deferred = new List<KeyValuePair<string, object>>();
        var deferredProperties = new HashSet<string>()
        {
            "activedirectory.group:mngrupdatemembership",
        };

        foreach (var kvp in toUpdate)
        {
            if (deferredProperties.Contains(kvp.Key))
                deferred.Add(kvp);
            else
                nonDeferred.Add(kvp);
        }

        // Non-deferred keys keep their order and deferred ones follow; for example, with
        // mngrupdatemembership and managedby, the loop handles managedby first.
        var orderedToUpdate = nonDeferred.Concat(deferred).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

        foreach (var key in orderedToUpdate.Keys)
        {
            // Keys are mapped to ADGroups property names, and the lowercased name picks the
            // handler.
            var name = ManagementObjectManager.GetPropertyName<ADGroups>(key);
            switch (name.ToLower())
            {
                case "member":
                    // The member and memberof cases read their lists from fixed keys rather than
                    // from the current key.
                    this.AddMemberToGrp((List<string>)toUpdate["activedirectory.group:member"]);
                    break;
                case "memberof":
                    this.GroupToAdd((List<string>)toUpdate["activedirectory.group:memberof"]);
                    break;
                case "managedby":
                    this.SetAddManager((string)toUpdate[key]);
                    break;
                case "grouptype":
                    this.SetChangeGroupType((int)toUpdate[key]);
                    break;
                case "mngrupdatemembership":
                    // update is false only on the first key, so isSeqReq is true whenever another
                    // key was handled before this one.
                    this.SetManagerCanUpdateMemberList((bool)toUpdate[key], update);
                    break;
                default:
                    // Other keys have the form prefix:name, and underscores in the name become
                    // hyphens, so activedirectory.group:a_b sets a-b. A string is assigned and
                    // null clears the attribute; other types change nothing but are still logged
                    // and queued.
                    var parts = key.Split(':');
                    var propertyName = parts[1].Replace('_', '-');
                    if (toUpdate[key] is string)
                    {
                        group.Properties[propertyName].Value = (string)toUpdate[key];
                    }
                    else
                    {
                        if (toUpdate[key] == null)
                            group.Properties[propertyName].Clear();
                    }

                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADGroups>(this, key,
                        name,
                        toUpdate[key]);
                    ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", group);
                    break;
            }

            // After the first key only, one updateTabProperties link is registered; the Set
            // handlers skip their own registration and rely on this one.
            if (!update && nonDeferred != null)
                GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            update = true;
        }
    }

    /// <summary>
    /// Reads a just-committed entry back, converts it to ADGroups and hands it to the task context
    /// as output values along with outputParams.
    /// </summary>
    public void updateOutputProps(DirectoryEntry result)
    {
        // Get the updated object's properties and updates.
        var getUser = ADCommonMgmtFunctions.GetObjectDetails(result, nameof(ADGroups), null, null,false);
        ADGroups response = ADCommonMgmtFunctions.ConvertDirectoryEntryToPersistentClass(getUser.searchResultValue, typeof(ADGroups));
        ManagementTaskContext.GetCurrentContext()?.setOutputValues(response, outputParams);
    }

    public bool Execute()
        // Do the actual change in AD.
    {
        // clean becomes false when any action is skipped or fails, and the remaining actions still
        // run.
        bool clean = true;
        ManagementTaskContext taskContext = ManagementTaskContext.GetCurrentContext();
        try
        {
            if (this.actionToExecute.Count != 0)
            {
                foreach (var action in actionToExecute.Keys)
                {
                    var isBulk = false;
                    try
                    {
                        // Each action is checked against management mode with its own sequence
                        // ids; a disabled action is skipped and the result becomes false.
                        if (!ADGeneralHelpers.IsManagementModeEnabled(this.tenantId, actionSequenceIdLink[action]))
                        {
                            clean = false;
                            continue;
                        }
                            
                        switch (action)
                        {
                            case "CreateGroup":
                                actionToExecute[action].CommitChanges();
                                // Output values are read only after the new group is committed,
                                // since the entry holds no stored properties before that.
                                updateOutputProps(actionToExecute[action]);
                                break;

                            case "updateTabProperties":
                                actionToExecute[action].CommitChanges();
                                break;

                            // The entries in groupToUpdate are committed one by one, and the i-th
                            // memberOf sequence id is marked as succeeded with each, so their
                            // order has to match the ids. A failure stops the loop and the catch
                            // reports the action's ids as errors.
                            case "memberOf":
                                isBulk = true;
                                int i = 0;
                                foreach (var id in groupToUpdate.Keys)
                                {
                                    groupToUpdate[id].CommitChanges();
                                    ManagementTaskContext.GetCurrentContext()
                                        .UpdateSuccess(new List<string>() { this.actionSequenceIdLink[action][i] });
                                    i++;
                                }

                                break;
                                // just delete group
                            case "deletedObject":
                                try
                                {
                                    // The queued entry here is the parent container, so the group
                                    // is removed from its children and the parent is committed.
                                    actionToExecute[action].Children.Remove(group);
                                    actionToExecute[action].CommitChanges();
                                }
                                catch (Exception ex)
                                {
                                    // An access-denied message is replaced with one that names the
                                    // group and the two causes it gives; other errors are rethrown
                                    // unchanged.
                                    if (ex.Message == "Access is denied.\r\n")
                                    {
                                        throw new Exception(
                                            $"Unable to delete group \'{group.Properties["sAMAccountName"]?.Value}\' either you don\'t have sufficient privileges or the group is protected from accidental deletion.");
                                    }

                                    throw;
                                }

                                break;
                            case "moveObject":
                                actionToExecute[action].MoveTo(movePath);
                                break;
                            case "noManager":
                                // noManager always throws, so its sequence ids are reported as an
                                // error.
                                throw new Exception(group.Properties["cn"].Value.ToString() + " doesn\'t have Manager");
                            case "restore":
                                if (restoreMsg["error"] != null && restoreMsg["error"] != "\n" &&
                                    restoreMsg["error"] != "")
                                {
                                    throw new Exception(restoreMsg["error"]);
                                }

                                break;
                            default:
                                Log.Info("ADGroupManagement had undefine action : " + action);
                                break;
                        }

                        // Non-bulk actions mark all of their sequence ids as succeeded in one
                        // call.
                        if (!isBulk)
                            taskContext.UpdateSuccess(this.actionSequenceIdLink[action]);
                    }
                    catch (Exception ex)
                    {
                        clean = false;
                        // The exception is recorded against the failing action's sequence ids, and
                        // the loop goes on with the next action.
                        ADGeneralHelpers.UpdateExectutionError(ex, this.actionSequenceIdLink[action], "graphapi");
                    }
                }
            }
        }
        finally
        {
            // Queued entries, the domain root, the group and the move target are disposed and the
            // queues cleared even after a failure, so later calls on this instance would work on
            // disposed entries.
            if (actionToExecute != null)
            {
                foreach (var de in actionToExecute.Values)
                {
                    de?.Dispose();
                }

                actionToExecute.Clear();
            }

            if (groupToUpdate != null)
            {
                foreach (var de in groupToUpdate.Values)
                {
                    de?.Dispose();
                }

                groupToUpdate.Clear();
            }

            directoryEntry.Dispose();
            group?.Dispose();
            if (movePath is not null)
                movePath.Dispose();
        }

        return clean;
    }
}
