/*
 * Queues changes to one Active Directory computer object and applies them later in one batch.
 * Setter methods such as CreateComputer, MoveComputer, AddToGroup and UpdateProperties change a
 * DirectoryEntry in memory. Each one stores that entry under an action key in actionToExecute and
 * registers sequence ids for the key in actionSequenceIdLink. Execute then walks the keys and
 * commits, moves, removes or reports each action, reporting success or error per sequence id.
 * GetComputer (through Get) must run before most setters, because they read and write the cached
 * computer entry that it loads. Execute disposes every entry the instance holds.
 */
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.ActiveDirectory.Controllers;
using Zalmevan.ActiveDirectory.Mgmt.Functions.Common;
using Zalmevan.ActiveDirectory.Mgmt.Utils;
using Zalmevan.ActiveDirectory.Operations.Helper;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Net;

namespace Zalmevan.ActiveDirectory.Mgmt.Functions
{
    public class ADComputerManagement : IManagementFunction<ADComputers>
    {
        public string action = null;
        /// <summary>
        /// Action key to the entry Execute must act on. Several setters share the
        /// "updateTabProperties" key on the same computer entry, so a single CommitChanges writes
        /// all their property edits together.
        /// </summary>
        private Dictionary<string,DirectoryEntry> actionToExecute;
        /// <summary>
        /// Group entries whose member lists were changed by AddToGroup or RemoveFromGroup; Execute
        /// commits each one separately under the shared "memberOf" action.
        /// </summary>
        private Dictionary<string,DirectoryEntry> groupToUpdate;
        /// <summary>
        /// Outcome text for the "restore" action; Execute throws its "error" value, so
        /// CreateComputer also uses it to carry a creation failure into Execute.
        /// </summary>
        private Dictionary<string,string> restoreMsg;
        /// <summary>
        /// Object class name passed to the lookup helpers to restrict searches to computer objects.
        /// </summary>
        public static string SyncObjectName = "computer";
        public ADComputers objectToUpdate { get; set; }
        public ADComputers targetObject { get; set; }
        public Dictionary<string, object> propertiesToBeUpdated { get;set; }
        public bool isObjectToBeAdded { get; set; }
        public Dictionary<string, string> outputParams { get; set; }
        /// <summary>
        /// Sequence ids per action key; Execute reports success or error against these ids, and a
        /// key missing here makes Execute's lookup throw for that action.
        /// </summary>
        private Dictionary<string,List<String>> actionSequenceIdLink;        
        /// <summary>
        /// Destination container for MoveComputer, opened at queue time and disposed in Execute's
        /// finally block.
        /// </summary>
        DirectoryEntry movePath;
        public ADDomains domainDetails;
        public int tenantId;
        public string computerId;
        public string SamAccountName;
        private DirectoryEntry directoryEntry;
        private SearchResult result;
        /// <summary>
        /// The loaded computer entry. It is set only by GetComputer and, if still null, by
        /// DeleteComputer, so setters that dereference it fail until Get has run.
        /// </summary>
        private DirectoryEntry  computer;
        public ADComputerManagement(ADTenantMgmt tenantInfo, string DistinguishedName, string SamAccountName)
        {
            Initialize(tenantInfo.tenantId, DistinguishedName, SamAccountName);
        }
        public ADComputerManagement(ADTenantMgmt tenantInfo, Guid computerGuid)
        {
            Initialize(tenantInfo.tenantId, computerGuid:computerGuid.ToString());
        }

        public ADComputerManagement(ADTenantMgmt tenantInfo)
        {
            Initialize(tenantInfo.tenantId);
        }

        /// <summary>
        /// The string is stored as computerId and used as the lookup value in GetComputer and
        /// DeleteComputer.
        /// </summary>
        public ADComputerManagement(ADTenantMgmt tenantId, string userUpn)
        {
            Initialize(tenantId.tenantId, computerGuid: userUpn);
        }

