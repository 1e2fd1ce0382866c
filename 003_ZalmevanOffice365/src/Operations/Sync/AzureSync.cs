/*
 * Mirrors one tenant's directory objects from Microsoft Graph into the database and then
 * recomputes links, counts and sync status that depend on them. A caller runs CheckPreRequisites
 * first, because it creates the stat calculator and the initial-sync file path and decides whether
 * a forced full sync is pending. It then calls Collect once per object type and finishes with
 * HandlePostCollectActionsCall. Collect either loads a fresh table partition (non-delta) or routes
 * each changed object through HandleChange, which inserts or updates rows and, for restored
 * objects, refetches memberships through a Graph batch and re-activates stored links. Instance
 * fields carry flags, counters and error text between these calls, while the static groupId sets
 * and per-type locks are shared by every instance.
 */
using NHibernate;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using File = System.IO.File;
using System.Net;
using System.Net.Http;
using System.Threading;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Constants;
using Zalmevan.Office365.Operations;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.Graph.Photo;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Reporter.Azure;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.LocalCache;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Statistics;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.ChangeManagementService;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;

namespace Zalmevan.Office365.Operations.Sync
{
    public class AzureSync
    {
        /// <summary>
        /// Set at the start of each Collect from the forced-full-sync flag or the retriever's
        /// answer for that type; HandleChange reads it to skip the stored-object lookup and choose
        /// insert over update.
        /// </summary>
        private bool isInitialSync;
        /// <summary>
        /// Starts from the tenant's pending full-sync cache flag and is forced true by
        /// CheckPreRequisites when at most one sync status row exists outside an initial sync; the
        /// cache flag is cleared at the end of HandlePostCollectActionsCall.
        /// </summary>
        private bool isForceAADFullSyncCall;
        /// <summary>
        /// Created by CheckPreRequisites; every HandleChange feeds it, and Collect and
        /// HandlePostCollectActionsCall finalize it, so both fail with a null reference if
        /// CheckPreRequisites was not run.
        /// </summary>
        private InitialSyncStatCalculator objectSyncInfo;
        private string initSyncFile;
        private int tenantId;

        /// <summary>
        /// Static, so two instances collecting the same type for the same tenant wait on each
        /// other, while different types or tenants proceed in parallel.
        /// </summary>
        static readonly KeyedLocker<string> SyncLocks = new KeyedLocker<string>();

        /// <summary>
        /// Static per-tenant sets of group ids whose links changed during a delta sync;
        /// HandleObjectBasedMethods receives the set and HandlePostCollectActionsCall limits
        /// membership recounts to it.
        /// </summary>
        public static ConcurrentDictionary<int,HashSet<Guid>> groupId = new ConcurrentDictionary<int, HashSet<Guid>>();


        /// <summary>
        /// Only ever OR-ed to true, so once any Collect sees a delta change, the instance keeps the
        /// flag until HandlePostCollectActionsCall uses it.
        /// </summary>
        bool isDeltaChangeDetected;

        int pageCount = 0;

        int msolFullSyncTriggerChangeCount = 0;

        /// <summary>
        /// Sum of delta items across all pages of the current Collect call; reset per call and
        /// passed to HandleObjectBasedMethods.
        /// </summary>
        int changeCount = 0;

        /// <summary>
        /// Starts null; C# string concatenation treats null as empty, so the first failure gives
        /// just its message and later ones are appended with no separator.
        /// </summary>
        private string errorMsg = null;

        /// <summary>
        /// Ids that HandleChange found soft-deleted during the current Collect; they are fetched
        /// again afterwards in a second detail pass.
        /// </summary>
        private List<Guid> filterObjectsId = new List<Guid>();

        #region Standard Azure sync operation

        /// <summary>
        /// Only stores the tenant; all other state is prepared by CheckPreRequisites.
        /// </summary>
        public AzureSync(int tenantId)
        {
            this.tenantId = tenantId;
        }

