/*
 * Keeps a database table of Active Directory group-membership links, one row per group and member
 * pair, keyed by domain id, group GUID and member GUID, and mapped with NHibernate.
 * UpdateGroupLinks walks a batch of group search results. For each group it clears the stored
 * links, collects member distinguished names through a PrincipalContext or a DirectorySearcher
 * fallback plus the result's own member attribute, and calls getmember for each name. getmember
 * writes the group's member count, works out which cached domain holds the member, loads the
 * member with a DirectorySearcher and hands it to updateMembers. updateMembers inserts or
 * refreshes the link row, copies the configured attributes and flags users who belong to the
 * listed admin groups. After all members are processed, UpdateGroupLinks re-reads the links to
 * mark groups whose members are only users or only devices.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.DirectoryServices;
using NHibernate;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ActiveDirectory.AD.Operations.Sync;
using Zalmevan.Common.Extensions;
using System.Linq;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using System.DirectoryServices.AccountManagement;
using Zalmevan.ActiveDirectory.Operations.Statistics;
using Zalmevan.ActiveDirectory.Helpers.Enums;
using Zalmevan.ProductCore.Essentials.Security;
namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    /// <summary>
    /// Persistent link row. sourceid and sourcename describe the group, targetid and targetname
    /// describe one member, and the rest are copies of that member's attributes plus the group's
    /// member count and mail.
    /// </summary>
    public class ADLinks : ADDirectoryObject
    {
        private static TaskInfo syncInfo;
        /// <summary>
        /// Holds the ADDomains id. Together with sourceid and targetid it forms the composite key
        /// declared in the mapping, and every lookup in this class filters on these columns.
        /// </summary>
        public virtual int domain { get; set; }
        /// <summary>
        /// GUID of the group, taken from the group search result's objectGUID bytes in
        /// UpdateGroupLinks.
        /// </summary>
        public virtual Guid sourceid { get; set; }
        /// <summary>
        /// GUID of the member, taken from the objectGUID of the member found by getmember.
        /// </summary>
        public virtual Guid targetid { get; set; }
        /// <summary>
        /// Filled in updateMembers from the group's samaccountname with double quotes removed. The
        /// admin checks compare against this value.
        /// </summary>
        public virtual string sourcename { get; set; }
        public virtual string targetname { get; set; }

        /// <summary>
        /// Member attributes in this block are set in updateMembers, either through
        /// ADObjectTransformer or by reflection when the directory returns no value for a
        /// configured attribute.
        /// </summary>
        public virtual Byte[] ThumbnailPhoto { get; set; }
        public virtual string Company { get; set; }
        public virtual string Title { get; set; }
        public virtual string Mail { get; set; }
        public virtual string Department { get; set; }
        public virtual string l { get; set; }
        public virtual string Description { get; set; }
        public virtual string ObjectClass { get; set; }
        /// <summary>
        /// Compared with AttributesOfType values when UpdateGroupLinks counts member kinds, and
        /// with 1 in updateMembers before admin roles are assigned.
        /// </summary>
        public virtual int MemberType { get; set; }
        /// <summary>
        /// Total member count of the source group at the time the row was written. It is the same
        /// number getmember stores on the group.
        /// </summary>
        public virtual int groupMembers { get; set; }
        public virtual string groupMail { get; set; }

        /// <summary>
        /// NHibernate needs a parameterless constructor to materialize rows.
        /// </summary>
        public ADLinks() { }

        /// <summary>
        /// Mapping by code for ADLinks. The table name comes from GetTableName, and the row has no
        /// surrogate key.
        /// </summary>
        public class ADGrouplinkMapping : ClassMapping<ADLinks>
        {
            private string tableName;
            public ADGrouplinkMapping()
            {
                tableName = GetTableName(typeof(ADLinks));
                Table(tableName);
                // The composite id means a link is unique per domain, group and member.
                // updateMembers depends on this when it inserts a row only after a lookup on all
                // three columns finds none.
                ComposedId(map =>
                {
                    map.Property(p => p.domain);
                    map.Property(p => p.sourceid);
                    map.Property(p => p.targetid);
                });
                Property(p => p.sourcename);
                Property(p => p.targetname);
                Property(p => p.ThumbnailPhoto);
                Property(p => p.Company);
                Property(p => p.Title);
                Property(p => p.Mail);
                Property(p => p.Department);
                Property(p => p.l);
                // Description is mapped as a CLOB, so long text is not limited to the default
                // string column length.
                Property(p => p.Description, map => map.Type(NHibernateUtil.StringClob));
                Property(p => p.ObjectClass);
                Property(p => p.MemberType);
                Property(p => p.groupMembers);
                Property(p => p.groupMail);
            }
        }

        /// <summary>
        /// Result of RestoredObject. isRestored tells whether the group was re-read from the
        /// directory, and searchResult holds that fresh result, which can still be null.
        /// </summary>
        public struct IsRestoredObject
        {
            public bool isRestored;
            public SearchResult searchResult;

            public IsRestoredObject()
            {
                isRestored = false;
                searchResult = null;
            }
        }
 
        /// <summary>
        /// Looks up a built-in group name case-insensitively and returns its ADAdminRoles value,
        /// widened to long so callers can OR it into a role mask. For example, "domain admins"
        /// matches the "Domain Admins" entry. The dictionary is rebuilt on every call.
        /// </summary>
        public static long ParseAdminRole(string adminRole) {
            var ADNames = new Dictionary<string, ADAdminRoles>(StringComparer.OrdinalIgnoreCase) { 
                { "Access Control Assistance Operators", ADAdminRoles.AccessControlAssistanceOperators },
                { "Account Operators", ADAdminRoles.AccountOperators },
                { "Backup Operators", ADAdminRoles.BackupOperators },
                { "Cert Publishers", ADAdminRoles.CertPublishers },
                { "Certificate Service DCOM Access", ADAdminRoles.CertificateServiceDCOMAccess },
                { "Cryptographic Operators", ADAdminRoles.CryptographicOperators },
                { "DHCP Administrators", ADAdminRoles.DHCPAdministrators },
                { "DnsAdmins", ADAdminRoles.DnsAdmins },
                { "Event Log Readers", ADAdminRoles.EventLogReaders },
                { "Group Policy Creator Owners", ADAdminRoles.GroupPolicyCreatorOwners },
                { "Hyper-V Administrators", ADAdminRoles.HyperVAdministrators },
                { "Incoming Forest Trust Builders", ADAdminRoles.IncomingForestTrustBuilders },
                { "Network Configuration Operators", ADAdminRoles.NetworkConfigurationOperators },
                { "Performance Log Users", ADAdminRoles.PerformanceLogUsers },
                { "Performance Monitor Users", ADAdminRoles.PerformanceMonitorUsers },
                { "Print Operators", ADAdminRoles.PrintOperators },
                { "Server Operators", ADAdminRoles.ServerOperators },
                { "Administrators", ADAdminRoles.Administrators },
                { "Schema Admins", ADAdminRoles.SchemaAdmins },
                { "Storage Replica Administrators", ADAdminRoles.StorageReplicaAdministrators },
                { "Enterprise Admins", ADAdminRoles.EnterpriseAdmins },
                { "Key Admins", ADAdminRoles.KeyAdmins },
                { "Enterprise Key Admins", ADAdminRoles.EnterpriseKeyAdmins },
                { "Domain Admins", ADAdminRoles.DomainAdmins },
                { "ADSyncAdmins", ADAdminRoles.ADSyncAdmins }
            };

            // A null adminRole would make TryGetValue throw. The only caller in this class checks
            // sourcename for null first.
            if (ADNames.TryGetValue(adminRole, out ADAdminRoles roleValue)) {
                return (int)roleValue; 
            }
            else {
                // An unknown name is logged and yields 0, so OR-ing the result into a mask leaves
                // the mask unchanged.
                Log.Error($"Role '{adminRole}' is not implemented.");
                return 0;
            }
        }
        /// <summary>
        /// Same names as the ParseAdminRole dictionary, also compared case-insensitively.
        /// updateMembers marks a user as an admin only when the source group name is in this set,
        /// so the two lists must be kept in step.
        /// </summary>
        public static HashSet<string> adminNames = new HashSet<string>(new HashSet<string>  
        {  
            "Access Control Assistance Operators", 
            "Account Operators",  
            "Backup Operators",  
            "Cert Publishers", 
            "Certificate Service DCOM Access",  
            "Cryptographic Operators",  
            "DHCP Administrators",  
            "DnsAdmins",  
            "Event Log Readers",  
            "Group Policy Creator Owners",  
            "Hyper-V Administrators",  
            "Incoming Forest Trust Builders",  
            "Network Configuration Operators",  
            "Performance Log Users",  
            "Performance Monitor Users",  
            "Print Operators",  
            "Server Operators",  
            "Administrators",  
            "Schema Admins",  
            "Storage Replica Administrators",  
            "Enterprise Admins",  
            "Key Admins",  
            "Enterprise Key Admins",  
            "Domain Admins",  
            "ADSyncAdmins",  
        }, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rebuilds links for each group in results. resultWithoutDeleted is the live set, matched
        /// by objectGUID bytes. id is the ADDomains id. stringDictionary gets an empty entry for
        /// groups with no members. _ADCollectionProgress is failed when domain information cannot
        /// be retrieved.
        /// </summary>
        public static void UpdateGroupLinks(List<SearchResult> results, List<SearchResult> resultWithoutDeleted, int id, Dictionary<Guid, Dictionary<Guid, string>> stringDictionary, ADCollectionProgress _ADCollectionProgress)
        {

                // This lookup runs before either try block, so an exception raised here is not
                // caught in this method.
                var domain = TableCache.Get<ADDomains>(id.ToString()).DeepCopy();
            // The outer catch only logs. The inner catch also recognises the domain-lookup error
            // and reports it as a sync failure.
            try
            {
            try
            {
                foreach (SearchResult result in results)
                {

                        SearchResult groupResult = result;
                        // For a group that is not marked deleted, RestoredObject re-reads it from
                        // the directory. The fresh result replaces the batch entry only when one
                        // was found.
                        var isRestoreObject = RestoredObject(groupResult, domain);
                        if (isRestoreObject.isRestored && isRestoreObject.searchResult != null)
                            groupResult = isRestoreObject.searchResult;


                        string groupMail = null;
                    List<string> members = new List<string>();
                        Guid groupGuid = new Guid((byte[])groupResult.Properties["objectGUID"][0]);
                        // The group counts as live when the live list holds an entry with the same
                        // objectGUID bytes. new Guid(bytes).ToByteArray() gives back the original
                        // byte order, so a raw byte comparison works.
                        List<SearchResult> resultWithoutDeletedtemp = resultWithoutDeleted.Cast<SearchResult>().ToList();
                        var groupGuidBytes = groupGuid.ToByteArray();
                        var deletedGroup = resultWithoutDeletedtemp.FirstOrDefault(sr =>
                        {
                            byte[] foundGuidBytes = (byte[])sr.Properties["objectGUID"][0];
                            return groupGuidBytes.SequenceEqual(foundGuidBytes);
                        });

                        // Existing links for the group are deleted and its Member count set to 0
                        // before members are collected again, so members that have since left do
                        // not survive the rebuild.
                        var linkes = DBService.GetSession().CreateCriteria<ADLinks>().Add(Restrictions.And(Restrictions.Eq("sourceid", groupGuid), Restrictions.Eq("domain", domain.id))).List<ADLinks>();
                        if (linkes.Count != 0)
                        {
                            DBService.DeleteTableData(typeof(ADLinks), $"sourceid = '{groupGuid}' ");
                            var group = DBService.GetSession().CreateCriteria<ADGroups>().Add(Restrictions.And(Restrictions.Eq(ADCommonFunctions.TenantID, domain.id), Restrictions.Eq(ADCommonFunctions.oguidAttri, groupGuid))).List<ADGroups>();
                            var sourceGroup12 = group.FirstOrDefault();
                            sourceGroup12.Member = 0;
                            DBService.Update(sourceGroup12);
                        }

                        // A non-null deletedGroup is the matching entry from the live list. Only
                        // groups found there get their members read again.
                        if (deletedGroup != null)
                        {
                            try
                            {
                                // Binds with the stored user name and decrypted password when a
                                // user name is set, otherwise with the identity of the running
                                // process.
                                using (var PrincipalContext = domain.UserName != null ? new PrincipalContext(ContextType.Domain, domain.DomainName, domain.UserName, SecurityHelper.Decrypt(domain.PassWord)) : new PrincipalContext(ContextType.Domain, domain.DomainName))
                                {
                                    try
                                    {
                                    if (PrincipalContext.ConnectedServer != null)
                                    {
                                            byte[] groupGuidBytes1 = (byte[])deletedGroup.Properties["objectGuid"][0]; // Get the objectGUID
                                            Guid groupGuid1 = new Guid(groupGuidBytes1); // Convert byte array to Guid

                                            // Looks the group up again through the
                                            // account-management API by its GUID string.
                                            GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(PrincipalContext, IdentityType.Guid, groupGuid1.ToString()); //Get an group through is GUID

                                            if (groupPrincipal != null)
                                            {

                                                try
                                                {
                                                    // GetMembers is called once to count and again to
                                                    // enumerate, so the directory is queried twice for a
                                                    // non-empty group.
                                                    if (groupPrincipal.GetMembers().Count() > 0)
                                                    {
                                                        var memberEnumerator = groupPrincipal.GetMembers().GetEnumerator();
                                                        while (memberEnumerator.MoveNext())
                                                        {
                                                            try
                                                            {
                                                                Principal user = memberEnumerator.Current;
                                                                if (user.DistinguishedName != null && !members.Contains(user.DisplayName))
                                                                    members.Add(user.DistinguishedName);
                                                            }
                                                            catch
                                                            {
                                                                // If reading a member throws, the catch moves the
                                                                // enumerator one step further and reads the next
                                                                // member instead.
                                                                memberEnumerator.MoveNext();
                                                                Principal user = memberEnumerator.Current;
                                                                if (user.DistinguishedName != null && !members.Contains(user.DisplayName))
                                                                    members.Add(user.DistinguishedName);
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        try
                                                        {
                                                            // An empty group gets an empty inner dictionary.
                                                            // Dictionary.Add throws if the GUID is already a
                                                            // key, and that case is only logged.
                                                            stringDictionary.Add(groupGuid, new System.Collections.Generic.Dictionary<Guid, string>());
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            Log.Error("Error in fetch groupnest : " + ex);
                                                        }
                                                    }
                                                }
                                                catch
                                                {
                                                    // When the account-management calls throw, the group
                                                    // is found by SamAccountName with a plain LDAP
                                                    // search, and its raw member attribute values are
                                                    // collected.
                                                    using (DirectoryEntry directoryEntry = ADCommonFunctions.rootEntry(domain, null, null))
                                                    {
                                                        DirectorySearcher directorySearcher = new DirectorySearcher(directoryEntry);
                                                        directorySearcher.Filter = "(&(objectClass=group)(SamAccountName=" + EscapeLdapFilterValue(deletedGroup.Properties["SamAccountName"][0].ToString()) + "))";
                                                        using (directorySearcher)
                                                        {
                                                            var tempSearcher = directorySearcher.FindOne();
                                                            if (tempSearcher != null)
                                                            {

                                                                using (var tempGroupEntry = tempSearcher.GetDirectoryEntry())
                                                                {
                                                                    foreach (var propVal in tempGroupEntry.Properties["member"])
                                                                    {
                                                                        members.Add(propVal.ToString());

                                                                    }
                                                                }
                                                            }
                                                        }


                                                    }


                                                }

                                            }
                                    }
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Exception(ex);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Same search fallback when creating the PrincipalContext, or
                                // anything else in the block, throws.
                                Log.Info(ex.ToString());
                                using (DirectoryEntry directoryEntry = ADCommonFunctions.rootEntry(domain, null, null))
                                {
                                    DirectorySearcher directorySearcher = new DirectorySearcher(directoryEntry);
                                    directorySearcher.Filter = "(&(objectClass=group)(SamAccountName=" + EscapeLdapFilterValue(deletedGroup.Properties["SamAccountName"][0].ToString()) + "))";
                                    using (directorySearcher)
                                    {
                                        var tempSearcher = directorySearcher.FindOne();
                                        if (tempSearcher != null)
                                        {
                                            using (var tempGroupEntry = tempSearcher.GetDirectoryEntry())
                                            {
                                                foreach (var propVal in tempGroupEntry.Properties["member"])
                                                {
                                                    members.Add(propVal.ToString());

                                                }
                                            }
                                        }
                                    }


                                }

                            }

                            // Adds the member values carried by the live search result itself,
                            // skipping names already collected, so each distinguished name is
                            // processed once.
                            for (int i = 0; i < deletedGroup.Properties["member"].Count; i++)
                            {
                                if (!members.Contains(deletedGroup.Properties["member"][i].ToString()))
                                    members.Add(deletedGroup.Properties["member"][i].ToString());
                            }

                            // Only the first mail value is kept. A group without mail passes null
                            // on to the link rows.
                            if (deletedGroup.Properties["mail"].Count > 0)
                                groupMail = deletedGroup.Properties["mail"][0].ToString();

                            if (members.Count > 0)
                            {

                                // Every collected name is passed with the full member count.
                                // getmember writes that count to the group on each call, so it
                                // ends at members.Count.
                                foreach (string nestedGroup in members)
                                {

                                    getmember(nestedGroup, id, groupGuid, deletedGroup.Properties["samaccountname"][0].ToString(), stringDictionary, members.Count, groupMail, _ADCollectionProgress);
                                }

                                try
                                {
                                    // Records a change-track entry for the group, keyed by
                                    // TenantId and ObjectGuid, with the new member count. A
                                    // failure here is logged and does not stop the group.
                                    var pValue = new Dictionary<string, object>
                                    {
                                        { "TenantId", id },
                                        { "ObjectGuid", groupGuid }
                                    };
                                    var change = new Dictionary<string, object>
                                    {
                                        { "Member", members.Count }
                                    };
                                    Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History.ChangeTrackPuRule.AddToChangeTrack(AuditDataModule.AD, typeof(ADGroups), pValue, change);
                                }
                                catch (Exception ex)
                                {
                                    Zalmevan.Common.Utils.Log.Exception(ex);
                                }

                            }
                            else
                            {
                                // No members were found, so the links are cleared again and the
                                // group's Member count is reset to 0.
                                DBService.DeleteTableData(typeof(ADLinks), $"sourceid = '{groupGuid}' ");
                                var group = DBService.GetSession().CreateCriteria<ADGroups>().Add(Restrictions.And(Restrictions.Eq(Zalmevan.ActiveDirectory.Constants.ADCommonFunctions.TenantID, domain.id), Restrictions.Eq(Zalmevan.ActiveDirectory.Constants.ADCommonFunctions.oguidAttri, groupGuid))).List<ADGroups>();
                                var sourceGroup = group.FirstOrDefault();
                                sourceGroup.Member = 0;
                                DBService.Update(sourceGroup);
                            }
                        }
                        else
                        {
                            // A group missing from the live list loses its links and gets a Member
                            // count of 0.
                            DBService.DeleteTableData(typeof(ADLinks), $"sourceid = '{groupGuid}' ");
                            var group = DBService.GetSession().CreateCriteria<ADGroups>().Add(Restrictions.And(Restrictions.Eq(Zalmevan.ActiveDirectory.Constants.ADCommonFunctions.TenantID, domain.id), Restrictions.Eq(Zalmevan.ActiveDirectory.Constants.ADCommonFunctions.oguidAttri, groupGuid))).List<ADGroups>();
                            var sourceGroup = group.FirstOrDefault();
                            sourceGroup.Member = 0;
                            DBService.Update(sourceGroup);
                        }
                        // Re-reads the rebuilt links to classify the group by member kind. A group
                        // with no links left is not updated here.
                        linkes = DBService.GetSession().CreateCriteria<ADLinks>().Add(Restrictions.And(Restrictions.Eq("sourceid", groupGuid), Restrictions.Eq("domain", domain.id))).List<ADLinks>();
                        if (linkes.Count != 0)
                        {
                            int userCount = 0;
                            int groupCount = 0;
                            int contactCount = 0;
                            int devicecount = 0;
                            var groups1 = DBService.GetSession().CreateCriteria<ADGroups>().Add(Restrictions.And(Restrictions.Eq(Zalmevan.ActiveDirectory.Constants.ADCommonFunctions.TenantID, domain.id), Restrictions.Eq(Zalmevan.ActiveDirectory.Constants.ADCommonFunctions.oguidAttri, groupGuid))).List<ADGroups>();
                            var grp1 = groups1.FirstOrDefault();

                            foreach (var link in linkes)
                            {
                                if (link.MemberType == (int)AttributesOfType.Users)
                                    userCount++;
                                else if(link.MemberType == (int)AttributesOfType.Groups)
                                    groupCount++;
                                else if (link.MemberType == (int)AttributesOfType.Contacts)
                                    contactCount++;
                                else if(link.MemberType == (int)AttributesOfType.Computers)
                                    devicecount++;
                            }
                            // Example: 5 user links and nothing else sets userOnlyGroupMember. 3
                            // users plus 1 group sets neither flag, and neither flag is cleared in
                            // this method.
                            if (userCount != 0 && groupCount == 0 && contactCount == 0 && devicecount == 0)
                            {
                                grp1.userOnlyGroupMember = true;
                            }
                            else if (userCount == 0 && groupCount == 0 && contactCount == 0 && devicecount != 0)
                            {
                                grp1.deviceOnlyGroupMember = true;
                            }
                            DBService.Update(grp1);
                        }
                        
                }
            }

            catch (Exception ex)
            {
                // Matches the exact message text of the domain-information error 1355 and fails
                // the sync task with a DNS hint. The domain name is shown as the IP in that hint.
                if (ex.Message == "Information about the domain could not be retrieved (1355).")
                {
                    var ipaddress = domain.DomainName;
                    _ADCollectionProgress.adSyncInfo.Finish(new TaskResult(false, "Set DNS Server Address for IP : " + ipaddress));
                    _ADCollectionProgress.Failure("Set DNS Server Address for IP : " + ipaddress);
                    ActiveDirectorySync.errorMsgCollection("Set DNS Server Address for IP : " + ipaddress);
                }
                else
                    Log.Exception(ex);
            }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        /// <summary>
        /// Handles one member distinguished name for the group sourceguid. It stores memberCount on
        /// the group, finds the member in the right domain and passes the result to updateMembers.
        /// </summary>
        public static void getmember(string dnName, int domainid, Guid sourceguid, string groupname, Dictionary<Guid, Dictionary<Guid, string>> stringDictionary,int memberCount, string grpMail, ADCollectionProgress _ADCollectionProgress)
        {
            var domain = TableCache.Get<ADDomains>(domainid.ToString()).DeepCopy();
            try
            {
                var group = DBService.GetSession().CreateCriteria<ADGroups>().Add(Restrictions.And(Restrictions.Eq(Zalmevan.ActiveDirectory.Constants.ADCommonFunctions.TenantID, domainid), Restrictions.Eq(ADCommonFunctions.oguidAttri, sourceguid))).List<ADGroups>();
                var sourceGroup = group.FirstOrDefault();
                // A null group lookup would throw here, and the outer catch below would log it.
                sourceGroup.Member = memberCount;

                DBService.Update(sourceGroup);

                // Attribute configuration for ADLinks, with keys lowercased. updateMembers matches
                // these keys against the property names returned by the search.
                var attributeDetails = AttributesCache.GetAttributesesByNameMap("Zalmevan.ActiveDirectory.AD.PersistentObject.ADLinks").ToDictionary(pair => pair.Key.ToLower(), pair => pair.Value);

                // Extract the domain name from the distinguishedName
                string memberDomainName = getDomainName(dnName);

                // Retrieve the appropriate domain from the cache based on the extracted domain name
                var domainsList = TableCache.GetAll<ADDomains>();
                // getDomainName gives a dotted name, for example "a.b" for "...,DC=a,DC=b", which
                // is compared with each cached domain's DistinguishedName. Without a match the
                // group's own domain is searched.
                var memberDomain = domainsList.FirstOrDefault(domain => domain.DistinguishedName == memberDomainName);

                // If memberDomain is not found, fall back to the current domain
                var retrievedDomain = memberDomain ?? domain;


                using (DirectoryEntry directoryEntry = ADCommonFunctions.rootEntry(retrievedDomain, null, null))
                {
                    if (directoryEntry != null)
                    {
                        using (DirectorySearcher directorySearcher = new DirectorySearcher(directoryEntry))
                        {
                            // Double quotes are stripped before escaping, and the whole
                            // distinguished name is matched exactly.
                            directorySearcher.Filter = "(DistinguishedName=" + EscapeLdapFilterValue(dnName.Replace("\"", "")) + ")";

                            directorySearcher.PropertiesToLoad.Add("name");
                            directorySearcher.PropertiesToLoad.Add("objectGUID");
                            // Underscores in configured keys become hyphens before being
                            // requested, so a key "a_b" asks the directory for "a-b".
                            directorySearcher.PropertiesToLoad.AddRange(attributeDetails.Keys.Select(key => key.Contains('_') ? key.Replace('_', '-') : key).ToArray());
                            var result3 = directorySearcher.FindOne();
                            try
                            {
                                if (result3 != null)
                                {
                                    // Errors while updating the link are logged with a
                                    // "directorylink" prefix and do not reach the outer catch.
                                    updateMembers(result3, sourceguid, domainid, groupname, memberCount, grpMail, stringDictionary, attributeDetails);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Error("directorylink : " + ex);
                            }
                        }
                    }
                }


            }

            catch (Exception ex)
            {
                // An unreachable server is matched by its message text and added to the sync error
                // list with the member's domain name.
                if(ex.Message == "The server is not operational.")
                {
                    ActiveDirectorySync.errorMsgCollection("Cannot able to ping [ " + getDomainName(dnName) + " ] ");
                }
                else
                    Log.Exception(ex);
            }
        }

        /// <summary>
        /// Ensures a link row exists for sourceguid and the member's objectGUID, then fills it from
        /// result3. For a member that is a user in a listed admin group, it also adds the role to
        /// the user record.
        /// </summary>
        public static void updateMembers(SearchResult result3, Guid sourceguid, int domainid, string groupname, int memberCount, string grpMail, Dictionary<Guid, Dictionary<Guid, string>> stringDictionary, Dictionary<string, Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes> attributeDetails)
        {
            var TargetGuid = new Guid((byte[])result3.Properties["objectGUID"][0]);
            var domain = TableCache.Get<ADDomains>(domainid.ToString()).DeepCopy();
            // Looks the link up by all three key parts. If none exists, a bare row is inserted and
            // read back, so lin is the persisted instance that the later updates change.
            var links = DBService.GetSession().CreateCriteria<ADLinks>().Add(Restrictions.And(Restrictions.Eq("sourceid", sourceguid), Restrictions.And(Restrictions.Eq("targetid", TargetGuid), Restrictions.Eq("domain", domainid)))).List<ADLinks>();
            if (links.Count == 0)
            {
                ADLinks link = new ADLinks
                {
                    domain = domain.id,
                    sourceid = sourceguid,
                    targetid = TargetGuid,
                };
                bool success = DBService.Insert(link);
                links = DBService.GetSession().CreateCriteria<ADLinks>().Add(Restrictions.And(Restrictions.Eq("sourceid", sourceguid), Restrictions.And(Restrictions.Eq("targetid", TargetGuid), Restrictions.Eq("domain", domainid)))).List<ADLinks>();

            }
            var lin = links.FirstOrDefault();
            // Each returned property is handled separately, and the row is saved after every
            // property.
            foreach (string prop in result3.Properties.PropertyNames)
            {
                // The "name" property sets the member name, the group name without quotes, the
                // member count and the group mail, all at once.
                if (prop == "name")
                {
                    
                    ADObjectTransformer.AdDbUpdate(lin, "targetname", result3.Properties[prop][0].ToString());
                    ADObjectTransformer.AdDbUpdate(lin, "sourcename", groupname.Replace("\"", ""));
                    ADObjectTransformer.AdDbUpdate(lin, "groupMembers", memberCount);
                    ADObjectTransformer.AdDbUpdate(lin, "groupMail", grpMail);

                }
                // Any property other than objectguid, adspath and name is copied only if it is in
                // the attribute map. Transformation type "default" is skipped.
                if (prop != "objectguid" && prop != "adspath" && prop != "name")
                {

                    if (attributeDetails.ContainsKey(prop))
                    {
                        var attribute = attributeDetails[prop];

                        if (result3.Properties[prop].Count > 0)
                        {
                            if (attribute.dataTransformationTypeString != "default")
                                ADObjectTransformer.updateobject(result3, lin, attribute.attributeName, attribute.dataTransformationTypeString, "Members", domainid);
                        }
                        else
                        {
                            // When the directory returned no values, the mapped entity property is
                            // cleared to null by reflection, using the configured attributeName.
                            var attributeEntity = lin.GetType().GetProperty(attribute.attributeName);
                            attributeEntity.SetValue(lin, null);
                        }
                    }
                }
                DBService.Update(lin);
                if (lin.sourcename != null)
                {
                    // The admin check also runs once per property. The role-list check below keeps
                    // repeated runs from adding the same group twice.
                    if (lin.MemberType == 1 && adminNames.Contains(lin.sourcename))
                    {

                        var usersins = DBService.GetSession().CreateCriteria<ADUsers>().Add(Restrictions.And(Restrictions.Eq(Zalmevan.ActiveDirectory.Constants.ADCommonFunctions.TenantID, lin.domain), Restrictions.Eq(Zalmevan.ActiveDirectory.Constants.ADCommonFunctions.oguidAttri, lin.targetid))).List<ADUsers>().FirstOrDefault();
                        if (usersins != null)
                        {
                            usersins.isAdminUser = true;
                            if (string.IsNullOrWhiteSpace(usersins.userAdminRole))
                            {
                                usersins.userAdminRole = lin.sourcename;
                                // The first admin group found both sets the role text and ORs in
                                // its role flag.
                                usersins.adminRole |= ParseAdminRole(lin.sourcename);
                            }
                            else
                            {
                                // Example: with roles "Account Operators, Backup Operators" and
                                // group "Domain Admins", the text becomes "Account Operators,
                                // Backup Operators,Domain Admins" and the Domain Admins flag is
                                // ORed in. The Contains test here is case-sensitive.
                                var roles = usersins.userAdminRole.Split(',').Select(r => r.Trim()).ToList();
                                if (!roles.Contains(lin.sourcename))
                                {
                                    usersins.userAdminRole += "," + lin.sourcename;
                                    usersins.adminRole |= ParseAdminRole(lin.sourcename);
                                }
                            }
                            DBService.Update(usersins);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Joins the DC components of a distinguished name with dots. "CN=u1,OU=Staff,DC=a,DC=b"
        /// gives "a.b", and a name without DC parts gives an empty string.
        /// </summary>
        public static string getDomainName(string distinguishedName)
        {
            // Split the distinguishedName by commas
            string[] parts = distinguishedName.Split(',');

            // Initialize an empty string to store the domain name components
            string domainName = string.Empty;

            // Iterate over the parts
            foreach (string part in parts)
            {
                // Check if the part starts with "DC="
                if (part.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                {
                    // Append the domain name component to the result
                    if (!string.IsNullOrEmpty(domainName))
                    {
                        // The dot is added only between components, so the result has no leading
                        // dot.
                        domainName += ".";
                    }
                    // Drops the "DC=" prefix, whose three characters may be in any case.
                    domainName += part.Substring(3);
                }
            }

            // Return the extracted domain name
            return domainName;
        }

        /// <summary>
        /// Re-reads a group that is not flagged deleted, using its distinguished name and the
        /// ADGroups attribute set. Any exception, including a result with no isDeleted value to
        /// index, returns the default struct, so the caller keeps its original result.
        /// </summary>
        public static IsRestoredObject RestoredObject(SearchResult searchResult, ADDomains domain)
        {

            var outputs = new IsRestoredObject();
            try
            {
                // Only a first isDeleted value that is not true leads to a re-read. Deleted
                // entries return the defaults.
                if (!((bool)searchResult.Properties["isDeleted"][0] == true))
                {
                    var distinguishedName = searchResult.Properties["distinguishedName"][0].ToString();
                    var attributeDetails = AttributesCache.GetAttributesesByNameMap("ADGroups").ToDictionary(pair => pair.Key.ToLower(), pair => pair.Value);

                    using (DirectoryEntry directoryEntry = ADCommonFunctions.rootEntry(domain, null, null))
                    {
                        if (directoryEntry != null)
                        {
                            using (DirectorySearcher directorySearcher = new DirectorySearcher(directoryEntry))
                            {
                                directorySearcher.Filter = "(DistinguishedName=" + EscapeLdapFilterValue(distinguishedName.Replace("\"", "")) + ")";

                                directorySearcher.PropertiesToLoad.AddRange(attributeDetails.Keys.Select(key => key.Contains('_') ? key.Replace('_', '-') : key).ToArray());
                                outputs.searchResult = directorySearcher.FindOne();
                                // isRestored is set even when FindOne returns null, which is why
                                // the caller also checks searchResult.
                                outputs.isRestored = true;

                                return outputs;
                            }
                        }
                    }
                }
                return outputs;
            }
            catch
            {
                return outputs;
            }
        }

        /// <summary>
        /// Escapes backslash, asterisk, both parentheses and NUL as a backslash plus two hex
        /// digits, so directory values cannot change the filter's structure. For example, "a*(b)"
        /// becomes "a\2a\28b\29", and every other character passes through unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            var escaped = new StringBuilder();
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
    }
}
