/*
 * Runs one directory collection for the domain record whose id is passed in, reading objects
 * through System.DirectoryServices and handing them in batches to per-type persistence classes.
 * ADSync builds an instance, which creates the progress tracker, and then calls ADCollect.
 * ADCollect walks the record types of the first progress module. For each type, cookiesManager
 * first runs a pass with replicated attributes, which uses DirectorySynchronization cookies once
 * the initial sync is done. For most types it then runs a second, cookie-less pass with
 * non-replicated attributes. LoopAdOjects pulls every result into a list, splits it into batches
 * of 100 and sends each batch to updateObjectData. The remaining steps of ADCollect, and then
 * UpdateCollectionProgress, finish the run: manager links, the initial-sync flag, time-gated extra
 * refreshes and the tenant status row.
 */
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.ActiveDirectory.Helpers;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using Zalmevan.ActiveDirectory.Operations.Statistics;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Security;
using ActiveDirectory.Operations.Delegation;
using System.Collections.Concurrent;
using Zalmevan.ProductCore.AppEnvironment;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using static Zalmevan.ActiveDirectory.AD.PersistentObject.ADComputers;
using static Zalmevan.ActiveDirectory.AD.PersistentObject.ADUsers;
using static Zalmevan.ActiveDirectory.AD.PersistentObject.ADContact;
using static Zalmevan.ActiveDirectory.AD.PersistentObject.ADPrinters;
using static Zalmevan.ActiveDirectory.AD.PersistentObject.SPNAccountInfo;
using static Zalmevan.ActiveDirectory.AD.PersistentObject.ADBitLocker;
using static Zalmevan.ActiveDirectory.AD.PersistentObject.ADGroups;
using static Zalmevan.ActiveDirectory.AD.PersistentObject.ADOUList;
using static Zalmevan.ActiveDirectory.AD.PersistentObject.ADOuGpoLinks;
using static Zalmevan.ActiveDirectory.AD.PersistentObject.ADDomains;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement;
using Zalmevan.ActiveDirectory.Operations;
using ChangeManagementService = Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.ChangeManagementService;

namespace Zalmevan.ActiveDirectory.AD.Operations.Sync
{
    /// <summary>
    /// An instance carries the progress state of one run. Most members are static and receive that
    /// instance or its progress object as parameters.
    /// </summary>
    public class ActiveDirectorySync
    {
        /// <summary>
        /// Static, so it is shared by every instance. errorMsgCollection only fills it while it is
        /// empty, so the first message is kept, and it is passed to FinalizeStat as the run's error
        /// text.
        /// </summary>
        private static string errorMsg = null;
        /// <summary>
        /// Only reached through null-conditional calls, so nothing runs on it while it is null.
        /// </summary>
        public static global::ActiveDirectory.Operations.Statistics.ADInitialSyncStatCalculator objectSyncInfo = null;

        /// <summary>
        /// Created in the constructor. searchResult increments its totalCount once per directory
        /// result read.
        /// </summary>
        private ADCollectionProgress _ADCollectionProgress = null;

        /// <summary>
        /// Assigned from the first module only in the full-collection branch of ADCollect. It stays
        /// null if ADCollect fails earlier, which is why the catch uses ?. on it.
        /// </summary>
        private ADCollectionProgress.ModuleInfo _moduleInfo = null;

        /// <summary>
        /// Set only by ADCollect's catch. UpdateCollectionProgress reads it afterwards to choose
        /// between reporting success and reporting failure.
        /// </summary>
        private string ErrorMessage = null;

        private string ErrorReason = null;

        /// <summary>
        /// The progress tracker is bound to the domain id and posts its first status message as
        /// soon as the instance exists.
        /// </summary>
        public ActiveDirectorySync(int id)
        {
            _ADCollectionProgress = new ADCollectionProgress(id);
            _ADCollectionProgress.UpdateProgress("Fetching AD Collection detailes");
        }

        /// <summary>
        /// Returns totalCount, the number of results read across all searches of the run. Every
        /// cookie and non-cookie pass adds to it, so an object fetched by both passes counts twice.
        /// It returns 0 only if the constructor or the progress update throws, because ADCollect
        /// handles its own failures.
        /// </summary>
        public static int ADSync(int id)
        {
            ActiveDirectorySync adActivityClient = null;

            try
            {
                adActivityClient = new ActiveDirectorySync(id);
                Log.Info("ActiveDirectory Sync started_AD");

                // Resets the counter so that only results from this run are counted.
                adActivityClient._ADCollectionProgress.totalCount = 0;

                // With state false, the full collection runs and the returned searcher is always
                // null, so the value is ignored.
                adActivityClient.ADCollect(false, id, adActivityClient);

                // Must run after ADCollect, because it reads the ErrorMessage that ADCollect's
                // catch may have set.
                UpdateCollectionProgress(adActivityClient);

                return adActivityClient._ADCollectionProgress.totalCount;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, " ");
            }