        public void CheckPreRequisites()
        {
            // The MFA detail view is created on demand so later queries against it do not fail on
            // a new database.
            if (!DBService.CheckViewExists(UserMFADetailedViewMap.viewName))
            {
                UserMFADetailedViewMap.CreateView();
            }

            isForceAADFullSyncCall = CacheManager.Get<bool>($"{tenantId}-HasPendingAADFullSync");

            // The D3 format pads the tenant id to three digits, so tenant 7 gives
            // "initSync-007.info".
            initSyncFile = Plugin.Office365.configDirectory + $"/initSync-{tenantId:D3}.info";

            IList<MsGraphSyncInfo> syncStatus;

            using (ISession session = DBService.GetSession(false))
            {
                // All stored Graph sync status rows for this tenant; their count decides below
                // whether earlier syncs completed.
                syncStatus = session.CreateCriteria<MsGraphSyncInfo>()
                    .Add(Restrictions.Eq("tenantId", tenantId))
                    .List<MsGraphSyncInfo>();
            }
            
            // A new calculator per run; its own isInitialSync value, not the field of this class,
            // drives the file writes and post-collection branches.
            objectSyncInfo = new InitialSyncStatCalculator();


            //Initial sync status will have only one entry after successful completion
            if (syncStatus.Count <= 1)
            {
                // One or zero status rows outside a real initial sync means earlier progress is
                // incomplete, so the whole run is treated as a forced full sync and the user id
                // cache is marked not loaded.
                if (!objectSyncInfo.isInitialSync) isForceAADFullSyncCall = true;
                UserIdCache.ResetLoadStatus(tenantId);
            }

            // Overwrites any earlier file; HandlePostCollectActionsCall later appends the ending
            // time to the same file.
            if (objectSyncInfo.isInitialSync)
                File.WriteAllText(initSyncFile, "Initial sync starting time : " + DateTime.Now.ToString("F"));

            //Remove filtered objects for first initial sync only        
            DBService.DeleteDatabaseItems<MsGraphSyncInfo>(Restrictions.Like("initUrl", "%filter%"));
           
            // Repeated syncs in the same process reuse the static set, so it is emptied rather
            // than replaced.
            if (groupId.ContainsKey(tenantId)) groupId[tenantId].Clear();  //clear if sync repeat            

            LinkManager.RecomputeIfPreviousSyncInterrupted(tenantId);
        }

        /// <summary>
        /// Get object data from and Insert or Update to database
        /// </summary>
        public TaskResult Collect<T>(bool hasPostAPICall = true, bool isDelta = true, string version = MSGraphApiConstant.GraphApiVersionV1)
            where T : Reporter.Azure.DirectoryObject.DirectoryObject
        {
            // Local time is used only for the elapsed-time log at the end.
            DateTime start = DateTime.Now;
            Log.Info($"Starting {typeof(T).Name} sync - isDelta:{isDelta} - version:{version}");
            // The full type name is the key the retriever and PostCollectionTask use to pick
            // endpoints and post-processing.
            string objectTypeName = typeof(T).FullName;
            // Per-call state is reset because one instance runs Collect for several types in
            // sequence.
            filterObjectsId.Clear();
            msolFullSyncTriggerChangeCount = 0;
            changeCount = 0;

            // For example, type User and tenant 5 lock on "User_5".
            string lockKey = $"{typeof(T).Name}_{tenantId}";
            using (SyncLocks.Lock(lockKey))
            {

            #region Getting MSGraph data and register in ES as an individual event in this object Azure Sync loop

                try
                {
                    // A pending forced full sync overrides the retriever, so every type is then
                    // handled as initial.
                    isInitialSync = isForceAADFullSyncCall || Reporter.Azure.MSGraphdataRetriever.IsInitialSync(tenantId,
                            PersistentModelInfo.GetClassNameFromPersistentModelFullName(objectTypeName), isDelta, version);

                    Log.Info($"InitialSync:{isInitialSync} - T:{tenantId} - ObjectType:{typeof(T).Name} - IsDelta:{isDelta}");

                    // A non-delta load writes into a new partition, and the old one is dropped
                    // only after every page is inserted; an exception skips that drop.
                    if (!isDelta)
                    {                        
                        MultiTenantTableManager.CreateNewPartitionForType(typeof(T), tenantId);
                    }

                    // Each page holds a list of raw property dictionaries; the last argument tells
                    // the retriever whether this is an initial load.
                    foreach (GraphResponse<Dictionary<string, dynamic>> gr in Reporter.Azure.MSGraphdataRetriever.GetMsGraphData<Dictionary<string, dynamic>>(
                        tenantId, objectTypeName, isDelta, version, false, isInitialSync))
                    {
                        if (isDelta)
                        {
                            // Running total across pages: pages of 100 and 40 items log 100 and
                            // then 140.
                            changeCount += gr.value.Count;
                            isDeltaChangeDetected |= changeCount != 0;
                            Log.Info($"Collected {objectTypeName} count : {changeCount}");
                        }
                        
                        foreach (var change in gr.value)
                        {

                            if (change == null) continue;

                            // The tenant id is stamped into the dictionary so both the
                            // deserializer and the partition record constructor see it.
                            change["tenantId"] = tenantId;

                            if (isDelta)
                            {
                                HandleChange(change, objectTypeName);
                            }                                
                            else
                            {
                                // T needs a public constructor taking the tenant id and the
                                // dictionary and must implement IPartitionRecord; otherwise the
                                // call or the cast throws and the outer catch logs it.
                                var dsObject = (IPartitionRecord)Activator.CreateInstance(typeof(T), tenantId, change);

                                MultiTenantTableManager.Insert(dsObject);
                            }
                        }

                        pageCount++;
                    }

                    // Soft-deleted objects found in the delta are fetched again from the beta
                    // version with their ids as a filter to get their full details.
                    if (filterObjectsId.Count > 0)
                    {
                        foreach (var detailObject in Reporter.Azure.MSGraphdataRetriever.GetMsGraphData<Dictionary<string, dynamic>>(tenantId,
                        objectTypeName, false, version: "beta", hasPostAPICall, false, isInitialSync, filterObjectsId))
                        {                            
                            if (detailObject?.value == null) continue;

                            foreach (var change in detailObject.value)
                            {                                
                                if (change == null) continue;

                                change["tenantId"] = tenantId;
                                // The detail pass marks every fetched item deleted and
                                // soft-deleted; with isDeleted true, HandleChange updates the
                                // stored row and does not add the id back to the filter list.
                                change["aad_isDeleted"] = true;
                                change["aad_isSoftDeleted"] = true;

                                if (isDelta)
                                {
                                    HandleChange(change, objectTypeName, true);
                                }
                            }

                        }
                    }

                    if (!isDelta)
                    {
                        // Runs only when every page above succeeded, so readers keep the previous
                        // partition if the load failed.
                        MultiTenantTableManager.DeleteOldPartitionForType(typeof(T), tenantId);
                    }

                    // Type-specific work such as subscription caching or role assignment sync runs
                    // after all pages are stored.
                    PostCollectionTask(tenantId, objectTypeName, isInitialSync, objectSyncInfo);

                }
                catch (Exception ex)
                {
                    // The error is kept rather than rethrown so the finally block and the
                    // remaining types still run.
                    errorMsg += ex.Message;
                    Log.Exception(ex);
                }
                finally
                {
                    try
                    {
                        // Looks up a public method by name on the concrete type; it runs even
                        // after a failed collection because it sits in finally.
                        var postCollection= typeof(T).GetMethod("HandleObjectBasedMethods");

                        if (postCollection != null)
                        {
                            // Ensures the tenant's set exists before it is passed by reference to
                            // the type's method.
                            if (groupId.NotContainsKey(tenantId)) groupId[tenantId] = new HashSet<Guid>();

                            // A null target means the method must be static; it receives the
                            // shared group set and this call's change count.
                            postCollection.Invoke(null, new object[] { tenantId, objectSyncInfo, isInitialSync, groupId[tenantId], changeCount });
                        }
                        
                    }
                    catch (Exception ex)
                    {
                        // Exceptions thrown inside the invoked method arrive wrapped by reflection
                        // and are only logged here.
                        Log.Exception(ex, $"T:{tenantId} Error in finally block.");
                    }
                }

                #endregion Getting MSGraph data and register in ES as an individual event in this object Azure Sync loop
            }

            // Seconds are rounded to two decimals, for example 12.3456 becomes 12.35.
            Log.Info($"Time taken for {typeof(T).Name} sync:{Math.Round(DateTime.Now.Subtract(start).TotalSeconds,2)} seconds.");


            // Returns the interim statistics, or null if CheckPreRequisites never created the
            // calculator.
            return objectSyncInfo?.FinalizeStat(false);
        }
        
