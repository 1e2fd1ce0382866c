/*
 * Derives account and group attributes from Active Directory search results: an object-type code,
 * a NAP state, lockout status, accidental-deletion protection, password-change restrictions, a
 * manager's right to edit membership, GUIDs and group type and scope. The transformer methods take
 * a SearchResult and a property name and either return the derived value or write it onto the
 * passed object through AdDbUpdate. The boolean checks open a DirectoryEntry from the result, or
 * from a DN, and scan its access rules for one matching ACE. When an exception escapes their
 * lookups, they return false. IsLockedOut tries a principal lookup first and falls back to reading
 * lockoutTime directly; it shares the domainId and alreadyPrinted state to limit repeated error
 * logging.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;
using System.Linq;
using System.Security.AccessControl;
using Zalmevan.Common.Utils;
using Zalmevan.ActiveDirectory.Constants;

namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    public partial class ADObjectTransformer : ADDirectoryObject
    {
        public static int memberTypeTransformer(SearchResult result, string propertyname, dynamic objname = null, int DomainId = 0, string WhichObject = null)
        {
            // Only the last value of the property is used. The property must hold at least one
            // value, or the index becomes -1 and the indexer throws.
            int lastIndex = result.Properties[propertyname].Count;
            string stringValue = result.Properties[propertyname][lastIndex - 1].ToString();

            // Only when no target object is given are classes listed in ouClassMapping folded to
            // organizationalUnit, so they share its type code.
            if (objname == null)
            {
                if (ouClassMapping.Contains(stringValue)) stringValue = "organizationalUnit";
            }
            // A class string missing from objectTypeMapping leaves the code at 0.
            int intValue = 0;

            if (objectTypeMapping.ContainsKey(stringValue))
            {
                intValue = (int)objectTypeMapping[stringValue]["intValue"];
            }
            // With a target object, the string form is written through stringTransformer and the
            // code is stored as MemberType. The method then returns 0, so callers in this mode
            // must read the object, not the return value.
            if (objname != null)
            {
                stringTransformer(result, propertyname, objname, DomainId);
                AdDbUpdate(typeof(ADObjectTransformer), objname, "MemberType", intValue);
                return 0;
            }
            return intValue;
        }

        // get NAP State
        public static void NAPTransformer(SearchResult result, string propertyname, dynamic objname = null, int DomainId= 0, string WhichObject = null)
        {
            int napValue = 0; // Default value for no data
            bool? adValue = (bool)result.Properties[propertyname][0];

            if (adValue != null)
            {
                napValue = (bool)adValue ? 1 : 2; // 1 for enabled, 2 for disabled
            }
            // The NAP value is written under the attribute's own name: 0 when there is no data,
            // otherwise 1 or 2.
            AdDbUpdate(typeof(ADObjectTransformer), objname, propertyname, napValue);
        }


        // member LockoutCheck
        public static bool IsLockedOut(ADDomains domain, Guid objectGuid, string objectType, Zalmevan.ActiveDirectory.Operations.Setup.Tenant.AdTenantInfo adTenantInfo, SearchResult result = null)
        {
            try
            {
                // Stays false for any objectType other than "user" or "computer", so those types
                // return false without a lookup.
                var isLockedDirectly = false;
                switch (objectType)
                {
                    case "user":
                        PrincipalContext context;
                        // Without stored credentials, the context binds to the domain name as the
                        // running identity; otherwise the helper is given the decrypted stored
                        // password.
                        if (domain.UserName == null)
                            context = new PrincipalContext(ContextType.Domain, domain.DomainName);
                        else
                            context = ADCommonFunctions.GetContextForLockOutCheck(domain.id, domain.DomainName, domain.UserName, ProductCore.Essentials.Security.SecurityHelper.Decrypt(domain.PassWord));
                        try
                        {
                            // The lookup is by objectGuid; if no principal is found, the result
                            // stays false.
                            var user = UserPrincipal.FindByIdentity(context, IdentityType.Guid, objectGuid.ToString());
                            if (user != null)
                                using (user)
                                    isLockedDirectly = user.IsAccountLockedOut();
                        }
                        finally
                        {
                            // Only a context created here is released; one from the helper may be shared.
                            if (domain.UserName == null)
                                context.Dispose();
                        }
                        break;
                    case "computer":
                        PrincipalContext context1;
                        if (domain.UserName == null)
                            context1 = new PrincipalContext(ContextType.Domain, domain.DomainName);
                        else
                            context1 = ADCommonFunctions.GetContextForLockOutCheck(domain.id, domain.DomainName, domain.UserName, ProductCore.Essentials.Security.SecurityHelper.Decrypt(domain.PassWord));
                        try
                        {
                            var computer = ComputerPrincipal.FindByIdentity(context1, IdentityType.Guid, objectGuid.ToString());
                            if (computer != null)
                                using (computer)
                                    isLockedDirectly = computer.IsAccountLockedOut();
                        }
                        finally
                        {
                            // Only a context created here is released; one from the helper may be shared.
                            if (domain.UserName == null)
                                context1.Dispose();
                        }
                        break;
                }
                return isLockedDirectly;
            }
            catch (Exception)
            {
                // The fallback reads the object directly through the search result. Since result
                // defaults to null, a caller that passes none lands in the inner catch.
                try
                {
                    using (DirectoryEntry obj = result.GetDirectoryEntry())
                    {
                        // Reloads just these two attributes from the server, so the values checked
                        // below are current rather than those returned by the search.
                        obj.RefreshCache(new string[] { "lockoutTime", "msDS-User-Account-Control-Computed" });
                        var lockoutTimeObj = obj.Properties["lockoutTime"].Value;
                        long lockoutTime = 0;

                        if (lockoutTimeObj != null)
                        {
                            if (lockoutTimeObj is Int64) // Simple case
                            {
                                lockoutTime = (long)lockoutTimeObj;
                            }
                            else // IADsLargeInteger case
                            {
                                dynamic largeInteger = lockoutTimeObj;
                                // The two 32-bit halves are joined, with LowPart cast to uint so a
                                // negative low half is not subtracted. For example, HighPart 1 and
                                // LowPart -1 give 4294967296 + 4294967295 = 8589934591.
                                lockoutTime = ((long)largeInteger.HighPart << 32) + (uint)largeInteger.LowPart;
                            }
                        }

                        if (lockoutTime == 0) // Indicates the account is not locked out
                            return false;

                        // With a duration of "0 Minutes", any nonzero lockoutTime counts as locked
                        // and no expiry is checked.
                        if (adTenantInfo.lockoutDuration == "0 Minutes")
                            return true;

                        DateTime lockoutDateTime = DateTime.FromFileTimeUtc(lockoutTime);
                        // Only the leading number of the duration text is parsed and the unit word
                        // is ignored, so "30 Minutes" gives 30. A non-numeric first token throws
                        // into the inner catch.
                        int durationInMinutes = int.Parse(adTenantInfo.lockoutDuration.Split(' ')[0]);
                        TimeSpan duration = TimeSpan.FromMinutes(durationInMinutes);

                        // For example, a lockout at 10:00 UTC with a 30-minute duration unlocks at
                        // 10:30, and the method returns true until then.
                        DateTime unlockTime = lockoutDateTime.Add(duration);

                        if (DateTime.UtcNow < unlockTime)
                            return true;

                        // Once the duration has passed, users are still reported locked if the
                        // computed control flags carry UF_LOCKOUT; computers return false at this
                        // point.
                        if (objectType == "user")
                        {
                            int userAccountControl = (int)obj.Properties["msDS-User-Account-Control-Computed"].Value;

                            if ((userAccountControl & UF_LOCKOUT) == UF_LOCKOUT)
                                return true;
                        }
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // domainId and alreadyPrinted persist across calls, so a run of failures logs
                    // once per domain. For failures on domains 3, 3, 5, 5, only the first 3 and
                    // the first 5 are logged.
                    if (domainId != domain.id && alreadyPrinted == true)
                    {
                        alreadyPrinted = false;
                    }

                    if (alreadyPrinted == false)
                    {
                        Log.Exception(ex, "The IsLockedOut PrincipalContext entry returns Error. DomainName " + domain.DomainName);
                        alreadyPrinted = true;
                        domainId = domain.id;
                    }
                }
            }
            // Reached only after the fallback itself has failed.
            return false;
        }

        public static bool updateAccidentalDeletion(SearchResult resultItem, int domainId, Guid memberGuid, string objectTypeMannual)
        {
            try
            {
                var isDeleted = false;
                // A missing isDeleted value is treated as not deleted.
                if (resultItem.Properties["isDeleted"].Count > 0)
                    isDeleted = (bool)resultItem.Properties["isDeleted"][0];

                // Deleted objects skip the ACL check and return false.
                if (!isDeleted)
                {
                    bool isProtectAccidentalDeletionEnabled = false;
                    AuthorizationRuleCollection objectSecurityCollection;
                    using (DirectoryEntry obj = resultItem.GetDirectoryEntry())
                    {
                        // Rules, explicit and inherited, are translated to account names, so the
                        // match below compares the name text "Everyone".
                        objectSecurityCollection = obj.ObjectSecurity.GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount));
                    }

                    foreach (ActiveDirectoryAccessRule ace in objectSecurityCollection)
                    {
                        // Protection requires a non-inherited Deny for Everyone whose rights
                        // include the Delete bit. A mask such as Delete|DeleteTree also passes.
                        if (ace.IdentityReference.Value == "Everyone"
                            && ace.AccessControlType == AccessControlType.Deny
                            && (ace.ActiveDirectoryRights & ActiveDirectoryRights.Delete) == ActiveDirectoryRights.Delete
                            && !ace.IsInherited)
                        {
                            isProtectAccidentalDeletionEnabled = true;
                            break;
                        }
                    }
                    return isProtectAccidentalDeletionEnabled;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        public static bool PwdCannotChange(SearchResult resultItem, int domainId, Guid memberGuid)
        {
            try
            {
                using (DirectoryEntry ouEntry = resultItem.GetDirectoryEntry())
                {
                    ActiveDirectorySecurity ouSecurity = ouEntry.ObjectSecurity;
                    // Identities are not checked, so a matching deny for any principal counts.
                    AuthorizationRuleCollection permissions = ouSecurity.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));

                    foreach (ActiveDirectoryAccessRule permission in permissions)
                    {
                        // Rights must equal ExtendedRight exactly, so an ACE that combines
                        // ExtendedRight with other rights does not match. The object type must
                        // equal the fixed GUID.
                        if (permission.AccessControlType == AccessControlType.Deny &&
                            permission.ActiveDirectoryRights == ActiveDirectoryRights.ExtendedRight &&
                            permission.ObjectType == new Guid("ab721a53-1e2f-11d0-9819-00aa0040529b"))
                        {
                            return true;
                        }
                    }
                }

                // No matching rule means the restriction is reported as absent.
                return false;
            }
            catch
            {
                return false;
            }
        }

        public static bool ChangePwdNextLogon(SearchResult resultItem, int domainId, Guid memberGuid)
        {
            try
            {
                using (DirectoryEntry ouEntry = resultItem.GetDirectoryEntry())
                {
                    ActiveDirectorySecurity ouSecurity = ouEntry.ObjectSecurity;
                    AuthorizationRuleCollection permissions = ouSecurity.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));

                    foreach (ActiveDirectoryAccessRule permission in permissions)
                    {
                        // Requires an Allow ACE for the same fixed extended-right GUID and a
                        // pwdLastSet of 0. pwdLastSet is read only after the other three
                        // conditions hold, so a missing value throws there and the catch turns it
                        // into false.
                        if (permission.AccessControlType == AccessControlType.Allow &&
                            permission.ActiveDirectoryRights == ActiveDirectoryRights.ExtendedRight &&
                            permission.ObjectType == new Guid("ab721a53-1e2f-11d0-9819-00aa0040529b") &&
                            (long)resultItem.Properties["pwdLastSet"][0] == 0)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }
        
        public static bool ManagerCanUpdateMembership(string groupDN, ADDomains domain)
        {
            try
            {
                // The group entry is opened through the helper from the DN and is released by the
                // using block.
                using (DirectoryEntry group = ADCommonFunctions.GetPrincipalOwner(groupDN, domain))
                {
                    // A group without managedBy returns false.
                    if (group.Properties["ManagedBy"].Count != 0)
                    {
                        string managerDN = group.Properties["ManagedBy"].Value.ToString();
                        ActiveDirectorySecurity security = group.ObjectSecurity;
                        AuthorizationRuleCollection permissions = security.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));
                        Guid permissionsGuid = new Guid("bf9679c0-0de6-11d0-a285-00aa003049e2");
                        System.Security.Principal.SecurityIdentifier managerSID;

                        using (DirectoryEntry user = ADCommonFunctions.GetPrincipalOwner(managerDN, domain))
                        {
                            // The manager's DN is resolved to an entry only to read its objectSid
                            // bytes, which are parsed from offset 0.
                            managerSID = new System.Security.Principal.SecurityIdentifier((byte[])user.Properties["objectSid"].Value, 0);
                        }

                        foreach (ActiveDirectoryAccessRule permission in permissions)
                        {
                            // Inherited rules also count. HasFlag lets the rights hold other bits
                            // besides WriteProperty, but the rule's object type must equal the
                            // fixed GUID exactly.
                            if (permission.IdentityReference.Equals(managerSID) &&
                                permission.AccessControlType == AccessControlType.Allow &&
                                permission.ActiveDirectoryRights.HasFlag(ActiveDirectoryRights.WriteProperty) &&
                                permission.ObjectType.Equals(permissionsGuid))
                            {
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        // if objectGuid is showing as byte array then this function will be used for formating this and use for AdDbUpdate
        public static void GuidUpdateTransformer(SearchResult result, string propertyname, dynamic objname, int DomainId, string WhichObject = null)
        {
            // The stored value must be a 16-byte array. The column name swaps hyphens for
            // underscores, so "msDS-ConsistencyGuid" becomes "msDS_ConsistencyGuid".
            Guid guidValue = new Guid((byte[])result.Properties[propertyname][0]);
            AdDbUpdate(typeof(ADObjectTransformer), objname, propertyname.Replace('-', '_'), guidValue);
        }

        public static void grouptypetransformer(SearchResult result, string propertyname, ADGroups objname, int DomainId, string WhichObject = null)
        {
            int intValue = (int)result.Properties[propertyname][0];
            // The client text is expected as "type - scope". Both parts are stored only when the
            // split yields exactly two pieces.
            string[] res = Zalmevan.ActiveDirectory.Operations.Helper.ActiveDirectoryClientTransform.GroupType_ClientTransfer(intValue).Split(new string[] { " - " }, StringSplitOptions.None);
            if (res.Length == 2)
            {
                AdDbUpdate(objname, "GroupTypeStr", res[0]);
                AdDbUpdate(objname, "GroupScopeStr", res[1]);
            }
            // The raw integer is stored even when the text could not be split.
            AdDbUpdate(objname, "GroupType", intValue);
        }
    }
}
