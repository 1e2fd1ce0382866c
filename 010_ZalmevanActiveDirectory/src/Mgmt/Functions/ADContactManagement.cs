/*
 * Queues changes to a single directory contact and applies them together. Mutating methods record
 * a directory entry in actionToExecute under an action name, form sequence ids for that action in
 * actionSequenceIdLink and log change info, while Execute later commits each queued action and
 * reports success or error against those ids. Most mutators read the cached contact entry, so Get
 * or GetContact has to run first to load it. Execute disposes the domain root, the contact and
 * every queued entry in its finally block, so an instance serves one batch and should not be used
 * after Execute.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Text;
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.ActiveDirectory.Controllers;
using Zalmevan.ActiveDirectory.Mgmt.Functions.Common;
using Zalmevan.ActiveDirectory.Mgmt.Utils;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;

namespace Zalmevan.ActiveDirectory.Mgmt.Functions
{
    public class ADContactManagement : IManagementFunction<ADContact>
    {
        /// <summary>
        /// Object class passed to the shared lookups as the sync object name, so searches here
        /// match only contact objects.
        /// </summary>
        public static string SyncObjectName = "contact";
        /// <summary>
        /// Directory entries keyed by action name; Execute switches on these same names
        /// ("CreateContact", "updateTabProperties", "memberOf", "deletedObject", "moveObject",
        /// "restore").
        /// </summary>
        Dictionary<string, DirectoryEntry> actionToExecute;
        /// <summary>
        /// Sequence ids per action name; Execute reports success or error against the list stored
        /// under the action being run.
        /// </summary>
        Dictionary<string, List<string>> actionSequenceIdLink;
        /// <summary>
        /// Group entries changed by AddToGroup or RemoveFromGroup; they are committed one by one in
        /// the "memberOf" branch of Execute.
        /// </summary>
        Dictionary<string, DirectoryEntry> groupToUpdate;
        /// <summary>
        /// Outcome strings for the "restore" action, read by Execute to decide whether that action
        /// fails.
        /// </summary>
        Dictionary<string, string> restoreMsg;
        /// <summary>
        /// Target container opened by MoveContact; it stays open until Execute calls MoveTo, then
        /// the finally block disposes it.
        /// </summary>
        private DirectoryEntry movePath = null;
        public ADDomains domainDetails;
        public int tenantId;
        public string contactId;
        public string name;
        private DirectoryEntry directoryEntry;
        private SearchResult result;
        public ADContact objectToUpdate { get; set; } = null;
        public ADContact targetObject { get; set; } = null;
        public Dictionary<string, object> propertiesToBeUpdated { get; set; } = null;
        public bool isObjectToBeAdded { get; set; } = false;
        public Dictionary<string, string> outputParams { get; set; } = null;
        /// <summary>
        /// Loaded by GetContact and then modified in place by the update methods;
        /// "updateTabProperties" commits it.
        /// </summary>
        private DirectoryEntry contact = null;
        public string action = null;
        /// <summary>
        /// The distinguished name goes into contactId, the field later lookups use as the
        /// identifier.
        /// </summary>
        public ADContactManagement(ADTenantMgmt tenantInfo, string DistinguishedName, string contactName)
        {
            initialize(tenantInfo.tenantId, DistinguishedName, contactName);
        }

        public ADContactManagement(ADTenantMgmt tenantInfo, Guid contactGuid)
        {
            initialize(tenantInfo.tenantId, contactGuid.ToString());
        }

        /// <summary>
        /// Leaves contactId and name null, which suits CreateContact because it builds the entry
        /// from its own arguments.
        /// </summary>
        public ADContactManagement(ADTenantMgmt tenantInfo) { 
            initialize(tenantInfo.tenantId);
        }

        /// <summary>
        /// The UPN is stored in contactId and is used as the lookup identifier.
        /// </summary>
        public ADContactManagement(ADTenantMgmt tenantId, string userUpn)
        {
            initialize(tenantId.tenantId, userUpn);
        }

        /// <summary>
        /// Loads the tenant's domain record from TableCache, keyed by the tenant id as a string,
        /// and opens the domain root entry that every later search starts from.
        /// </summary>
        private void initialize(int tenantId, string contactGuid = null, string contactName = null)
        {
            this.domainDetails = TableCache.Get<ADDomains>(tenantId.ToString());
            this.directoryEntry = ADCommonMgmtFunctions.EnterIntoDomain(this.domainDetails);
            this.tenantId = tenantId;
            this.contactId = contactGuid;
            this.name = contactName;
            if (this.contactId != null) this.contactId = this.contactId;
            // Fresh, empty queues per instance, so actions from one instance never mix with
            // another's.
            this.actionToExecute = new Dictionary<string, DirectoryEntry>();
            this.groupToUpdate = new Dictionary<string, DirectoryEntry>();
            this.actionSequenceIdLink = new Dictionary<string, List<string>>();
            this.restoreMsg = new Dictionary<string, string>();
        }

        /// <summary>
        /// To get the contact details
        /// </summary>
        /// <returns>returns the contact</returns>
        public ADContact Get()
        {
            // Reloads the contact from the directory each time, which also replaces the cached
            // entry in this.contact.
            return this.GetContact(this.contactId);
        }

        /// <summary>
        /// To get the contact with the given identifier
        /// </summary>
        /// <param name="contactToChange"></param>
        /// <returns>returns the contact</returns>
        public ADContact GetContact(string contactToChange)
        {
            // One lookup returns both the live entry and its search result; the entry is kept for
            // later edits and the search result is mapped to the ADContact returned.
            ADCommonMgmtFunctions.DirectoryEntityData getContactList = ADCommonMgmtFunctions.GetObjectDetails(this.directoryEntry, "ADContact", contactToChange, ADContactManagement.SyncObjectName, true);
            this.contact = getContactList.directoryEntryValue;
            return ADCommonMgmtFunctions.ConvertDirectoryEntryToPersistentClass(getContactList.searchResultValue, typeof(ADContact));
        }

        /// <summary>
        /// Calls Get first so that this.contact is loaded; when there is no manager, the
        /// null-conditional passes null to GetMemberDetail.
        /// </summary>
        public ADUsers GetMemberManager()
        {
            this.Get();
            return ADCommonMgmtFunctions.GetMemberDetail(tenantId, this.contact.Properties["manager"].Value?.ToString(), this.directoryEntry, false);
        }

        /// <summary>
        /// To create a contact
        /// </summary>
        /// <param name="name">name of the contact</param>
        /// <param name="GivenName">Given Name of the contact</param>
        /// <param name="sn">Sn of the contact</param>
        /// <param name="displayName">Display name of the contact</param>
        /// <param name="initial">Initial name of the contact</param>
        /// <param name="path">Path of the contact</param>
        public void CreateContact(string name, string GivenName, string sn, string displayName, string initial, string path, Dictionary<string, object> otherProperties = null)
        {
            // Reads the tenant's enabled modules from ScopeInfoCache; the new entry is built only
            // when the ManagementMode flag is set.
            var rights = ScopeInfoCache<AdTenantInfo>.Get(tenantId)?.enabledModules;
            if (((ADModuleType)rights.Value).HasFlag(ADModuleType.ManagementMode))
            {

                try
                {
                    ADDomains domainInfo = TableCache.Get<ADDomains>(tenantId.ToString());
                    // Only the parent container is disposed here; the new child entry is handed to
                    // actionToExecute, and Execute commits and disposes it.
                    using (DirectoryEntry directoryEntry = ADCommonFunctions.rootEntry(domainInfo, path))
                    {
                        // The relative name is built from name, e.g. "Lobby Display" gives
                        // "CN=Lobby Display", with object class "contact".
                        DirectoryEntry user = directoryEntry.Children.Add("CN=" + name, "contact"); 
                        user.Properties["givenName"].Value = GivenName;
                        user.Properties["sn"].Value = sn;
                        user.Properties["displayName"].Value = displayName;
                        user.Properties["initials"].Value = initial;

                        // Old values are null because the object does not exist yet; each
                        // attribute is logged as a new value.
                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADContact>("Name", null, name);
                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADContact>("GivenName", null, GivenName);
                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADContact>("Sn", null, sn);
                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADContact>("DisplayName", null, displayName);
                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADContact>("Initials", null, initial);
                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADContact>("ContactOUPath", null, path);
                        // Nothing is written yet; the "CreateContact" case in Execute commits the
                        // entry and then reads it back into the output parameters.
                        ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "CreateContact", user);
                        GeneralHelpers.FormActionSequenceIdLink("CreateContact", actionSequenceIdLink);
                    }
                    
                }
                catch (Exception e)
                {
                    // Errors are not thrown here; the message is parked under "error", and the
                    // "restore" case in Execute throws it, so the failure is reported against the
                    // restore sequence ids.
                    restoreMsg.Add("error", e.Message);
                    GeneralHelpers.FormActionSequenceIdLink("restore", actionSequenceIdLink);
                    ADCommonMgmtFunctions.ActionToExecute(this.actionToExecute, "restore", this.contact);
                }

            }
            else
            {
                // Without management mode, the action is still registered with the cached contact,
                // and Execute's management-mode check then decides the outcome.
                GeneralHelpers.FormActionSequenceIdLink("CreateContact", actionSequenceIdLink);
                ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "CreateContact", contact);
            }
            
        }

        /// <summary>
        /// To Restore the contact after deletion
        /// </summary>
        public void RestoreContact()
        {
            // Unlike the other mutators, the restore call runs right away and is not deferred;
            // Execute only checks the stored error afterwards.
            var rights = ScopeInfoCache<AdTenantInfo>.Get(tenantId)?.enabledModules;
            if (((ADModuleType)rights.Value).HasFlag(ADModuleType.ManagementMode))
            {
                string success;
                string error;
                // contactId identifies the deleted object, and both out strings are kept even when
                // empty.
                ADCommonMgmtFunctions.RestoreViaPS(this.domainDetails, this.contactId, out success, out error);
                this.restoreMsg.Add("success", success);
                this.restoreMsg.Add("error", error);
                GeneralHelpers.FormActionSequenceIdLink("restore", actionSequenceIdLink);
                ADCommonMgmtFunctions.ActionToExecute(this.actionToExecute, "restore", this.contact);
            }
            else
            {
                GeneralHelpers.FormActionSequenceIdLink("restore", actionSequenceIdLink);
                ADCommonMgmtFunctions.ActionToExecute(this.actionToExecute, "restore", this.contact);
            }
        }

        /// <summary>
        /// To update display name of the contact
        /// </summary>
        /// <param name="newDisplayName">new display name to update</param>
        public void UpdateDisplayName(String newDisplayName)
        {
            // Goes through UpdateProperties; the part of the key after ':' becomes the LDAP
            // attribute, so "activedirectory.contact:displayname" writes "displayname".
            this.UpdateProperties(new Dictionary<string, object>{
                {"activedirectory.contact:displayname", newDisplayName }
            });
        }

        public void MoveContact(string path)
        {
            // Works out the contact's current parent container from its distinguished name and the
            // domain DN; that container, converted to LDAP form, becomes the logged old path.
            string[] parentContainerDnSplit = (string[])ADCommonFunctions.PrepereOUwithADSPathHelp(this.contact.Properties["distinguishedName"].Value.ToString(), this.domainDetails.DistinguishedName);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADContact>("ContactOUPath", ADUserManagement.ConvertOuPathToLdap(parentContainerDnSplit[0]), path);
            GeneralHelpers.FormActionSequenceIdLink("moveObject", actionSequenceIdLink);
            // The destination is opened now, but the move itself happens only in Execute's
            // "moveObject" case.
            this.movePath = ADCommonMgmtFunctions.EnterIntoDomain(this.domainDetails, path);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "moveObject", this.contact);
        }

        /// <summary>
        /// Unlike AddToGroup, this commits each group at once and is not queued for Execute.
        /// </summary>
        public void AddGroup(List<String> MembersList)
        {
            foreach (String item in MembersList)
            {
                // Each list item is resolved with the shared group lookup, and the contact is
                // fetched again for each group so that its current distinguishedName is added.
                using (DirectoryEntry groupEntry = ADCommonMgmtFunctions.Result(item, this.tenantId, "group").GetDirectoryEntry())
                {
                    using (DirectoryEntry contactAdd = ADCommonMgmtFunctions.GetObjectDetails(directoryEntry, "ADContact", this.contactId, ADContactManagement.SyncObjectName, true).directoryEntryValue)
                    {
                        groupEntry.Properties["member"].Add(contactAdd.Properties["distinguishedName"].Value);
                        try
                        {
                            // A failed commit is only logged; the loop moves on to the next group
                            // and no sequence id records the failure.
                            groupEntry.CommitChanges();
                        }
                        catch (Exception e)
                        {
                            Log.Exception(e);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Nothing is queued when the contact is not found, so Execute then has nothing to delete.
        /// </summary>
        public void DeleteContact()
        {
            SearchResult getUserList = ADCommonMgmtFunctions.GetObjectDetails(this.directoryEntry, "ADContact", this.contactId, ADContactManagement.SyncObjectName, true).searchResultValue;
            if (getUserList != null)
            {
                GeneralHelpers.FormActionSequenceIdLink("deletedObject", actionSequenceIdLink);
                using (DirectoryEntry group = getUserList.GetDirectoryEntry())
                {
                    // The parent container is queued because deletion runs as Children.Remove on
                    // the parent; Execute removes this.contact, so Get must have loaded it.
                    ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "deletedObject", group.Parent);
                }
            }
        }

        /// <summary>
        /// Searches from the tenant's root entry for an object of the given class whose
        /// distinguishedName matches; the parameter hides the static SyncObjectName field.
        /// </summary>
        public static SearchResult Result(string contactDN, int tenantId, string SyncObjectName)
        {
            try
            {
                using (DirectorySearcher objSearcher = new DirectorySearcher(ADCommonFunctions.directoryEntry1(tenantId)))
                {
                    // Escaping keeps DN characters from changing the filter, e.g. "CN=Sales
                    // (EU),DC=x" matches as "CN=Sales \28EU\29,DC=x".
                    objSearcher.Filter = $"(&(objectClass={SyncObjectName})(distinguishedName={EscapeLdapFilterValue(contactDN)}))";
                    SearchResult result = objSearcher.FindOne();
                    return result;
                }
            }
            catch (Exception e)
            {
                // Search errors are logged and turned into null, so callers see the same null as
                // when FindOne finds no match.
                Log.Error("The Computer not Found : " + e?.ToString());
                return null;
            }
        }

        /// <summary>
        /// Replaces the characters that carry meaning in LDAP filter values with a backslash and
        /// two hex digits and copies all others as they are, e.g. "a*b" becomes "a\2ab".
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            // A null input stays null, and string interpolation then renders it as empty in the
            // filter.
            if (value == null) return null;
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// To add the manager for the given contact
        /// </summary>
        /// <param name="UserPath">managed by path</param>
        public void AddManager(string UserPath)
        {
            // Resolves UserPath through RequireParamPrepare, asking for the distinguishedName
            // attribute, before the manager is set.
            string activeManagerValue = ADCommonMgmtFunctions.RequireParamPrepare(this.domainDetails, UserPath, "distinguishedName");
            UpdateAddManager(activeManagerValue);
        }

        public void UpdateAddManager(string UserPath, bool isUpdateAction = false)
        {
            // SetAddManager passes true, which skips forming a new sequence id here; the change
            // info and the queued entry are still recorded.
            if (!isUpdateAction)
                GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            // The old manager value is captured before AddManager changes the entry; reversing
            // these two lines would log the new value as the old one.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADContact>("Manager", this.contact.Properties["manager"].Value?.ToString(), UserPath);
            ADCommonMgmtFunctions.AddManager(UserPath, this.contact, false);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", contact);
        }

        public void SetAddManager(string UserPath)
        {
            UpdateAddManager(UserPath, true);
        }

        /// <summary>
        /// Remove the manager attribute from selected object.
        /// </summary>
        public void RemoveManager()
        {
            // Requires a loaded contact: the old manager is read for the change log before Clear
            // empties the attribute.
            GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("activedirectory.contact:manager", this.contact.Properties["manager"].Value?.ToString(), null);
            // Only the cached entry changes here; the directory is updated when Execute commits
            // "updateTabProperties".
            this.contact.Properties["manager"].Clear();
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", contact);
        }

        public void AddToGroup(List<string> UserPath)
        {
            // Replaces the sequence-id map with one that holds the "memberOf" ids for these
            // groups; the message counts them, e.g. "to given 3 group's".
            this.actionSequenceIdLink = ADGeneralHelpers.UpdateMemberSequenceId("memberOf", new Dictionary<string, List<string>>
            {
                {"activedirectory.group:groupslist", UserPath }
            }, $"Attempted to add contact '{this.contact.Properties["name"]?.Value}' to given {UserPath.Count} group's. See below for more details.", this.actionSequenceIdLink);

            // The new group entries are merged with those already queued; ToDictionary throws if
            // the same group key appears in both.
            this.groupToUpdate = ADCommonMgmtFunctions.AddToGroup(UserPath, directoryEntry, this.contact.Properties["distinguishedName"].Value.ToString()).Concat(this.groupToUpdate).ToDictionary(x => x.Key, x => x.Value);

            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "memberOf", contact);
        }

        /// <summary>
        /// To update this contact Accidental deletion
        /// </summary>
        /// <param name="state">the accidental deletion state of a contact. It's either TRUE or FALSE.</param>
        public void UpdateContactAccidentalDeletion(bool state)
        {
            GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            // Only the cached entry changes here; it is committed with the other tab properties in
            // Execute.
            ADCommonMgmtFunctions.updateAccidentalDeletion(this.contact, state);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", contact);
        }

        public void UpdateProperties(Dictionary<string, object> toUpdate)
        {
            bool isSeqId = false;
            foreach (var prop in toUpdate.Keys)
            {
                // Maps each property key to an attribute name; "manager" and "memberof" need extra
                // resolution, and every other key is written directly.
                string actionAttribute = ManagementObjectManager.GetPropertyName<ADContact>(prop);
                switch (actionAttribute.ToLower())
                {
                    case "manager":
                        AddManager((string)toUpdate[prop]);
                        break;
                    case "memberof":
                        // Reads the fixed "activedirectory.contact:memberof" key, whatever the
                        // casing of the current key.
                        AddToGroup((List<string>)toUpdate["activedirectory.contact:memberof"]);
                        break;
                    default:
                        // Keys must contain ':'; the part after it, with '_' turned into '-', is
                        // the LDAP attribute, e.g. "x:foo_bar" writes "foo-bar".
                        var arr = prop.Split(':');
                        var ldapName = arr[1].Replace('_', '-');
                        // String values are assigned and null clears the attribute; any other type
                        // leaves the entry unchanged but is still logged and queued.
                        if (toUpdate[prop] is string)
                        {
                            this.contact.Properties[ldapName].Value = (string)toUpdate[prop];
                        }
                        else
                        {
                            if (toUpdate[prop] == null)
                                this.contact.Properties[ldapName].Clear();
                        }

                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADContact>(this, prop, actionAttribute, toUpdate[prop]);
                        ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", contact);
                        break;
                }
                // The "updateTabProperties" sequence id is formed only once per call, however many
                // keys the dictionary holds.
                if (!isSeqId)
                    GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
                isSeqId = true;
            }
        }
        public void updateOutputProps(DirectoryEntry result)
        {
            // Re-reads the newly committed entry so the returned output values include attributes
            // that the directory fills in on creation.
            ADCommonMgmtFunctions.DirectoryEntityData user = ADCommonMgmtFunctions.GetObjectDetails(result, "ADContact");
            ADContact contact = ADCommonMgmtFunctions.ConvertDirectoryEntryToPersistentClass(user.searchResultValue, typeof(ADContact));
            ManagementTaskContext.GetCurrentContext()?.setOutputValues(contact, outputParams);
        }

        public List<ADGroups> GetGroupList()
        {
            // Get refreshes this.contact so the memberOf list reflects the directory's current
            // state.
            this.Get();
            return ADCommonMgmtFunctions.GetMemberOfList(this.contact, this.directoryEntry);
        }

        public void RemoveFromGroup(List<string> groupDnList)
        {
            // Mirrors AddToGroup: new "memberOf" sequence ids, then the group entries with the
            // contact removed are merged into groupToUpdate.
            this.actionSequenceIdLink = ADGeneralHelpers.UpdateMemberSequenceId("memberOf", new Dictionary<string, List<string>>
            {
                {"activedirectory.group:groupslist", groupDnList }
            }, $"Attempted to remove contact '{this.contact.Properties["name"]?.Value}' from given {groupDnList.Count} group's. See below for more details.", this.actionSequenceIdLink);

            this.groupToUpdate = ADCommonMgmtFunctions.removeMemberof(this.contact.Properties["distinguishedName"].Value.ToString(), directoryEntry, groupDnList).Concat(this.groupToUpdate).ToDictionary(x => x.Key, x => x.Value);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "memberOf", contact);
        }

        /// <summary>
        /// Runs each queued action in the dictionary's enumeration order and returns true only if
        /// every action passed its mode check and ran without an exception; an empty queue returns
        /// true.
        /// </summary>
        public bool Execute()
        {
            var success = true;
            ManagementTaskContext currentContext = ManagementTaskContext.GetCurrentContext();
            try
            {
                if (this.actionToExecute.Count != 0)
                {
                    foreach (var i in actionToExecute.Keys)
                    {
                        bool isGroupSequence = false;
                        try
                        {
                            // An action whose sequence ids lack management mode is skipped and
                            // counts as a failure, and no error is reported for it here.
                            if (!ADGeneralHelpers.IsManagementModeEnabled(this.tenantId, this.actionSequenceIdLink[i]))
                            {
                                success = false;
                                continue;
                            }
                            switch (i)
                            {
                                case "CreateContact":
                                    this.actionToExecute[i].CommitChanges();
                                    updateOutputProps(this.actionToExecute[i]);
                                    break;


                                case "updateTabProperties":
                                    this.actionToExecute[i].CommitChanges();
                                    break;

                                // Success is reported per group: the k-th committed group marks
                                // the k-th "memberOf" sequence id, so both lists must line up in
                                // order and count.
                                case "memberOf":
                                    isGroupSequence = true;
                                    var k = 0;
                                    foreach (var j in this.groupToUpdate.Keys)
                                    {
                                        this.groupToUpdate[j].CommitChanges();
                                        ManagementTaskContext.GetCurrentContext().UpdateSuccess(new List<string> { this.actionSequenceIdLink[i][k] });
                                        k++;
                                    }
                                    break;
                                case "deletedObject":
                                    try
                                    {
                                        // Removes the cached contact from the queued parent
                                        // container and then commits the parent.
                                        actionToExecute[i].Children.Remove(contact);
                                        actionToExecute[i].CommitChanges();
                                    }
                                    catch (Exception ex)
                                    {
                                        // The exact access-denied message is replaced with an
                                        // explanation naming privileges or accidental-deletion
                                        // protection; other errors are rethrown unchanged.
                                        if (ex.Message == "Access is denied.\r\n")
                                            throw new Exception($"Unable to delete contact '{this.contact.Properties["name"]?.Value}' either you don't have sufficient privileges or the contact is protected from accidental deletion.");
                                        else
                                            throw;
                                    }

                                    break;

                                case "moveObject":
                                    this.actionToExecute[i].MoveTo(this.movePath);
                                    break;

                                case "restore":
                                    // Fails only for a real error text: null, "\n" and "" all
                                    // pass, while any other string is thrown as the exception
                                    // message.
                                    if (restoreMsg["error"] != null && restoreMsg["error"] != "\n" ? restoreMsg["error"] != "" : false)
                                        throw new Exception(this.restoreMsg["error"]);
                                    break;
                                default:
                                    Log.Info("ADContactManagement had undefine action : " + i);
                                    break;
                            }
                            // Group sequences have already reported success per id, so only the
                            // other actions mark all of their ids here.
                            if(!isGroupSequence)
                                currentContext.UpdateSuccess(this.actionSequenceIdLink[i]);
                        }
                        catch (Exception e1)
                        {
                            // A failing action marks all of its sequence ids with the error and
                            // the loop continues with the next action; for "memberOf", groups
                            // committed before the failure stay committed.
                            success = false;
                            ADGeneralHelpers.UpdateExectutionError(e1, this.actionSequenceIdLink[i], "graphapi");
                        }
                    }
                }
            }
            finally
            {
                // Releases every entry this instance opened or queued and empties both queues, so
                // the object cannot run a second batch.
                this.directoryEntry.Dispose();
                this.contact?.Dispose();
                this.movePath?.Dispose();
                if (actionToExecute != null)
                {
                    foreach (var de in this.actionToExecute.Values)
                    {
                        de?.Dispose();
                    }
                    this.actionToExecute.Clear();
                }
                if (this.groupToUpdate != null)
                {
                    foreach (var de in this.groupToUpdate.Values)
                    {
                        de?.Dispose();
                    }
                    this.groupToUpdate.Clear();
                }
            }
            return success;
        }
    }
}