        /// <summary>
        /// Sets append mode to false for DirectoryLink view and crunch operations
        /// </summary>
        public void HandlePostCollectActionsCall()
        {
            // Full recomputation runs for forced full syncs and initial syncs; incremental runs
            // take the narrower path below.
            if (isForceAADFullSyncCall || objectSyncInfo.isInitialSync)
            {


                // Completes the timing record started in CheckPreRequisites.
                if (objectSyncInfo.isInitialSync)
                    File.AppendAllText(initSyncFile, "\nInitial sync ending time : " + DateTime.Now.ToString("F"));

                // Links, external user counts and membership type counts are rebuilt for the whole
                // tenant here.
                LinkManager.UpdateLinks(tenantId, objectSyncInfo, true, true, true);
                Group.UpdateExternalUserCount(tenantId);

                Group.UpdateMembershipTypeCounts(tenantId);

                // May start MFA and photo syncs or clear a sync failure status, depending on
                // tenant settings.
                PostAADFullSyncProcess(tenantId, objectSyncInfo.isInitialSync, isForceAADFullSyncCall);


            }


            // Set when any Collect saw delta items or when contact post-processing reported a
            // change.
            if (isDeltaChangeDetected)
            {
                // Stays null on full runs, so the external user update below then receives no
                // group filter.
                HashSet<Guid> isPartiallyUpdatedGroupIds = null;
                
                // Skipped on full runs because links and counts were already rebuilt above.
                if (!isForceAADFullSyncCall && !objectSyncInfo.isInitialSync) 
                {
                    LinkManager.UpdateLinks(tenantId, objectSyncInfo, objectSyncInfo.isInitialSync, true, false);

                    // TryGetValue leaves the variable null when no group links changed for this
                    // tenant.
                    groupId.TryGetValue(tenantId, out isPartiallyUpdatedGroupIds);
                    Group.UpdateMembershipTypeCounts(tenantId, isPartiallyUpdatedGroupIds);
                }

                // Runs after every delta change, whether or not the run was full.
                Group.UpdateIsEmptyProperty(tenantId);
                GroupMembersViewMap.RefreshViewData();
                Group.UpdateExternalUserForChangedGroups(tenantId, isPartiallyUpdatedGroupIds);

            }

            
            //Update existing user manager to first admin
            ExceptionUtil.JustTry(() => Account.UpdateManagerIdForFirstAdmin(tenantId, Office365DelegationControl.Tenant.id));


            // Admin data is refreshed on every run, not only when changes were detected.
            DataCruncher.UpdateAdminInfoV2(tenantId);
            // Marks Azure AD change tracking as finished for this collection.
            ChangeTrackPostCollection.UpdatePostCollection(false, AuditDataModule.AzureAD);

            // Finalize initial sync status with the Azure sync end time
            objectSyncInfo?.FinalizeStat(errorMsg);


            // Trend rules run once per sync after all types are stored.
            TrendPuRule.TriggerTrendForSync(AuditDataSource.AADMgtApi.ToString(), AuditDataModule.AzureAD);


            // Update collected attempt and success time instance
            UserIdCache.SetLoadStatus(tenantId);

            // Final statistics are sealed after the load status is recorded.
            objectSyncInfo?.FinalizeStat(true);

            // Clearing the pending flag makes the next run incremental unless something sets it
            // again.
            CacheManager.Put($"{tenantId}-HasPendingAADFullSync", false);

            // A forced full sync outside an initial sync is logged as a completed patch run.
            if(isForceAADFullSyncCall && !objectSyncInfo.isInitialSync) Log.Info("Patch Fullsync completed");

        }

