/*
 * Static helpers for Active Directory access. They build LDAP paths and search filters, open
 * DirectoryEntry connections with decrypted domain credentials and fallback paths, check whether a
 * user belongs to a privileged group, copy search results onto entity objects, and write domain
 * cookies, sync times and NetBIOS names back to storage. Most connection helpers go through
 * rootEntry, which picks a path from an ADDomains record and tests the bind by reading Guid. The
 * ConcurrentDictionary caches keep one object per domain id per purpose and are cleared per domain
 * by their removal methods. Domain changes are written with DBService.Update and then pushed into
 * TableCache.
 */
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
using Zalmevan.ActiveDirectory.Operations.Helper;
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
using System.Collections.Concurrent;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.DirectoryServices.ActiveDirectory;
using Group = System.DirectoryServices.AccountManagement.GroupPrincipal;
using System.Security.Principal;
using Zalmevan.ProductCore.Essentials.Configurations;
using System.Security.Cryptography;


namespace Zalmevan.ActiveDirectory.Constants
{
	/// <summary>
	/// Every member is static, so the dictionaries declared here are process-wide and shared by all
	/// threads and all domains.
	/// </summary>
	public class ADCommonFunctions
	{
		public static string TenantID = "TenantId";
        /// <summary>
        /// Used as the property key when updateObjectClassValueDB reads an object's GUID from a
        /// SearchResult.
        /// </summary>
        public static string oguidAttri = "ObjectGuid";
        
        /// <summary>
        /// Only the keys are consulted, through ContainsKey in updateObjectClassValueDB; a
        /// search-result property named here is never copied onto an entity. The values are
        /// ignored.
        /// </summary>
        public static Dictionary<string, object> myDictionary = new Dictionary<string, object>
        {
                { "objectguid", null },
                 { "instancetype", null },
    };


        public static string ModifyLdapPath(string originalPath, string newDomain)
        {
            int firstCommaIndex = originalPath.IndexOf(',', originalPath.IndexOf("//") + 2);
            // With no comma after the "//" the input is returned unchanged.
            if (firstCommaIndex != -1)
            {
                string oldDomain = originalPath.Substring(originalPath.IndexOf("//") + 2, firstCommaIndex - (originalPath.IndexOf("//") + 2));
                string restOfPath = originalPath.Substring(firstCommaIndex);
                return MergeLDAPString(newDomain + "/" + oldDomain + restOfPath);
            }
            return originalPath;
        }

