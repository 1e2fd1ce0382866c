/*
 * Gathers Active Directory diagnostics during the pre-load patch step and reports each finding as
 * an app event whose name starts with the patch id. DoPreLoadPatch hands CheckActiveDirectoryState
 * to the shared batch tracker. When the machine reports a DNS domain, that method counts directory
 * users, computers, groups and synced users through CheckUserState and GetReusltCount. It then
 * uses CheckUserGroupMembership and IsMemberOfEventLogReadersOrAdministrators to test whether the
 * current account belongs to either of two well-known groups. DoPatch runs no task here; it only
 * closes the batch and reports the tracker's state.
 */
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Tracking;
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using System.Net.NetworkInformation;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using Newtonsoft.Json;
using System.Security.Principal;
using Microsoft.Win32;
using System.Management.Automation;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Version_5123_to_5124
    {
        /// <summary>
        /// Gates both patch steps through HasAnyPendingTask, runs named tasks through Execute, and
        /// is serialized to JSON for the status event once DoPatch finishes.
        /// </summary>
        private static BatchExecutionTracker _batchExecutionTracker;

        /// <summary>
        /// Prefix for every event name written here, such as
        /// "&lt;patchId&gt;-ActiveDirectoryTracking"; it is "Patch-" followed by the product
        /// version.
        /// </summary>
        private static string patchId;

        /// <summary>
        /// Runs once before the class is first used, so patchId is set before the tracker is
        /// created with it and before any event name is built.
        /// </summary>
        static Version_5123_to_5124()
        {
            patchId = "Patch-" + InstallationConfig.productVersion;
            _batchExecutionTracker = new BatchExecutionTracker(patchId);
        }

        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }

        public static void DoPreLoadPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    // The log line comes after the task, so it is written only if Execute returns
                    // normally; an exception skips it and goes to Log.Exception.
                    _batchExecutionTracker.Execute("CheckActiveDirectoryState", CheckActiveDirectoryState);
                    Log.Info("PreLoad Patching...");
                }
                catch (Exception e)
                {
                    Log.Exception(e, " ", true);
                }
            }
        }

        public static void DoPatch()
        {
            // Only the pending check gates this step; no task is executed, so the try guards just
            // the log call.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("Patching...");
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
                finally
                {
                    // In finally, so the batch is marked done and its serialized state is reported
                    // even if logging throws.
                    _batchExecutionTracker.Done(true, false);
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker), null, null);
                }
            }
        }

        /// <summary>
        /// Returns true whenever a DNS domain is found, whatever the user and group checks find; an
        /// empty domain name or any exception returns false.
        /// </summary>
        public static bool CheckActiveDirectoryState()
        {
            try
            {
                var domainName = IPGlobalProperties.GetIPGlobalProperties();
                string DomainName = $"{domainName.DomainName}";
                // An empty DNS domain name is recorded with value 0, and no LDAP query is
                // attempted.
                if (DomainName == "")
                {
                    Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking", "Connected in domain False", 0);
                    return false;
                }
                else
                {
                    Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking", "Connected in domain True", 1);
                    // Both results are discarded; each check records its own findings as events
                    // and catches its own exceptions.
                    CheckUserState(DomainName);
                    CheckUserGroupMembership();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking-Err", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Overwrites the Filter and scope of the searcher passed in, and these stay set after the
        /// call. A thrown search returns 0 after an -Err event, so a 0 can mean either no matches
        /// or a failure.
        /// </summary>
        public static int GetReusltCount(DirectorySearcher searcher, string filter, bool syncAllow = false)
        {
            try
            {
                if (syncAllow)
                {
                    byte[] cookie = null;
                    searcher.Filter = filter;
                    searcher.SearchScope = SearchScope.Subtree;
                    DirectorySynchronization ds = new DirectorySynchronization();
                    // A null cookie starts a new synchronization search instead of resuming an
                    // earlier one; the control stays attached to the searcher after this call.
                    ds = new DirectorySynchronization(cookie);
                    ds.Option = DirectorySynchronizationOptions.None;
                    searcher.DirectorySynchronization = ds;
                    var results = searcher.FindAll();
                    return results.Count;
                }
                else
                {
                    searcher.Filter = filter;
                    searcher.SearchScope = SearchScope.Subtree;
                    var results = searcher.FindAll();
                    return results.Count;
                }
            }
            catch (Exception ex)
            {
                Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking-Err", ex.Message);
                return 0;
            }
        }
        /// <summary>
        /// The return type depends on the path taken: an int user count when a search succeeds,
        /// false when the sync-enabled search finds no entries or an outer error occurs, or the
        /// exception message when the fallback also fails. The caller discards the value, so the
        /// events are the real output.
        /// </summary>
        public static object CheckUserState(string DomainName)
        {
            try
            {
                byte[]? cookie = null;
                using (DirectoryEntry entry = new DirectoryEntry("LDAP://" + DomainName))
                {
                    using (DirectorySearcher searcher = new DirectorySearcher(entry))
                    {
                        var filter = $"&(objectClass=user)(objectCategory=user)";
                        searcher.Filter = filter;
                        searcher.SearchScope = SearchScope.Subtree;
                        // The first search carries a synchronization control with a null cookie;
                        // if that search throws, the catch below retries without the control.
                        DirectorySynchronization ds = new DirectorySynchronization();
                        ds = new DirectorySynchronization(cookie);
                        ds.Option = DirectorySynchronizationOptions.None;
                        searcher.DirectorySynchronization = ds;


                        try
                        {
                            var adminResults = searcher.FindAll();
                            // A search that succeeds with zero results does not reach the
                            // fallback; it falls through to return false.
                            if (adminResults.Count != 0)
                            {
                                // Value 1 marks that the sync-enabled search returned entries; the
                                // next event carries the user count as its value.
                                Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking", "Is Admin user True", 1);
                                Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking", "User Count", adminResults.Count);
                                var allFilters = new[] { "computer", "group" };
                                try
                                {
                                    foreach (var filterBy in allFilters)
                                    {
                                        // Reuses the same searcher, so each call replaces its
                                        // filter; the counts are reported as "computer Count" and
                                        // "group Count".
                                        var resultCount = GetReusltCount(searcher, $"&(objectClass={filterBy})(objectCategory={filterBy})", true);
                                        Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking", $"{filterBy} Count", resultCount);
                                    }
                                    var resultCount2 = GetReusltCount(searcher, "(&(objectClass=user)(objectCategory=person)(ms-DS-ConsistencyGUID=*))", true);
                                    Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking", $"SyncedUser Count", resultCount2);
                                }
                                catch (Exception ex)
                                {
                                    // GetReusltCount already catches its own failures and returns
                                    // 0, so this catch only sees exceptions from the event calls;
                                    // the user count is still returned.
                                    Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking-Err", ex.Message);
                                }
                                return adminResults.Count;
                            }
                        }
                        catch (Exception AdminException)
                        {
                            try
                            {
                                // A fresh searcher on the same entry; its count is returned even
                                // when it is zero, unlike on the first path.
                                using (var udominSearcher = new DirectorySearcher(entry))
                                {
                                    filter = $"&(objectClass=user)(objectCategory=user)";
                                    udominSearcher.Filter = filter;
                                    udominSearcher.SearchScope = SearchScope.Subtree;
                                    var results = udominSearcher.FindAll();

                                    Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking", "Is Normal user True", 1);
                                    Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking", "User Count", results.Count);
                                    var allFilters = new[] { "computer", "group" };
                                    try
                                    {
                                        foreach (var filterBy in allFilters)
                                        {
                                            // The counts use the fallback searcher, which has no
                                            // sync control attached.
                                            var resultCount = GetReusltCount(udominSearcher, $"&(objectClass={filterBy})(objectCategory={filterBy})");
                                            Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking", $"{filterBy} Count", resultCount);
                                        }
                                        var resultCount1 = GetReusltCount(udominSearcher, "(&(objectClass=user)(objectCategory=person)(ms-DS-ConsistencyGUID=*))");
                                        Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking", $"SyncedUser Count", resultCount1);
                                    }
                                    catch (Exception ex)
                                    {
                                        Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking-Err", ex.Message);
                                    }
                                    return results.Count;
                                }
                            }
                            catch (Exception ex)
                            {
                                Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking-Err", ex.Message);
                                // Returns the message text instead of a count or bool, after
                                // recording it as an -Err event.
                                return ex.Message;
                            }
                        }
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking-Err", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Compares lowercase names. For example, machine SRV1 in domain corp.example becomes
        /// "srv1.corp.example", which must equal a listed controller's lowercased name. Any failure
        /// returns false after an -Err event.
        /// </summary>
        public static bool IsDomainController()
        {
            try
            {
                Domain currentDomain = Domain.GetCurrentDomain();
                string serverName = $"{Environment.MachineName}.{currentDomain.ToString()}".ToLower();
                var domonControllerServer = new List<string>();
                string dcName = "";
                foreach (DomainController item in currentDomain.DomainControllers)
                {
                    dcName = item.Name.ToLower();
                    domonControllerServer.Add(dcName);
                }
                return domonControllerServer.Contains(serverName);
            }
            catch (Exception ex)
            {
                Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking-Err", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// On a domain controller, walks up nested group membership in the directory; elsewhere,
        /// checks the given SIDs directly. An empty list returns false before any lookup.
        /// </summary>
        public static bool IsMemberOfEventLogReadersOrAdministrators(List<string> groupSids)
        {
            try
            {
                if (groupSids.Count == 0)
                {
                    return false;
                }
                bool isDomainController = Zalmevan.Office365.Helpers.Patch.Version_5123_to_5124.IsDomainController();
                if (isDomainController)
                {
                    try
                    {
                        Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking", "Is Domain controller True", 1);
                        using (DirectoryEntry de = Domain.GetCurrentDomain().GetDirectoryEntry())
                        {
                            // Builds one OR filter over all SIDs. SIDs A and B give
                            // "(&(objectClass=group)(|(objectSid=A)(objectSid=B)))", so a single
                            // search returns every matching group.
                            string filter = "(&(objectClass=group)(|";
                            foreach (string sid in groupSids)
                            {
                                filter += $"(objectSid={sid})";
                            }
                            filter += "))";
                            string[] propertiesToLoad = { "objectSid", "memberOf" };
                            using (DirectorySearcher searcher = new DirectorySearcher(de, filter, propertiesToLoad, SearchScope.Subtree))
                            {
                                // Starts as a copy of the input, so the count comparison below can
                                // tell whether any parent SID was added.
                                var groups = new List<string>(groupSids);
                                foreach (SearchResult result in searcher.FindAll())
                                {
                                    // Only SIDs that the search finds as group objects are tested
                                    // here; an input SID with no matching group object is not
                                    // compared against the two values.
                                    string group = new SecurityIdentifier((byte[])result.Properties["objectSid"][0], 0).ToString();
                                    if (group == "S-1-5-32-544" /*BuiltIn_Administrators*/ || group == "S-1-5-32-573" /*Event-Log-Readers*/)
                                    {
                                        return true;
                                    }
                                    // Each memberOf value is a distinguished name that is bound on
                                    // its own to read the parent's objectSid. A parent is added
                                    // only if its objectClass includes group and it has a SID, and
                                    // it is not added twice.
                                    for (var i = 0; i < result.Properties["memberOf"].Count; i++)
                                    {
                                        using (DirectoryEntry grp = new DirectoryEntry($"LDAP://{result.Properties["memberOf"][i]}"))
                                        {
                                            if (grp.Properties["objectClass"].Contains("group") && grp.Properties["objectSid"].Count > 0)
                                            {
                                                var parentSid = new SecurityIdentifier((byte[])grp.Properties["objectSid"][0], 0).ToString();
                                                if (!groups.Contains(parentSid)) groups.Add(parentSid);
                                            }
                                        }
                                    }
                                }
                                // Recurses on the accumulated groups while new parent groups are
                                // found, and the domain-controller check and event are repeated
                                // at every level.
                                if (groups.Count == groupSids.Count)
                                {
                                    // No parent SID was added at this level, so neither target
                                    // group is reachable through the accumulated groups.
                                    return false;
                                }
                                return IsMemberOfEventLogReadersOrAdministrators(groups);
                            }
                        }


                    }
                    catch (Exception ex)
                    {
                        Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking-Err", ex.Message);
                        return false;
                    }
                }
                else
                {
                    try
                    {
                        // No directory lookup is made here; the SIDs are compared as given, so
                        // only a direct match returns true.
                        Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking", "Is Domain Controller False", 0);
                        foreach (string group in groupSids)
                        {
                            if (group == "S-1-5-32-544" /*BuiltIn_Administrators*/ || group == "S-1-5-32-573" /*Event-Log-Readers*/)
                            {
                                return true;
                            }
                        }
                        return false;
                    }
                    catch (Exception ex)
                    {
                        Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking-Err", ex.Message);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking-Err", ex.Message);
                return false;
            }

        }

        /// <summary>
        /// Reads the group SIDs from the current Windows identity and passes their string forms on.
        /// It records the answer with value 1 or 0; any exception returns false with an -Err event.
        /// </summary>
        public static bool CheckUserGroupMembership()
        {
            try
            {
                string userAccName = WindowsIdentity.GetCurrent().Name;
                var groups = WindowsIdentity.GetCurrent().Groups;
                var groupList = new List<string>();
                foreach (var item in groups)
                {
                    groupList.Add(item.Value);
                }
                if (IsMemberOfEventLogReadersOrAdministrators(groupList))
                {
                    Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking", "User can read security event log True", 1);
                    return true;
                }
                else
                {
                    Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking", "User can read security event log False", 0);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Tracker.UpdateAppEvent(patchId + "-ActiveDirectoryTracking-Err", ex.Message);
                return false;
            }
        }


        public static bool SamplePatchFunction()
        {
            return true;
        }
    }
}