        #endregion

        #region Azure sync related methods

        /// <summary>
        /// Deserializes Azure data and insert object to database
        /// </summary>
        /// <param name="change"> single azure object value</param>
        private void HandleChange(Dictionary<string, dynamic> change, string objectTypeName, bool isDeleted = false)
        {
            // Both objects stay null if deserialization fails, and the catch below then only logs.
            Reporter.Azure.DirectoryObject.DirectoryObject oldObject = null;
            Reporter.Azure.DirectoryObject.DirectoryObject newObject = null;
            DirectoryObjectType objectType = null;

            try
            {
                // Builds the object from the base properties shared by all directory object types.
                newObject = ObjectDeserializer.PrepareBaseObjectInfo(change, objectTypeName);            // Assign all based object properties
                newObject.tenantId = tenantId;

                // Throws for an unknown type id; the catch below logs it and the object is
                // skipped.
                objectType = DirectoryObjectType.ItemsById[newObject.objectType];
                // Initial syncs skip the stored lookup, so every object there takes the insert
                // path.
                oldObject = isInitialSync ? null : (Reporter.Azure.DirectoryObject.DirectoryObject)O365ObjectsUtil.GetObject(tenantId, newObject.objectId, objectType);
                
                // Type-specific properties are filled, and the stored object is passed so existing
                // values can be carried over.
                newObject = ObjectDeserializer.PrepareSubObjectInfo(newObject, change, objectType, oldObject);

                // By operator precedence this transforms live objects, and deleted ones only
                // during an initial sync in the detail pass; for example, a deleted object in a
                // normal delta is not transformed.
                if (!newObject.aad_isDeleted || (newObject.aad_isDeleted && isInitialSync) & isDeleted) newObject.Transform();

                bool isInserted = false;

                // Only new or initial objects are inserted; the detail pass always updates
                // instead.
                if ((isInitialSync || oldObject == null) && !isDeleted)
                {
                    // During an initial sync, hard-deleted objects are skipped while soft-deleted
                    // ones are still inserted.
                    if (!(isInitialSync && newObject.aad_isDeleted) || newObject.aad_isSoftDeleted)
                    {
                        // A forced full sync can meet rows that already exist, so it inserts or
                        // updates instead of plain insert.
                        if (isForceAADFullSyncCall)
                            DBService.TryInsertOrUpdate(newObject);   //Atomic operation
                        else
                            isInserted = DBService.Insert(newObject);    //This eventually eliminates dependency of UpdateToReal
                    }
                }
                else
                {
                    // Known objects and detail-pass objects overwrite the stored row.
                    Log.Info($"Updating {objectType.name} - {newObject.id}");
                    DBService.Update(newObject, true);
                }

                // Filter SoftDeleted objects assuming objects to be active. For Contacts, Groups and Users not versions, the Filtered objects are Restored.
                if (newObject != null && !isDeleted)
                {
                    // Soft-deleted objects are queued for the beta detail pass run by Collect
                    // after all pages.
                    if ((isInitialSync && newObject.aad_isSoftDeleted) || 
                        (!isInitialSync && newObject.aad_isDeleted && newObject.aad_isSoftDeleted))
                    {
                        filterObjectsId.Add(newObject.objectId);
                    }
                }

                // A stored deleted object that now comes back live counts as restored.
                if (oldObject != null && oldObject.aad_isDeleted && !newObject.aad_isDeleted)
                {

                    // The restore flag is written before links are reinstated so the row reflects
                    // the restore even if the fetches below fail.
                    newObject.isRestored = true;
                    
                    DBService.Update(newObject, true);
                    List<string> urlsToFetch = new List<string>();
                    var requestHeaders = new Dictionary<string, string>
                    {
                        ["Authorization"] = "Bearer " + AzureAppInfo.GetTokenForAzureSync(tenantId, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId), false)
                    };

                    //Always fetch memberOf and ownedobject to reinstate links temporarily missing due to Ms500 failures while sync (Further, account enable check for user is done in UpdateDirectoryLink function)
                    
                    urlsToFetch.Add($"/directoryObjects/{newObject.id}/memberOf");
                    // RestoreObject treats response ids "1", "2" and "3" as memberOf, ownedObjects
                    // and directReports, so these three must stay first and in this order.
                    urlsToFetch.Add($"/directoryObjects/{newObject.id}/ownedObjects");
                    urlsToFetch.Add($"/directoryObjects/{newObject.id}/directReports");

                    // Users also fetch their manager and registered devices; these responses reach
                    // the device and generic branches of RestoreObject.
                    if (objectType == DirectoryObjectType.User)
                    {
                        urlsToFetch.Add($"/users?$filter=id eq '{newObject.id}'&$expand=manager");
                        urlsToFetch.Add($"/users/{newObject.id}/registeredDevices");
                    }

                    if (objectType != DirectoryObjectType.User)
                    {
                        // Non-user objects fetch their owners and members through a delta query
                        // filtered to this one id.
                        urlsToFetch.Add($"/directoryObjects/delta?$filter=id eq '{newObject.id}'&$select=id,owners,members");
                    }

                    if (urlsToFetch.Count > 0)
                    {

                        // One batch call fetches all listed relations; a null result is treated as
                        // empty below.
                        var fetchedSoftDeletedObjects = GetBatchResponse(tenantId, urlsToFetch, "v1.0");                     

                        foreach (var fetched in fetchedSoftDeletedObjects ?? new List<Response<Dictionary<string, dynamic>>>())
                        {
                            if (fetched.body.value != null)
                            {
                                foreach (Dictionary<string, dynamic> restoredObj in fetched.body.value)
                                {
                                    RestoreObject(tenantId, objectType, oldObject, newObject, restoredObj, fetched.id);
                                }
                            }

                            // Further pages of a relation are followed through the next link, with
                            // a maxLimit of 5 passed to the client.
                            if (fetched.body.OdataNextLink != null)
                            {
                                var nextLinkUrl = fetched.body.OdataNextLink.ToString();                                

                                foreach (Dictionary<string, dynamic> restoredObj in GraphClient.GetWithNextLinkForBatch<Dictionary<string, dynamic>>(
                                    tenantId, nextLinkUrl, null, null, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId), null, ServiceApplicationName.ZalmeVanServiceApplication,
                                    maxLimit: 5))
                                {
                                    RestoreObject(tenantId, objectType, oldObject, newObject, restoredObj, fetched.id);
                                }
                            }
                        }   
                    }
                }