            return 0;
        }

        /// <summary>
        /// Maps the record-type string to the type name used as the attribute-cache key.
        /// cookiesManager and LoopAdOjects index this map directly, so a type missing here throws
        /// KeyNotFoundException, and ADCollect's catch turns that into a failed run.
        /// </summary>
        public static Dictionary<string, string> activeDirectoryEntities = new Dictionary<string, string>()
        {
            {"user", "Zalmevan.ActiveDirectory.AD.PersistentObject.ADUsers" }, {"group", "Zalmevan.ActiveDirectory.AD.PersistentObject.ADGroups" }, {"computer", "Zalmevan.ActiveDirectory.AD.PersistentObject.ADComputers" }, {"contact", "Zalmevan.ActiveDirectory.AD.PersistentObject.ADContact" }, {"printQueue", "Zalmevan.ActiveDirectory.AD.PersistentObject.ADPrinters" }, {"organizationalUnit", "Zalmevan.ActiveDirectory.AD.PersistentObject.ADOUList" }, {"msfve_recoveryinformation", "Zalmevan.ActiveDirectory.AD.PersistentObject.ADBitLocker" }, { "servicePrincipalName", "Zalmevan.ActiveDirectory.AD.PersistentObject.SPNAccountInfo" }, { "trustedDomain", "Zalmevan.ActiveDirectory.AD.PersistentObject.TrustedDomainDetails"},
        };