        /// <summary>
        /// Loads the tenant's cached domain record and opens the domain root entry that searches
        /// and group edits run against; the action maps start empty.
        /// </summary>
        private void Initialize(int tenantId, string computerGuid = null, string SamAccountName = null)
        {
            domainDetails = TableCache.Get<ADDomains>(tenantId.ToString());
            directoryEntry = ADCommonMgmtFunctions.EnterIntoDomain(domainDetails);
            this.tenantId = tenantId;
            this.computerId = computerGuid;
            this.SamAccountName = SamAccountName;
            this.actionToExecute = new Dictionary<string, DirectoryEntry>();
            this.groupToUpdate = new Dictionary<string, DirectoryEntry>();
            actionSequenceIdLink = new Dictionary<string, List<String>>();
            restoreMsg = new Dictionary<string, string>();
            if (computerId != null)
                this.computerId = computerId;
        }

        public ADComputers Get()
        {
            return GetComputer(computerId);

        }

        /// <summary>
        /// Searches under the domain root for the computer and caches its DirectoryEntry in the
        /// computer field for later setters, returning the search result converted to ADComputers.
        /// </summary>
        public ADComputers GetComputer(string computerToChange)
        {
            var result = ADCommonMgmtFunctions.GetObjectDetails(directoryEntry, nameof(ADComputers), computerToChange, SyncObjectName);
            computer = result.directoryEntryValue;
            return ADCommonMgmtFunctions.ConvertDirectoryEntryToPersistentClass(result.searchResultValue, typeof(ADComputers));
        }

        public List<ADGroups> GetGroupList()
        {
            Get();
            return ADCommonMgmtFunctions.GetMemberOfList(computer, directoryEntry);
        }
        
        /// <summary>
        /// Returns the primary group first, followed by memberOf groups whose GroupType matches one
        /// of the two filter values; any failure is logged and yields null rather than a partial
        /// list.
        /// </summary>
        public List<ADGroups> GetGroupWithPrimaryGrp()
        {
            Get();
            string groupFilterKey = nameof(ADGroups.GroupType);
            // Global security and universal security groups
            List<object> groupFilterValue = new List<object>() { unchecked((int)0x80000002), unchecked((int)0x80000008) };
            List<ADGroups> aDGroups = new List<ADGroups>();
            try
            {
                // primaryGroupID holds only a relative id, so the helper combines it with the
                // domain details to find the group.
                aDGroups.Add(ADCommonMgmtFunctions.GetPrimaryGroupIdDetail(domainDetails, computer.Properties["primaryGroupID"].Value?.ToString(), directoryEntry));
                aDGroups.AddRange(ADCommonMgmtFunctions.GetMemberOfList(computer, directoryEntry, groupFilterKey, groupFilterValue));
                return aDGroups;
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
                return null;
            }
        }

