/*
 * Collects per-domain lookup data from Active Directory and derives group membership values for
 * stored objects. GetServerTimeZone reads a domain controller's time-zone bias over WMI into
 * serverTimeZone, and primaryIdDictionaryMapping fills primaryIdMapping with a per-domain map from
 * a group's RID to its name; both shared static dictionaries are keyed by domain id.
 * NonReplicaMemberCount reads primaryIdMapping, so the mapping for a domain should be built first,
 * or the primary group is logged as an error and left out. NestedGroupUpdate flattens direct
 * memberships into transitive parent lists and writes them to ADGroups rows in batches.
 */
using System.DirectoryServices;
using System.Management;
using System.Security.Principal;
using Zalmevan.ProductCore.Essentials.Security;
using NHibernate.Criterion;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ActiveDirectory.Operations.Helper;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    public partial class ADObjectTransformer : ADDirectoryObject
    {
        const int UF_LOCKOUT = 0X0010;

        /// <summary>
        /// Stores the Win32_TimeZone Bias of the controller named by dcName under the key
        /// "timezoneinmins" in serverTimeZone[domainDetails.id]. If the controller cannot be
        /// reached, a bias of 0 is recorded only when the domain has no entry yet, and an error is
        /// logged.
        /// </summary>
        public static void GetServerTimeZone(ADDomains domainDetails)
        {
            try
            {
                var domainBase = domainDetails.DistinguishedName.Split('.')[0];

                ConnectionOptions options = new ConnectionOptions();
                options.Impersonation = ImpersonationLevel.Impersonate;
                options.Authentication = AuthenticationLevel.PacketPrivacy;

                // With no stored user name the WMI connection runs under the calling process's
                // identity, and the stored password is decrypted only when a user name is present.
                if (domainDetails.UserName != null)
                {
                    options.Username = domainDetails.UserName ?? "";
                    options.Password = SecurityHelper.Decrypt(domainDetails.PassWord);
                }

                ManagementScope scope = new ManagementScope(@"\\" + domainDetails.dcName + @"\root\cimv2", options);
                // The 5-second timeout stops an unreachable controller from stalling the caller; a
                // failed connect drops into the outer catch, which records a 0 bias.
                scope.Options.Timeout = TimeSpan.FromSeconds(5);
                scope.Connect();

                ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_TimeZone");

                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    try
                    {
                        // Add throws when the domain already has an entry, for example on a second
                        // call, so the catch then overwrites the stored minutes with the newest
                        // Bias.
                        serverTimeZone.Add(domainDetails.id, new Dictionary<string, int>(){ { "timezoneinmins", (int)queryObj["Bias"]} });
                    }
                    catch
                    {
                        if (serverTimeZone[domainDetails.id].IsNullOrEmpty())
                            serverTimeZone[domainDetails.id] = new Dictionary<string, int>() { { "timezoneinmins", (int)queryObj["Bias"] } };
                        else if(serverTimeZone[domainDetails.id]["timezoneinmins"] != (int)queryObj["Bias"])
                            serverTimeZone[domainDetails.id]["timezoneinmins"] = (int)queryObj["Bias"];
                    }
                }
            }
            catch
            {
                try
                {
                    // Add is wrapped on its own so that a bias kept from an earlier successful
                    // read is not replaced by 0.
                    serverTimeZone.Add(domainDetails.id, new Dictionary<string, int>() { { "timezoneinmins", 0 } });
                }
                catch { }
                Log.Error("Cannot Reach " + domainDetails.dcName + " For Get TimeZone : ADObjectTransformer.GetServerTimeZone");
            }

        }

        /// <summary>
        /// Builds the RID-to-group-name map for a domain only once. A domain that already has an
        /// entry is skipped, so the mapping is not refreshed on later calls.
        /// </summary>
        public static void primaryIdDictionaryMapping(ADDomains domainDetails)
        {
            try
            {
                if (!primaryIdMapping.ContainsKey(domainDetails.id))
                {
                    using (DirectoryEntry entry = Constants.ADCommonFunctions.rootEntry(domainDetails))
                    {
                        using (DirectorySearcher mySearcher = new DirectorySearcher(entry))
                        {
                            // Only group objects are searched, and only their SID and name are
                            // loaded.
                            mySearcher.Filter = "(&(objectCategory=Group)(objectClass=Group))";
                            mySearcher.PropertiesToLoad.Add("objectSID");
                            mySearcher.PropertiesToLoad.Add("name");
                            mySearcher.SearchScope = SearchScope.Subtree;

                            // Setting a page size makes the searcher page through results, so
                            // domains with more groups than one server response allows still
                            // return all of them.
                            mySearcher.PageSize = 1000;
                            Dictionary<int, string> ObjectList = new Dictionary<int, string>();

                            using (SearchResultCollection allDomains = mySearcher.FindAll())
                            {

                                foreach (SearchResult objResult in allDomains)
                                {
                                    // The RID is the last dash-separated part of the SID string.
                                    // For example, "S-1-5-21-1-2-3-513" gives 513, the kind of
                                    // number a user's primaryGroupID holds.
                                    SecurityIdentifier sid = new SecurityIdentifier((byte[])objResult.Properties["objectSid"][0], 0);
                                    string[] SplitSID = sid.ToString().Split('-');
                                    string rID = SplitSID[SplitSID.Length - 1];
                                    int RID;
                                    if (int.TryParse(rID, out RID))
                                    {
                                        // If two groups share a RID, the name read last is kept.
                                        if (!ObjectList.ContainsKey(RID))
                                            ObjectList.Add(RID, objResult.Properties["name"][0].ToString());
                                        else
                                            ObjectList[RID] = objResult.Properties["name"][0].ToString();
                                    }
                                }
                            }
                            // The map is stored only after the whole search succeeds, so a failure
                            // leaves no entry and the next call tries again.
                            primaryIdMapping.Add(domainDetails.id, ObjectList);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                if (domainDetails == null)
                    Log.Info("primaryIdDictionaryMapping: DomainDetail was Empty");
                else
                    Log.Info("primaryIdDictionaryMapping: *** verify with Dictionary");
            }
        }


        /// <summary>
        /// Treats objectList as group GUID to its direct members. For every object that appears as
        /// a member, it finds each group that holds it directly or through other groups. It then
        /// writes those groups' names, comma-joined, together with their count to the object's
        /// ADGroups row for tenant id.
        /// </summary>
        public static void NestedGroupUpdate<T>(Dictionary<Guid,Dictionary<Guid,string>> objectList, int id) where T : ADDirectoryObject, new()
        {
            Dictionary<Guid, List<Guid>> parents = new Dictionary<Guid, List<Guid>>();
            Dictionary<Guid, List<Guid>> final = new Dictionary<Guid, List<Guid>>();

            // This pairwise scan builds the direct parent lists. If A contains B and B contains C,
            // then parents[B] is [A] and parents[C] is [B].
            foreach (var item in objectList.Keys)
            {
                foreach (var item1 in objectList.Keys)
                {
                    if (objectList[item1].ContainsKey(item))
                    {
                        if (parents.ContainsKey(item))
                        {
                            parents[item].Add(item1);
                        }
                        else
                        {
                            parents.Add(item, new List<Guid>() { item1 });
                        }
                    }
                }
            }

            //L1 Completed
            //L2 & Onwards Fetching we needed
            foreach (var pekey in parents.Keys)
            {
                foreach (var pes in parents[pekey])
                {
                    try
                    {

                        if (final.ContainsKey(pekey))
                        {
                            if (!final[pekey].Contains(pes))
                                final[pekey].Add(pes);
                        }
                        else
                        {
                            final.Add(pekey, new List<Guid>() { pes });
                        }
                        // parents[pes] throws when pes is a top-level group with no parents. The
                        // catch below still records the direct parent. Tracing C: final[C] becomes
                        // [B], then parents[B] = [A] brings in A, giving [B, A].
                        if (parents[pes].Count > 0)
                        {
                            nestedGroupRegression(parents, parents[pes], pekey, final);

                        }
                    }
                    catch
                    {
                        if (final.ContainsKey(pekey))
                        {
                            if(!final[pekey].Contains(pes))
                                final[pekey].Add(pes);
                        }
                        else
                        {
                            final.Add(pekey, new List<Guid>() { pes });
                        }
                    }
                }
            }
            try
            {
                List<ADGroups> groupList = new List<ADGroups>();
                foreach (var item in final.Keys)
                {
                    string resultOne = null;
                    foreach (var item1 in final[item])
                    {
                        // Each parent GUID is turned into a name through GUIDTransformer and then
                        // DistinguishNameIntoName_Transformer, and the names are joined with ", ".
                        resultOne = resultOne == null ? ActiveDirectoryClientTransform.DistinguishNameIntoName_Transformer(ActiveDirectoryAuditValueTransformer.GUIDTransformer(item1)) : resultOne + ", " + ActiveDirectoryClientTransform.DistinguishNameIntoName_Transformer(ActiveDirectoryAuditValueTransformer.GUIDTransformer(item1));
                    }

                    var list = DBService.GetSession().CreateCriteria<ADGroups>().Add(Restrictions.And(Restrictions.Eq(Constants.ADCommonFunctions.TenantID, id), Restrictions.Eq(Constants.ADCommonFunctions.oguidAttri, item))).List<ADGroups>();

                    // A missing row is inserted and read back, so the later updates work on a
                    // persisted entity.
                    if (list.Count == 0)
                    {
                        var groupItem = new ADGroups()
                        {
                            TenantId = id,
                            ObjectGuid = item
                        };
                        DBService.Insert(groupItem);
                        list = DBService.GetSession().CreateCriteria<ADGroups>().Add(Restrictions.And(Restrictions.Eq(Constants.ADCommonFunctions.TenantID, id), Restrictions.Eq(Constants.ADCommonFunctions.oguidAttri, item))).List<ADGroups>();
                    }
                    
                    var firstentity = list.FirstOrDefault();

                    // The count comes from splitting the joined names on commas, so [B, A] gives
                    // "B, A" and a count of 2.
                    var listofItems = resultOne.Split(',').ToList();

                    AdDbUpdate(firstentity, "nestedGroup", resultOne);
                    AdDbUpdate(firstentity, "NoOfNestedGroups", listofItems.Count);
                    groupList.Add(firstentity);

                    // Rows are flushed once more than 100 are pending, and the last call writes
                    // whatever remains.
                    if (groupList.Count > 100)
                    {
                        DBService.BulkInsertOrUpdate(groupList, true);
                        groupList = new List<ADGroups>();
                    }
                }
                DBService.BulkInsertOrUpdate(groupList, true);
            }
            catch (Exception ex)
            {
                // A database failure ends the loop, so later groups are not updated, while batches
                // already flushed stay written.
                Log.Exception(ex);
            }
        }
        /// <summary>
        /// Adds each group in membersData to output[key] without duplicates, then recurses into
        /// the own parents of each group that was newly added.
        /// </summary>
        private static void nestedGroupRegression(Dictionary<Guid, List<Guid>> input, List<Guid> membersData, Guid key, Dictionary<Guid, List<Guid>> output)
        {
            foreach (var item in membersData)
            {
                try
                {
                    // Only newly added groups are expanded, which stops endless recursion when
                    // group memberships form a cycle.
                    bool added = false;
                    if (output.ContainsKey(key))
                    {
                        if (!output[key].Contains(item))
                        {
                            output[key].Add(item);
                            added = true;
                        }
                    }
                    else
                    {
                        output.Add(key, new List<Guid>() { item });
                        added = true;
                    }
                    if (added && input[item].Count > 0)
                    {
                        nestedGroupRegression(input, input[item], key, output);
                    }
                }
                catch (Exception ex)
                {
                    // An item with no entry in input throws at the lookup after it has already
                    // been added. The exception is logged and the loop moves on to the next
                    // member.
                    Log.Exception(ex);
                }
            }
        }

        /// <summary>
        /// Joins the names of the values of propertyname, adds the primary group name found through
        /// primaryIdMapping, and counts the result. The values are written onto objname when it is
        /// given; otherwise they are returned as a groupMembers.
        /// </summary>
        public static groupMembers? NonReplicaMemberCount(SearchResult result, string propertyname, dynamic? objname = null, int DomainId = 0, string? WhichObject = null)
        {
            int count = result.Properties[propertyname].Count;
            string? nameOfEntites = null;
            bool isDisable = false;

            for (int i = 0; i < count; i++)
            {
                if (nameOfEntites == null)
                    nameOfEntites = ActiveDirectoryClientTransform.DistinguishNameIntoName_Transformer(result.Properties[propertyname][i].ToString());
                else
                    nameOfEntites = nameOfEntites + ", " + ActiveDirectoryClientTransform.DistinguishNameIntoName_Transformer(result.Properties[propertyname][i].ToString());
            }
            try
            {
                // The primary group is not listed among the property's values, so it is looked up
                // by its RID in the domain's map.
                if (result.Properties["primaryGroupID"].Count > 0)
                {
                    if (nameOfEntites != null)
                        nameOfEntites = nameOfEntites + "," + primaryIdMapping[DomainId][(int)result.Properties["primaryGroupID"][0]];
                    else
                        nameOfEntites = primaryIdMapping[DomainId][(int)result.Properties["primaryGroupID"][0]];
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            if (nameOfEntites != null)
            {
                // The count is taken from the joined names, so it includes the primary group. Two
                // values plus a primary group give 3. With neither, the count stays 0, the names
                // stay null and isInAnyGroup is false.
                count = nameOfEntites.Split(',').Length;
                isDisable = true;
            }
            if (objname != null)
            {
                // objname is dynamic, so the three updates go to members named propertyname,
                // propertyname + "Names" and isInAnyGroup.
                AdDbUpdate(objname, propertyname, count);
                AdDbUpdate(objname, $"{propertyname}Names", nameOfEntites);
                AdDbUpdate(objname, "isInAnyGroup", isDisable);
                return null;
            }
            else
            {
                var nameCountobj = new groupMembers() { count = count, name = nameOfEntites };
                return nameCountobj;
            }
        }

        /// <summary>
        /// Casts the first value of propertyname to int, so the property must be present and hold
        /// an integer. When objname is given, the value is also written to it.
        /// </summary>
        public static int NonReplicaCountAllDC(SearchResult result, string propertyname, dynamic? objname = null, int DomainId = 0, string? WhichObject = null)
        {
            int count = (int)result.Properties[propertyname][0];

            if (objname != null)
            {
                AdDbUpdate(objname, propertyname, count);
            }
            return count;
        }

        /// <summary>
        /// Returns the property name with "Status" added, along with 1 for a future value, 2 for a
        /// past value, and 3 otherwise. Because lifted comparisons against null are false, a null
        /// value yields 3.
        /// </summary>
        public static enumObject enumPropertyUpdate(DateTime? value, string propertyname)
        {
            var tupleObj = new enumObject();
            tupleObj.modPropertyName = propertyname + "Status";
            if (value > DateTime.Now)
            {
                tupleObj.valueToUpdate = 1;
            }
            else if (value < DateTime.Now)
            {
                tupleObj.valueToUpdate = 2;
            }
            else
            {
                tupleObj.valueToUpdate = 3;
            }
            return tupleObj;
        }

    }
}
