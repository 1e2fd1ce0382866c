/*
 * Builds and stores the links between Active Directory managers and the objects they manage. Two
 * collectors fill one caller-owned dictionary keyed by manager distinguished name:
 * getManagerDetails reads the directReports values of search results, and
 * getMangerWithoutDirReport reads the managedBy value of groups, computers and organizational
 * units. getManagerTreeDetails then walks that dictionary, resolves each DN to an object GUID
 * through getMemberDetails, replaces the manager's stored link rows, sets isManager and isManaged
 * flags on the object rows, and writes per-type counts to MelteTiaSummary. The collectors have to
 * run first, since the tree step only sees what they added.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using NHibernate.Mapping.ByCode.Conformist;

using Zalmevan.ProductCore.Persistence;

using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;

using System.DirectoryServices;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ActiveDirectory.Constants;
using System.Linq.Expressions;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode;

namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    /// <summary>
    /// One row per manager and managed object in a domain; the name and type columns are filled in
    /// after the row is inserted.
    /// </summary>
    public class MelteTiaLinks : ADDirectoryObject
    {

        #region nhibernate mapping
        /// <summary>
        /// Maps the entity to the table whose name comes from GetTableName for this type.
        /// </summary>
        public class MelteTiaLinksMapping : ClassMapping<MelteTiaLinks>
        {
            string tableName;
            public MelteTiaLinksMapping()
            {
                tableName = GetTableName(typeof(MelteTiaLinks));

                Table(tableName);

                // The key is domain, manager GUID and managed GUID together, so one manager can
                // link to many objects and one object to many managers, but each pair appears at
                // most once per domain.
                ComposedId(map =>
                {
                    map.Property(p => p.domain);
                    map.Property(p => p.managerId);
                    map.Property(p => p.managedObjectId);
                });

                Property(p => p.managerName);
                Property(p => p.managedObjectName);
                Property(p => p.managedObjectType);
                Property(p => p.managerType);
            }
        }
        #endregion nhibernate mapping

        public virtual int domain { get; set; }
        public virtual Guid managerId { get; set; }
        public virtual Guid managedObjectId { get; set; }
        public virtual string managerName { get; set; }
        public virtual string managedObjectName { get; set; }

        public virtual string managedObjectType { get; set; }
        public virtual string managerType { get; set; }

        /// <summary>
        /// Translates the integer returned by ADObjectTransformer.memberTypeTransformer into a
        /// display label ("stringValue"), a short class name and the full persistent type name used
        /// for reflection. Only keys 1, 2, 3, 4, 5 and 8 exist, so any other type throws on lookup.
        /// Type 5 reuses the ADUsers class but keeps its own label.
        /// </summary>
        private static Dictionary<int, Dictionary<string, object>> objectTypeMapping = new Dictionary<int, Dictionary<string, object>>
            {
                {1,new Dictionary<string,object>{{"stringValue","User"},{"className","ADUsers"},{"class","Zalmevan.ActiveDirectory.AD.PersistentObject.ADUsers"}}},
                {2,new Dictionary<string,object>{{"stringValue","Group"},{"className","ADGroups"},{"class","Zalmevan.ActiveDirectory.AD.PersistentObject.ADGroups"}}},
                {3,new Dictionary<string,object>{{"stringValue","Computer"},{"className","ADComputers"},{"class","Zalmevan.ActiveDirectory.AD.PersistentObject.ADComputers"}}},
                {4,new Dictionary<string,object>{{"stringValue","Contact"},{"className","ADContact"},{"class","Zalmevan.ActiveDirectory.AD.PersistentObject.ADContact"}}},
                {5,new Dictionary<string,object>{{"stringValue","ForeignSecurityPrincipal"},{"className","ADUsers"},{"class","Zalmevan.ActiveDirectory.AD.PersistentObject.ADUsers"}}},
                {8,new Dictionary<string,object>{{"stringValue","OU"},{"className","ADOUList"},{"class","Zalmevan.ActiveDirectory.AD.PersistentObject.ADOUList"}}}
            };
        /// <summary>
        /// Adds every directReports value of each result under the result's own DN, so the
        /// dictionary ends up as manager DN to report DNs. Results without reports are skipped, and
        /// a report already listed is not added twice.
        /// </summary>
        public static void getManagerDetails(SearchResultCollection resultCollection, Dictionary<string, List<string>> lomelteTiaDetails)
        {
            try
            {
                foreach (SearchResult temp in resultCollection)
                {
                    if (temp.Properties["directreports"].Count > 0)
                    {
                        string managerDn = temp.Properties["distinguishedName"][0].ToString();
                        for (int i = 0; i < temp.Properties["directreports"].Count; i++)
                        {

                            // A DN already present from an earlier result or an earlier collector
                            // gets its list extended rather than replaced.
                            if (lomelteTiaDetails.ContainsKey(managerDn))
                            {
                                string directReportRaw = temp.Properties["directreports"][i].ToString();
                                if (!lomelteTiaDetails[managerDn].Contains(directReportRaw))
                                    lomelteTiaDetails[managerDn].Add(directReportRaw);
                            }
                            else
                            {
                                lomelteTiaDetails.Add(managerDn, new List<string> { temp.Properties["directreports"][i].ToString() });
                            }
                        }
                    }
                }
            }catch(Exception ex)
            {
                // Any failure stops the rest of the collection and is only logged; entries added
                // before it stay in the dictionary.
                Log.Info($"error in maganger link : {ex}");
            }

        }

        /// <summary>
        /// Adds the inverse of managedBy for groups, computers and organizational units, keyed by
        /// the manager DN. Only the first managedBy value is used. Unlike getManagerDetails, search
        /// errors are not caught here and reach the caller.
        /// </summary>
        public static void getMangerWithoutDirReport(ADDomains domain, Dictionary<string, List<string>> lomelteTiaDetails)
        {
            // A new root entry and searcher are opened for each object kind and disposed at the
            // end of that pass.
            List<string> AdObject = new List<string> { "group", "computer", "organizationalUnit" };
            foreach (string ad in AdObject)
            {
                using (DirectoryEntry rootEntry = ADCommonFunctions.rootEntry(domain))
                {
                    using (DirectorySearcher Searcher = new DirectorySearcher(rootEntry))
                    {
                        Searcher.Filter = ADCommonFunctions.SearchFilter(ad);
                        Searcher.PropertiesToLoad.Add("distinguishedName");
                        Searcher.PropertiesToLoad.Add("managedby");


                        Searcher.SearchScope = SearchScope.Subtree;
                        // A nonzero page size makes the searcher page through results, so more
                        // objects come back than a single unpaged reply would return.
                        Searcher.PageSize = 1000;

                        SearchResultCollection resultCollection = Searcher.FindAll();
                        try
                        {
                            foreach (SearchResult temp in resultCollection)
                            {
                                // Objects without a manager are skipped; the DN of the object
                                // becomes a report of the managing DN.
                                if (temp.Properties["managedby"].Count != 0)
                                {
                                    string distinguishedName = temp.Properties["distinguishedName"][0].ToString();
                                    string managedby = temp.Properties["managedby"][0].ToString();

                                    if (lomelteTiaDetails.ContainsKey(managedby))
                                    {
                                        if (!lomelteTiaDetails[managedby].Contains(distinguishedName))
                                            lomelteTiaDetails[managedby].Add(distinguishedName);
                                    }
                                    else
                                    {
                                        lomelteTiaDetails.Add(managedby, new List<string> { temp.Properties["distinguishedName"][0].ToString() });
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // The collection is disposed in finally so it is released even if
                            // reading a result throws.
                            resultCollection.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes the dictionary filled by the collectors and, for each manager DN, rebuilds that
        /// manager's link rows, flags and summary counts. All work runs in one try, so an exception
        /// on one manager logs it and skips every manager after it.
        /// </summary>
        public static void getManagerTreeDetails(Dictionary<string, List<String>> lomelteTiaDetails, ADDomains domain)
        {
            try
            {
                foreach (string managerDn in lomelteTiaDetails.Keys)
                {
                    Dictionary<string, int> memberCount = new Dictionary<string, int>();

                    // Attribute names are lowercased so the search property list matches the keys
                    // used elsewhere; the manager is always looked up with the ADUsers attribute
                    // set, whatever its real class.
                    Dictionary<string, Attributes> manager = AttributesCache.GetAttributesesByNameMap("Zalmevan.ActiveDirectory.AD.PersistentObject.ADUsers").ToDictionary(pair => pair.Key.ToLower(), pair => pair.Value);

                    // First bound to the domain resolved from the DN itself; if that returns
                    // nothing or fails, the lookup is retried through the security LDAP path.
                    SearchResult manageResult = getMemberDetails(manager, domain, managerDn,true);
                    if (manageResult == null)
                    {
                        manageResult = getMemberDetails(manager, domain, managerDn,false);
                    }

                    if (manageResult != null)
                    {
                        // The GUID comes from the raw bytes of the GUID attribute and becomes the
                        // managerId in every link row written below.
                        Guid manageObjGuid = new Guid((byte[])manageResult.Properties[ADCommonFunctions.oguidAttri][0]);
                        int manageMemberType = ADObjectTransformer.memberTypeTransformer(manageResult, "objectClass");

                        // A type 5 manager is not flagged as a manager, but its links and counts
                        // are still written.
                        if (manageMemberType != 5)
                            updateIsManagerAndManaged(domain.id, manageObjGuid, true, manageMemberType);

                        // Existing rows for this manager are removed before the new ones are
                        // inserted, so a rerun rebuilds the set from the current directory state
                        // instead of clashing with the composite key.
                        IList<MelteTiaLinks> melteTia = DBService.GetSession().CreateCriteria(typeof(MelteTiaLinks)).Add(Restrictions.Eq("managerId", manageObjGuid)).List<MelteTiaLinks>();

                        if (melteTia.Count != 0)
                        {
                            DBService.DeleteTableData(typeof(MelteTiaLinks), $"manager_id = '{manageObjGuid}' ");
                        }

                        // Counts for a report are taken before its details are loaded, so a report
                        // whose lookup returns null is counted but gets no link row.
                        foreach (string directReport in lomelteTiaDetails[managerDn])
                        {
                            string memberDomainName = ADLinks.getDomainName(directReport);

                            // The report is searched in the domain that matches its DN, falling
                            // back to the manager's domain when no cached domain matches.
                            List<ADDomains> domainList = TableCache.GetAll<ADDomains>();
                            ADDomains domains = domainList.FirstOrDefault(domainList => domainList.DistinguishedName == memberDomainName);
                            ADDomains newDomain = domains != null ? domains : domain;

                            using (DirectoryEntry groupEntry = ADCommonFunctions.rootEntry(newDomain))
                            {
                                using (DirectorySearcher Searcher = new DirectorySearcher(groupEntry))
                                {
                                    Searcher.Filter = "(DistinguishedName=" + escapeLdapFilterValue(directReport.Replace("\"", "")) + ")";
                                    Searcher.PropertiesToLoad.Add("objectClass");
                                    SearchResult member = Searcher.FindOne();

                                    int directReportMemberType = ADObjectTransformer.memberTypeTransformer(member, "objectClass");

                                    // The label of the report type becomes a counter key; for
                                    // example two users and a group give {"User":2,"Group":1}.
                                    countMemberForManager(memberCount, (string)objectTypeMapping[directReportMemberType]["stringValue"]);
                                    Dictionary<string, Attributes> directReportAttributes = AttributesCache.GetAttributesesByNameMap((string)objectTypeMapping[directReportMemberType]["class"]).ToDictionary(pair => pair.Key.ToLower(), pair => pair.Value);

                                    // The report is loaded with the attribute set of its own
                                    // class, so its "name" and GUID are available for the link
                                    // row.
                                    SearchResult loadMember = getMemberDetails(directReportAttributes, domain, directReport,true);

                                    if (loadMember != null)
                                    {
                                        Guid directReportObjGuid = new Guid((byte[])loadMember.Properties[ADCommonFunctions.oguidAttri][0]);

                                        // Each loaded report is flagged as managed, creating its
                                        // object row if none exists yet.
                                        updateIsManagerAndManaged(domain.id, directReportObjGuid, false, directReportMemberType);

                                        MelteTiaLinks managerLinks = new MelteTiaLinks
                                        {
                                            domain = domain.id,
                                            managerId = manageObjGuid,
                                            managedObjectId = directReportObjGuid,
                                        };
                                        bool status = DBService.Insert(managerLinks);

                                        // The inserted row is read back so the name and type
                                        // columns can be set on the persisted instance before the
                                        // update.
                                        melteTia = DBService.GetSession().CreateCriteria(typeof(MelteTiaLinks))
                                            .Add(Restrictions.And(Restrictions.Eq("managerId", manageObjGuid), Restrictions.Eq("managedObjectId", directReportObjGuid))).List<MelteTiaLinks>();

                                        MelteTiaLinks meltetiaLinks = melteTia.FirstOrDefault();

                                        // managerName is taken from the manager search result; the
                                        // two type columns use the labels from objectTypeMapping.
                                        ADObjectTransformer.AdDbUpdate(meltetiaLinks, "managedObjectName", loadMember.Properties["name"][0].ToString());
                                        ADObjectTransformer.AdDbUpdate(meltetiaLinks, "managerName", manageResult.Properties["name"][0].ToString());
                                        ADObjectTransformer.AdDbUpdate(meltetiaLinks, "managedObjectType", (string)objectTypeMapping[directReportMemberType]["stringValue"]);
                                        ADObjectTransformer.AdDbUpdate(meltetiaLinks, "managerType", (string)objectTypeMapping[manageMemberType]["stringValue"]);
                                        DBService.Update(meltetiaLinks);

                                        // A user whose manager user is disabled gets
                                        // userWithDisabledManager set; the lookups use the domain
                                        // id and the GUIDs from the link row.
                                        if (meltetiaLinks.managedObjectType.Equals("User", StringComparison.OrdinalIgnoreCase) && meltetiaLinks.managerType.Equals("User", StringComparison.OrdinalIgnoreCase))
                                        {
                                            ADUsers manager1 = DBService.GetSession().CreateCriteria(typeof(ADUsers))
                                                .Add(Restrictions.And(Restrictions.Eq(ADCommonFunctions.TenantID, domain.id), Restrictions.Eq(ADCommonFunctions.oguidAttri, meltetiaLinks.managerId))).List<ADUsers>().FirstOrDefault();
                                            if (manager1.AccountDisabled)
                                            {
                                                var managedUser = DBService.GetSession().CreateCriteria(typeof(ADUsers))
                                                    .Add(Restrictions.And(Restrictions.Eq(ADCommonFunctions.TenantID, domain.id), Restrictions.Eq(ADCommonFunctions.oguidAttri, meltetiaLinks.managedObjectId))).List<ADUsers>().FirstOrDefault();
                                                managedUser.userWithDisabledManager = true;
                                                DBService.Update(managedUser);
                                            }


                                        }
                                        // Same rule for a group managed by a user, applied to the
                                        // ADGroups row.
                                        if (meltetiaLinks.managedObjectType.Equals("Group", StringComparison.OrdinalIgnoreCase) && meltetiaLinks.managerType.Equals("User", StringComparison.OrdinalIgnoreCase))
                                        {
                                            ADUsers manager1 = DBService.GetSession().CreateCriteria(typeof(ADUsers))
                                                .Add(Restrictions.And(Restrictions.Eq(ADCommonFunctions.TenantID, domain.id), Restrictions.Eq(ADCommonFunctions.oguidAttri, meltetiaLinks.managerId))).List<ADUsers>().FirstOrDefault();
                                            if (manager1.AccountDisabled)
                                            {
                                                var managedUser = DBService.GetSession().CreateCriteria(typeof(ADGroups))
                                                    .Add(Restrictions.And(Restrictions.Eq(ADCommonFunctions.TenantID, domain.id), Restrictions.Eq(ADCommonFunctions.oguidAttri, meltetiaLinks.managedObjectId))).List<ADGroups>().FirstOrDefault();
                                                managedUser.userWithDisabledManager = true;
                                                DBService.Update(managedUser);
                                            }
                                        }


                                    }
                                }
                            }

                        }


                        // Every label in objectTypeMapping gets a zero entry if absent, so the
                        // lookups below find their keys; continuing the example, Computer, Contact
                        // and OU become 0.
                        foreach (int key in objectTypeMapping.Keys)
                        {
                            if (!memberCount.ContainsKey((string)objectTypeMapping[key]["stringValue"]))
                                memberCount.Add((string)objectTypeMapping[key]["stringValue"], 0);
                        }
                        // Only the User, Group, Computer, Contact and OU counts are passed on, so
                        // in the example the summary receives 2, 1, 0, 0, 0.
                        MelteTiaSummary.setManagedObjectCount(domain, manageObjGuid, manageResult.Properties["name"][0].ToString(), memberCount["User"], memberCount["Group"], memberCount["Computer"], memberCount["Contact"], memberCount["OU"]);
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

        }

        /// <summary>
        /// Sets isManager or isManaged on the stored row of the object, choosing the persistent
        /// class from objectTypeMapping by objType. If the row does not exist it is created with
        /// only the tenant id and GUID set, then read back.
        /// </summary>
        public static void updateIsManagerAndManaged(int domainId, Guid objGuid, bool IsManager, int objType)
        {
            // The CLR type is resolved from the full name in the table; objType must be one of its
            // keys.
            Type objectType = Type.GetType(objectTypeMapping[objType]["class"].ToString());

            IList<dynamic> userList = DBService.GetSession().CreateCriteria(objectType)
                .Add(Restrictions.And(Restrictions.Eq(ADCommonFunctions.TenantID, domainId), Restrictions.Eq(ADCommonFunctions.oguidAttri, objGuid))).List<dynamic>();

            var objtype = typeof(ClassMapping<>).MakeGenericType(objectType);
            dynamic cast = Activator.CreateInstance(objtype);
            dynamic dbUser;

            // Properties are set by reflection because the concrete type is only known at run
            // time.
            if (userList.Count == 0)
            {
                object entity = Activator.CreateInstance(objectType);
                objectType.GetProperty(ADCommonFunctions.TenantID).SetValue(entity, domainId);
                objectType.GetProperty(ADCommonFunctions.oguidAttri).SetValue(entity, objGuid);
                cast = entity;

                dynamic Isuseradded = DBService.Insert(cast);

                userList = DBService.GetSession().CreateCriteria(objectType)
                .Add(Restrictions.And(Restrictions.Eq(ADCommonFunctions.TenantID, domainId), Restrictions.Eq(ADCommonFunctions.oguidAttri, objGuid))).List<dynamic>();
            }
            dbUser = userList.FirstOrDefault();
            // The flag is set through dynamic, so the resolved class needs an isManager or
            // isManaged property for the branch taken.
            if (dbUser != null)
            {
                if (IsManager)
                    dbUser.isManager = true;
                else
                    dbUser.isManaged = true;
                DBService.Update(dbUser);
            }
        }
        /// <summary>
        /// Increments the counter for a label, starting it at 1 the first time that label is seen.
        /// </summary>
        public static void countMemberForManager(Dictionary<string, int> memberCount, string whichObject)
        {
            if (!memberCount.ContainsKey(whichObject))
                memberCount.Add(whichObject, 1);
            else
                memberCount[whichObject]++;
        }
        /// <summary>
        /// Searches one object by DN and returns its result with the requested attributes plus
        /// objectGuid. Returns null both when nothing matches and when any step throws, so callers
        /// cannot tell the two apart.
        /// </summary>
        public static SearchResult getMemberDetails(Dictionary<string, Attributes> attributeDetails, ADDomains domain, string objectDnName, bool isNrlObject)
        {
            try
            {
                DirectoryEntry entry;
                // With isNrlObject true the bind target is the domain that matches the DN, falling
                // back to the given domain; otherwise it is the security LDAP path built from the
                // DN.
                if (isNrlObject)
                {
                    string memberDomainName = ADLinks.getDomainName(objectDnName);
                    List<ADDomains> domainList = TableCache.GetAll<ADDomains>();
                    ADDomains domains = domainList.FirstOrDefault(domainList => domainList.DistinguishedName == memberDomainName);
                    ADDomains newDomain = domains != null ? domains : domain;
                    entry = ADCommonFunctions.rootEntry(newDomain);
                }
                else
                {
                    // When the domain has no user name, the security path is first passed through
                    // ldapConnection before binding.
                    entry = (domain.UserName != null) ?
                        ADCommonFunctions.rootEntry(domain, securityLdapPath(objectDnName)) :
                        ADCommonFunctions.rootEntry(domain, ADCommonFunctions.ldapConnection(securityLdapPath(objectDnName)));
                }
                using (DirectorySearcher Searcher = new DirectorySearcher(entry))
                {
                    Searcher.Filter = "(DistinguishedName=" + escapeLdapFilterValue(objectDnName.Replace("\"", "")) + ")";
                    // Attribute keys use underscores where directory names use hyphens, so "a_b"
                    // is requested as "a-b".
                    Searcher.PropertiesToLoad.AddRange(attributeDetails.Keys.Select(key => (key.Contains('_')) ? key.Replace('_', '-') : key).ToArray());
                    Searcher.PropertiesToLoad.Add("objectGuid");

                    SearchResult memberDetails;
                    try
                    {
                        memberDetails = Searcher.FindOne();
                        return memberDetails;
                    }
                    finally
                    {

                        // The entry is disposed here because, unlike the searcher, it is not owned
                        // by a using block.
                        entry.Dispose();
                        Searcher.Dispose();
                    }
                }
            }
            catch
            {
                // Every error, including bind failures, becomes a null result.
                return null;
            }
        }

        /// <summary>
        /// The parameter holds a distinguished name; its domain part is extracted before the
        /// security connection string is built.
        /// </summary>
        public static string securityLdapPath(string domainName)
        {
            return ADCommonFunctions.ldapConnectionForSecurity(ADLinks.getDomainName(domainName));
        }

        /// <summary>
        /// Escapes characters that have special meaning in an LDAP filter so a DN can be embedded
        /// as a literal value.
        /// </summary>
        private static string escapeLdapFilterValue(string value)
        {
            // Backslash is replaced first; otherwise the backslashes added by the later
            // replacements would be escaped again. For example "a(b)" becomes "a\28b\29".
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }

    }
}