        public ADUsers GetMemberManager()
        {
            Get();
            return ADCommonMgmtFunctions.GetMemberDetail(tenantId, computer.Properties["managedBy"].Value?.ToString(), directoryEntry);
        }
        /// <summary>
        /// In management mode, builds the new computer entry without saving it; Execute commits it
        /// under "CreateComputer" and then reads it back for output values.
        /// </summary>
        public void CreateComputer(string SamAccountName, string path, Dictionary<string, object> otherProperties = null)
        {
            long? adTenantModuleState = ScopeInfoCache<AdTenantInfo>.Get(tenantId)?.enabledModules;
            // A null module state from the cache cannot be cast to the enum, so this line needs
            // tenant info to be present.
            if (((ADModuleType)adTenantModuleState).HasFlag(ADModuleType.ManagementMode))
            {
                try
                {
                    ADDomains domainInfo = TableCache.Get<ADDomains>(tenantId.ToString());
                    using (DirectoryEntry rootEntry = ADCommonFunctions.rootEntry(domainInfo, path))
                    {
                        // The child is created as "CN=" plus the account name. For example,
                        // SamAccountName "PC01" becomes CN=PC01 under the path container.
                        DirectoryEntry childEntry = rootEntry.Children.Add("CN=" + SamAccountName, "computer");
                        childEntry.Properties["samAccountName"].Value = SamAccountName;
                        childEntry.Properties["userAccountControl"].Value = 0x1000;
                        ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "CreateComputer", childEntry);
                        GeneralHelpers.FormActionSequenceIdLink("CreateComputer", actionSequenceIdLink);
                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADComputers>(nameof(ADComputers.SamAccountName), null, SamAccountName);
                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADComputers>("ComputerOUPath", null, path);
                    }
                }
                catch (Exception E)
                {
                    restoreMsg.Add("error", E.Message);
                    GeneralHelpers.FormActionSequenceIdLink("restore", actionSequenceIdLink);
                    ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "restore", computer);
                }
            }
            else
            {
                // Outside management mode the action is still queued, so Execute's per-action
                // management-mode check decides how it is reported.
                GeneralHelpers.FormActionSequenceIdLink("CreateComputer", actionSequenceIdLink);
                ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "CreateComputer", computer);
            }
        }
        
        /// <summary>
        /// In management mode the restore runs immediately through RestoreViaPS; only its success
        /// and error text are queued, and Execute turns a non-empty error into a failure.
        /// </summary>
        public void RestoreComputer()
        {
            long? adTenantModuleState = ScopeInfoCache<AdTenantInfo>.Get(tenantId)?.enabledModules;
            if (((ADModuleType)adTenantModuleState).HasFlag(ADModuleType.ManagementMode))
            {

                string success, error;
                ADCommonMgmtFunctions.RestoreViaPS(domainDetails, computerId,
                                                   out success, out error);

                restoreMsg.Add("success", success);
                restoreMsg.Add("error", error);                
                GeneralHelpers.FormActionSequenceIdLink("restore", actionSequenceIdLink);
                ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "restore", computer);
            }
            else
            {
                GeneralHelpers.FormActionSequenceIdLink("restore", actionSequenceIdLink);
                ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "restore", computer);
            }
        }
        
        /// <summary>
        /// The status argument means "disabled", so enabling passes false and disabling passes
        /// true.
        /// </summary>
        public void EnableComputer()
        {           
            UpdateAccountStatus(status: false);           
        }
        
        public void DisableComputer()
        {          
            UpdateAccountStatus(status: true);            
        }

        public void UpdateAccountStatus(bool status)
        {
            // UpdateStatus returns the entry to commit and the previous value; the
            // null-conditional accesses let a null result still register the action with a null
            // entry.
            var objectStatus = ADCommonMgmtFunctions.UpdateStatus(directoryEntry, status, tenantId, computerId, "ADComputers", "computer");
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADComputers>("AccountDisabled", objectStatus?.oldValue, status);
            GeneralHelpers.FormActionSequenceIdLink("EnableDisable", actionSequenceIdLink);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "EnableDisable", objectStatus?.objectEntry);
        }
        
        /// <summary>
        /// Records the current OU, derived from the computer's distinguished name relative to the
        /// domain, as the old value. It opens the target container now, and Execute performs the
        /// MoveTo.
        /// </summary>
        public void MoveComputer(string path)
        {            
            GeneralHelpers.FormActionSequenceIdLink("moveObject", actionSequenceIdLink);            
            string[] strPath = (string[])ADCommonFunctions.PrepereOUwithADSPathHelp(computer.Properties["distinguishedName"].Value.ToString(), domainDetails.DistinguishedName);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADComputers>("ComputerOUPath", ADUserManagement.ConvertOuPathToLdap(strPath[0]), path);
            movePath = ADCommonMgmtFunctions.EnterIntoDomain(domainDetails, path);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "moveObject", computer);
        }
        
        /// <summary>
        /// Resolves the given user reference to a distinguished name before writing managedBy;
        /// SetAddManager skips this step and uses the value as given.
        /// </summary>
        public void AddManager(string UserPath)
        {
            string formattedManagerPath = ADCommonMgmtFunctions.RequireParamPrepare(domainDetails, UserPath, "distinguishedName");            
            UpdateAddManager(formattedManagerPath, false);
        }
        
        /// <summary>
        /// isUpdateAction true skips creating sequence ids, for callers that register
        /// "updateTabProperties" ids themselves.
        /// </summary>
        public void UpdateAddManager(string UserPath, bool isUpdateAction = false)
        {
            if (!isUpdateAction)
                GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("activedirectory.computer:managedby", computer.Properties["managedby"].Value?.ToString(), UserPath);
            ADCommonMgmtFunctions.AddManager(UserPath, computer, true);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", computer);
        }
        
        public void SetAddManager(string UserPath)
        {
            UpdateAddManager(UserPath,true);
        }
        
        /// <summary>
        /// Clearing the property removes managedBy when the shared "updateTabProperties" action
        /// commits.
        /// </summary>
        public void RemoveManager()
        {
            GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("activedirectory.computer:managedby", computer.Properties["managedby"].Value?.ToString(), null);
            computer.Properties["managedby"].Clear();            
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", computer);
        }
        
        /// <summary>
        /// Builds one sequence id entry per group and queues each group's member change. The
        /// message uses the group count, so a list of 3 gives "given 3 group's".
        /// </summary>
        public void AddToGroup(List<string> UserPath)
        {            
            actionSequenceIdLink = ADGeneralHelpers.UpdateMemberSequenceId("memberOf", new Dictionary<string, List<string>>() { { "activedirectory.group:groupslist", UserPath } }, $"Attempted to add computer '{computer.Properties["sAMAccountName"]?.Value}' to given {UserPath.Count} group's. See below for more details.", actionSequenceIdLink);
            // New group entries are placed before the existing ones. ToDictionary requires
            // distinct keys, so queuing the same group twice on one instance throws
            // ArgumentException.
            groupToUpdate = ADCommonMgmtFunctions.AddToGroup(UserPath, directoryEntry, computer.Properties["distinguishedName"].Value.ToString()).Concat(groupToUpdate).ToDictionary(x => x.Key, x => x.Value);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "memberOf", computer);
        }
        
        public void AddGroup(List<string> MembersList)
        {                      
            ADCommonMgmtFunctions.AddGroup(MembersList, tenantId, SamAccountName, SyncObjectName);
        }
        
        /// <summary>
        /// Reads the user-prefixed memberof key, unlike UpdateProperties, which reads the
        /// computer-prefixed one.
        /// </summary>
        public void GetMemberDetails(Dictionary<string, object> toUpdate)
        {            
            AddToGroup((List<string>)toUpdate["activedirectory.user:memberof"]);
        }
        
        /// <summary>
        /// Resolves the group reference to its objectSid string so UpdatePrimaryGroup can take the
        /// relative id from its last segment.
        /// </summary>
        public void SetPrimaryGroup(string objectSid)
        {
            string formattedPrimaryGroup = ADCommonMgmtFunctions.RequireParamPrepare(domainDetails, objectSid, "objectSid");            
            UpdatePrimaryGroup(formattedPrimaryGroup, false);
        }
        
        public void UpdatePrimaryGroup(string objectSid, bool isUpdateAction = false)
        {
            if(!isUpdateAction)
                GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);            
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADComputers>(nameof(ADComputers.primaryGroupName), computer.Properties["primarygroupid"]?.Value, objectSid);
            // primaryGroupID stores only the last SID segment. For example,
            // "S-1-5-21-10-20-30-1105" is stored as 1105.
            computer.Properties["primaryGroupID"].Value = getLastInt(objectSid);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", computer);
        }
        
        public void GetPrimaryGroup(Dictionary<string, object> toUpdate)
        {            
            // Prefers the computer-prefixed key and falls back to the user-prefixed one; if both
            // are absent the indexer throws KeyNotFoundException.
            UpdatePrimaryGroup((string)(toUpdate.TryGetValue("activedirectory.computer:primarygroupname", out object primaryGroup) ? primaryGroup : toUpdate["activedirectory.user:primarygroupname"]),true);
        }
        
        /// <summary>
        /// Searches again rather than relying on the cached entry. If the computer is not found,
        /// nothing is queued. The queued entry is the computer's parent container, because Execute
        /// removes the computer as a child of that container.
        /// </summary>
        public void DeleteComputer()
        {
            SearchResult result = ADCommonMgmtFunctions.GetObjectDetails(directoryEntry, nameof(ADComputers), computerId, SyncObjectName).searchResultValue;
            if(result != null)
            {
                GeneralHelpers.FormActionSequenceIdLink("deletedObject", actionSequenceIdLink);                
                // Execute passes this entry to Children.Remove, so it must be set even when Get
                // was never called.
                computer ??= result.GetDirectoryEntry();
                using DirectoryEntry parent = result.GetDirectoryEntry();
                ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "deletedObject", parent.Parent);
            }
        }
        
        public void UpdateComputerAccidentalDeletion(bool state)
        {
            GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
            ADCommonMgmtFunctions.updateAccidentalDeletion(computer, state);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", computer);
        }
        
        /// <summary>
        /// msRADIUSFramedIPAddress holds the IPv4 address as a 32-bit integer; the old value is
        /// converted back to text only for the change record, and null clears the attribute.
        /// </summary>
        public void SetIPV4(string ipAddress)
        {
            string oldIp = computer.Properties["msRADIUSFramedIPAddress"].Value?.ToString();
            if (oldIp != null)
                oldIp = ActiveDirectoryClientTransform.Ipv4_ClientTransfer(oldIp, null);
            if (ipAddress == null)
            {
                computer.Properties["msRADIUSFramedIPAddress"].Clear();
            }
            else
            {
                byte[] addr = IPAddress.Parse(ipAddress).GetAddressBytes();
                Array.Reverse(addr);
                computer.Properties["msRADIUSFramedIPAddress"].Value = BitConverter.ToInt32(addr, 0);
            }
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", computer);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADComputers>(nameof(ADComputers.msRadiusFramedIpAddress),oldIp,ipAddress);
        }

        /// <summary>
        /// Option 1 allows access (true), 2 denies (false), and any other value stores null, which
        /// clears msNpAllowDialin. The previous value is mapped back to the same 1/2/0 scheme for
        /// the change record.
        /// </summary>
        public void SetNetworkAccessPermission(int option)
        {
            bool? prevValue = (bool?)computer.Properties["msNpAllowDialin"].Value;
            int prevOption = prevValue == true ? 1 : prevValue == false ? 2 : 0;
            bool? network_config = null;
            switch (option)
            {
                case 1:
                    network_config = true;
                    break;
                case 2:
                    network_config = false;
                    break;
            }
            computer.Properties["msNpAllowDialin"].Value = network_config;            
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", computer);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADComputers>("msNpAllowDialin", prevOption, option);
        }
        
        /// <summary>
        /// Routes each key to its dedicated setter by mapped property name. Other keys are written
        /// directly as attributes; only string and null values are applied there, although every
        /// value is recorded as a change.
        /// </summary>
        public void UpdateProperties(Dictionary<string, object> toUpdate)
        {
            bool actionSequenceCreate = false;
            foreach (var toUpdateKey in toUpdate.Keys)
            {
                var propertyName = ManagementObjectManager.GetPropertyName<ADComputers>(toUpdateKey);
                switch (propertyName.ToLower())
                {
                    case "memberof":
                        // Reads the fixed computer memberof key rather than toUpdateKey.
                        AddToGroup((List<string>)toUpdate["activedirectory.computer:memberof"]);
                        break;
                    case "managedby":
                        UpdateAddManager((string)toUpdate[toUpdateKey], isUpdateAction: false);
                        break;
                    case "msnpallowdialin":
                        SetNetworkAccessPermission((int)toUpdate[toUpdateKey]);
                        break;
                    case "msradiusframedipaddress":
                        SetIPV4((string)toUpdate[toUpdateKey]);
                        break;
                    case "primarygroupname":
                        GetPrimaryGroup(toUpdate);
                        break;
                    case "accountdisabled":
                        UpdateAccountStatus((bool)toUpdate[toUpdateKey]);
                        break;
                    default:
                        // The attribute name is the text after the colon with underscores turned
                        // into hyphens. For example, "activedirectory.computer:ms_x_y" writes
                        // "ms-x-y"; a key without a colon throws IndexOutOfRangeException.
                        string[] lastPath = toUpdateKey.Split(':');
                        string SchemaName = lastPath[1].Replace('_', '-');
                        if (toUpdate[toUpdateKey] is string)
                        {
                            computer.Properties[SchemaName].Value = (string)toUpdate[toUpdateKey];
                        }
                        else if (toUpdate[toUpdateKey] == null)
                            computer.Properties[SchemaName].Clear();
                        ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<ADComputers>(this, toUpdateKey, propertyName, toUpdate[toUpdateKey]);
                        ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "updateTabProperties", computer);
                        break;
                }
                // The "updateTabProperties" ids are registered once per call, after the first key,
                // whichever branch handled it.
                if (!actionSequenceCreate)
                    GeneralHelpers.FormActionSequenceIdLink("updateTabProperties", actionSequenceIdLink);
                actionSequenceCreate = true;
            }    
        }

        /// <summary>
        /// Returns the integer after the last hyphen. Input without a hyphen is parsed whole, and a
        /// non-numeric tail throws FormatException.
        /// </summary>
        internal static int getLastInt(string input)
        {
            string[] inputSplit = input.Split('-');
            string lastValueString = inputSplit[inputSplit.Length - 1];
            return Int32.Parse(lastValueString);
        }
        
        /// <summary>
        /// Re-reads the committed entry so the output values reflect what the directory actually
        /// stored, filtered by outputParams.
        /// </summary>
        public void updateOutputProps(DirectoryEntry result)
        {
            var objDet = ADCommonMgmtFunctions.GetObjectDetails(result, nameof(ADComputers));
            ADComputers computerOutput = (ADComputers)ADCommonMgmtFunctions.ConvertDirectoryEntryToPersistentClass(objDet.searchResultValue, typeof(ADComputers));
            ManagementTaskContext.GetCurrentContext()?.setOutputValues(computerOutput, outputParams);
        }
        
        public void RemoveFromGroup(List<string> groupDnList)
        {                    
            this.actionSequenceIdLink = ADGeneralHelpers.UpdateMemberSequenceId("memberOf", new Dictionary<string, List<string>>() { { "activedirectory.group:groupslist", groupDnList } }, $"Attempted to remove computer '{computer.Properties["sAMAccountName"]?.Value}' from given {groupDnList.Count} group's. See below for more details.", actionSequenceIdLink);
            groupToUpdate = ADCommonMgmtFunctions.removeMemberof(computer.Properties["distinguishedName"].Value.ToString(), directoryEntry, groupDnList).Concat(groupToUpdate).ToDictionary(x => x.Key, x => x.Value);
            ADCommonMgmtFunctions.ActionToExecute(actionToExecute, "memberOf", computer);
        }

        /// <summary>
        /// Each action runs in its own try block, so one failure is reported against its ids
        /// without stopping the others. The result is false if any action was skipped or failed.
        /// </summary>
        public bool Execute()
        {
            bool isExecutionSucess = true;
            ManagementTaskContext? managementContext = ManagementTaskContext.GetCurrentContext();
            try
            {
                if (actionToExecute.Count != 0)
                {
                    foreach (var key in actionToExecute.Keys)
                    {
                        bool addMultiGroupdId = false;
                        try
                        {
                            // Actions not permitted for the tenant are skipped and count as a
                            // failure without further reporting here.
                            if (!ADGeneralHelpers.IsManagementModeEnabled(tenantId, actionSequenceIdLink[key]))
                            {
                                isExecutionSucess = false;
                                continue;
                            }
                            switch (key)
                            {
                                case "CreateComputer":
                                    actionToExecute[key].CommitChanges();
                                    updateOutputProps(actionToExecute[key]);
                                    break;
                                case "updateTabProperties":
                                    actionToExecute[key].CommitChanges();
                                    break;
                                case "memberOf":
                                    // Group commits report success one id at a time, pairing the
                                    // i-th group with the i-th id, so the whole-list success call
                                    // below is suppressed.
                                    addMultiGroupdId = true;
                                    int i = 0;
                                    foreach (var groupDns in groupToUpdate.Keys)
                                    {
                                        groupToUpdate[groupDns].CommitChanges();
                                        ManagementTaskContext.GetCurrentContext().UpdateSuccess(new List<string>() { actionSequenceIdLink[key][i] });
                                        i++;
                                    }
                                    break;
                                case "deletedObject":                                    
                                    try
                                    {
                                        actionToExecute[key].Children.Remove(computer);
                                        actionToExecute[key].CommitChanges();
                                        break;
                                    }
                                    catch(Exception ex)
                                    {
                                        // A directory access-denied message is replaced with a
                                        // message naming the computer and the two likely causes;
                                        // other errors are rethrown unchanged.
                                        if (ex.Message == "Access is denied.\r\n")
                                            throw new Exception($"Unable to delete computer '{computer.Properties["sAMAccountName"]?.Value}' either you don't have sufficient privileges or the computer is protected from accidental deletion.");
                                        throw;
                                    }                                    
                                case "moveObject":
                                    actionToExecute[key].MoveTo(movePath);
                                    break;
                                case "EnableDisable":
                                    actionToExecute[key].CommitChanges();
                                    actionToExecute[key].Close();
                                    break;
                                case "restore":
                                    // Null, a lone newline or an empty string count as no error;
                                    // any other text becomes an exception, reported by the catch
                                    // below.
                                    if (restoreMsg["error"] != null && restoreMsg["error"] != "\n" && restoreMsg["error"] != "")
                                    {
                                        throw new Exception(restoreMsg["error"]);
                                    }
                                    break;
                                default:
                                    // Unknown keys are only logged, and their ids are still marked
                                    // successful below.
                                    Log.Info("ADComputerManagement had undefine action : " + key);
                                    break;
                            }
                            if (!addMultiGroupdId)
                                ManagementTaskContext.GetCurrentContext().UpdateSuccess(actionSequenceIdLink[key]);
                        }
                        catch (Exception ex)
                        {
                            isExecutionSucess = false;
                            ADGeneralHelpers.UpdateExectutionError(ex, actionSequenceIdLink[key]);
                        }
                    }
                }
            }
            finally
            {
                directoryEntry.Dispose();
                if (movePath!=null)
                    movePath.Dispose();
                computer?.Dispose();
                if (actionToExecute != null)
                {
                    foreach (var directoryEntry in actionToExecute.Values)
                    {
                        directoryEntry?.Dispose();
                    }
                    actionToExecute.Clear();
                }
                if (groupToUpdate != null)
                {
                    foreach (var directoryEntry in groupToUpdate.Values)
                    {
                        directoryEntry?.Dispose();
                    }
                    groupToUpdate.Clear();
                }
            }
            return isExecutionSucess;
        }

    }
}