        /// <summary>
        /// With state true it only builds and returns a searcher on a new domain root entry, which
        /// the caller owns and disposes. With state false it runs the
        /// full collection and returns null. Failures are caught here and written to the tenant
        /// status instead of being thrown.
        /// </summary>
        public DirectorySearcher ADCollect(bool state, int id, ActiveDirectorySync adActivityClient)
        {
            // Filled with manager pairs by the non-cookie user and contact passes. It is consumed
            // by getManagerTreeDetails after every type is done, so user and contact must be
            // processed before that point.
            Dictionary<string, List<string>> ManagerWithManagedObjects = new Dictionary<string, List<string>>();
            // Passed only to the cookie passes. The group branch of LoopAdOjects hands it to
            // ADLinks.UpdateGroupLinks and then clears it.
            Dictionary<Guid, Dictionary<Guid, string>> stringDictionary = new Dictionary<Guid, Dictionary<Guid, string>>();

            try
            {
                // The NormalUser and initialSyncIsDone flags read here decide how each searcher
                // below is configured for the whole run.
                var domainDetailes = TableCache.Get<ADDomains>(id.ToString());
                ADObjectTransformer.primaryIdDictionaryMapping(domainDetailes);
                ADObjectTransformer.GetServerTimeZone(domainDetailes);


                using DirectoryEntry root = ADCommonFunctions.rootEntry(domainDetailes);
                string rootGuid = root.Guid.ToString();
                using DirectorySearcher searcher = new DirectorySearcher(root);

                // The early return skips every post-collection step below. The caller gets a
                // searcher built on a second root entry, so disposing root and searcher when this
                // method exits leaves it usable.
                if (state)
                {
                    return new DirectorySearcher(ADCommonFunctions.rootEntry(domainDetailes));
                }
                else
                {

                    byte[] ADcookie = getCookie(id);

                    // Only the first module is used, and its recordTypes set the order in which
                    // types are collected.
                    var custProgress = _ADCollectionProgress.info[0];
                    _moduleInfo = custProgress;
                    _moduleInfo.Started();

                    foreach (ADCollectionType recordType in custProgress.recordTypes)
                    {
                        using DirectorySearcher adsisearcher = new DirectorySearcher(root);
                        adsisearcher.SearchScope = SearchScope.Subtree;
                        // For non-NormalUser domains after the first sync, a cookie-less
                        // DirectorySynchronization is attached first. cookiesManager then replaces
                        // it with one built from the stored per-type cookie.
                        if (!domainDetailes.NormalUser && domainDetailes.initialSyncIsDone)
                        {
                            DirectorySynchronization directorySynchronizationNd = new DirectorySynchronization();
                            DirectorySynchronization directorySynchronization = new DirectorySynchronization();
                            adsisearcher.DirectorySynchronization = directorySynchronization;
                        }
                        string computedProperties = recordType.ToString();
                        _ADCollectionProgress.adSyncInfo.UpdateClients("Starting Sync...", "Collecting Active Directory " + computedProperties + " properties..", null);

                        // Paging is turned on only for the first full pull. After that, and for
                        // printQueue at any time, the search goes through
                        // DirectorySynchronization, which cookiesManager sets up.
                        if (!domainDetailes.initialSyncIsDone && computedProperties != "printQueue")
                        {
                            adsisearcher.PageSize = 1000;
                        }

                        // This is the replicated-attribute pass, and it stores a new cookie
                        // afterwards. Passing root lets the group branch run its follow-up
                        // searches by GUID.
                        cookiesManager(adsisearcher, domainDetailes, computedProperties, ADcookie, adActivityClient, true, ManagerWithManagedObjects, stringDictionary, _ADCollectionProgress, root);
                        // These three types get no non-replicated pass. The second pass gets no
                        // root and no stringDictionary because the group-link step only runs when
                        // cookies are enabled.
                        if (computedProperties != "organizationalUnit" && computedProperties != "msfve_recoveryinformation" && computedProperties != "printQueue")
                        {
                            using DirectorySearcher nonCookieSearcher = new DirectorySearcher(root);
                            nonCookieSearcher.SearchScope = SearchScope.Subtree;
                            nonCookieSearcher.PageSize = 1000;
                            cookiesManager(nonCookieSearcher, domainDetailes, computedProperties, ADcookie, adActivityClient, false, ManagerWithManagedObjects, null, _ADCollectionProgress);
                        }

                    }

                    // Runs once, after all types, so it sees the manager pairs gathered from both
                    // users and contacts.
                    MelteTiaLinks.getManagerTreeDetails(ManagerWithManagedObjects, domainDetailes);

                    ManagerWithManagedObjects.Clear();

                    try
                    {
                        // The flag is set on a deep copy, written to the database and then put
                        // back into the cache, so the next run takes the cookie path. Only
                        // COMException is caught here; any other error goes to the outer catch.
                        if (!domainDetailes.initialSyncIsDone)
                        {
                            var adDomains = TableCache.Get<ADDomains>(id.ToString()).DeepCopy();
                            adDomains.initialSyncIsDone = true;
                            Boolean status = DBService.Update(adDomains);
                            TableCache.Put<ADDomains>(adDomains);
                        }
                    }
                    catch (COMException ex)
                    {
                        Log.Exception(ex, "The set cookie error ");
                    }


                }

                // The non-replicated sync runs if it has never run, if 30 or more minutes have
                // passed, or if a user started the task. For example, a scheduled run 20 minutes
                // after the last one skips it.
                if (domainDetailes.nonReplecatedSyncIsDone != null)
                {
                    var currentDateTime = DateTime.Now;
                    TimeSpan timeDifference = (TimeSpan)(currentDateTime - domainDetailes?.nonReplecatedSyncIsDone);

                    if (timeDifference.TotalMinutes >= 30)
                    {
                        ActiveDirectoryNonReplicaSync.AdNonReplicaSync(domainDetailes.id);
                    }
                    else if (_ADCollectionProgress.adSyncInfo.isUserTask)
                    {
                        ActiveDirectoryNonReplicaSync.AdNonReplicaSync(domainDetailes.id);
                    }

                }

                else
                {
                    ActiveDirectoryNonReplicaSync.AdNonReplicaSync(domainDetailes.id);
                }

                // These refreshes are gated to once a day. With a last run 25 hours ago, the OU
                // GPO links, SPN details, default GPO info (only if tenant info is cached), UPN
                // suffixes and NetBIOS name are all refreshed. A user-started task updates the UPN
                // suffixes again at the end of this block even if they were just updated.
                if (domainDetailes.spnSyncDone != null)
                {
                    var currentDateTime = DateTime.Now;
                    TimeSpan? timeDifference = currentDateTime - domainDetailes?.spnSyncDone;
                    if (timeDifference.HasValue && timeDifference.Value.TotalDays >= 1)
                    {
                        ADOuGpoLinks.UpdateOUgpoLink(domainDetailes.id);
                        SPNAccountInfo.UpdateSPNDetails(domainDetailes.id);
                        AdTenantInfo tenantinfo = ScopeInfoCache<AdTenantInfo>.Get(domainDetailes.id);
                        if (tenantinfo != null)
                        AdTenantInfo.UpdateDefaultGPOInfo(tenantinfo, domainDetailes.DistinguishedName, domainDetailes.UserName, SecurityHelper.Decrypt(domainDetailes.PassWord));
                        updateUPNSuffixes(domainDetailes.id);
                        ADCommonFunctions.GetNetBiosNameFromDnsDomain(domainDetailes.id);
                    }
                    else if (AppConfig.IsDevMode && _ADCollectionProgress.adSyncInfo.isUserTask)
                    {
                        ADCommonFunctions.GetNetBiosNameFromDnsDomain(domainDetailes.id);
                        ADOuGpoLinks.UpdateOUgpoLink(domainDetailes.id);
                        SPNAccountInfo.UpdateSPNDetails(domainDetailes.id);
                        updateUPNSuffixes(domainDetailes.id);
                    }
                    if (_ADCollectionProgress.adSyncInfo.isUserTask)
                        updateUPNSuffixes(domainDetailes.id);
                }
                else
                {
                    // On a domain with no recorded SPN sync, only the OU GPO links and SPN details
                    // are refreshed.
                    ADOuGpoLinks.UpdateOUgpoLink(domainDetailes.id);
                    SPNAccountInfo.UpdateSPNDetails(domainDetailes.id);

                }

                UpdateChangeTrack();
                ChangeManagementService.ChangeTrackPostCollection.UpdatePostCollection(false);

                // Indexing [0] throws if no tenant row matches, and control then passes to the
                // catch below.
                var tenantInfo = DBService.GetSession().Query<AdTenantInfo>().Where(x => x.TenantId == domainDetailes.id).ToList()[0];
                // SyncStatus is reset to 0 only when advanced reporting is off; otherwise the
                // stored value is left as it is.
                if (!tenantInfo.AdvancedReporting)
                {
                    tenantInfo.SyncStatus = 0;
                    ScopeInfoCache<AdTenantInfo>.Update(tenantInfo);
                }
                // A null UserName means the collection runs as LocalSystem.
                tenantInfo.CredentialStatus = ((object)domainDetailes.UserName != null) ? "The account " + domainDetailes.UserName + " is being used for data collection." : "The account LocalSystem is being used for data collection.";
                     ScopeInfoCache<AdTenantInfo>.Update(tenantInfo);

                // Marks the task and the module as finished, then drops the cached directory
                // context and domain controller for this domain.
                _ADCollectionProgress.adSyncInfo.Finish(new TaskResult(true, -99));
                _moduleInfo.Finished();
                ADCommonFunctions.RemoveContext(domainDetailes.id);
                ADCommonFunctions.RemoveDomainController(domainDetailes.id);
            }
            catch (Exception ex)
            {

                // Masking with 0xFFFFFFFF turns the signed HResult into its unsigned hex form. For
                // example, -2147016646 becomes "0x8007203A", which matches the first code checked
                // below.
                var code = ex.HResult;
                var sCode = $"0x{code & 0xFFFFFFFF:X}";
                var finalMsg = ADConnectionErrorHandler.ErrorDisplayINfo(ex.Message, $"0x{code & 0xFFFFFFFF:X}");


                // This runs the same tenant-row lookup as the success path, so an empty table
                // throws here as well, this time out of the catch.
                var tenantInfo = DBService.GetSession().Query<AdTenantInfo>().Where(x => x.TenantId == id).ToList()[0];
                if (!tenantInfo.AdvancedReporting)
                {
                    tenantInfo.SyncStatus = 0;
                    ScopeInfoCache<AdTenantInfo>.Update(tenantInfo);
                }
                // Only these two codes rewrite CredentialStatus. Any other error leaves the stored
                // credential text unchanged.
                if (sCode == "0x8007203A" || sCode == "0x8007052E")
                {
                    tenantInfo.CredentialStatus = sCode == "0x8007203A" ? "Domain connection failed due to an invalid or unreachable DNS. Error code: 0x8007203A" : "The username or password is incorrect. Update the credentials. Error code: 0x8007052E";
                    ScopeInfoCache<AdTenantInfo>.Update(tenantInfo);
                }
                // Every failure is reported with the "Credential error" prefix. Setting
                // ErrorMessage makes UpdateCollectionProgress report failure afterwards.
                _ADCollectionProgress.adSyncInfo.Finish(new TaskResult(false, "Credential error - " + finalMsg));
                Log.Exception(ex, "Error while validating username and password");
                ErrorMessage = finalMsg;
                // _moduleInfo is null when the failure happened before the module was started.
                _moduleInfo?.Finished();
            }

            return null;
        }