                // Runs for every object, restored or not, after the insert or update above.
                newObject.HandleDirObjProperties(change, oldObject, newObject, objectType, isInitialSync);

                // Each processed object is counted into the sync statistics.
                objectSyncInfo.Analyse(newObject);
            }
            catch (Exception ex)
            {
                // Errors are caught per object, so one bad item does not stop the page loop in
                // Collect.
                Log.Exception(ex);
            }


        }

        void HandleDirectoryLink_old(DirectoryLink newLink)
        {
        }

        public static void HandleDirectoryLink(DirectoryLink newLink, bool isInitialSync = false)
        {
            // Groups touched in a delta sync are recorded so that post-collection counts are
            // recomputed only for them. The tenant's set is created here if it does not exist yet.
            if(newLink.sourceObjectType == DirectoryObjectType.Group.id && !isInitialSync)
            {
                groupId.GetOrAdd(newLink.tenantId, _ => new HashSet<Guid>()).Add(newLink.sourceObjectId); 
            }

            // A link is identified by tenant, association type, source and target.
            var oldLink = O365ObjectsUtil.GetDirectoryLink(newLink.tenantId, newLink.associationType, newLink.sourceObjectId, newLink.targetObjectId);
            bool isNewLink = oldLink == null;

            // An unchanged link writes nothing, so no history row is added either.
            if (newLink.Equals(oldLink)) return;

            // The second argument requests an update when a stored link already exists.
            DBService.InsertOrUpdate(newLink,!isNewLink);
            
            if (!isNewLink || !newLink.aad_isDeleted) // to save db storage space, do not maintain history records for computed records (like ownership) which are not removed
            {
                // History rows are written only outside initial syncs.
                if (!isInitialSync) DBService.Insert(new DirectoryLinkModification(newLink, isNewLink, oldLink));
            }
        }

        /// <summary>
        /// Copies computed properties from the stored object onto the freshly deserialized one;
        /// with no stored object, the new one is returned as it is.
        /// </summary>
        public static DirectoryObject UpdateComputedProperties(DirectoryObjectType objectType, DirectoryObject oldDirectoryObject, DirectoryObject newDirectoryObject)
        {
            // Carry over computed properties
            if (oldDirectoryObject == null) return newDirectoryObject;


            try
            {
                
                // For deletions, the stored object becomes the result so its last known attributes
                // stay, and only the delete flags and time change.
                if (newDirectoryObject.aad_isDeleted)
                {
                    oldDirectoryObject.aad_isDeleted = true;
                    oldDirectoryObject.aad_isSoftDeleted = newDirectoryObject.aad_isSoftDeleted;
                    // A hard delete is stamped with the current UTC time, while a soft delete
                    // keeps the deletedDateTime reported by Graph.
                    if (!newDirectoryObject.aad_isSoftDeleted)
                        objectType.properties["deletedDateTime"].SetValue(oldDirectoryObject, DateTime.UtcNow);
                    else
                        objectType.properties["deletedDateTime"].SetValue(oldDirectoryObject, objectType.properties["deletedDateTime"].GetValue(newDirectoryObject));



                    newDirectoryObject = oldDirectoryObject;
                }


                // Only computed properties that have attribute info for this type are copied; a
                // failing property is logged and the rest continue.
                foreach (string computedProperty in DirectoryObject.computedProperties)
                {
                    try
                    {
                        Attributes attributeInfo = AttributesCache.GetAttributeInfo(objectType.name, computedProperty);
                        if (attributeInfo != null)
                            objectType.properties[computedProperty].SetValue(newDirectoryObject, objectType.properties[computedProperty].GetValue(oldDirectoryObject));
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.Message + " " + computedProperty);

                    }
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return newDirectoryObject;
        }

        /// <summary>
        /// Applies one fetched relation item of a restored object, choosing the branch by the batch
        /// response id.
        /// </summary>
        void RestoreObject(int tenantId, DirectoryObjectType objectType, Reporter.Azure.DirectoryObject.DirectoryObject oldDirectoryObject, Reporter.Azure.DirectoryObject.DirectoryObject newDirectoryObject, Dictionary<string, dynamic> restoredObject, string requestOrderId, bool isDelta = false)
        {
            // The related object's id; the Guid constructor throws on a malformed value, and
            // HandleChange catches it.
            Guid membershipId = new Guid(restoredObject["id"].ToString());

            // memberOf results: the @odata.type decides whether a group link, a directory role
            // member or an administrative unit member is reinstated.
            if (requestOrderId == "1")
            {
                // Update soft deleted membership directory links if restored group membership is fetched.
                if (restoredObject["@odata.type"].ToString().Contains("Group"))
                {
                    // A null criterion reinstates every non-owner link from this group to the
                    // restored object.
                    UpdateDirectoryLink(null, membershipId, newDirectoryObject);
                }// If the membership type is directory role, child object is created to update the directoryRoleMemberSinceTime property, 
                 // which is required to determine the restored user which has privileged role object membership 
                else if (restoredObject["@odata.type"].ToString().Contains("DirectoryRole"))
                {
                    //Create empty object with role member since set to !IsDeleted because
                    DirectoryRoleMember directoryRoleMember = new DirectoryRoleMember(this.tenantId, membershipId, newDirectoryObject.id, false);
                    // A role member row with the flag false is written so the restored user's role
                    // membership time is available.
                    DBService.TryInsertOrUpdate(directoryRoleMember);
                }
                else if (
                    restoredObject["@odata.type"].ToString().IndexOf("AdministrativeUnit", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    AdministrativeUnitMember.RestoreMember(this.tenantId, membershipId, newDirectoryObject.id,
                        objectType);
                }
                
            }
            else if (requestOrderId == "2")
            {
                // ownedObjects results: only owner links from the owned item to the restored
                // object are reinstated.
                AbstractCriterion criteria = Restrictions.And(Restrictions.Eq("associationType", DirectoryLinkType.AssociationType.owner)
                    , Restrictions.And(Restrictions.Eq("targetObjectId", newDirectoryObject.id)
                    , Restrictions.Eq("sourceObjectId", membershipId)));

                UpdateDirectoryLink(criteria, membershipId, newDirectoryObject);
            }
            else if (requestOrderId == "3")
            {   // For user objects
                // directReports results: links are reinstated and manager data is refreshed for
                // the report.
                UpdateDirectoryLink(null, membershipId, newDirectoryObject);
                User.GetAndUpdateManagerData(tenantId, membershipId, newDirectoryObject.id);
            }
            else if (objectType == DirectoryObjectType.User && restoredObject.ContainsKey("@odata.type") && restoredObject["@odata.type"].ToString().Contains("device"))
            {
                //For Device Ownership on restorin
                UpdateDirectoryLink(null, membershipId, newDirectoryObject);       //So that Ownership count updates by remaining owned device count
            }
            else
            {
                // Update Other restored object properties for not null restored attributes
                newDirectoryObject.HandleDirObjProperties(restoredObject, oldDirectoryObject, newDirectoryObject, objectType, false);
            }
        }

        /// <summary>
        /// Re-activates stored links between the membership object and the restored object; the
        /// default criterion matches every association except owner.
        /// </summary>
        void UpdateDirectoryLink(AbstractCriterion criteria, Guid membershipId, Reporter.Azure.DirectoryObject.DirectoryObject newDirectoryObject)
        {
            // Do not update ownership links in that case
            if (criteria == null)
                criteria = Restrictions.And(Restrictions.Not(Restrictions.Eq("associationType", DirectoryLinkType.AssociationType.owner))
                , Restrictions.And(Restrictions.Eq("targetObjectId", newDirectoryObject.id)
                , Restrictions.Eq("sourceObjectId", membershipId)));

            
            // Each matching link is marked live and saved through HandleDirectoryLink, which also
            // records history and changed group ids.
            foreach(var directoryLink in DBService.FetchDatabaseItems<DirectoryLink>(criteria))
            {
                if(newDirectoryObject.objectType == DirectoryObjectType.User.id)
                {
                    // A disabled restored user flags its links as belonging to a disabled user and
                    // as still needing a status update.
                    bool userAccountEnabled = (bool)DirectoryObjectType.User.properties["accountEnabled"].GetValue(newDirectoryObject);
                    if (!userAccountEnabled)
                    {
                        directoryLink.isUserStatusUpdated = false;
                        directoryLink.isDisabledUser = true;
                    }
                }
                
                directoryLink.aad_isDeleted = false;
                
                HandleDirectoryLink(directoryLink);
            }
        }

        /// <summary>
        /// Runs type-specific work after a type's pages are stored; types not listed here need
        /// nothing extra.
        /// </summary>
        public void PostCollectionTask(int tenantId, string objectType, bool isInitialSync, InitialSyncStatCalculator objectSyncInfo)
        {
            // Subscription details are fetched again from the beta version with a post call, and
            // each item updates stored subscription info.
            if (objectType == DirectoryObjectType.LicenseSku.classType.FullName)
            {
                bool success = false;
                foreach (GraphResponse<Dictionary<string, dynamic>> gr in Reporter.Azure.MSGraphdataRetriever.GetMsGraphData<Dictionary<string, dynamic>>(tenantId, objectType, false, version: "beta", hasPostAPICall: true))
                {
                    foreach (var change in gr.value)
                    {

                        if (change == null) continue;

                        Reporter.Azure.DirectoryObject.SubscribedSku.UpdateSubscriptionInfo(tenantId, change);

                        success = true;
                    }
                }

                // The cache is refreshed from the database only when at least one subscription
                // item was processed.
                if (success)
                {
                    SimpleExpression cr = Restrictions.Eq("tenantId", tenantId);

                    List<Reporter.Azure.DirectoryObject.SubscribedSku> list = new List<Reporter.Azure.DirectoryObject.SubscribedSku>();
                    list.AddRange(DBService.FetchDatabaseItems<Reporter.Azure.DirectoryObject.SubscribedSku>(cr));
                    SubscriptionCache.CacheSubscriptions(tenantId, list);
                }

            }
            else if (objectType == DirectoryObjectType.User.classType.FullName)
            {
                // Domain properties depend on users, so they are refreshed after user collection.
                Reporter.Azure.DirectoryObject.Domain.UpdateDomainPropertiesAfterCollection(tenantId);
            }

            else if (objectType == DirectoryObjectType.Contact.classType.FullName && !objectSyncInfo.isInitialSync)
            {
                // Forms contact receiver mail has more processing-High volume.
                isDeltaChangeDetected |= Reporter.Azure.DirectoryObject.Contact.UpdateDeletedContactInfo(tenantId, objectType);
            }
            else if (objectType == DirectoryObjectType.ServicePrincipal.classType.FullName)
            {
                // App role assignments are rebuilt on initial syncs or when a previous attempt
                // left the pending flag set.
                if (isInitialSync || CacheManager.Get<bool>($"{tenantId}-HasPendingSPAppRoleAssignment"))
                {

                    // On repeat runs the stored assignment counts for this tenant are zeroed
                    // first, so only recomputed assignments keep a nonzero count.
                    if (!isInitialSync)
                    {
                        using (ISession session = DBService.GetSession(false))
                        {
                            session.CreateSQLQuery(
                                $"update {DirectoryObject.GetTableName(typeof(Reporter.Azure.DirectoryObject.ServicePrincipal))} set {"appRoleAssignedTo".CamelCaseToUnderscroreCase()} = 0 where {"tenantId".CamelCaseToUnderscroreCase()} = {tenantId} and {"appRoleAssignedTo".CamelCaseToUnderscroreCase()} <> 0")
                                .ExecuteUpdate();
                        }
                    }

                    // The returned result decides whether the pending flag stays set for the next
                    // run.
                    bool success = Reporter.Azure.DirectoryObject.ServicePrincipal.HandleAppRoleAssignment(tenantId);

                    //If not successful(i.e) due to query limit, do not clear the cache, so that the roles will be fetched in the next run.
                    CacheManager.Put($"{tenantId}-HasPendingSPAppRoleAssignment", !success, true);
                    // Group app assignment counts are recomputed after assignments change.
                    Reporter.Azure.DirectoryObject.Group.UpdateAppAssignmentCount(tenantId, null);
                }
            }

            else if (objectType == DirectoryObjectType.AdministrativeUnit.classType.FullName)
            {
                // Administrative unit role assignments follow the same pending-flag retry pattern
                // as service principals.
                if (isInitialSync || CacheManager.Get<bool>($"{tenantId}-HasPendingAURoleAssignment"))
                {
                    var success = AdministrativeUnitRoleAssignment.SyncRoleAssignments(tenantId);
                    //If not successful(i.e) due to query limit, do not clear the cache, so that the roles will be fetched in the next run.
                    CacheManager.Put($"{tenantId}-HasPendingAURoleAssignment", !success, true);
                }
            }
        }

        #endregion Azure sync related methods

        public static List<Response<Dictionary<string, dynamic>>> GetBatchResponse(int tenantId,
            List<string> requestUrls, string version = "v1.0")
        {
            string url = "https://graph.microsoft.com/" + version + "/$batch";


            // A fresh token for the tenant's full Graph scope is requested for each batch.
            var requestHeaders = new Dictionary<string, string>
            {
                ["Authorization"] = "Bearer " + AzureAppInfo.GetTokenForAzureSync(tenantId, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId), false)
            };
            // Make the request
            BatchResponse<Dictionary<string, dynamic>> batchResponse = MSGraphApiHttpClient.GetBatch<Dictionary<string, dynamic>>(tenantId, HttpMethod.Post, url, requestUrls, requestHeaders);

            // Return the batch response object.
            return batchResponse?.responses;
        }

        /// <summary>
        /// Follow-up work after a full or initial sync, depending on the tenant's reporting and
        /// delegation settings.
        /// </summary>
        public static void PostAADFullSyncProcess(int tenantId, bool initialSync, bool isForceAADFullSyncCall)
        {
            // A tenant missing from the cache gets no follow-up work.
            TenantInfo tenant = ScopeInfoCache<TenantInfo>.Get(tenantId);
            if (tenant != null)
            {
                // Advanced reporting tenants in a forced full sync also start a full MFA sync job
                // and a photo collection.
                if (tenant.AdvancedReporting && isForceAADFullSyncCall)
                {
                    Log.Info($"Invoking MFA Sync in AADFullSyncMode");


                    // The job receives isFullSync true through its parameter dictionary.
                    TaskManager.Run<MFASyncJob>(tenantId, 0, SyncSourceConfig.GetTaskName<MFASyncJob>(false), 0, new Dictionary<string, dynamic>() { { "isFullSync", true } });

                    Log.Info($"Invoking Photo Sync in AADFullSyncMode");
                    PhotoCollector.Start(tenantId);
                }
                else if (ServiceApplicationInfoCache.GetAuthInfo(tenantId, DelegatedServiceApp.Module.FullAccess, DelegatedServiceApp.AuthScope.Tenant) == null && (isForceAADFullSyncCall || initialSync))
                {
                    //Remove local sync fail Notification - avoid duplicate entry
                    if (!tenant.isAddedByMsp && !tenant.AdvancedReporting) TenantManagement.SyncStatus(tenantId, true, true);
                }
            }
        }

    }
}
