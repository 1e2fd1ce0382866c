/*
 * Static helpers that read and change Active Directory objects through System.DirectoryServices
 * for a tenant, with domain settings taken from TableCache or the ADDomains table. Objects are
 * found by objectGUID or distinguishedName through GetObjectDetails, or by sAMAccountName through
 * Result. ConvertDirectoryEntryToPersistentClass maps the found attributes onto persistent classes
 * such as ADUsers and ADGroups by lower-cased property name. The methods that edit property values
 * (account status, flags, manager, membership, deletion protection) do not call CommitChanges and
 * hand the entry back for the caller to commit, while AddGroup, Move and Delete write to the
 * directory themselves. Restoring a deleted object runs a PowerShell script against the domain
 * controller.
 */
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.ActiveDirectory.Operations.Activity.Configurations;
using Zalmevan.ActiveDirectory.Operations.Helper;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace Zalmevan.ActiveDirectory.Mgmt.Functions.Common
{
    /// <summary>
    /// Stateless holder of static directory helpers; nothing is shared between calls beyond what
    /// the called caches and services keep.
    /// </summary>
    public class ADCommonMgmtFunctions
    {
        /// <summary>
        /// Result of UpdateStatus: the edited, not yet committed entry and the disable bit as it
        /// was before the edit.
        /// </summary>
        public struct AdObjectStatus
        {
            /// <summary>
            /// True when bit 2 of userAccountControl was set before the change, i.e. the account
            /// was disabled.
            /// </summary>
            public bool oldValue;
            /// <summary>
            /// Entry whose userAccountControl was edited; the caller commits and disposes it.
            /// </summary>
            public DirectoryEntry objectEntry;
        }
        /// <summary>
        /// This method used to change Account Status as Enable and Disable
        /// </summary>
        /// <param name="ServerEntry">serverEntry</param>
        /// <param name="status">accountstatus</param>
        /// <returns> Directory Entry </returns>
        public static AdObjectStatus? UpdateStatus(DirectoryEntry ServerEntry, bool status, int tenantId, string userId, string presistentName, string objectType)
        {
            // Finds the object by GUID when userId parses as one, else by objectClass and
            // distinguishedName. Any failure is logged and gives null, including a missing object
            // or a missing userAccountControl.
            try
            {
                ADDomains domainData = TableCache.Get<ADDomains>(tenantId.ToString());
                DirectoryEntityData Entity = GetObjectDetails(ServerEntry, presistentName, userId, objectType, true);
                DirectoryEntry objectEntry = Entity.directoryEntryValue;
                // userAccountControl is read as an int, so bit 2 (ACCOUNTDISABLE) can be set or
                // cleared without touching the other bits.
                int accountStatus = (int)objectEntry.Properties["userAccountControl"].Value;
                // status false clears the disable bit, which enables the account. status true sets
                // it, which disables the account. Example: 512 with status true becomes 514, and
                // 514 with status false becomes 512.
                if (!status)
                {
                    objectEntry.Properties["userAccountControl"].Value = accountStatus & ~2;
                }
                else
                {
                    objectEntry.Properties["userAccountControl"].Value = accountStatus | 2;
                }
                // The new value is only in the entry's property cache; nothing reaches the
                // directory until the caller calls CommitChanges on objectEntry.
                return new AdObjectStatus()
                {
                    objectEntry = objectEntry,
                    oldValue = ((accountStatus & 2) == 2)
                };
            }
            catch (Exception e)
            {
                Log.Error("The UpdateAccountStatus not finished : " + e);
                return null;
            }
        }


        /// <summary>
        /// Moves the object found by sAMAccountName and class under the container at path. A
        /// missing object is logged and skipped. The search result is kept in a local variable,
        /// so concurrent calls do not share it.
        /// </summary>
        public static void Move(string path, int tenantId, string distinguishedName, string SyncObjectName)
        {
            // A null result means no match; the move is then skipped and only logged.
            var result = ADContactManagement.Result(distinguishedName, tenantId, SyncObjectName);
            if (result != null)
            {
                ADDomains domainData = TableCache.Get<ADDomains>(tenantId.ToString());
                // Because path is passed as customPath, EnterIntoDomain binds to that container.
                // An empty path falls back to the domain's dcName or distinguished name.
                using (var destinationEntry = EnterIntoDomain(domainData, path))
                {
                    using (var objectEntry = result.GetDirectoryEntry())
                    {
                        // Both entries are disposed after the move, so neither the destination nor
                        // the moved entry is kept by this method.
                        objectEntry.MoveTo(destinationEntry);
                    }
                }
            }
            else
            {
                Log.Error("The " + SyncObjectName + " not Found ");
            }
        }
        /// <summary>
        /// Obsolete(use commands in this class)
        /// </summary>
        public static void AddManager(string UserPath, DirectoryEntry objectInstance, bool isManagedBy)
        {
            // Writes the given DN into managedBy (for groups and similar objects) or into manager
            // (for users); nothing is committed here.
            if (isManagedBy)
                objectInstance.Properties["managedBy"].Value = UserPath;
            else
                objectInstance.Properties["manager"].Value = UserPath;
        }
        /// <summary>
        /// Obsolete(use commands in this class)
        /// </summary>
        public static Dictionary<string, DirectoryEntry> AddToGroup(List<string> UserPath, DirectoryEntry objectInstance, string objectToAdd)
        {
            // Maps each group DN to its found entry, with the object already appended to member.
            // The caller commits and disposes every entry. A DN that appears twice in UserPath
            // makes Dictionary.Add throw.
            Dictionary<string, DirectoryEntry> entityValue = new Dictionary<string, DirectoryEntry>();
            foreach (string value in UserPath)
            {
                using (DirectorySearcher dirSearcher = new DirectorySearcher(objectInstance))
                {
                    // The DN is escaped so characters such as '(' or '*' inside it cannot change
                    // the filter.
                    dirSearcher.Filter = "(distinguishedName=" + EscapeLdapFilterValue(value) + ")";
                    // FindOne returns null when nothing under objectInstance matches, and the
                    // following GetDirectoryEntry call then throws. This method does not catch it.
                    SearchResult searchResult = dirSearcher.FindOne();
                    var directoryEntry = searchResult.GetDirectoryEntry();
                    directoryEntry.Properties["member"].Add(objectToAdd);
                    entityValue.Add(value, directoryEntry);
                }
            }
            return entityValue;
        }
        /// <summary>
        /// Obsolete(use commands in this class)
        /// </summary>
        public static void AddGroup(List<string> MembersList, int tenantId, string SamAccountName, string SyncObjectName)
        {
            // Each Member is a group's sAMAccountName. The group and the object to add are looked
            // up again on every pass, so each commit works on fresh entries.
            foreach (string Member in MembersList)
            {
                // Result returns null for a missing group or member, and GetDirectoryEntry then
                // throws out of the loop. Only CommitChanges failures are caught below.
                using (DirectoryEntry objectInstane = Result(Member, tenantId, "group").GetDirectoryEntry())
                {
                    using (DirectoryEntry MemberEntity = Result(SamAccountName, tenantId, SyncObjectName).GetDirectoryEntry())
                    {
                        objectInstane.Properties["member"].Add(MemberEntity.Properties["distinguishedName"].Value);
                        try
                        {
                            // Each group is committed on its own, so a failure on one group is
                            // logged and the loop goes on to the next.
                            objectInstane.CommitChanges();
                        }
                        catch (Exception e)
                        {
                            Log.Error("The member not added to group " + Member + " : " + e);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Obsolete(use commands in this class)
        /// </summary>
        public static void Delete(int tenantId, string SamAccountName, string SyncObjectName)
        {
            try
            {
                // Result catches its own search errors and returns null, so a failed search lands
                // in the not-found branch rather than in the catch below.
                var result = Result(SamAccountName, tenantId, SyncObjectName: SyncObjectName);
                if (result != null)
                {
                    using (var objectEntry = result.GetDirectoryEntry())
                    {
                        // DeleteTree removes the object together with any child objects it
                        // contains.
                        objectEntry.DeleteTree();
                    }
                }
                else
                {
                    Log.Error("The " + SyncObjectName + " not Found : ");
                }
            }
            catch (Exception e)
            {
                Log.Error("The " + SyncObjectName + " not Deleted : " + e);
            }
        }


        /// <summary>
        /// Restores a deleted AD object whose objectGUID is userId by running a PowerShell script
        /// through ADAuditPreConfiguration.ExecuteProcess. Both out messages start empty and stay
        /// empty when an exception is logged before the script runs.
        /// </summary>
        public static void RestoreViaPS(ADDomains domain, string userId, out string successMsg, out string errorMsg)
        {
            successMsg = string.Empty;
            errorMsg = string.Empty;
            try
            {
                // Both values are placed inside single-quoted PowerShell literals, so any single
                // quote in them is doubled first.
                string safeUserId = EscapePowerShellLiteral(userId);
                string safeDcName = EscapePowerShellLiteral(domain.dcName);
                string deletedRerievalScript;
                // With a stored user name, the remote command runs with credentials that the
                // script loads from ADAuditPreConfiguration.tempCredFile using Import-Clixml.
                // createMyCredXml is called just before the script is built.
                if (domain.UserName != null)
                {
                    ADAuditPreConfiguration.createMyCredXml(domain, false);

                    // In this verbatim interpolated string, doubled braces produce literal
                    // PowerShell braces. The script casts the text to a GUID, finds the object
                    // among deleted objects, restores it by its distinguished name, and runs on
                    // the domain controller with proxy use turned off.
                    deletedRerievalScript = $@"
                    $mycreds = Import-Clixml -Path '{ADAuditPreConfiguration.tempCredFile}'
                    $script = {{ 
                                    $guid = '{safeUserId}'
                                    $objectGuid = [GUID]$guid
                                    $deletedObject = Get-ADObject -Filter {{ ObjectGUID -eq $objectGuid }} -IncludeDeletedObjects

                                    if ($deletedObject) {{
                                                            Restore-ADObject -Identity $deletedObject.DistinguishedName
                                                         }}
                    }}
                    $SessionOption = New-PSSessionOption -ProxyAccessType NoProxyServer
                    Invoke-Command -ComputerName '{safeDcName}' -ScriptBlock $script -Credential $mycreds -Authentication Negotiate -SessionOption $SessionOption";
                }
                else
                {
                    // Same script without -Credential, so Invoke-Command runs under the identity
                    // of the current process.
                    deletedRerievalScript = $@"
                    $script = {{ 
                                     $guid = '{safeUserId}'
                                    $objectGuid = [GUID]$guid
                                    $deletedObject = Get-ADObject -Filter {{ ObjectGUID -eq $objectGuid }} -IncludeDeletedObjects

                                    if ($deletedObject) {{
                                                            Restore-ADObject -Identity $deletedObject.DistinguishedName
                                                         }}                      
                    }}
                    $SessionOption = New-PSSessionOption -ProxyAccessType NoProxyServer
                    Invoke-Command -ComputerName '{safeDcName}' -ScriptBlock $script -SessionOption $SessionOption";
                }
                // The script's output and error text come back through ExecuteProcess's out
                // parameters.
                ADAuditPreConfiguration.ExecuteProcess(deletedRerievalScript, out successMsg, out errorMsg);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a single-quoted PowerShell string; for
        /// example, O'Neil becomes O''Neil. Null stays null.
        /// </summary>
        private static string EscapePowerShellLiteral(string value)
        {
            return value?.Replace("'", "''");
        }
        /// <summary>
        /// This method used to get the all ADGroups attribute based on memberOf
        /// </summary>
        /// <param name="objectEntry">direcotryEntity</param>
        /// <param name="directoryEntry">for initial credentials</param>
        /// <returns>memberOf return</returns>
        public static List<ADGroups> GetMemberOfList(DirectoryEntry objectEntry, DirectoryEntry directoryEntry, string? filterProperties = null, List<dynamic> filterValues = null)
        {
            // Any exception, for example a memberOf DN that no longer resolves, makes the whole
            // call return null rather than a partial list.
            try
            {
                List<ADGroups> aDGroups = new List<ADGroups>();
                // The initial instance is replaced by the converted group on every loop pass.
                ADGroups groupValue = new ADGroups();
                foreach (string memberDN in objectEntry.Properties["memberof"])
                {
                    // Each memberOf value is a group DN, looked up under directoryEntry by
                    // objectClass group and exact distinguishedName.
                    var restructSearchResult = GetObjectDetails(directoryEntry, "ADGroups", memberDN, "group");
                    var searchResult = restructSearchResult.searchResultValue;
                    groupValue = (ADGroups)ConvertDirectoryEntryToPersistentClass(searchResult, typeof(ADGroups));
                    // With no filter property every group is kept. Otherwise filterValues must not
                    // be null, or the loop below throws and the method returns null.
                    if (filterProperties == null)
                    {
                        aDGroups.Add(groupValue);
                    }
                    else
                    {
                        bool matchesFilter = false;
                        foreach (var filterValue in filterValues)
                        {
                            // GetProperty matches the name case-sensitively; an unknown name never
                            // matches, so the group is left out.
                            PropertyInfo propertyValue = groupValue.GetType().GetProperty(filterProperties);
                            if (propertyValue != null)
                            {
                                object value = propertyValue.GetValue(groupValue);
                                // Equals on boxed values also compares types. Example: a property
                                // holding the int 5 matches a filter value of 5 but not 5L. One
                                // matching filter value is enough to keep the group.
                                if (value != null && value.Equals(filterValue))
                                {
                                    matchesFilter = true;
                                }
                            }
                        }
                        if (matchesFilter)
                            aDGroups.Add(groupValue);
                    }
                }
                return aDGroups;
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return null;
            }

        }
        /// <summary>
        /// Obsolete(use commands in this class)
        /// </summary>
        public static Dictionary<string, DirectoryEntry> removeMemberof(string memberDn, DirectoryEntry objectEntry,List<string> groupDnList)
        {
            // Returns each group entry keyed by its DN, with memberDn already removed from member.
            // The caller commits and disposes them, and a repeated group DN makes Dictionary.Add
            // throw.
            Dictionary<string, DirectoryEntry> values = new Dictionary<string, DirectoryEntry>();
            foreach (string groupDn in groupDnList)
            {
                // GetObjectDetails throws when a group DN is not found, which stops the loop with
                // no partial result returned.
                var restructSearchResult = GetObjectDetails(objectEntry, "ADGroups",groupDn, "group");
                var objectInstance = restructSearchResult.directoryEntryValue;
                removeMembers(objectInstance, memberDn);
                values.Add(groupDn, objectInstance);

            }
            return values;
        }
        /// <summary>
        /// Obsolete(use commands in this class)
        /// </summary>
        public static void removeMembers(DirectoryEntry objectEntry, string memberDn)
        {
            // Only the entry's property cache is changed; the removal is written when the caller
            // commits.
            objectEntry.Properties["member"].Remove(memberDn);
        }

        /// <summary>
        /// Sets or clears one named flag bit in an integer LDAP attribute. The attribute and bit
        /// come from enums nested in AdObjectFlagAttributes: each enum is named after its attribute
        /// and each member is a bit.
        /// </summary>
        public static void FlagAttributeManagement(DirectoryEntry objectEntry, string flagName, bool changedValue)
        {
            Type enumType = Type.GetType("Zalmevan.ActiveDirectory.Operations.Helper.AdObjectFlagAttributes");

            // Get all nested types that are enums
            List<Type> nestedEnumTypes = enumType.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                                                      .Where(t => t.IsEnum)
                                                      .ToList();
            var flagUpdated = false;
            // Nested enums are scanned in order, and the first one holding a member whose name
            // matches flagName ignoring case is used.
            foreach (var enumTypeNames in nestedEnumTypes)
            {
                string[] names = Enum.GetNames(enumTypeNames);
                string enumValue = names.FirstOrDefault(name => string.Equals(name, flagName, StringComparison.OrdinalIgnoreCase));
                // FirstOrDefault yields null when no name matches, and Contains(null) is false, so
                // unknown flags skip the enum.
                if (names.Contains(enumValue))
                {
                    object enumInstance = Enum.Parse(enumTypeNames, enumValue);
                    // Enum names cannot contain '-', so underscores in the enum name stand for
                    // hyphens in the LDAP attribute name.
                    string ldapPropertyName = enumTypeNames.Name.Replace('_', '-');

                    // Existing value
                    if (objectEntry.Properties[ldapPropertyName].Count != 0)
                    {
                        int currentValue = (int)objectEntry.Properties[ldapPropertyName][0];
                        // The (int)(uint) cast reads a uint-based member as a signed 32-bit value
                        // for the LDAP integer. Example: current 5 with flag 2 gives 7 when
                        // setting; current 7 with flag 2 gives 5 when clearing.
                        int updatedValue = changedValue ? (currentValue | (int)(uint)enumInstance) : (currentValue & ~(int)(uint)enumInstance);
                        objectEntry.Properties[ldapPropertyName].Value = updatedValue;
                    }

                    // New value
                    else
                    {
                        // When the attribute has no value yet, the flag value is written as it is,
                        // whatever changedValue is.
                        objectEntry.Properties[ldapPropertyName].Value = (int)(uint)enumInstance;
                    }
                    flagUpdated = true;
                    break;
                }
            }
            if (!flagUpdated)
            {
                // Reached only when no nested enum has a member with that name; nothing is written
                // then.
                Log.Error($"Flag Attribute Enums want to Add for property : " + flagName);
            }
        }

        /// <summary>
        /// Adds or removes Deny rules for Everyone on Delete and DeleteTree, which together block
        /// deleting the object or its subtree. The new descriptor is only staged on the entry; it
        /// is written when the caller commits.
        /// </summary>
        public static void updateAccidentalDeletion(DirectoryEntry objectInstane, bool state)
        {
            // Loading ntSecurityDescriptor first makes ObjectSecurity reflect the server's current
            // descriptor, so existing rules are kept when it is written back.
            objectInstane.RefreshCache(new string[] { "ntSecurityDescriptor" });
            ActiveDirectorySecurity accessRules = objectInstane.ObjectSecurity;
            NTAccount nTAccount = new NTAccount("Everyone");
            SecurityIdentifier objSID = (SecurityIdentifier)nTAccount.Translate(typeof(SecurityIdentifier));
            // Inheritance None puts the rules on this object only, not on its children.
            var protectFromDeleting = new ActiveDirectoryAccessRule(objSID, ActiveDirectoryRights.Delete, AccessControlType.Deny, ActiveDirectorySecurityInheritance.None);
            var protectFromModifying = new ActiveDirectoryAccessRule(objSID, ActiveDirectoryRights.DeleteTree, AccessControlType.Deny, ActiveDirectorySecurityInheritance.None);
            if (state)
            {
                accessRules.AddAccessRule(protectFromDeleting);
                accessRules.AddAccessRule(protectFromModifying);
            }
            else
            {
                // RemoveAccessRule drops matching Deny rules for the same SID and rights, so
                // calling it when they are absent leaves the descriptor as it was.
                accessRules.RemoveAccessRule(protectFromDeleting);
                accessRules.RemoveAccessRule(protectFromModifying);
            }
            // Assigning the edited descriptor back is what stages it on the entry; changing the
            // local copy alone would not.
            objectInstane.ObjectSecurity = accessRules;


        }

        /// <summary>
        /// Finds one object by objectClass and sAMAccountName under the tenant's root entry. Null
        /// means either no match (FindOne returns null) or a logged error, and callers cannot tell
        /// the two apart.
        /// </summary>
        public static SearchResult Result(string SamAccountName, int tenantId, string SyncObjectName)
        {
            try
            {
                using (DirectorySearcher objSearcher = new DirectorySearcher(ADCommonFunctions.directoryEntry1(tenantId)))
                {
                    // Only the account name is escaped; SyncObjectName goes into the filter as
                    // written.
                    objSearcher.Filter = $"(&(objectClass={SyncObjectName})(sAMAccountName={EscapeLdapFilterValue(SamAccountName)}))";
                    SearchResult result = objSearcher.FindOne();
                    return result;
                }
            }
            catch (Exception e)
            {
                Log.Error("The Computer not Found : " + e);
                return null;
            }

        }

        /// <summary>
        /// Escapes the characters that have meaning in an LDAP search filter as a backslash plus
        /// two hex digits. Example: a*(b) becomes a\2a\28b\29. Each character is handled once, so
        /// the backslashes added here are not escaped again.
        /// </summary>
        internal static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            StringBuilder escaped = new StringBuilder();
            foreach (char character in value)
            {
                switch (character)
                {
                    case '\\': escaped.Append(@"\5c"); break;
                    case '*': escaped.Append(@"\2a"); break;
                    case '(': escaped.Append(@"\28"); break;
                    case ')': escaped.Append(@"\29"); break;
                    case '\0': escaped.Append(@"\00"); break;
                    default: escaped.Append(character); break;
                }
            }
            return escaped.ToString();
        }
        /// <summary>
        /// This method used to get the all userMembers attribute based on member
        /// </summary>
        /// <param name="tenantId">tenant Id</param>
        /// <param name="userId">userId</param>
        /// <param name="directoryEntry">for initial credentials</param>
        /// <returns>ADUsers</returns>
        public static ADUsers GetMemberDetail(int tenantId, string userId, DirectoryEntry directoryEntry, bool isGuid = false)
        {
            // Looks up a user by DN or GUID and fills OU and OUParent from the domain's DN. Any
            // failure gives null.
            try
            {
                ADUsers userValue = new ADUsers();
                ADDomains domainData = TableCache.Get<ADDomains>(tenantId.ToString());
                var restructSearchResult = GetObjectDetails(directoryEntry, "ADUsers", userId, "user", isGuid);
                userValue = (ADUsers)ConvertDirectoryEntryToPersistentClass(restructSearchResult.searchResultValue, typeof(ADUsers));
                // The helper's result is cast to a string array; index 0 goes to OU and index 1 to
                // OUParent.
                string[] ouStructure = (string[])ADCommonFunctions.PrepereOUwithADSPathHelp(userValue.DistinguishedName, domainData.DistinguishedName);
                userValue.OU = ouStructure[0];
                userValue.OUParent = ouStructure[1];
                return userValue;
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return null;
            }

        }
        /// <summary>
        /// Get the primaryGroupId details
        /// </summary>
        /// <param name="tenant">to get the Tenant Parameters </param>
        /// <param name="groupRID">primary group rid</param>
        /// <returns>ADGroups</returns>
        public static ADGroups GetPrimaryGroupIdDetail(ADDomains tenant, string groupRID, DirectoryEntry directoryEntry, bool isGuid = false)
        {
            // A primaryGroupID holds only a RID. The group's SID is the domain SID plus "-" plus
            // that RID, for example S-1-5-21-a-b-c with RID 513 gives S-1-5-21-a-b-c-513. Failures
            // are logged and give null.
            try
            {
                var domainSid = GetAdComputerDomainSid(ref  tenant);
                string primaryGroupSid = domainSid + "-" + groupRID;
                using (var searcher = new DirectorySearcher(directoryEntry))
                {
                    // The SID is searched for in its string form. Escaping leaves it unchanged,
                    // since S, digits and '-' are not special characters in a filter.
                    searcher.Filter = $"(objectSID=" + EscapeLdapFilterValue(primaryGroupSid) + ")";
                    // Attribute names are lower-cased and have '_' turned into '-'. This loads
                    // exactly the attributes that the conversion will look for by lower-cased
                    // property name.
                    var propertiesList = AttributesCache.GetAttributesesByNameMap("ADGroups").ToDictionary(pair => pair.Key.ToLower(), pair => pair.Value);
                    if (propertiesList != null)
                    {
                        searcher.PropertiesToLoad.AddRange(propertiesList.Keys
                            .Select(key => key.Contains('_') ? key.Replace('_', '-') : key)
                            .ToArray());
                    }
                    SearchResult searchResult = searcher.FindOne();
                    return (ADGroups)ConvertDirectoryEntryToPersistentClass(searchResult, typeof(ADGroups));
                }
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return null;
            }
        }
        /// <summary>
        /// Binds to RootDSE to learn the domain's naming context, then binds to that domain object
        /// and reads its binary objectSid.
        /// </summary>
        private static string GetAdComputerDomainSid(ref ADDomains tenant)
        {
            using (var rootDomain = ADCommonFunctions.rootEntry(tenant, null, "RootDSE"))
            {
                var defaultNamingContext = rootDomain.Properties["defaultNamingContext"].Value.ToString();
                using (var domainEntityLdap = ADCommonFunctions.rootEntry(tenant, null, defaultNamingContext))
                {
                    byte[] sidBytes = (byte[])domainEntityLdap.Properties["objectSid"][0];
                    return ConvertToSid(sidBytes);
                }
            }
        }
        /// <summary>
        /// Reads a binary SID starting at offset 0 and returns its string form, S-1-....
        /// </summary>
        internal static string ConvertToSid(byte[] sidBytes)
        {
            SecurityIdentifier sid = new SecurityIdentifier(sidBytes, 0);
            string sidString = sid.ToString();
            return sidString;
        }

        /// <summary>
        /// True when the text parses as a GUID in any format that Guid.TryParse accepts.
        /// </summary>
        internal static bool IsGuid(string input)
        {
            return Guid.TryParse(input, out _);
        }

        /// <summary>
        /// Obsolete(use functions in this class)
        /// </summary>
        public static bool GetFlageOldValue(string propertyName, DirectoryEntry objectInstance)
        {
            // Reports whether every bit of the named flag is set in its attribute. Example:
            // attribute 7 with flag 2 gives true, and 5 gives false. A missing attribute or any
            // error gives false.
            try
            {
                var enumTypes = typeof(AdObjectFlagAttributes).GetNestedTypes();
                foreach (var enumType in enumTypes)
                {
                    // The enum's name is used unchanged as the attribute name here, with no '_' to
                    // '-' replacement.
                    string enumTypeName = enumType.Name;
                    string[] enumTypeNames = Enum.GetNames(enumType);
                    if (enumTypeNames.Any(name => string.Equals(name, propertyName, StringComparison.OrdinalIgnoreCase)))
                    {
                        uint flagValue = (uint)Enum.Parse(enumType, propertyName, true);
                        int ldapAttributeValue = (int)objectInstance.Properties[enumTypeName][0];
                        var num = ((uint)ldapAttributeValue & flagValue) == flagValue;
                        return num;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return false;
            }
        }
        /// <summary>
        /// Obsolete(use functions in this class)
        /// </summary>
        public static void ActionToExecute(Dictionary<string, DirectoryEntry> actionToExecute, string? action, DirectoryEntry objectInstance)
        {
            // Inserts or replaces the entry for action, so the last entry given for a key wins. A
            // null action makes ContainsKey throw.
            if (actionToExecute.ContainsKey(action))
                actionToExecute[action] = objectInstance;
            else
                actionToExecute.Add(action, objectInstance);
        }
        /// <summary>
        /// Returns the requested attribute of the object whose objectGUID is objectGuid, as a
        /// string. Text that is not a GUID, and any failure including no match, gives back
        /// objectGuid unchanged.
        /// </summary>
        public static string RequireParamPrepare(ADDomains domain, string objectGuid, string propertyToGet)
        {
            if (IsGuid(objectGuid))
            {
                try
                {
                    using (DirectoryEntry entry = ADCommonFunctions.rootEntry(domain))
                    {
                        using (DirectorySearcher dirSearcher = new DirectorySearcher(entry))
                        {
                            if (Guid.TryParse(objectGuid, out Guid result))
                            {
                                var bytes = result.ToByteArray();
                                // Guid.ToByteArray gives the bytes in the order AD stores
                                // objectGUID. Each byte becomes a \xx escape, so the filter
                                // matches the binary value.
                                dirSearcher.Filter = "((objectGuid=" + string.Concat(bytes.Select(eachByte => @"\" + eachByte.ToString("x2"))) + "))";
                            }
                            dirSearcher.PropertiesToLoad.Add(propertyToGet);
                            SearchResult result1 = dirSearcher.FindOne();
                            // objectSid is binary, so it is converted to its S-1-... string; other
                            // attributes use their first value's ToString.
                            if (propertyToGet == "objectSid")
                            {
                                byte[] sidBytes = (byte[])result1.Properties[propertyToGet][0];
                                SecurityIdentifier securityIdentifier = new SecurityIdentifier(sidBytes, 0);
                                return securityIdentifier.ToString();
                            }
                            return result1.Properties[propertyToGet][0].ToString();
                        }
                    }
                }
                catch
                {
                    return objectGuid;
                }
            }
            return objectGuid;
        }
        /// <summary>
        /// This method to convert the Searchresult Ldap DirectoryEntry to Persistent Class
        /// </summary>
        /// <param name="directoryEntity">direcotryEntity</param>
        /// <param name="classType">Class </param>
        /// <returns>Return respective classType</returns>
        public static dynamic ConvertDirectoryEntryToPersistentClass(SearchResult searchResult, Type classType)
        {

            // Lower-cased names that get special handling when the target property is an int:
            // member and memberof store their value count, c is parsed as CountryCode, and
            // homedrive is parsed as DriveNames.
            var multiValueliteral = new List<string> { "member", "memberof", "c", "homedrive" };
            try
            {
                // Needs a public parameterless constructor. Properties with no matching attribute
                // keep their default values.
                object PersitentInstance = Activator.CreateInstance(classType);
                foreach (PropertyInfo propertry in classType.GetProperties())
                {
                    // Each property is converted inside its own try, so one bad attribute is
                    // logged and skipped while the rest are still filled. A null searchResult
                    // fails here for every property and yields an instance with only default
                    // values.
                    try
                    {
                        string propertyName = propertry.Name.ToLower();
                        // Names are compared in lower case, which lines up with the lower-case
                        // names used to request and return search result properties.
                        if (searchResult.Properties.Contains(propertyName.ToLower()) && searchResult.Properties[propertyName].Count > 0)
                        {
                            object propertyValue = null;
                            if (propertry.PropertyType == typeof(Guid))
                            {
                                propertyValue = new Guid(((byte[])searchResult.Properties[propertyName][0]));
                            }
                            else if (propertry.PropertyType == typeof(DateTime?))
                            {
                                var propertyObject = searchResult.Properties[propertyName][0];
                                // Text values are parsed as dates. If the value is neither a
                                // string, int nor long, the property is set to null.
                                if (propertyObject is string)
                                {
                                    var result = searchResult.Properties[propertyName][0].ToString();
                                    propertyValue = DateTime.Parse(result.ToString());
                                }
                                if (propertyObject is int)
                                {
                                    // An int is read as a local-time file time, while a long below
                                    // is read as UTC. A long outside the file-time range gives
                                    // null.
                                    propertyValue = DateTime.FromFileTime((int)propertyObject);
                                }
                                if (propertyObject is long)
                                {
                                    try
                                    {
                                        long timeValueInLong = (long)searchResult.Properties[propertyName][0];
                                        propertyValue = DateTime.FromFileTimeUtc(timeValueInLong);
                                    }
                                    catch
                                    {
                                        propertyValue = null;
                                    }
                                }
                            }
                            else if (propertry.PropertyType == typeof(int))
                            {
                                try
                                {
                                    try
                                    {
                                        if (multiValueliteral.Contains(propertyName))
                                        {
                                            if (propertyName == "c")
                                            {
                                                string dynamicCode = searchResult.Properties["c"][0].ToString();
                                                // The country text is matched against CountryCode
                                                // names ignoring case. An unknown code leaves
                                                // propertyValue null.
                                                if (Enum.TryParse<CountryCode>(dynamicCode, true, out CountryCode countryCode))
                                                    propertyValue = (int)countryCode;
                                            }
                                            else if (propertyName == "homedrive")
                                            {
                                                // The colon is removed before parsing, so H: is
                                                // matched as the DriveNames member H.
                                                string dynamicDrive = searchResult.Properties[propertyName][0].ToString().Replace(":", "");
                                                if (Enum.TryParse<DriveNames>(dynamicDrive, true, out DriveNames driveEnums))
                                                    propertyValue = (int)driveEnums;
                                            }
                                            else propertyValue = searchResult.Properties[propertyName].Count;
                                        }
                                        else
                                            propertyValue = BitConverter.ToInt32((byte[])searchResult.Properties[propertyName][0]);
                                    }
                                    catch
                                    {
                                        propertyValue = Convert.ToInt32(searchResult.Properties[propertyName][0]);
                                    }
                                }
                                catch
                                {
                                    // If neither conversion works, the raw value is assigned;
                                    // SetValue then throws when its type does not fit, and the
                                    // outer per-property catch logs it.
                                    propertyValue = searchResult.Properties[propertyName][0];
                                }
                            }
                            else if (propertry.PropertyType == typeof(byte[]))
                            {
                                propertyValue = (byte[])searchResult.Properties[propertyName][0];
                            }
                            else
                            {
                                // Every other property type gets the first value as text, so only
                                // one value of a multi-valued attribute is kept.
                                propertyValue = searchResult.Properties[propertyName][0]?.ToString();
                            }
                            propertry.SetValue(PersitentInstance, propertyValue);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                        Log.Info($"Failed property : {propertry.Name}" + $" & Class: {classType.Name}");
                    }
                }
                return PersitentInstance;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }
        /// <summary>
        /// Used to get the DirectoryEntry based on the parameters.
        /// </summary>
        /// <param name="directoryEntry">DirectoryEntry</param>
        /// <param name="persistentName">Peristent class</param>
        /// <param name="objectToFind">object to find</param>
        /// <param name="objectType">persistentName Class </param>
        /// <param name="searchWithGuid">guid => True </param>
        /// <returns>based on the parameter return the value</returns>
        public static DirectoryEntityData GetObjectDetails(DirectoryEntry directoryEntry, string persistentName, string objectToFind = null, string objectType = null, bool searchWithGuid = false)
        {
            // Finds one object either by objectGUID, when searchWithGuid is set and the text
            // parses as a GUID, or else by objectClass plus exact distinguishedName (the DN that
            // identifies a user or computer when its account is enabled or disabled). With no
            // text the searcher keeps its default filter. FindOne returning null makes
            // GetDirectoryEntry throw here, so callers receive an exception rather than an empty
            // struct.
            using (DirectorySearcher adSearcher = new DirectorySearcher(directoryEntry))
            {
                // The GUID filter ignores objectType. Text that does not parse falls through to
                // the DN search even when searchWithGuid is set.
                if (searchWithGuid && Guid.TryParse(objectToFind, out Guid result))
                {
                    var bytes = result.ToByteArray();
                    adSearcher.Filter = "((objectGuid=" + string.Concat(bytes.Select(eachByte => @"\" + eachByte.ToString("x2"))) + "))";
                }
                else
                {
                    if (objectToFind != null)
                        adSearcher.Filter = $"(&(objectClass={objectType})(distinguishedName={EscapeLdapFilterValue(objectToFind)}))";
                }
                // Loads only the attributes known for the persistent class, using the same
                // lower-case and '_' to '-' rules as the conversion step.
                var propertiesList = AttributesCache.GetAttributesesByNameMap(persistentName).ToDictionary(pair => pair.Key.ToLower(), pair => pair.Value);
                if (propertiesList != null)
                {
                    adSearcher.PropertiesToLoad.AddRange(propertiesList.Keys
                        .Select(key => key.Contains('_') ? key.Replace('_', '-') : key)
                        .ToArray());
                }
                SearchResult searchResult = adSearcher.FindOne();
                // Disposing the searcher does not dispose the returned entry; the caller owns
                // directoryEntryValue and must dispose it.
                DirectoryEntityData directoryEntry1 = new DirectoryEntityData()
                {
                    searchResultValue = searchResult,
                    directoryEntryValue = searchResult.GetDirectoryEntry()
                };
                return directoryEntry1;
            }

        }

        /// <summary>
        /// Pairs the search result, used for attribute conversion, with its bound DirectoryEntry,
        /// used for edits and commits.
        /// </summary>
        public struct DirectoryEntityData
        {

            public SearchResult searchResultValue;
            public DirectoryEntry directoryEntryValue;
        }
        /// <summary>
        /// Binds to a tenant domain. With a null customPath the domain root is used. With a custom
        /// path the entry is bound through the domain controller name when one is set, or else with
        /// the stored user name and decrypted password. Any failure triggers one lookup for another
        /// domain.
        /// </summary>
        public static DirectoryEntry EnterIntoDomain(ADDomains domainData, string customPath = null)
        {
            try
            {
                if (customPath == null)
                    return ADCommonFunctions.rootEntry(domainData);
                // An empty customPath falls back to an LDAP path built from dcName or, without it,
                // from the domain's distinguished name.
                string validPath = !customPath.IsNullOrEmpty() ? customPath :
                                    domainData.dcName != null ? ADCommonFunctions.MergeLDAPString(domainData.dcName) : ADCommonFunctions.MergeLDAPString(domainData.DistinguishedName);
                if (domainData.dcName != null)
                {
                    return ADCommonFunctions.rootEntry(domainData, ldapName: validPath);
                }
                else
                    return ADCommonFunctions.directoryEntry(validPath, domainData.UserName, SecurityHelper.Decrypt(domainData.PassWord));

            }
            catch
            {
                try
                {
                    var domainPropertiesList = DBService.GetSession().CreateCriteria<ADDomains>().Add(Restrictions.Eq("DistinguishedName", ExtractDomainNames(customPath))).List<ADDomains>();
                    var domainProperties = domainPropertiesList.SingleOrDefault();
                    // The lookup depends only on customPath, so a retry finds the same row again
                    // and stops here with null. This limits the fallback to one extra attempt.
                    if (domainProperties == null || string.Equals(domainProperties.DistinguishedName, domainData?.DistinguishedName, StringComparison.OrdinalIgnoreCase))
                        return null;
                    return EnterIntoDomain(domainProperties, customPath);
                }
                catch
                {
                    return null;
                }
            }
        }

        public static string ExtractDomainNames(string ldapUrl)
        {
            if (ldapUrl.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
                return ldapUrl.Substring("LDAP://".Length);

            return null;
        }
    }
}