        /// <summary>
        /// Function Is To Do Updations/Insertions Based On The Sync Flag
        /// </summary>
        /// <param name="searcher"> Directory Searcher </param>
        /// <param name="domainDetailes"> Domain Details </param>
        /// <param name="computedProperties">Object Classes </param>
        /// <param name="ADcookie"> Cookies </param>
        /// <param name="adActivityClient"> Active directory progress status</param>
        /// <param name="isCookiesEnable"> Cookie enable </param>
        public static void cookiesManager(DirectorySearcher searcher, ADDomains domainDetailes, string computedProperties, byte[] ADcookie, ActiveDirectorySync adActivityClient, bool isCookiesEnable, Dictionary<string, List<string>> ManagerWithManagedObjects, Dictionary<Guid, Dictionary<Guid, string>> stringDictionary = null, ADCollectionProgress _ADCollectionProgress = null, DirectoryEntry root = null)
          {
            byte[] cookie = null;
            Dictionary<string, Attributes> attributeDetails = null;
            // Both passes share the same object-class filter and differ only in which attributes
            // they load and whether a cookie is involved.
            searcher.Filter = ADCommonFunctions.SearchFilter(computedProperties);
            if (isCookiesEnable)
            {
                // Attribute names are lowercased as keys so that later lookups do not depend on
                // case.
                attributeDetails = AttributesCache.GetAttributesesByNameMap(activeDirectoryEntities[computedProperties]).ToDictionary(pair => pair.Key.ToLower(), pair => pair.Value);
                // printQueue always runs through DirectorySynchronization, even on the first sync.
                // Other types use it only after the initial sync is done.
                if (domainDetailes.initialSyncIsDone || computedProperties == "printQueue")
                {
                    // The incoming ADcookie is replaced by the per-type cookie column, so the
                    // value passed by the caller is not used on this path.
                    ADcookie = GetADCookie(domainDetailes, computedProperties);
                    searcher.DirectorySynchronization = setDirectorySync(domainDetailes.NormalUser, ADcookie);
                }

            }
            else
            {
                attributeDetails = AttributesCache.GetNonReplicatedAttributedDetails(activeDirectoryEntities[computedProperties]).ToDictionary(pair => pair.Key.ToLower(), pair => pair.Value);
            }
            LoopAdOjects(searcher, domainDetailes, computedProperties, adActivityClient, attributeDetails, isCookiesEnable, ManagerWithManagedObjects, stringDictionary, _ADCollectionProgress, root);

            // The cookie is read only after LoopAdOjects has enumerated the results and is then
            // stored under the type's cookie column. The conditions match those that attached
            // DirectorySynchronization above.
            if (isCookiesEnable && (domainDetailes.initialSyncIsDone || computedProperties == "printQueue"))
            {
                cookie = prepareCookie(searcher, domainDetailes.NormalUser, domainDetailes, computedProperties);
                setCookie(cookie, domainDetailes.id, computedProperties);
            }

        }