        public static string MergeLDAPString(string ldapPath, string objectDN = null)
        {
            return (objectDN == null) ? $"LDAP://{ldapPath}" : $"LDAP://{ldapPath}/{objectDN}";
        }
        /// <summary>
        /// Chooses the bind path in order. An explicit ldapName wins and is returned without a bind
        /// test. Otherwise dcName with credentials binds to that server, and dcName without
        /// UserName falls back to a credential-less path built from DistinguishedName. With no
        /// dcName, the DistinguishedName path is used with whatever credentials are stored. The
        /// caller owns and must dispose the returned entry.
        /// </summary>
        public static DirectoryEntry rootEntry(ADDomains domain, string ldapName = null, string objectDN = null)
        {
            DirectoryEntry dirEntry;

            try
            {
                if (ldapName != null) {
                    dirEntry = (domain.UserName != null) ? new System.DirectoryServices.DirectoryEntry(ldapName, domain.UserName, SecurityHelper.Decrypt(domain.PassWord)) : new System.DirectoryServices.DirectoryEntry(ldapName);
                    return dirEntry;
                }
                if (domain.dcName != null)
                {
                    dirEntry = (domain.UserName != null) ? new DirectoryEntry(MergeLDAPString(domain.dcName, objectDN), domain.UserName, SecurityHelper.Decrypt(domain.PassWord)) : new DirectoryEntry(MergeLDAPString(domain.DistinguishedName, objectDN));
                }
                else
                {
                    dirEntry = directoryEntry(domain.DistinguishedName, domain.UserName, SecurityHelper.Decrypt(domain.PassWord), objectDN);
                }
                // DirectoryEntry does not connect on construction. Reading Guid forces the bind,
                // so a bad server or bad credentials throw here and send control to the fallback
                // paths instead of failing later in the caller.
                var v = dirEntry.Guid.ToString();
                return dirEntry;
            }
            catch (Exception)
            {
                // The fallback uses DomainName as the host only when it contains IPv4-shaped text.
                // The entries built in this catch block are not bind-tested, so any error appears
                // on their first use.
                if (IsIPAddress(domain.DomainName))
                {

                    if (domain.dcName != null)
                    {
                        dirEntry = (domain.UserName != null) ? new DirectoryEntry(MergeLDAPString(domain.DomainName, objectDN), domain.UserName, SecurityHelper.Decrypt(domain.PassWord)) : new DirectoryEntry(MergeLDAPString(domain.DomainName, objectDN));
                    }
                    else
                    {
                        dirEntry = directoryEntry(domain.DomainName, domain.UserName, SecurityHelper.Decrypt(domain.PassWord), objectDN);
                    }

                    return dirEntry;
                }
                // For a non-IP DomainName, the fallback always rebinds to the DistinguishedName
                // path with the stored credentials, whichever branch failed above.
                dirEntry = directoryEntry(domain.DistinguishedName, domain.UserName, SecurityHelper.Decrypt(domain.PassWord), objectDN);

                return dirEntry;
            }

        }
        public static string getDomainNameUsingADSPath(string adsPath)
        {
            var pathParts = adsPath.Split('/');
            var domainParts = pathParts[3].Split(',')
                      .Where(part => part.Trim().StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                      .Select(part => part.Substring(3));


            var domainName = string.Join(".", domainParts);
            return domainName;
        }
        /// <summary>
        /// Works on a deep copy of the cached domain record, so the cached instance is not touched.
        /// </summary>
        public static DirectoryEntry directoryEntry1(int tenantId)
        {
            ADDomains domain = TableCache.Get<ADDomains>(tenantId.ToString()).DeepCopy();
            return rootEntry(domain);
        }

        /// <summary>
        /// Passes the path and credentials straight to DirectoryEntry with no bind test. Null
        /// credentials are passed through as they are.
        /// </summary>
        public static DirectoryEntry directoryEntry(string domainName, string UserName, string PassWord, string objectDN = null)
        {

            DirectoryEntry dirEntry;
            var path = MergeLDAPString(domainName, objectDN);
            dirEntry = new DirectoryEntry(path, UserName, PassWord);
            return dirEntry;
        }
        public static string ldapConnectionForSecurity(string domainName)
        {
            string[] dcValues = domainName.Split('.');
            return MergeLDAPString(domainName + "/CN=Configuration," + inheritanceOfDomain(domainName));
        }

        /// <summary>
        /// Looks up an object by its exact DN under the domain root and returns a fresh
        /// DirectoryEntry for it. The root entry and the searcher are disposed here, while the
        /// returned entry belongs to the caller. Any failure returns null, including no match,
        /// where FindOne returns null and GetDirectoryEntry throws.
        /// </summary>
        public static DirectoryEntry GetPrincipalOwner(string objectDn, ADDomains domain)
        {
            try
            {
                using (DirectoryEntry entry = rootEntry(domain))
                {
                    using (DirectorySearcher adSearch = new DirectorySearcher(entry))
                    {
                        // Escaping stops parentheses, asterisks or backslashes in the DN from
                        // changing the structure of the filter.
                        adSearch.Filter = "(&(objectClass=*)(distinguishedName=" + EscapeLdapFilterValue(objectDn) + "))";
                        adSearch.PropertiesToLoad.Add("objectSid");
                        adSearch.PropertiesToLoad.Add("ManagedBy");
                        adSearch.PropertiesToLoad.Add("ntSecurityDescriptor");
                        return adSearch.FindOne().GetDirectoryEntry();
                    }
                }
            }
            catch
            {
                return null;
            }
        }
        public static string ldapConnection(string domainName)
        {
            if (IsIPAddress(domainName))
            {
                var str = MergeLDAPString(domainName);
                return MergeLDAPString(domainName);
            }
            else
            {
                string[] dcValues = domainName.Split('.');
                return MergeLDAPString(domainName + "/" + inheritanceOfDomain(domainName));
            }
        }

       

        /// <summary>
        /// Turns each dot-separated label into a DC component, for example "a.corp.local" becomes
        /// "DC=a,DC=corp,DC=local". An empty string gives "DC=".
        /// </summary>
        public static string inheritanceOfDomain(string domain)
        {
            string[] dcValues = domain.Split('.');
            string formattedString = "DC=" + dcValues[0];
            for (int i = 1; i < dcValues.Count(); i++)
            {
                formattedString += ",DC=" + dcValues[i];
            }

            return formattedString;
        }

        public static bool IsIPAddress(string DomainName)
        {
            string ipAddressPattern = @"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b";

            return Regex.IsMatch(DomainName, ipAddressPattern);
        }
        /// <summary>
        /// Returns an OR of a deleted-object clause and an active-object clause. Underscores in the
        /// class name become hyphens, for example "msDS_Foo" becomes "msDS-Foo". For "group" the
        /// result is
        /// "(|(&amp;(isDeleted=TRUE)(objectClass=group))(&amp;(objectClass=group)(objectCategory=group)))".
        /// Deleted objects are matched on objectClass alone, while active ones must also match
        /// objectCategory.
        /// </summary>
        public static string SearchFilter(string property)
        {
            // Container searches cover a fixed list of container-like classes in both their live
            // and deleted forms.
            if (property == "organizationalUnit")
            {
                string activeContainer = "(|(objectClass=organizationalUnit)(objectClass=container)(objectClass=msDS-QuotaContainer)(objectClass=builtinDomain)(objectClass=lostAndFound)(objectClass=msTPM-InformationObjectsContainer)(objectClass=groupPolicyContainer))";
                string deletedContainer = "(&(isDeleted=TRUE)(|(objectClass=organizationalUnit)(objectClass=container)(objectClass=msDS-QuotaContainer)(objectClass=builtinDomain)(objectClass=lostAndFound)(objectClass=msTPM-InformationObjectsContainer)(objectClass=groupPolicyContainer)))";
                return "(|" + deletedContainer + activeContainer + ")";
            }

            string deleted;
            if (property == "user")
            {
                // Computer objects also carry objectClass=user, so they are excluded explicitly
                // from deleted-user matches.
                deleted = "(&(isDeleted=TRUE)(objectClass=" + property.Replace('_', '-') + ")(!(objectClass=computer)))";
            }
            else
            {
                deleted = "(&(isDeleted=TRUE)(objectClass=" + property.Replace('_', '-') + "))";
            }
            var active = $"(&(objectClass={property.Replace('_', '-')})(objectCategory={property.Replace('_', '-')}))";
            return "(|" + deleted + active + ")";
        }

        /// <summary>
        /// Binds directly to the group's DN on the given host, using the same credentials and login
        /// mode fallbacks as GetRootDse. Any failure is logged and reported as not privileged. That
        /// includes a missing objectSid, a null entry from GetRootDse, or a bind error.
        /// </summary>
        private static bool IsPrivilegedGroup(string groupDn, string domain,
            string username = null, string password = null, int userNameMode = 0)
        {
            try
            {
                using var g = GetRootDse(MergeLDAPString(domain, groupDn), username, password, userNameMode);

                var sidBytes = (byte[])g.Properties["objectSid"].Value;
                var groupSid = new SecurityIdentifier(sidBytes, 0);
                // This holds the full SID string, such as "S-1-5-21-…-512", so the EndsWith checks
                // below test its last sub-authority.
                var rid = groupSid.Value;

                // Check well-known privileged RIDs
                if (rid.EndsWith("-512") // Domain Admins
                    || rid.EndsWith("-519") // Enterprise Admins
                    || rid.EndsWith("-544")) // Administrators
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return false;
        }

        /// <summary>
        /// Binds as useDomainUserForAuth when it is given, otherwise as username, but always
        /// searches for the account in username. The result is true only when a group listed
        /// directly in the user's memberOf is privileged. Nested membership is not expanded, and
        /// each group costs its own bind.
        /// </summary>
        public static bool IsUserAdministrator(string domain, 
            string username = null, string password = null, int userNameMode=0, 
            string useDomainUserForAuth =null, ADDomains domainDetails =null, string errorcode=null)
        {
            try
            {
                string userName = username;
                if (useDomainUserForAuth != null)
                    userName = useDomainUserForAuth;

                // A null username returns false even when useDomainUserForAuth is set.
                if(username == null)
                {
                    return false;
                }
                using var root = GetRootDse(MergeLDAPString(domain), userName, password, userNameMode);
                string accountName = username;
                if (userNameMode == (int)LoginType.DomainName)
                {
                    var parts = username.Split('\\');
                    accountName = parts[1];
                }
                using var search = new DirectorySearcher(root)
                {
                    Filter = userNameMode == (int)LoginType.MailAddress
                    ? $"(&(objectClass=user)(userPrincipalName={EscapeLdapFilterValue(accountName)}))"
                    : $"(&(objectClass=user)(sAMAccountName={EscapeLdapFilterValue(accountName)}))"
                };
                search.PropertiesToLoad.Add("distinguishedName");
                search.PropertiesToLoad.Add("memberOf");

                var result = search.FindOne();
                // A user who is not found, or who has no memberOf values, is treated as not an
                // administrator.
                if (result == null) return false;

                var userDn = result.Properties["distinguishedName"][0].ToString();
                if (!result.Properties.Contains("memberOf")) return false;

                // Resolve each group directly reference
                foreach (string grpDn in result.Properties["memberOf"])
                {
                    // Stops at the first privileged group found.
                    if (IsPrivilegedGroup(grpDn, domain, userName, password, userNameMode))
                        return true;
                }
            }
            catch (Exception ex)
            {
                Log.Info($"Error: {ex}");
                // Matches the code anywhere in the full exception text, inner exceptions included.
                // The message is recorded on domainDetails when one is supplied, and the method
                // still returns false.
                if (ex.ToString().Contains("0x8007052E"))
                {
                    if (domainDetails != null)
                    {
                        domainDetails.errorMsg = ex.Message + " Error code : 0x8007052E"; ;
                    }
                    else
                    {
                        errorcode = ex.Message + " Error code : 0x8007052E"; ;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Hex-escapes the five characters that have meaning in an LDAP filter value, for example
        /// "a*(b)" becomes "a\2a\28b\29". All other characters pass through unchanged. Null returns
        /// null, which string interpolation then inserts as empty text.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
            {
                return null;
            }

            var escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(c);
                        break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Derives two slash paths from a DN: the path of the object's parent container and the
        /// path one level above that. For example, "CN=Bob,OU=Sales,OU=East,DC=corp,DC=local" with
        /// "corp.local" returns ["corp.local/East/Sales", "corp.local/East"]. Any exception is
        /// logged and gives null. The non-null result is a two-element string array typed as
        /// object.
        /// </summary>
        public static object PrepereOUwithADSPathHelp(string distinguishedName, string DomainName)
        {

            string parentPath = null;
            string parentOu = null;
            try
            {
                // Splitting on the attribute-type prefixes leaves only the values, each still
                // carrying its trailing comma, for example ["Bob,", "Sales,", "East,", "corp,",
                // "local"].
                string[] parts = distinguishedName.Split(new string[] { "DC=", "CN=", "OU=", "O=", "STREET=", "L=", "ST=", "C=", "UID=",
                                                             "dc=", "cn=", "ou=", "o=", "street=", "l=", "st=", "c=", "uid=" }, StringSplitOptions.RemoveEmptyEntries);

                List<string> ouParts = new List<string>();
                // Starting at 1 drops the object's own RDN value.
                for (int i = 1; i < parts.Length; i++)
                {
                    string part = parts[i].TrimEnd(',');
                    if (!string.IsNullOrEmpty(part))
                    {
                        // Unescapes DN escapes inside a value, for example "Smith\, John" becomes
                        // "Smith, John", after the trailing separator comma has been trimmed.
                        string s = part.Replace("\\,", ",").Replace("\\\\", "\\");
                        // Inserting at the front reverses the order into top-down form, for
                        // example [local, corp, East, Sales].
                        ouParts.Insert(0, s);
                    }
                }

                if (ouParts.Count > 0)
                {
                    // Removes one leading entry per DNS label, so this relies on the DN having as
                    // many DC values as DomainName has labels. If there are fewer, RemoveAt
                    // throws, the exception is logged and the method returns null.
                    var domainParts = DomainName.Split('.');
                    for (int i = 0; i < domainParts.Length; i++)
                    {
                        ouParts.RemoveAt(0);
                    }
                }
                if (ouParts.Count > 0)
                {
                    parentPath = DomainName + "/" + string.Join("/", ouParts);
                    // Dropping the last entry moves up one level for parentOu. When only one
                    // container was left, parentOu falls back to the bare DomainName.
                    ouParts.RemoveAt(ouParts.Count - 1);
                }
                else
                {
                    parentPath = DomainName;
                }

                if (ouParts.Count > 0)
                {
                    parentOu = DomainName + "/" + string.Join("/", ouParts);
                }
                else
                {
                    parentOu = DomainName;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);

            }

            if (parentPath == null)
            {
                return null;
            }
            else
            {
                string[] s = { parentPath, parentOu };
                return s;
            }
        }

        /// <summary>
        /// Joins the value after '=' of every component with dots, whatever its type, so
        /// "DC=corp,DC=local" gives "corp.local" and "OU=x,DC=corp" gives "x.corp". A component
        /// without '=', or an empty string, throws IndexOutOfRangeException to the caller.
        /// </summary>
        public static string GetDomainName(string distinguishedName)
        {
            string domainName = null;
            string[] dnComponents = distinguishedName.Split(',');

            for (int i = 0; i < dnComponents.Length; i++)
            {
                string[] dcComponents = dnComponents[i].Split('=');
                domainName += dcComponents[1];
                if (i != dnComponents.Length - 1)
                {
                    domainName += ".";
                }
            }

            return domainName;
        }

        public static object UpdatOUParentsAndOU()
        {
            return true;
        }
        /// <summary>
        /// Writes the cookie into the domain property named by AttributeName, found by reflection,
        /// then saves and recaches the domain. Convert.ChangeType returns a byte[] unchanged for a
        /// byte[] property, and other property types throw InvalidCastException. An unknown
        /// AttributeName gives a null PropertyInfo. Both failures are only logged, and nothing is
        /// saved.
        /// </summary>
        public static void Updatecookie(byte[] cookie, ADDomains domain, string AttributeName, bool IsCAcookie= false)
        {
         
            using (var session = DBService.GetSession(false))
            {
                try
                {
                    Log.Info("The ActiveDirectory cookie update session is oppened !!!  : " + session.IsOpen.ToString());
                    PropertyInfo prop = domain.GetType().GetProperty(AttributeName);
                    prop.SetValue(domain, Convert.ChangeType(cookie, prop.PropertyType));
                        if(IsCAcookie == false)
                        {
                            domain.skip = 2;
                        }
                    var v = DBService.Update(domain);
                    // The cache is refreshed only after Update succeeds. If Update throws, the
                    // in-memory domain keeps the new cookie but TableCache does not get it.
                    TableCache.Put(domain, true);
                }
                catch(Exception ex)
                {
                    Log.Error("The session is not opened" + ex);
                }

            }
        }
        public static DirectoryEntry GetRootDse(string path, string userName = null, string password = null, int userNameMode = 0)
        {
            try
            {
                //  Attempt with original username
                var entry = userName != null
                    ? new DirectoryEntry(path, userName, password)
                    : new DirectoryEntry(path);

                var v = entry.Guid;
                return entry;
            }
            catch (Exception)
            {
                if (userName != null)
                {
                    // fallback: adjust based on userNameMode
                    var user = userName;
                    if (userNameMode == (int)LoginType.DomainName) // needs to be in domain\user
                    {
                        var parts = user.Split('\\');
                        user = parts[1];
                    }
                    else if (userNameMode == (int)LoginType.MailAddress) // needs to be in user@domain
                    {
                        var parts = user.Split('@');
                        user = parts[0];
                    }

                    var entry = new DirectoryEntry(path, user, password);
                    return entry;
                }

                return null; // still failed
            }
        }

        /// <summary>
        /// Copies attribute values from an LDAP search result onto an entity and returns the
        /// entity, or false when an exception escapes. Values are transformed only for attributes
        /// listed in attributeDetails, and listed attributes with no values are cleared. When
        /// isCookiesFlow is false, the properties tied to attributes absent from the result are
        /// also reset.
        /// </summary>
        public static object updateObjectClassValueDB<T>(SearchResult result, Dictionary<string, Attributes> attributeDetails, T entityone1,
         int domainId, string objectClass, bool isCookiesFlow = true)
        {
            {

                var entityOne = entityone1;

                List<string> CantNull = new List<string> { "logonhours", "memberOf" };

                try
                {
                    // An empty memberof on a tracked attribute still goes through
                    // NullHandlingOject, so the group count, group names and isInAnyGroup get
                    // recomputed instead of kept.
                    if (result.Properties["memberof"].Count == 0 && attributeDetails.ContainsKey("memberof"))
                    {
                        try
                        {
                            NullHandlingOject(nameof(ADUsers.memberOf), entityOne, null, result, domainId);

                        }
                        catch (Exception ex)
                        {
                            Log.Exception(ex);
                        }
                    }
                    foreach (string propName in result.Properties.PropertyNames)
                    {
                        if (!myDictionary.ContainsKey(propName))
                        {
                            // LDAP names use hyphens while attributeDetails keys use underscores,
                            // for example "msDS-SiteName" becomes "msDS_SiteName".
                            var attributeName = propName.Replace('-', '_');

                            if (attributeDetails.ContainsKey(attributeName))
                            {

                                {
                                    var attribute = attributeDetails[attributeName];
                                    if (result.Properties[propName].Count > 0)
                                    {
                                        // Attributes marked "default" that have values are not
                                        // written by this method.
                                        if (attribute.dataTransformationTypeString != "default")
                                            ADObjectTransformer.updateobject(result, entityOne, attribute.attributeName.Replace('_', '-'),
                                                attribute.dataTransformationTypeString, objectClass, domainId);

                                    }
                                    else
                                    {

                                        // Whether a property name from the result matches depends
                                        // on how the entity's property names map to it. A null
                                        // PropertyInfo here throws and the outer catch returns
                                        // false.
                                        PropertyInfo prop = entityOne.GetType().GetProperty(attribute.attributeName.Replace('-', '_'));
                                        if (CantNull.Contains(propName))
                                            NullHandlingOject(propName, entityOne, prop, result, domainId);
                                        else
                                            prop.SetValue(entityOne, null);

                                    }
                                }
                            }

                        }
                    }



                    // Each key is an LDAP attribute that is reset when the result lacks it. A
                    // string value also names a companion property to reset, for example memberOf
                    // with memberOfNames. An enum Type value means that every enum member name is
                    // a property to reset.
                    if (isCookiesFlow == false)
                    {
                        var BackColumns = new Dictionary<string, object>
                        {
                            { "Cn", null },
                            { "DirectReports", "DirectReportsCount" },
                            { "BadPwdCount", null },
                            { "LogonCount", null },
                            { "memberOf", "memberOfNames" },
                            { "msDS-User-Account-Control-Computed", typeof(AdObjectFlagAttributes.msDS_User_Account_Control_Computed) },
                            { "msDS-SiteName",null}


                        };
                        List<string> propertyNames = result.Properties.PropertyNames.Cast<string>().ToList();
                        // Compared case-insensitively, so a key such as "memberOf" matches
                        // "memberof" in the result.
                        List<string> missingProperties = BackColumns
                        .Where(kv => !propertyNames.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))
                        .Select(kv => kv.Key)
                        .ToList();

                        foreach (var i in missingProperties)
                        {
                            if (BackColumns[i] != null)
                            {
                                if (BackColumns[i] is Type enumType && enumType.IsEnum)
                                {
                                    foreach (var value in Enum.GetValues(enumType))
                                    {
                                        var name = value.ToString();
                                        PropertyInfo _prop = entityOne.GetType().GetProperty(name.Replace('-', '_'));
                                        if (_prop != null)
                                        {
                                            propertySetter(_prop);
                                        }
                                    }
                                }
                                else
                                {
                                    PropertyInfo prop = entityOne.GetType().GetProperty(BackColumns[i].ToString().Replace('-', '_'));
                                    if (prop != null) propertySetter(prop);
                                }
                            }

                            PropertyInfo BackLinkset = entityOne.GetType().GetProperty(i.Replace('-', '_'));

                            // When DirectReports is absent, MelteTiaLinks rows that name this
                            // object's GUID as manager are deleted.
                            if (i == "DirectReports")
                            {
                            // objectGuid is stored as a raw 16-byte value, so it is turned into a
                            // Guid directly. If the value is missing, this throws and the method
                            // returns false.
                            Guid id = new Guid((byte[])result.Properties[oguidAttri][0]);
                            var managers = DBService.GetSession(false).CreateCriteria<MelteTiaLinks>()
                                .Add(Restrictions.Eq("managerId", id))
                                .List<MelteTiaLinks>();
                            if (managers.Count != 0)
                            {
                                DBService.DeleteTableData(typeof(MelteTiaLinks), $"manager_id = '{id}' ");
                            }
                            }

                            if (BackLinkset != null)
                                propertySetter(BackLinkset);
                        }
                    }
                    return entityOne;
                }
                catch (Exception ex)
                {

                    Log.Error("The oject class load is return error" + ex);
                    return false;
                }

                // A non-nullable bool property gets false. Every other type gets null, including
                // bool?, because PropertyType is not typeof(bool) for it.
                void propertySetter(dynamic propertyToSet)
                {
                    if (propertyToSet != null)
                    {
                        if (propertyToSet.PropertyType == typeof(bool))
                        {
                            if (Nullable.GetUnderlyingType(propertyToSet.PropertyType) == null)
                                propertyToSet.SetValue(entityOne, false);
                            else
                                propertyToSet.SetValue(entityOne, null);
                        }
                        else
                        {
                            propertyToSet.SetValue(entityOne, null);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Matches the attribute name case-insensitively. Missing logon hours are recorded as
        /// "Logon Any Time". Missing memberOf values are replaced by the count and names from
        /// NonReplicaMemberCount. isInAnyGroup is false only when that count is exactly 0, so a
        /// null result leaves it true. Other names do nothing.
        /// </summary>
        public static void NullHandlingOject<T>(string propertyName, T entityOne, object propForSet, SearchResult result, int domainId)
        {

            switch (propertyName.ToLower())
            {

                case "logonhours":
                    ADObjectTransformer.AdDbUpdate(entityOne, nameof(ADUsers.decodeStrLogonHours), "Logon Any Time");
                    break;
                case "memberof":
                    var memberDetails = ADObjectTransformer.NonReplicaMemberCount(result, propertyName,null,domainId,null);
                    ADObjectTransformer.AdDbUpdate(entityOne, propertyName, memberDetails?.count);
                    ADObjectTransformer.AdDbUpdate(entityOne, propertyName + "Names", memberDetails?.name);
                    ADObjectTransformer.AdDbUpdate(entityOne, nameof(ADUsers.isInAnyGroup), (memberDetails?.count == 0) ? false : true);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Stamps the named DateTime column with local DateTime.Now, then saves and recaches the
        /// domain. Only COMException is caught and turned into false. Other errors, such as an
        /// unknown column name, propagate.
        /// </summary>
        public static bool updateSyncCompletedTime(ADDomains domain, string columnName)
        {

            try
            {
                PropertyInfo prop = domain.GetType().GetProperty(columnName);
                DateTime? completeTime = (prop.PropertyType == typeof(DateTime?)) ? DateTime.Now : DateTime.Now;
                prop.SetValue(domain, completeTime);
                var v = DBService.Update(domain);
                TableCache.Put(domain, true);
                return true;
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                Log.Exception(e, "The set sync done time error ");
                return false;
            }
        }

        public static ADDomains GetDomainDetails(int domainId)
        {
            // Returns a deep copy, so the caller's edits do not reach the cached record unless the
            // caller saves and puts it back.
            return TableCache.Get<ADDomains>(domainId.ToString()).DeepCopy();
        }
        /// <summary>
        /// The string is read-only when returned, so a later AppendChar throws. A null password
        /// throws in the foreach.
        /// </summary>
        public static SecureString PasswordToSecureString(string plainPassword)
        {
            SecureString secureString = new SecureString();

            foreach (char c in plainPassword)
            {
                secureString.AppendChar(c);
            }

            secureString.MakeReadOnly();
            return secureString;
        }

        /// <summary>
        /// Holds one root entry per domain id. The same create-or-revalidate pattern is used by
        /// each of the dictionaries below.
        /// </summary>
        public static ConcurrentDictionary<int, DirectoryEntry> _domainEntry = new ConcurrentDictionary<int, DirectoryEntry>();
       

        public static DirectoryEntry DomainEntry(ADDomains domain)
        {
            int domainKey = domain.id;
            // A missing key creates an entry through rootEntry. An existing key keeps its entry
            // while IsEntryValid succeeds and otherwise gets a new one. The dictionary may run
            // these delegates more than once under contention.
            return _domainEntry.AddOrUpdate(
            domainKey,
            domainId => rootEntry(domain),
            (domainId, entry) => IsEntryValid(entry) ? entry : rootEntry(domain)
        );
        }
        public static ConcurrentDictionary<int, DirectoryEntry> _domainDefaultNameEntry = new ConcurrentDictionary<int, DirectoryEntry>();
        /// <summary>
        /// The key is only domain.id, so while the cached entry stays valid it is returned whatever
        /// DN is passed in. The same holds for the other DN-taking cache methods below.
        /// </summary>
        public static DirectoryEntry DomainDefaultNameEntry(ADDomains domain, string defaultNamingContext)
        {
            int domainKey = domain.id;
            return _domainDefaultNameEntry.AddOrUpdate(
            domainKey,
            domainId => rootEntry(domain, null, defaultNamingContext),
            (domainId, entry) => IsEntryValid(entry) ? entry : rootEntry(domain, null, defaultNamingContext)
        );
        }
        public static ConcurrentDictionary<int, DirectoryEntry> _domainRootDSEntry = new ConcurrentDictionary<int, DirectoryEntry>();

        public static DirectoryEntry DomainRootDseEntry(ADDomains domain, string objectDn)
        {
            int domainKey = domain.id;
            return _domainRootDSEntry.AddOrUpdate(
            domainKey,
            domainId => rootEntry(domain, null, objectDn),
            (domainId, entry) => IsEntryValid(entry) ? entry : rootEntry(domain, null, objectDn)
        );
        }

        public static ConcurrentDictionary<int, DirectoryEntry> _partitonEntry = new ConcurrentDictionary<int, DirectoryEntry>();
        public static DirectoryEntry PartitionEntry(ADDomains domain, string objectDn)
        {
            int domainKey = domain.id;    
            return _partitonEntry.AddOrUpdate(
            domainKey,
            domainId => rootEntry(domain, null, objectDn),
            (domainId, entry) => IsEntryValid(entry) ? entry : rootEntry(domain, null, objectDn)
        );

        }


        public static ConcurrentDictionary<int, DirectoryEntry> _schemaNamingContextEntry = new ConcurrentDictionary<int, DirectoryEntry>();
        public static DirectoryEntry SchemaNamingContextEntry(ADDomains domain, string objectDn)
        {
            int domainKey = domain.id;

            return _schemaNamingContextEntry.AddOrUpdate(
            domainKey,
            domainId => rootEntry(domain, null,objectDn),   
            (domainId, entry) => IsEntryValid(entry) ? entry : rootEntry(domain, null, objectDn)
        );

        }

        public static ConcurrentDictionary<int, DirectoryEntry> _namingContexEntry = new ConcurrentDictionary<int, DirectoryEntry>();
        public static DirectoryEntry NameingContextEntry(ADDomains domain, string objectDn)
        {
            int domainKey = domain.id;

            return _namingContexEntry.AddOrUpdate(
            domainKey,
            domainId => rootEntry(domain, null, objectDn),
            (domainId, entry) => IsEntryValid(entry) ? entry : rootEntry(domain, null, objectDn)
        );
        }
        public static ConcurrentDictionary<int, DirectoryEntry> _policyContainerEntry = new ConcurrentDictionary<int, DirectoryEntry>();
        public static DirectoryEntry PolicyContainerEntry(ADDomains domain, string objectDn)
        {
            int domainKey = domain.id;

            return _policyContainerEntry.AddOrUpdate(
            domainKey,
            domainId => rootEntry(domain, null, objectDn),
            (domainId, entry) => IsEntryValid(entry) ? entry : rootEntry(domain, null, objectDn)
        );
        }
        /// <summary>
        /// Reading Guid forces a bind, or a refresh of the cached object, so a broken connection
        /// shows up here. Any exception, including a null entry, counts as invalid.
        /// </summary>
        public static bool IsEntryValid(DirectoryEntry entry)
        {
            try
            {
                string guid = entry.Guid.ToString(); // quick operation to validate validity
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Clears all seven DirectoryEntry caches for one domain. The PrincipalContext,
        /// DomainController and SID caches are cleared by their own methods.
        /// </summary>
        public static void EntryDisposeAfterSync(int domainId)
        {
            DisposeEntry(_domainEntry, domainId);
            DisposeEntry(_domainDefaultNameEntry, domainId);
            DisposeEntry(_domainRootDSEntry, domainId);
            DisposeEntry(_partitonEntry, domainId);
            DisposeEntry(_schemaNamingContextEntry, domainId);
            DisposeEntry(_namingContexEntry, domainId);
            DisposeEntry(_policyContainerEntry, domainId);
        }

        public static void DisposeEntry(ConcurrentDictionary<int, DirectoryEntry> entry, int domainId)
        {
            // The entry is removed before it is disposed, so no other caller can get it from the
            // dictionary afterwards. Dispose errors are only logged.
            if (entry.TryRemove(domainId, out DirectoryEntry dirEntry))
            {
                try { dirEntry.Dispose(); } catch (Exception ex) {
                    Log.Info("DirectoryEntry Disopose Error : " + ex.Message);   
                }
            }
        }

        public static ConcurrentDictionary<int, PrincipalContext> _cacheForContext = new ConcurrentDictionary<int, PrincipalContext>();
        /// <summary>
        /// Contexts are cached per domain id with no validity check, and a cached context is
        /// returned until RemoveContext is called. When two threads race, both construct a context
        /// but GetOrAdd returns the same stored one to both.
        /// </summary>
        public static PrincipalContext GetContextForLockOutCheck(int domainId, string domainName, string username, string password)
        {
            if (_cacheForContext.TryGetValue(domainId, out var context))
                return context;

            var newContext = new PrincipalContext(ContextType.Domain, domainName, username, password);
            var contextValue = _cacheForContext.GetOrAdd(domainId, newContext);
            return contextValue;
        }

        public static void RemoveContext(int domainId)
        {
            if (_cacheForContext.TryRemove(domainId, out var context))
            {
                context.Dispose();
            }
        }
        public static ConcurrentDictionary<int, DomainController> _cacheForDomainController = new ConcurrentDictionary<int, DomainController>();
        /// <summary>
        /// A failed resolution returns null and is not cached, so the next call tries again.
        /// </summary>
        public static DomainController GetDomainController(int domainId, ADDomains domain)
        {
            if (_cacheForDomainController.TryGetValue(domainId, out var controller))
                return controller;

            var ResolvedController = ResolveDomainController(domain);
            return (ResolvedController == null) ? null : _cacheForDomainController.GetOrAdd(domainId, ResolvedController);
        }

        public static void RemoveDomainController(int domainId)
        {
            if(_cacheForDomainController.TryRemove(domainId, out var controller))
            {
                controller.Dispose();
            }
        }
        /// <summary>
        /// Binds to the specific server in dcName with the stored credentials. Any failure gives
        /// null.
        /// </summary>
        public static DomainController ResolveDomainController(ADDomains domain)
        {
            try
            {

                var ctx = new DirectoryContext(
                    DirectoryContextType.DirectoryServer,
                    domain.dcName,
                    domain.UserName,
                    Zalmevan.ProductCore.Essentials.Security.SecurityHelper.Decrypt(domain.PassWord)
                    );
                return DomainController.GetDomainController(ctx);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps each domain id to a cache of SID string to resolved name. The cache grows until
        /// ResolvedSidClearCache drops that domain's map.
        /// </summary>
        public static ConcurrentDictionary<int, ConcurrentDictionary<string, string>> resolvedSid = new ConcurrentDictionary<int, ConcurrentDictionary<string, string>>();

        public static string ResolveSidToName(string sid, int domainId)
        {
            try
            {

                var domainResolvedSid = resolvedSid.GetOrAdd(domainId, _ => new ConcurrentDictionary<string, string>());

                // Whatever the transformer returns is cached for that SID. If it throws, nothing
                // is added, the SID itself is returned, and a later call tries again.
                var cachedValue = domainResolvedSid.GetOrAdd(
                    sid,
                    key => ActiveDirectoryAuditValueTransformer.SIDTransformerHelper(key, null)
                );
                return cachedValue;
            }
            catch (Exception ex)
            {
                Log.Info(ex.Message);
                return sid;
            }
        }

        public static void ResolvedSidClearCache(int domainId)
        {
            try { resolvedSid.TryRemove(domainId, out var dict); }
            catch (Exception ex) { Log.Info(ex.Message); }
        }
        /// <summary>
        /// Builds a comma-separated list. It starts with the domain's DistinguishedName value, then
        /// adds the dotted form of RootDomainNamingContext when that differs, then adds every
        /// uPNSuffixes value on the Partitions container. For example, "DC=corp,DC=local" is added
        /// as "corp.local". Any failure returns an empty string.
        /// </summary>
        public static string GetUpnSuffixes(ADDomains session)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(session.DistinguishedName + ",");

                string upnNC = GetDomainName(session.RootDomainNamingContext);
                if (session.DistinguishedName != upnNC)
                {
                    sb.Append(upnNC + ",");
                }
                using (DirectoryEntry entry = rootEntry(session, null, "CN=Partitions," + session.ConfigurationNamingContext))
                {
                    if (entry.Properties.Contains("uPNSuffixes"))
                    {
                        foreach (var item in entry.Properties["uPNSuffixes"])
                        {
                            sb.Append(item + ",");
                        }
                    }
                }
                return sb.ToString().TrimEnd(',');
            }
            catch (Exception ex)
            {
                Log.Info(ex.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// For example, two GUIDs give "(|(objectGUID=\..)(objectGUID=\..))". An empty sequence
        /// gives "(|)".
        /// </summary>
        public static string BuildGuidOrFilter(IEnumerable<Guid> guids)
        {
            var sb = new StringBuilder();
            sb.Append("(|");

            foreach (var guid in guids)
            {
                sb.Append("(objectGUID=").Append(GuidToLdapHex(guid)).Append(")");
            }

            sb.Append(")");
            return sb.ToString();
        }

        /// <summary>
        /// The 16 bytes become 48 characters, a backslash plus two hex digits each, so the binary
        /// objectGUID can be matched directly in a filter.
        /// </summary>
        public static string GuidToLdapHex(Guid guid)
        {
            // Get the GUID as a byte[] (16 bytes in little-endian)
            byte[] guidBytes = guid.ToByteArray();

            // Convert each byte to "\XX" hex format
            StringBuilder ldapGuid = new StringBuilder();
            foreach (byte b in guidBytes)
            {
                ldapGuid.Append('\\');
                ldapGuid.Append(b.ToString("X2")); // Uppercase hex
            }
            return ldapGuid.ToString();
        }

        
       /// <summary>
       /// Finds the domain's crossRef object one level under the Partitions container and stores
       /// its upper-cased nETBIOSName on the domain record. It uses the object returned by
       /// TableCache.Get without a DeepCopy. Nothing is saved when no name is found, and errors are
       /// only logged.
       /// </summary>
       public static void GetNetBiosNameFromDnsDomain(int domainId)
        {
            try
            {
                var session = TableCache.Get<ADDomains>(domainId.ToString());
                string netBios = "";
                using (DirectoryEntry entry = rootEntry(session, null, "CN=Partitions," + session.ConfigurationNamingContext))
                {
                    using (DirectorySearcher search = new DirectorySearcher(entry))
                    {
                        // Matches the crossRef whose dnsRoot equals DomainName and whose
                        // systemFlags has bit 2 set, tested with the bitwise-AND matching rule.
                        search.Filter = "(&(objectClass=crossRef)(dnsRoot="
                                        + session.DomainName
                                        + ")(systemFlags:1.2.840.113556.1.4.803:=2))";
                        search.PropertiesToLoad.Add("nETBIOSName");
                        search.PropertiesToLoad.Add("dnsRoot");
                        search.SearchScope = SearchScope.OneLevel;
                        search.PropertiesToLoad.Add("nETBIOSName");
                        var result = search.FindOne();
                        if (result != null)
                        {
                            if (result.Properties.Contains("nETBIOSName")) netBios = result.Properties["nETBIOSName"][0].ToString().ToUpperInvariant();
                        }
                    }
                }
                if (!string.IsNullOrEmpty(netBios))
                {
                    session.nETBIOSName = netBios;
                    DBService.Update(session);
                    TableCache.Put(session, true);
                }
            }
            catch (Exception ex)
            {
                Log.Info(ex.ToString());
            }

        }
    }
}
