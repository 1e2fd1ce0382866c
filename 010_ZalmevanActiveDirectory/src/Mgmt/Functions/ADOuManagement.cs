/*
 * Looks up an organizational unit in Active Directory by its name attribute and converts the
 * search hit into an ADOUList object. Construction reads the tenant's connection settings from
 * TableCache and opens a root DirectoryEntry. It authenticates with a decrypted password when a
 * user name is stored, and otherwise binds by LDAP path alone. Get and GetObject run an escaped
 * name filter through a DirectorySearcher that loads only the attributes registered for ADOUList,
 * and keep the matched entry in a field. Execute walks the queued actions and finally disposes
 * both the root entry and the matched OU entry.
 */
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.Mgmt.Functions.Common;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Security;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Text;
using Zalmevan.ActiveDirectory.Constants;

namespace Zalmevan.ActiveDirectory.Mgmt.Functions
{
    public class ADOuManagement : IManagementFunction<ADOUList>
    {
        public ADOUList objectToUpdate { get; set; }
        public ADOUList targetObject { get; set; }

        /// <summary>
        /// Created empty in Initialize. The DirectoryEntry constructor leaves it null, which
        /// Execute tolerates through its null-conditional loop.
        /// </summary>
        private Dictionary<string, DirectoryEntry> actionToExecute;
        private Dictionary<string, List<int>> actionSequenceIdLink;
        private Dictionary<string, DirectoryEntry> groupToUpdate;

        public int tenantId;
        public string ouId;
        public string DistinguishedName;
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }
        public string name;

        public bool isObjectToBeAdded { get; set; }

        private DirectoryEntry directoryEntry;
        private DirectoryEntry ou;
        public string action = null;

        private SearchResult result;
        public static string SyncObjectName = "OU";

        /// <summary>
        /// Uses the caller's root entry directly and skips Initialize, so tenantId, name and the
        /// dictionaries keep their defaults.
        /// </summary>
        public ADOuManagement(DirectoryEntry directoryEntry)
        {
            this.directoryEntry = directoryEntry;
        }

        public ADOuManagement(ADTenantMgmt tenantInfo, string DistinguishedName, string name)
        {
            Initialize(tenantInfo.tenantId, DistinguishedName, name);
        }

        public ADOuManagement(ADTenantMgmt tenantInfo, Guid userGuid)
        {
            Initialize(tenantInfo.tenantId, userGuid.ToString());
        }

        public ADOuManagement(ADTenantMgmt tenantInfo)
        {
            Initialize(tenantInfo.tenantId);
        }

        public ADOuManagement(int tenantId, string userUpn)
        {
            Initialize(tenantId, userUpn);
        }
        /// <summary>
        /// This method initializes required objects of the class.
        /// </summary>
        private void Initialize(int tenantId, string? DistinguishedName = null, string? SamAccountName = null)
        {
            // The cache key is the tenant id as text, so tenant 7 reads key "7".
            ADDomains tenantinfo = TableCache.Get<ADDomains>(tenantId.ToString());
            // A stored user name selects credentialed binding. Without one, the entry binds with
            // only the LDAP path, under the current security context.
            if (tenantinfo.UserName != null)
            {
                directoryEntry = ADCommonFunctions.directoryEntry(tenantinfo.DomainName, tenantinfo.UserName, SecurityHelper.Decrypt(tenantinfo.PassWord));
            }
            else
            {
                directoryEntry = new DirectoryEntry(ADCommonFunctions.ldapConnection(tenantinfo.DomainName));
            }
            this.tenantId = tenantId;
            this.DistinguishedName = DistinguishedName;
            // The third argument becomes the OU name that Get searches for.
            name = SamAccountName;

            propertiesToBeUpdated = new Dictionary<string, object>();
            actionToExecute = new Dictionary<string, DirectoryEntry>();
            groupToUpdate = new Dictionary<string, DirectoryEntry>();
            actionSequenceIdLink = new Dictionary<string, System.Collections.Generic.List<int>>();
        }

        /// <summary>
        /// Searches for the name given at construction. The tenant-only, Guid and id/string
        /// constructors leave name null.
        /// </summary>
        public ADOUList Get()
        {
            return GetObject(name);
        }

        /// <summary>
        /// Returns the OU object
        /// </summary>
        public ADOUList GetObject(string usernameToChange)
        {
            // Keeps the matched entry in ou so that Execute can dispose it later.
            ou = getObjectDetails(usernameToChange).directoryEntryValue;

            return ADCommonMgmtFunctions.ConvertDirectoryEntryToPersistentClass(
                getObjectDetails(usernameToChange).searchResultValue, typeof(ADOUList));
        }

        public ADCommonMgmtFunctions.DirectoryEntityData getObjectDetails(string usernameToChange)
        {
            using (DirectorySearcher ds = new DirectorySearcher(directoryEntry))
            {
                // Escaping keeps the value from changing the filter's structure. For example,
                // "Sales(EU)" becomes "(name=Sales\28EU\29)".
                ds.Filter = "(name=" + EscapeLdapFilterValue(usernameToChange) + ")";
                // Attribute names are lowercased when they become keys of the new dictionary.
                Dictionary<string, Attributes> properties = AttributesCache.GetAttributesesByNameMap("ADOUList").ToDictionary(pair => pair.Key.ToLower(), pair => pair.Value);
                if (properties != null)
                {
                    // Underscores in attribute names become hyphens to form LDAP attribute names,
                    // so "a_b" is requested as "a-b".
                    ds.PropertiesToLoad.AddRange(properties.Keys.Select(key => key.Contains('_') ? key.Replace('_', '-') : key).ToArray());
                }
                SearchResult result = ds.FindOne();
                ADCommonMgmtFunctions.DirectoryEntityData objectData = new ADCommonMgmtFunctions.DirectoryEntityData
                {
                    searchResultValue = result,
                    directoryEntryValue = result.GetDirectoryEntry()
                };
                return objectData;
            }
        }

        /// <summary>
        /// Replaces the five characters that are special in LDAP search filters with a backslash
        /// and two hex digits. A null or empty value is returned unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            StringBuilder escaped = new StringBuilder();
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

        public bool Execute()
        {
            bool success = true;
            ManagementTaskContext context = ManagementTaskContext.GetCurrentContext();
            {
                try
                {
                    // A null dictionary yields an empty sequence, so the loop is skipped and
                    // success stays true.
                    foreach (var action in actionToExecute?.Keys ?? Enumerable.Empty<string>())
                    {
                        try
                        {
                        }
                        catch (Exception ex)
                        {
                            // A failure clears the flag, but the loop goes on to the remaining
                            // actions.
                            success = false;
                        }
                    }
                }

                finally
                {
                    // Runs even when the loop throws. It closes the root connection, so later
                    // lookups on this instance have no usable entry.
                    directoryEntry.Dispose();
                    ou?.Dispose();
                }

            }
            return success;
        }
    }
}