        public static void LoopAdOjects(DirectorySearcher searcher, ADDomains domainDetailes, string computedProperties, ActiveDirectorySync adActivityClient, Dictionary<string, Attributes> attributeDetails, bool isCookiesEnable, Dictionary<string, List<string>> ManagerWithManagedObjects, Dictionary<Guid, Dictionary<Guid, string>> stringDictionary = null, ADCollectionProgress _ADCollectionProgress = null, DirectoryEntry root = null)
        {
            // Tombstone lets deleted objects come back in the results alongside live ones.
            searcher.Tombstone = true;

  
            List<SearchResult> results = searchResult(false, searcher, attributeDetails, adActivityClient);

            Log.Info($"AD {domainDetailes.id} domain {computedProperties} Update Start" + isCookiesEnable + $" Processing {results.Count}.....");

            // Results are processed in batches of 100. For example, 250 results give 3 batches of
            // 100, 100 and 50.
            int batchSize = 100;
            int totalBatches = (int)Math.Ceiling((double)results.Count / batchSize);

            // Above 5000 results, two tasks share the batches in turn: task 0 takes batches 0, 2,
            // 4 and so on, task 1 takes 1, 3, 5. With 5200 results that makes 52 batches, 26 per
            // task. Progress messages can therefore arrive out of order.
            if (results.Count > 5000)
            {
                int threadCount = 2;
                var tasks = new ConcurrentBag<Task>();
                for (int t = 0; t < threadCount; t++)
                {
                    int ti = t;
                    tasks.Add(Task.Run(() =>
                    {
                        for (int batch = ti; batch < totalBatches; batch += threadCount)
                        {
                            UpdateSyncDetail(isCookiesEnable, _ADCollectionProgress, batch, batchSize, results.Count, computedProperties);
                            int start = batch * batchSize;
                            int end = Math.Min(start + batchSize, results.Count);
                            List<SearchResult> batchResults = results.GetRange(start, end - start);
                            // isLastBatch is left false here, so the computer follow-up steps are
                            // not run per batch; they run once after both tasks finish.
                            updateObjectData(computedProperties, batchResults, domainDetailes.id, attributeDetails, isCookiesEnable);
                        }
                    }));
                }
                // Blocks until both tasks end, so that the follow-up steps see every batch
                // written.
                Task.WhenAll(tasks).GetAwaiter().GetResult();
                // Machine type and entity rules for computers run once, after both tasks finish.
                if (computedProperties == "computer")
                {
                    ADComputers.UpdateMachineType(TaskContext.GetCurrent().taskId);
                    EntityTracker.ExecuteRule<ADEntities.ADComputersEntity>(ActiveDirectoryDelegationControl.Tenant.id, domainDetailes.id);
                }
            }
            else if (results.Count > 0)
            {
                for (int batch = 0; batch < totalBatches; batch++)
                {

                    // Extract batch
                    UpdateSyncDetail(isCookiesEnable, _ADCollectionProgress, batch, batchSize, results.Count, computedProperties);
                    int start = batch * batchSize;
                    int end = Math.Min(start + batchSize, results.Count);
                    List<SearchResult> batchResults = results.GetRange(start, end - start);
                    // On the sequential path, the last batch sets isLastBatch, which triggers the
                    // computer follow-up steps inside updateObjectData.
                    updateObjectData(computedProperties, batchResults, domainDetailes.id, attributeDetails, isCookiesEnable, batch == totalBatches - 1);
                }
            }
            // OU counts are recomputed only after a cookie or full pass actually returned OUs.
            if (computedProperties == "organizationalUnit" && results.Count > 0)
            {
                ADOUList.UpdatCount(domainDetailes.id);
            }

            // After the group pass, every returned group is fetched again by objectGUID with the
            // full group attribute set. Those results drive UpdateGroupLinks, and then the
            // nested-members materialized view is dropped and rebuilt.
            if (computedProperties == "group" && isCookiesEnable)
            {
                var attributeDetails1 = AttributesCache.GetAttributesesByNameMap(activeDirectoryEntities["group"]).ToDictionary(pair => pair.Key.ToLower(), pair => pair.Value);
                List<SearchResult> attributeDetails2;
                using DirectorySearcher searcher2 = new DirectorySearcher(root);
                searcher2.Filter = ADCommonFunctions.SearchFilter(computedProperties);
                attributeDetails2 = LoadMoreAttributesByObjectGuidBatches(results, batchSize, root, attributeDetails1);

                ADLinks.UpdateGroupLinks(results, attributeDetails2, domainDetailes.id, stringDictionary, _ADCollectionProgress);
                attributeDetails2?.Clear();
                stringDictionary?.Clear();

                var viewDeclarations = new List<Type>();
                viewDeclarations.Add(typeof(ADGroupMembersNestedView));

                DBService.RebuildViewsOnTable(viewDeclarations, () =>
                {
                    DBService.DropMaterilaizedView(ADGroupMembersNestedViewMap.viewName);
                    ADGroupMembersNestedViewMap.CreateView();
                });
                
            }

            // In the non-replicated pass, users and contacts are searched again with
            // distinguishedName to collect manager pairs into the shared dictionary.
            if (!isCookiesEnable && (computedProperties == "user" || computedProperties == "contact"))
            {
                using SearchResultCollection Results = ActiveDirectoryNonReplicaSync.propertyForsearch(searcher, attributeDetails, "distinguishedName");
                MelteTiaLinks.getManagerDetails(Results, ManagerWithManagedObjects);
            }

            if (!isCookiesEnable && (computedProperties == "user"))
                MelteTiaLinks.getMangerWithoutDirReport(domainDetailes, ManagerWithManagedObjects);


            // searchResult appends to PropertiesToLoad, so it is cleared to keep this searcher
            // from carrying the attribute list further.
            searcher.PropertiesToLoad.Clear();

            results?.Clear();
        }

        /// <summary>
        /// Picks the persistence routine by record-type string. The strings are distinct, so at
        /// most one branch runs, and a type with no branch returns true without writing anything.
        /// Any exception is logged and turned into false.
        /// </summary>
        public static bool updateObjectData(string computedProperties, List<SearchResult> objectResult, int domainId, Dictionary<string, Attributes> attributeDetails, bool isCookiesFlow, bool isLastBatch = false
        )
        {
            try
            {

                if (computedProperties == "user")
                {
                    ADUsers.UpdateADUser(objectResult, domainId, attributeDetails, isCookiesFlow);
                }
                if (computedProperties == "group")
                {
                    ADGroups.UpdateGroup(objectResult, domainId, attributeDetails, isCookiesFlow);
                }
                if (computedProperties == "computer")
                {
                    ADComputers.updateComputer(objectResult, domainId, attributeDetails, isCookiesFlow: isCookiesFlow);
                    // Machine type and the computer entity rule run only once, on the final batch
                    // of a sequential run.
                    if (isLastBatch)
                    {
                        ADComputers.UpdateMachineType(TaskContext.GetCurrent().taskId);
                        EntityTracker.ExecuteRule<ADEntities.ADComputersEntity>(ActiveDirectoryDelegationControl.Tenant.id, domainId);
                    }
                }
                if (computedProperties == "msfve_recoveryinformation")
                {
                    ADBitLocker.updateBitlocker(objectResult, domainId, attributeDetails);
                }

                if (computedProperties == "contact")
                {
                    ADContact.updateContact(objectResult, domainId, attributeDetails, isCookiesFlow);
                }

                if (computedProperties == "organizationalUnit")
                {
                    ADOUList.UpdateOUList(objectResult, domainId, attributeDetails, isCookiesFlow);
                }

                if (computedProperties == "printQueue")
                {
                    ADPrinters.UpdateADPrinter(objectResult, domainId, attributeDetails);
                }

                if (computedProperties == "trustedDomain")
                {
                    TrustedDomainDetails.UpdateTrustDomainBatch(objectResult, domainId, attributeDetails, isCookiesFlow);
                }

                return true;

            }
            catch (Exception ex)
            {
                Log.Exception(ex, computedProperties + " update method returned error...");
                return false;
            }


        }

        /// <summary>
        /// Keeps the first message only; later calls do nothing while errorMsg already holds text.
        /// </summary>
        public static void errorMsgCollection(string message)
        {
            if (errorMsg.IsNullOrEmpty())
            {
                errorMsg = message;
            }
        }

        /// <summary>
        /// Finds the cookie column by name through reflection, ignoring case. For example, "group"
        /// reads the groupCookie property. A type without such a property throws ArgumentException.
        /// </summary>
        public static byte[] GetADCookie(ADDomains domainDetails, string computedProperties)
        {
            PropertyInfo propertyInfo = typeof(ADDomains).GetProperty($"{computedProperties}Cookie", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (propertyInfo == null)
            {
                throw new ArgumentException($"Invalid computed property: {computedProperties}");
            }

            return (byte[])propertyInfo.GetValue(domainDetails);
        }



        /// <summary>
        /// Function to get cookies from table based on domain ID
        /// </summary>
        public static byte[] getCookie(int domainid)
        {
            // Reads the general cookie column from a deep copy of the cached domain.
            var adDomains = TableCache.Get<ADDomains>(domainid.ToString()).DeepCopy();
            byte[] adCookie = adDomains.cookie;
            return adCookie;
        }

        public static void UpdateCollectionProgress(ActiveDirectorySync adActivityClient)
        {
            // A whitespace-only ErrorMessage counts as success. Statistics are finalized only on
            // success.
            if (string.IsNullOrWhiteSpace(adActivityClient.ErrorMessage))
            {
                objectSyncInfo?.FinalizeStat(true, errorMsg);
                adActivityClient._ADCollectionProgress.Success();
            }
            else
            {
                adActivityClient._ADCollectionProgress.Failure(adActivityClient.ErrorMessage, false);
            }

        }
        public void HandlePostCollectActionsCall()
        {
            UpdateChangeTrack();
            objectSyncInfo?.FinalizeStat(true, errorMsg);
        }

        /// <summary>
        /// Function to get prepared cookie
        /// </summary>
        public static byte[] prepareCookie(DirectorySearcher searcher, bool normalUser, ADDomains domainDetailes, string computedProperties = "")
        {
            try
            {
                byte[] cookie = null;
                // NormalUser domains never get a cookie. Others get one only where cookiesManager
                // attached DirectorySynchronization; a COMException also yields null.
                if (!normalUser)
                {
                    if (domainDetailes.initialSyncIsDone || computedProperties == "printQueue")
                        cookie = searcher.DirectorySynchronization.GetDirectorySynchronizationCookie();

                }
                return cookie;
            }
            catch (COMException ex)
            {
                Log.Exception(ex, "The set cookie error ");
                return null;
            }
        }

        public static bool setCookie(byte[] cookie, int id, string computedProperties)
        {
            try
            {
                // A null cookie writes nothing but still returns true.
                if (cookie != null)
                {
                    var adDomains = TableCache.Get<ADDomains>(id.ToString()).DeepCopy();
                    // During the first full pull only printQueue runs under
                    // DirectorySynchronization. Its cookie is therefore copied into the user,
                    // group, computer and contact columns, which the next run reads through
                    // GetADCookie.
                    if (!adDomains.initialSyncIsDone && computedProperties == "printQueue")
                    {
                        HashSet<string> objectClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                        {
                            "user",
                            "group",
                            "computer",
                            "contact"
                        };

                        foreach (var objectClass in objectClasses)
                        {
                            ADCommonFunctions.Updatecookie(cookie, adDomains, objectClass + "Cookie");
                        }
                    }
                    // organizationalUnit never has a cookie stored.
                    if (computedProperties != "organizationalUnit")
                        ADCommonFunctions.Updatecookie(cookie, adDomains, computedProperties + "Cookie");
                }
                return true;
            }
            catch (COMException ex)
            {
                Log.Exception(ex, "The set cookie error ");
                return false;
            }
        }

        public static DirectorySynchronization setDirectorySync(bool NormalUser, byte[] ADcookie)
        {
            try
            {
                DirectorySynchronization directorySynchronization = new DirectorySynchronization();
                // NormalUser domains get a cookie-less synchronization object. All others resume
                // from the stored cookie with no extra options.
                if (!NormalUser)
                {
                    directorySynchronization = new DirectorySynchronization(ADcookie);
                    directorySynchronization.Option = DirectorySynchronizationOptions.None;
                }
                return directorySynchronization;
            }
            catch (COMException ex)
            {
                Log.Exception(ex, "The set cookie error ");
                return null;
            }
        }


        /// <summary>
        /// Dispatches security-descriptor updates for users, groups and computers. Exceptions are
        /// swallowed, and the result is false on every path.
        /// </summary>
        public static bool SecurityDescriptor(int DomainId, SearchResultCollection Results, string objectClass)
        {
            try
            {
                if (objectClass == "user")
                {
                    ADUserSecurityDescriptor.UpdateSecurityDescriptor(Results, DomainId);
                }
                else if (objectClass == "group")
                {
                    ADGroupSecurityDescriptor.UpdateGroupSecurityDescriptor(Results, DomainId);
                }
                else if (objectClass == "computer")
                    ADComputerSecurityDescriptor.UpdateComputerSecurityDescriptor(Results, DomainId);
            }
            catch
            {
            }


            return false;
        }

        public static List<SearchResult> searchResult(bool sync, DirectorySearcher searcher, Dictionary<string, Attributes> attributeDetails = null, ActiveDirectorySync adActivityClient = null)
        {
            try
            {
                //Defined the list<SearchResult> for storing the search results.
                var result = new List<SearchResult>();
                if (attributeDetails != null)
                {
                    // Attribute keys containing '_' are sent with '-' instead; for example, a key
                    // such as when_changed is requested as when-changed.
                    searcher.PropertiesToLoad.AddRange(attributeDetails.Keys.Select(key => key.Contains('_') ? key.Replace('_', '-') : key).ToArray());
                }

                // objectguid and primaryGroupID are always requested, whatever the attribute map
                // holds.
                searcher.PropertiesToLoad.Add("objectguid");
                searcher.PropertiesToLoad.Add("primaryGroupID");
              
                using SearchResultCollection resultCollection = searcher.FindAll();

                // Reads the whole result set into memory and counts each result into the run's
                // totalCount when an instance is given. A COMException returns null instead of a
                // list.
                foreach (SearchResult Properties in resultCollection)
                {
                    if (adActivityClient != null) adActivityClient._ADCollectionProgress.totalCount++;
                    result.Add(Properties);
                }

                return result;

            }
            catch (COMException ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        public static void UpdateChangeTrack()
        {
        }

        #region Object Count Update

        public static void updateUPNSuffixes(int domainId)
        {
            // Works on the cached domain object itself, then saves it to the database and puts it
            // back into the cache.
            var adsDomain = TableCache.Get<ADDomains>(domainId.ToString());
            var upnSuffixValue = ADCommonFunctions.GetUpnSuffixes(adsDomain);
            adsDomain.uPNSuffixes = upnSuffixValue;
            DBService.Update(adsDomain);
            TableCache.Put<ADDomains>(adsDomain);
        }
        #endregion
        #region updates

        public static void UpdateSyncDetail(bool isCookiesEnable, ADCollectionProgress _ADCollectionProgress, int batch, int batchSize, int resultCount, string computedProperties)
        {
            if (isCookiesEnable)
            {
                // The count shows the results handled before this batch. With batchSize 100 and
                // 250 users, batch 2 shows "Processed 200 of 250 user details...".
                _ADCollectionProgress.adSyncInfo.UpdateClients("Starting Sync...", $"Processed {batch * batchSize} of {resultCount} {computedProperties} details...", null);
            }
            else
            {
                _ADCollectionProgress.adSyncInfo.UpdateClients("Starting Sync...", $"Processed {batch * batchSize} of {resultCount} {computedProperties} Non-Replicated details...", null);
            }
        }


        #endregion
        /// <summary>
        /// Function to load attributes by object guid
        /// Collect the attributes which is not present in cookie then search in the batches of 100.
        /// </summary>
        public static List<SearchResult> LoadMoreAttributesByObjectGuidBatches(List<SearchResult> results, int batchSize, DirectoryEntry root = null, Dictionary<string, Attributes> attributeDetails = null)
        {
            try
            {

                // Avoid duplicates with Distinct()
                var guidList = results
                    .Where(r => r.Properties.Contains("objectGUID"))
                    .Select(r => new Guid((byte[])r.Properties["objectGUID"][0]))
                    .Distinct()
                    .ToList();

                var allResults = new List<SearchResult>();
                // Each chunk becomes one OR filter over its GUIDs with its own searcher. For
                // example, 250 groups and a batchSize of 100 make 3 searches.
                foreach (var chunk in guidList.Chunk(batchSize))
                {
                    var filter = ADCommonFunctions.BuildGuidOrFilter(chunk);
                    using var searcher = new DirectorySearcher(root)
                    {
                        SearchScope = SearchScope.Subtree,
                        Filter = filter
                    };

                    if (attributeDetails != null)
                    {
                        searcher.PropertiesToLoad.AddRange(attributeDetails.Keys.Select(key => key.Contains('_') ? key.Replace('_', '-') : key).ToArray());
                    }

                    searcher.PageSize = 1000;

                    using var resultCollection = searcher.FindAll();
                    foreach (SearchResult Properties in resultCollection) allResults.Add(Properties);

                }
                guidList.Clear();

                return allResults;
            }
            catch (Exception ex)
            {
                Log.Info(ex.ToString());
                return null;
            }
        }
    }
   
}
