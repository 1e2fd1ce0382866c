/*
 * Synchronizes a mailbox's folder tree from Microsoft Graph into the local exchange cache, records
 * folder activity, and later refreshes per-folder and per-mailbox stats. FolderDeltaSync runs
 * first. It loads the previous folder snapshot from TableCache, applies the stored delta link, and
 * lists every folder again. It then fills in missing entry ids through Graph batch requests, adds
 * the chosen recoverable-items folders, and marks folders under Deleted Items, or gone from Graph,
 * as deleted. Its results live in the ExchangeDataCache passed in and in FolderChangeLogs and
 * isFailed. postSyncFolderProcessing then reads that cache, derives activity times from stored
 * messages, applies pending deletion state to messages, bulk-writes stats and folders to
 * TableCache, and clears those cache types.
 */
using Zalmevan.Office365.ExchangeAnalytics.ExchangeCache;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;
using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using static Zalmevan.Common.Extensions.DictionaryExtension;
using static Zalmevan.Common.Extensions.GenericExtension;
using static Zalmevan.Common.Extensions.StringExtensions;
using GraphApi = Zalmevan.Office365.Operations.Graph.GraphClient;
using Microsoft.Graph;
using Zalmevan.Office365.ExchangeAnalytics.StatsCollection;
using Zalmevan.Office365.ExchangeAnalytics.StatsPersistentObjects;
using Zalmevan.Office365.ExchangeAnalytics.Data;


namespace Zalmevan.Office365.ExchangeAnalytics.Sync_Data
{
    public class FolderSync
    {

        /// <summary>
        /// Built with the default HashSet comparer, so lookups are ordinal and case-sensitive:
        /// "Notes" and "RSS Feeds" match only in exactly that casing, while the other entries are
        /// all lower case.
        /// </summary>
        public static readonly IReadOnlySet<string> DefaultFolders =
            new HashSet<string>(
                new[]
                {
                    "archive",
                    "conversationhistory",
                    "deleteditems",
                    "drafts",
                    "inbox",
                    "junkemail",
                    "Notes",
                    "outbox",
                    "RSS Feeds",
                    "RSS Subscriptions",
                    "sentitems" ,
                    "scheduled"
                }
            );

        /// <summary>
        /// Same case-sensitive lookup rule as DefaultFolders; "Calendar", "Journal" and "Search
        /// folders" keep their mixed case and won't match a lower-case name.
        /// </summary>
        public static readonly IReadOnlySet<string> SystemFolders =
            new HashSet<string>(
                new[]
                {
                    "Calendar",
                    "clutter",
                    "Journal",
                    "msgfolderroot",
                    "Search folders",
                    "conflicts",
                    "localfailures",
                    "serverfailures",
                    "syncissues",
                    "teamsmessagesdata"
                }
            );

        /// <summary>
        /// Lower-case well-known names of the recoverable items root and its subfolders, compared
        /// case-sensitively like the sets above.
        /// </summary>
        public static readonly IReadOnlySet<string> RecoverableFolders =
            new HashSet<string>(
                new[]
                {
                    "recoverableitemsroot",
                    "recoverableitemsdeletions",
                    "recoverableitemsdiscoveryholds",
                    "recoverableitemspurges",
                    "recoverableitemssubstrateholds",
                    "recoverableitemsversions"
                }
            );

        /// <summary>
        /// Allow-list used by InvisibleFolderDeltaSync: a child folder returned there is stored
        /// only when its wellKnownName is exactly one of these four names, so the recoverable items
        /// root itself and the substrate holds folder are skipped.
        /// </summary>
        public static readonly IReadOnlySet<string> InvisibleFoldersToBeStored =
            new HashSet<string>(
                new[]
                {
                    "recoverableitemsversions",
                    "recoverableitemspurges",
                    "recoverableitemsdeletions",
                    "recoverableitemsdiscoveryholds"
                }
            );

        /// <summary>
        /// Well-known names held in a HashSet exposed through a read-only interface and compared
        /// case-sensitively, like the sets above.
        /// </summary>
        public static readonly IReadOnlySet<string> FoldersWithDuplicateEmails =
            new HashSet<string>(
                new[]
                {
                    "syncissues",
                    "conflicts",
                    "localfailures",
                    "serverfailures",
                    "recoverableitemsversions"
                }
            );

        /// <summary>
        /// Progress reporter taken from TaskContext.GetCurrent() by the mailbox constructor only;
        /// FolderDeltaSync and InvisibleFolderDeltaSync call UpdateClients on it, and an instance
        /// from the parameterless constructor leaves it and every mailbox field at their defaults.
        /// </summary>
        private readonly TaskInfo taskinfo;
        public int tenantId { get; set; }
        public string mailboxUpn { get; set; }
        public long recipientTypeDetail { get; set; }
        public Guid mailboxId { get; set; }
        /// <summary>
        /// When true, each rename, move, insert, deletion and restore detected during sync is
        /// appended to FolderChangeLogs; when false nothing is appended.
        /// </summary>
        public bool recordChanges { get; set; }
        /// <summary>
        /// Set on every failure path of FolderDeltaSync and by UpdateMoveTypeForMessagesInFolder,
        /// and never reset in this class. A successful run can still return null when the last
        /// Graph page carries no deltaLink, so this flag, not the null return, tells failure apart.
        /// </summary>
        public bool isFailed { get; set; } = false;
        /// <summary>
        /// Accumulates FolderActivities across every call on this instance; nothing in this class
        /// clears or persists it.
        /// </summary>
        public List<FolderActivities> FolderChangeLogs = new List<FolderActivities>();
        /// <summary>
        /// Folder id to converted entry id. GetEntryIdBatch fills it, EntryIdTransform reads it,
        /// and FolderDeltaSync clears it right afterwards, so it only holds data during that
        /// window.
        /// </summary>
        public Dictionary<string, string> folderEntryIds = new Dictionary<string, string>();

        public FolderSync()
        {

        }
        /// <summary>
        /// Copies identity fields from the mailbox; a null recipientTypeDetail becomes 0, and
        /// recordChanges follows the mailbox's TrackFolderActivity setting.
        /// </summary>
        public FolderSync(ExchangeMailboxEntity thisMailbox)
        {
            this.tenantId = thisMailbox.TenantId;
            this.mailboxId = thisMailbox.Id;
            this.mailboxUpn = thisMailbox.mailboxUpn;
            this.recipientTypeDetail = thisMailbox.recipientTypeDetail ?? 0;
            this.recordChanges = thisMailbox.HasSetting(MailboxEntitySetting.TrackFolderActivity);
            this.taskinfo = TaskContext.GetCurrent();
        }
        /// <summary>
        /// Returns the deltaLink from the full folder listing, or null with isFailed set on
        /// failure. With initialSync true, no previous snapshot is read, the stored delta link is
        /// not used, and no rename, move, deletion or restore logs are produced. All folder changes
        /// go into exchangeDataCache; nothing is persisted here, and any exception is logged and
        /// turned into a null return.
        /// </summary>
        public string FolderDeltaSync(ExchangeMailboxEntity thisMailbox, ExchangeDataCache exchangeDataCache, bool initialSync)
        {
            try
            {
                // Bearer token plus a page-size cap; the same dictionary is passed by ref to every
                // Graph call in this run.
                var headers = GetHeader();

                string deltaLink = null;
                var listOfOldFolders = new Dictionary<string, MailboxFolders>();
                var listofNewFolders = new Dictionary<string, MailboxFolders>();
                var listOfFoldersWithoutEntryId = new HashSet<string>();
                ExchAnalyticsLogger.ExchLog.Info($" Notice :  Folder Sync Started  - {tenantId} - {mailboxId} - InitialSyncFolder : {initialSync}");
                if (!initialSync)
                {

                    var getOldFolderDataFromCache = TableCache.GetMatching<MailboxFolders>($"{tenantId}:{mailboxId}");
                    // Only a null result fails the sync; an empty list goes on with no old
                    // folders, so every folder later looks new.
                    if (getOldFolderDataFromCache == null)
                    {
                        ExchAnalyticsLogger.ExchLog.Error($" Error : Old folder data is null ");
                        isFailed = true;
                        return null;
                    }

                    // Keyed by Graph folder id; a repeated id in the cached list would make
                    // ToDictionary throw and end in the outer catch.
                    listOfOldFolders = getOldFolderDataFromCache.DeepCloneByJson().ToDictionary(x => x.id, x => x);
                }
                // Set only by a delta removal entry for a cached, non-hidden folder; it gates the
                // per-folder existence check against Graph further down, which otherwise never
                // runs.
                var isInvisibleFolderExists = false;
                if (!initialSync)
                {
                    ExchAnalyticsLogger.ExchLog.Info($"Starting delta Folder Sync - {tenantId} - {mailboxId} - DeltaFolderSync");
                    // Resumes from the delta link stored on the mailbox, so only changes since
                    // that link came back are returned; each page is fully processed before
                    // nextLink is followed.
                    var query2 = GraphClient.GetWithRetryv4<MailboxFolders>(tenantId, thisMailbox.folderDeltalink, ref headers, null, true, true, 5, false);
                    do
                    {
                        // Checked on every page, including pages fetched by nextLink: a null
                        // response or a missing value list fails the whole sync instead of being
                        // treated as an empty page.
                        if (query2 is not { value: not null })
                        {
                            ExchAnalyticsLogger.ExchLog.Error($"Error : Null Response in Graph FolderDelta Query{query2?.ToJsonString()}");
                            isFailed = true;
                            return null;
                        }
                        if (query2.value.Count > 0)
                        {
                            foreach (var folder in query2.value)
                            {
                                // Delta pages can contain entries of other OData types; they are
                                // skipped here and only counted in the full listing below, to
                                // correct their parents' child folder counts.
                                if (!string.Equals(folder.odatatype, "#microsoft.graph.mailFolder", StringComparison.OrdinalIgnoreCase))
                                {
                                    ExchAnalyticsLogger.ExchLog.Warn($"skipping folder {folder.maskedFolderReference} - invalid odataType : {folder.odatatype}");
                                    continue;
                                }

                                taskinfo.UpdateClients(taskinfo.message, "Updating changes : " + folder.displayName, "Folder Sync is in Progress");
                                var folderId = folder.id;
                                var folderName = folder.displayName;
                                // Transform runs before the removal check, so removed entries are
                                // normalized too; for them the NonDeleted status doesn't matter,
                                // because the old cached snapshot, not this object, is what gets
                                // stored.
                                folder.Transform(thisMailbox, FolderStatus.NonDeleted);
                                if (folder.removed?.reason != null) // Deleted from delta response
                                {
                                    ExchAnalyticsLogger.ExchLog.Troubleshoot($"permanently Deleted Response Found for - Folder : {(listOfOldFolders.ContainsKey(folder.id) ? listOfOldFolders[folder.id].displayName : folder.id)}");
                                    if (!listOfOldFolders.ContainsKey(folder.id)) // folders that was not cached
                                    {
                                        ExchAnalyticsLogger.ExchLog.Error($" Error : Skipped Missing folder in Cache - Deleted responses -> {folder.id}");
                                        continue;
                                    }
                                    // Hidden folders removed in the delta are ignored entirely:
                                    // they are neither marked deleted nor allowed to trigger the
                                    // existence check.
                                    if (listOfOldFolders[folder.id].isHidden)
                                    {
                                        ExchAnalyticsLogger.ExchLog.Info($" Notice : skipped hidden folder responses -> {listOfOldFolders[folder.id]?.maskedFolderReference}");
                                        continue;
                                    }
                                    isInvisibleFolderExists = true;
                                    // The stored object is the previous snapshot with its three
                                    // deletion fields set; markMessageDeletionStatus makes
                                    // postSyncFolderProcessing apply the FullyDeleted handling to
                                    // this folder's stats.
                                    var folderClone = listOfOldFolders[folderId].DeepCloneByJson();
                                    folderClone.markMessageDeletionStatus = true;
                                    folderClone.deletedFolder = true;
                                    folderClone.folderDeletionStatus = (int)DeletionStatus.FullyDeleted;
                                    exchangeDataCache.Put(folderClone);
                                    ExchAnalyticsLogger.ExchLog.Info($"Folder Sync - {tenantId} - {mailboxId} - DeltaChange - Removed - folder {folder.id}");
                                    continue;
                                }
                                if (listOfOldFolders.ContainsKey(folderId)) //Already present 
                                {
                                    // Existing folders are only compared here, never written to
                                    // the cache; the full listing below rewrites them with current
                                    // Graph data, so a change found here produces only logs.
                                    var clonedFolder = listOfOldFolders[folderId].DeepCloneByJson();
                                    // Example: cached name "Projects", delta name "Archive
                                    // Projects", same parent: only folderRenamed is true, giving
                                    // one Renamed log with the old and new names in the second
                                    // value pair.
                                    bool folderRenamed = clonedFolder.displayName != folderName;
                                    bool folderMoved = clonedFolder.parentFolderId != folder.parentFolderId;
                                    if (folderRenamed || folderMoved)
                                    {
                                        if (folderRenamed)
                                        {
                                            if (recordChanges) FolderChangeLogs.Add(GetFolderChangeObj(tenantId, mailboxId, thisMailbox.Guid, folderId, listOfOldFolders[folderId].displayName, null, null, listOfOldFolders[folderId].displayName, folderName, "Renamed", (int)FolderChangeTypeEnum.Renamed));

                                            ExchAnalyticsLogger.ExchLog.Info($"Folder Sync - {tenantId} - {mailboxId} - DeltaChange - Rename - {listOfOldFolders[folderId].maskedFolderReference} -> {folder.maskedFolderReference} ");
                                            ExchAnalyticsLogger.ExchLog.Troubleshoot($"Renamed Activity Found for Folder: {folder.displayName}");
                                        }
                                        if (folderMoved)
                                        {
                                            var parentFolder = TableCache.Get<MailboxFolders>(folder.parentCacheId); // fetch parent folder from latest cache 
                                            // A parent created in this same run isn't in
                                            // TableCache yet, so a missing entry, or one without a
                                            // display name, falls back to this run's cache.
                                            if (parentFolder?.displayName == null)
                                            {
                                                parentFolder = exchangeDataCache.Get<MailboxFolders>(folder.parentCacheId); //fetch parent folder from updated cache 
                                            }
                                            // Because && binds tighter than ||, the Moved log is
                                            // skipped in two cases: moved directly into Deleted
                                            // Items while the old snapshot wasn't marked deleted,
                                            // or moved out of Deleted Items to a parent that isn't
                                            // Deleted Items. Those cases are logged later as
                                            // Deleted or Restored. Only the direct parent is
                                            // checked, so a move into a subfolder of Deleted Items
                                            // is still logged as Moved.
                                            if (parentFolder?.wellKnownName == DefaultMailboxFoldersWellKnownName.DeletedItems && !listOfOldFolders[folderId].deletedFolder ||
                                                listOfOldFolders[folderId].parentFolderWellKnownName == DefaultMailboxFoldersWellKnownName.DeletedItems && parentFolder?.wellKnownName != DefaultMailboxFoldersWellKnownName.DeletedItems)  // Moved from deleted Items then Will be Taken care by markingDeletionState
                                            {
                                                // skipped deleted folders
                                            }
                                            else
                                            {
                                                // Parent names fall back to "Unknown" when neither
                                                // the old snapshot nor either cache knows them; the
                                                // first value pair carries the old and new parent
                                                // ids.
                                                if (recordChanges) FolderChangeLogs.Add(GetFolderChangeObj(tenantId, mailboxId, thisMailbox.Guid, folderId, listOfOldFolders[folderId].displayName, listOfOldFolders[folderId].parentFolderId, folder.parentFolderId, listOfOldFolders[folderId].parentFolderName ?? "Unknown", parentFolder?.displayName ?? "Unknown", "Moved", (int)FolderChangeTypeEnum.Moved));

                                            }
                                            ExchAnalyticsLogger.ExchLog.Info($"Folder Sync - {tenantId} - {mailboxId} - DeltaChange - Moved  - {listOfOldFolders[folderId].parentFolderId} -> {folder.parentFolderId} ");
                                            ExchAnalyticsLogger.ExchLog.Troubleshoot($"Moved Activity Found for Folder: {folder.displayName} from {listOfOldFolders[folderId].displayName} -> {folder.displayName}");
                                        }
                                    }
                                    //else ignore
                                    continue;
                                }
                                //New Folder - Need to be Created 
                                folder.foldertype = folder.GetFolderType();
                                if (folder.entryId.IsNullOrEmpty()) listOfFoldersWithoutEntryId.Add(folder.id);
                                exchangeDataCache.Put(folder);
                                listofNewFolders.Add(folderId, folder);
                                // The parent's name is taken from the persisted cache first, then
                                // from this run's cache.
                                folder.parentFolderName = TableCache.Get<MailboxFolders>(folder.parentCacheId)?.displayName;
                                if (folder.parentFolderName == null) folder.parentFolderName = exchangeDataCache.Get<MailboxFolders>(folder.parentCacheId)?.displayName; //can be a created folder 
                                if (recordChanges) FolderChangeLogs.Add(GetFolderChangeObj(tenantId, mailboxId, thisMailbox.Guid, folder.id, folderName, null, folder.parentFolderId, null, folder.parentFolderName ?? "Unknown", "New Folder", (int)FolderChangeTypeEnum.New));
                                ExchAnalyticsLogger.ExchLog.Troubleshoot($"New folder Created : {folder.displayName}");
                                ExchAnalyticsLogger.ExchLog.Info($"Folder Sync - {tenantId} - {mailboxId} - DeltaChange - New Folder -  {folder.id}");

                            }
                        }
                        else ExchAnalyticsLogger.ExchLog.Info($" Notice : Tenant : {tenantId} - {mailboxId} - Folder Sync - No deltaChange / graph Response count : {query2.value.Count}");

                        // Pages are followed until one has no nextLink; that last page's deltaLink
                        // is kept.
                        if (query2.nextLink != null)
                        {
                            query2 = GraphClient.GetWithRetryv4<MailboxFolders>(tenantId, query2.nextLink, ref headers, null, true, true, 5, false);
                        }
                        else
                        {
                            ExchAnalyticsLogger.ExchLog.Info($"Completed delta Folder Sync - {tenantId} - {mailboxId} - DeltalinkFound ");
                            deltaLink = query2.deltaLink; // will be usefull if delta sync fails - folder Count Sync with Query eliminates the need for repetitive  FolderSync
                            break;
                        }
                    } while (true);
                }

                // Ids of every mailFolder in the full listing; used below to find previously known
                // folders that Graph no longer returns.
                var listOfNewFolders = new List<string>();
                // Entries of other OData types from the full listing, kept only so they can be
                // subtracted from their parents' childFolderCount.
                var listOfNewFolderswithSvep = new List<MailboxFolders>();
                ExchAnalyticsLogger.ExchLog.Info($"Starting Normal Folder Sync - {tenantId} - {mailboxId} - FolderCountSync");
                // A delta query without a token returns the whole folder tree, including hidden
                // folders, and ends with a fresh deltaLink. It runs on every sync, initial or not,
                // so existing folders always get current Graph values.
                var mailFolderUrl = MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId) + $"users/{mailboxId}/mailFolders/delta?includeHiddenFolders=true";// getting folder details from graph api
                var query3 = GraphClient.GetWithRetryv4<MailboxFolders>(tenantId, mailFolderUrl, ref headers, null, true, true, 5, false);
                if (query3 is not { value: not null })
                {
                    ExchAnalyticsLogger.ExchLog.Error($"Error : Null Response for Graph Fresh Folder Sync Query{query3.ToJsonString()}");
                    isFailed = true;
                    return null;
                }
                var haveMoreFolders = true;
                do
                {
                    // Rechecked on every pass, since pages after the first come from nextLink.
                    if (query3 is not { value: not null })
                    {
                        ExchAnalyticsLogger.ExchLog.Error($"Error : Null Response for Graph Fresh Folder Sync Query{query3.ToJsonString()}");
                        isFailed = true;
                        return null;
                    }
                    foreach (var folder in query3.value)
                    {
                        // Normalized as Invisible but never stored in the cache here; they only
                        // feed the child count correction below.
                        if (!string.Equals(folder.odatatype, "#microsoft.graph.mailFolder", StringComparison.OrdinalIgnoreCase))
                        {
                            ExchAnalyticsLogger.ExchLog.Warn($"skipping folder {folder.maskedFolderReference} - invalid odataType : {folder.odatatype}");
                            folder.Transform(thisMailbox, FolderStatus.Invisible);
                            listOfNewFolderswithSvep.Add(folder); // For Account level Folder Comparision 
                            continue;
                        }

                        taskinfo.UpdateClients(taskinfo.message, "Updating stats : " + folder.displayName, "Folder Sync is in Progress");

                        listOfNewFolders.Add(folder.id);
                        folder.Transform(thisMailbox, FolderStatus.NonDeleted);

                        // listOfOldFolders is only filled on non-initial runs, so this branch is
                        // taken exactly when initialSync is true: every folder is stored and
                        // queued for an entry id, with no change logs.
                        if (initialSync && listOfOldFolders.Count == 0)
                        {
                            exchangeDataCache.Put(folder);
                            listOfFoldersWithoutEntryId.Add(folder.id);
                        }

                        else
                        {
                            var folderExistsInOldFolders = listOfOldFolders.ContainsKey(folder.id);
                            if (folderExistsInOldFolders) //already Existing folder -update
                            {
                                // Graph supplies the current name, parent and counts. The values
                                // computed across runs are carried over from the previous
                                // snapshot: paging links, activity times, computed counts, query
                                // flags, sync times, the deletion marker and the entry id. A field
                                // added to that computed set must be copied here too, or it resets
                                // each sync. deletedFolder and folderDeletionStatus are not
                                // copied; they are recomputed further down.
                                var savedFolder = listOfOldFolders[folder.id].DeepCloneByJson();
                                folder.nextlink = savedFolder.nextlink;
                                folder.deltalink = savedFolder.deltalink;
                                folder.lastEmailSentTime = savedFolder.lastEmailSentTime;
                                folder.lastEmailReceivedTime = savedFolder.lastEmailReceivedTime;
                                folder.lastEmailModifiedTime = savedFolder.lastEmailModifiedTime;
                                folder.inactiveDays = savedFolder.inactiveDays;
                                folder.unreadItemComputed = savedFolder.unreadItemComputed;
                                folder.totalItemComputed = savedFolder.totalItemComputed;
                                folder.sizeInBytesComputed = savedFolder.sizeInBytesComputed;
                                folder.needToQueryForLastModifiedTime = savedFolder.needToQueryForLastModifiedTime;
                                folder.needToQueryForLastSentTime = savedFolder.needToQueryForLastSentTime;
                                folder.needToQueryForLastReceviedTime = savedFolder.needToQueryForLastReceviedTime;
                                folder.lastSyncTime = savedFolder.lastSyncTime;
                                folder.lastSuccessfulSyncTime = savedFolder.lastSuccessfulSyncTime;
                                folder.markMessageDeletionStatus = savedFolder.markMessageDeletionStatus;
                                folder.entryId = savedFolder.entryId;
                                if (folder.entryId.IsNullOrEmpty()) listOfFoldersWithoutEntryId.Add(folder.id);
                                exchangeDataCache.Put(folder);
                                continue;
                            }
                            else //Might be a new folder
                            {
                                // A folder already handled as new in the delta phase is skipped,
                                // so its delta version and its New log aren't duplicated.
                                // Otherwise it is stored, queued for an entry id and logged
                                // without parent details.
                                var noFolderExist = listofNewFolders.NotContainsKey(folder.id);
                                if (noFolderExist) //check whether it was added from delta 
                                {
                                    listOfFoldersWithoutEntryId.Add(folder.id); //add to folderEntryId collection list in case folder was newly cretaed
                                    exchangeDataCache.Put(folder);
                                    if (recordChanges) FolderChangeLogs.Add(GetFolderChangeObj(tenantId, mailboxId, thisMailbox.Guid, folder.id, folder.displayName, null, null, null, null, $"Inserted {folder.displayName}", (int)FolderChangeTypeEnum.New));
                                }
                            }
                        }

                    }

                    if (query3.nextLink != null)
                    {
                        query3 = GraphClient.GetWithRetryv4<MailboxFolders>(tenantId, query3.nextLink, ref headers, null, true, true, 5, false);
                    }
                    else
                    {
                        ExchAnalyticsLogger.ExchLog.Info($"Completed Normal Folder Sync - {tenantId} - {mailboxId} - FolderCountSync - DeltalinkFound ");
                        haveMoreFolders = false;
                        break;
                    }
                } while (haveMoreFolders);

                // Overwrites any deltaLink kept from the delta phase, so the returned link always
                // comes from the last page of the full listing.
                deltaLink = query3.deltaLink;
                // GetEntryIdBatch logs its failures instead of throwing. EntryIdTransform then
                // rewrites every cached folder, so a folder whose id came back empty keeps an
                // empty entry id and is logged as an error.
                if (listOfFoldersWithoutEntryId.Count > 0)
                {
                    ExchAnalyticsLogger.ExchLog.Warn($"Folders Without EntryId : {listOfFoldersWithoutEntryId.Count}, Requesting EnrtyId in batch");
                    GetEntryIdBatch(listOfFoldersWithoutEntryId.ToList(), headers);
                    EntryIdTransform(exchangeDataCache);
                }
                // Emptied so entry ids from this run don't carry over into a later call on the
                // same instance.
                folderEntryIds.Clear();

                // Keyed by cacheId; two skipped entries with the same cacheId would make Add throw
                // and end in the outer catch.
                var folderIdToParentId = new Dictionary<string, string>();
                foreach (var item in listOfNewFolderswithSvep) // ChildFolder Count of Existing Folders
                {
                    folderIdToParentId.Add(item.cacheId, item.parentCacheId);
                }

                // Groups skipped entries by parent cacheId. Example: two skipped items under
                // parent P and one under Q give (P,2) and (Q,1), so P's childFolderCount drops by
                // 2 and Q's by 1.
                var toBeReducedCount = folderIdToParentId.GroupBy(x => x.Value).Select(g => (g.Key, g.Count())).ToList();
                foreach (var (cacheId, count) in toBeReducedCount)
                {
                    try
                    {
                        // A parent missing from the cache yields null and an exception on the next
                        // line, which is only logged as a warning; the remaining parents are still
                        // processed.
                        var folder = exchangeDataCache.Get<MailboxFolders>(cacheId);
                        folder.childFolderCount -= count;
                        exchangeDataCache.Put(folder, true);

                    }
                    catch (Exception ex)
                    {
                        ExchAnalyticsLogger.ExchLog.Warn("Error wile reducing skipped folder count in Folder's Childfolder count : " + ex.Message);
                    }
                }

                // Stays empty unless the existence check below runs, so the message move-type loop
                // after it acts only after that check.
                var folderThatDoesNotExists = new List<MailboxFolders>();
                if (isInvisibleFolderExists)
                {

                    // Candidates are previously known folders that were neither fully deleted nor
                    // invisible. Example: old snapshot A, B, C with C invisible, and a full
                    // listing containing only A, leaves B to be checked.
                    var IPMfoldersThatArentsInGraph = listOfOldFolders?.Where(x => x.Value.folderDeletionStatus != (int)DeletionStatus.FullyDeleted && x.Value.foldertype != (int)FolderTypeCode.Invisible).Select(x => x.Key);


                    var folderMissingInResponse = IPMfoldersThatArentsInGraph?.Except(listOfNewFolders);



                    foreach (var item in folderMissingInResponse)
                    {

                        // Each candidate is fetched from Graph on its own. Only status 404 counts
                        // as gone; any other outcome leaves the folder as it was.
                        var folder = GraphApi.GetWithRetryv4<MailboxFolders>(tenantId, MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId) + $"users/{mailboxId}/mailFolders/{item}", ref headers, null, true, true, 5, true); //validate folder
                        ExchAnalyticsLogger.ExchLog.Troubleshoot(folder?.value != null ? $"Folder : {folder?.value[0]?.displayName}" : $"No Response : {listOfOldFolders[item]?.displayName}");
                        if (folder?.status == 404)
                        {
                            folderThatDoesNotExists.Add(listOfOldFolders[item]);

                        }
                    }
                    if (folderThatDoesNotExists.Count > 0) // Folders deleted
                    {


                        // Marks the gone folders FullyDeleted with deletedFolder true, and logs
                        // Permanently Deleted only where the old snapshot had a different status.
                        MarkFolderDeletionStateAndAddLogs(thisMailbox, listOfOldFolders, folderThatDoesNotExists, true, (int)DeletionStatus.FullyDeleted, exchangeDataCache);
                        if (isFailed) return null;
                    }

                }
                if (folderThatDoesNotExists.Count > 0)
                {
                    foreach (var folder in folderThatDoesNotExists)
                    {
                        // Sets MoveType ManuallyDeleted and MoveTypeEnum PermanentlyDeleted on the
                        // stored messages of each gone folder. A failure there sets isFailed
                        // without stopping this loop; it is noticed only at a later isFailed
                        // check, and if none is reached the sync still returns its deltaLink with
                        // isFailed set.
                        UpdateMoveTypeForMessagesInFolder(thisMailbox, folder); //Folder Gone => Move To permanently Gone 
                    }
                }
                // Adds the allowed recoverable-items folders to the cache; false means Graph
                // returned no usable list.
                var resultOfInvisibleFolder = InvisibleFolderDeltaSync(thisMailbox, listOfOldFolders, headers, exchangeDataCache);
                if (resultOfInvisibleFolder == false)
                {
                    isFailed = true;
                    return null;
                }

                // Visible folders only: fully deleted and invisible folders are left out, so they
                // are never walked as being under Deleted Items.
                var foldersFromGraph = exchangeDataCache.GetAll<MailboxFolders>()
                    .Where(x => x.folderDeletionStatus != (int)DeletionStatus.FullyDeleted && x.foldertype != (int)FolderTypeCode.Invisible);

                var folderDictonaryFromGraph = foldersFromGraph.ToDictionary(x => x.id, y => y); //todictioary will have unique values, so used it - validated all folders from us are in this list

                // Searched across all cached folders, hidden and invisible ones included; the
                // exception below ends in the outer catch, which returns null with isFailed set.
                var deletedFolder = exchangeDataCache.GetAll<MailboxFolders>().FirstOrDefault(x => x.wellKnownName == DefaultMailboxFoldersWellKnownName.DeletedItems);
                if (deletedFolder == null)
                {
                    throw new Exception("no deleted items exists for this mailbox");
                }
                //Folder Deletion Status Computation
                if (!lookUpSubFoldersAndMarkDeletionState(thisMailbox, folderDictonaryFromGraph, listOfOldFolders, exchangeDataCache, deletedFolder.id, initialSync)) // to mark deleted folder and messages under that -his will also update copy of those folders into stats
                {
                    return null;
                }

                // Read again after the deletion marking, so the parent names and the restore check
                // below see the updated state.
                var foldersFromCache = exchangeDataCache.GetAll<MailboxFolders>()
                    .Where(x => x.folderDeletionStatus != (int)DeletionStatus.FullyDeleted && x.foldertype != (int)FolderTypeCode.Invisible);
                var updatedFolderDictonary = foldersFromCache.ToDictionary(x => x.id, y => y);

                foreach (var folder in updatedFolderDictonary.Values)
                {
                    var value = new MailboxFolders();
                    // Parent name and well-known name are refreshed from the current visible set;
                    // a parent outside that set leaves the folder's existing values unchanged.
                    if (updatedFolderDictonary.TryGetValue(folder.parentFolderId, out value))
                    {
                        folder.parentFolderName = value.displayName;
                        folder.parentFolderWellKnownName = value.wellKnownName;
                    }
                    if (listOfOldFolders.ContainsKey(folder.id))
                    {
                        // A folder whose old snapshot was deleted but which is no longer under
                        // Deleted Items is set to NonDeleted and logged as Restored; its messages
                        // are restored later by postSyncFolderProcessing.
                        if (!folder.deletedFolder && listOfOldFolders[folder.id].deletedFolder)
                        {
                            MarkFolderDeletionStateAndAddLogs(thisMailbox, listOfOldFolders, new List<MailboxFolders> { folder }, false, (int)DeletionStatus.NonDeleted, exchangeDataCache);
                            if (isFailed) return null;
                        }
                    }
                    // Every visible folder is written back, whether or not anything changed.
                    exchangeDataCache.Put(folder);
                }

                return deltaLink;

            }
            catch (Exception ex)
            {
                ExchAnalyticsLogger.ExchLog.Exception(ex);
                isFailed = true;
                return null;
            }
        }

        /// <summary>
        /// Counts the stored messages whose parentFolderId is this folder, then updates them in one
        /// HQL statement, stamping updatedTime with the mailbox's LastSyncTime. The update must
        /// touch exactly as many rows as were counted; any difference, or any database error, is
        /// logged and sets isFailed instead of propagating.
        /// </summary>
        private void UpdateMoveTypeForMessagesInFolder(ExchangeMailboxEntity thisMailbox, MailboxFolders thisFolder)
        {
            try
            {
                Conjunction conjunction = new Conjunction();
                conjunction.Add(Restrictions.Eq("tenantId", tenantId));
                conjunction.Add(Restrictions.Eq("mailboxId", mailboxId));
                conjunction.Add(Restrictions.Eq("parentFolderId", thisFolder.id));

                // The count filters on this instance's tenantId and mailboxId, while the update
                // uses the folder's own values, so the two must agree for the row check to pass.
                var count = DBService.GetCount(typeof(MailboxMessages), conjunction);

                if (count > 0)
                {
                    var query = "UPDATE MailboxMessages SET MoveType = :moveType, MoveTypeEnum = :moveTypeEnum, updatedTime = :updatedTime WHERE tenantId = :tenantId AND mailboxId = :mailboxId AND parentFolderId = :parentFolderId";
                    var session = DBService.GetSession(false);
                    int affectedRows = session.CreateQuery(query)
                        .SetParameter("moveType", (int)MoveType.ManuallyDeleted)
                        .SetParameter("moveTypeEnum", (int)RetentionFilterConditions.MoveTypeEnumValues.PermanentlyDeleted)
                        .SetParameter("updatedTime", thisMailbox.LastSyncTime)
                        .SetParameter("tenantId", thisFolder.tenantId)
                        .SetParameter("mailboxId", thisFolder.mailboxId)
                        .SetParameter("parentFolderId", thisFolder.id)
                        .ExecuteUpdate();
                    // Example: 12 counted and 12 updated succeeds; 12 counted and 10 updated
                    // throws, and the catch below sets isFailed.
                    if (affectedRows > 0 && affectedRows == count)
                        ExchAnalyticsLogger.ExchLog.Info($"Updated movetype for messages in permanently deleted folder : {thisFolder.maskedFolderReference} - {affectedRows} Email Updated Successful");
                    else
                    {
                        ExchAnalyticsLogger.ExchLog.Info($"Updating move type for Emails in permanently deleted folder failed. : {thisFolder.maskedFolderReference} - ToUpdate {count} & Updated :{affectedRows}");
                        throw new Exception("Updating move type for messages in permanently deleted folder failed.");
                    }

                }
                else
                {
                    ExchAnalyticsLogger.ExchLog.Info($"No Emails in permanently deleted folder ({thisFolder.maskedFolderReference}) to update : {count} ");
                }
            }
            catch (Exception ex)
            {
                isFailed = true;
                ExchAnalyticsLogger.ExchLog.Exception(ex, "Updating move type for messages in permanently deleted folder failed.");
            }
        }

        /// <summary>
        /// Depth-first walk from folderIdToCheck along parentFolderId links within allFolders,
        /// marking every descendant Suspected deleted. On later syncs this goes through
        /// MarkFolderDeletionStateAndAddLogs, which logs only folders whose old status differed; on
        /// initial sync the fields are set directly, without logs. Example: Deleted Items D holds
        /// A, which holds B: A is marked, then the recursive call marks B and finds no children of
        /// B. Returns false only when isFailed is set.
        /// </summary>
        private bool lookUpSubFoldersAndMarkDeletionState(ExchangeMailboxEntity thisMailbox, IDictionary<string, MailboxFolders> allFolders, IDictionary<string, MailboxFolders> backUpOfFoldersOldVersion, ExchangeDataCache exchangeDataCache, string folderIdToCheck, bool isInitialSync)
        {
            // allFolders holds visible folders only, so invisible children are not followed; a
            // null dictionary counts as having no children.
            var foldersWithParentId = allFolders?.Where(x => x.Value.parentFolderId == folderIdToCheck).Select(x => x.Value).ToList() ?? new List<MailboxFolders>();
            if (foldersWithParentId.Any())
            {
                if (!isInitialSync)
                {
                    MarkFolderDeletionStateAndAddLogs(thisMailbox, backUpOfFoldersOldVersion, foldersWithParentId, true, (int)DeletionStatus.Suspected, exchangeDataCache);
                    // isFailed may already have been set by an earlier step, such as the message
                    // update for gone folders, and that ends the walk here.
                    if (isFailed) return false;
                }
                else
                {
                    foreach (var item in foldersWithParentId)
                    {

                        // markMessageDeletionStatus makes postSyncFolderProcessing mark this
                        // folder's NonDeleted messages as Suspected.
                        item.markMessageDeletionStatus = true;
                        item.deletedFolder = true;
                        item.folderDeletionStatus = (int)DeletionStatus.Suspected;
                        exchangeDataCache.Put(item);
                    }
                }


                foreach (var folder in foldersWithParentId)
                {
                    if (!lookUpSubFoldersAndMarkDeletionState(thisMailbox, allFolders, backUpOfFoldersOldVersion, exchangeDataCache, folder.id, isInitialSync)) return false;
                }
            }
            return true;

        }

        /// <summary>
        /// Reads the child folders of recoverableitemsroot and of root, with the entry-id extended
        /// property expanded, and stores those whose wellKnownName is in InvisibleFoldersToBeStored
        /// as Invisible folders. One response is read per URL; a null response or value list sets
        /// isFailed and returns false. Known folders carry over the same computed values as in
        /// FolderDeltaSync, and the entry id comes from the snapshot or, when that is empty, from
        /// the expanded property.
        /// </summary>
        private bool InvisibleFolderDeltaSync(ExchangeMailboxEntity thisMailbox, Dictionary<string, MailboxFolders> listOfOldFolders, Dictionary<string, string> headers, ExchangeDataCache exchangeDataCache)
        {
            ExchAnalyticsLogger.ExchLog.Info($"{tenantId} - {mailboxId} - Starting NonIPM Folder Sync");
            taskinfo.UpdateClients(taskinfo.message, null, "Non Ipm Folder Sync in Progress");

            var urlList = new List<string>
            {
                MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId)+$"users/{mailboxId}/mailFolders/recoverableitemsroot/childfolders?{GetSVEPUrl()}",
                MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId)+$"users/{mailboxId}/mailFolders/root/childFolders?{GetSVEPUrl()}"
            };

            foreach (var url in urlList)
            {
                var query6 = GraphClient.GetWithRetryv4<MailboxFolders>(tenantId, url, headers: ref headers, null, true, true, 5, false);
                if (query6 is not { value: not null })
                {
                    ExchAnalyticsLogger.ExchLog.Error("Error : " + query6.ToJsonString());
                    isFailed = true;
                    return false;
                }

                foreach (var folder in query6.value)
                {
                    if (!InvisibleFoldersToBeStored.Contains(folder.wellKnownName)) { continue; }
                    folder.Transform(thisMailbox, FolderStatus.Invisible);
                    // On initial sync listOfOldFolders is empty, so every stored folder takes the
                    // else branch.
                    if (listOfOldFolders.ContainsKey(folder.id))
                    {
                        folder.nextlink = listOfOldFolders[folder.id].nextlink;
                        folder.deltalink = listOfOldFolders[folder.id].deltalink;
                        folder.lastEmailSentTime = listOfOldFolders[folder.id].lastEmailSentTime;
                        folder.lastEmailReceivedTime = listOfOldFolders[folder.id].lastEmailReceivedTime;
                        folder.lastEmailModifiedTime = listOfOldFolders[folder.id].lastEmailModifiedTime;
                        folder.needToQueryForLastModifiedTime = listOfOldFolders[folder.id].needToQueryForLastModifiedTime;
                        folder.needToQueryForLastSentTime = listOfOldFolders[folder.id].needToQueryForLastSentTime;
                        folder.needToQueryForLastReceviedTime = listOfOldFolders[folder.id].needToQueryForLastReceviedTime;
                        folder.inactiveDays = listOfOldFolders[folder.id].inactiveDays;
                        folder.unreadItemComputed = listOfOldFolders[folder.id].unreadItemComputed;
                        folder.totalItemComputed = listOfOldFolders[folder.id].totalItemComputed;
                        folder.sizeInBytesComputed = listOfOldFolders[folder.id].sizeInBytesComputed;
                        folder.lastSyncTime = listOfOldFolders[folder.id].lastSyncTime;
                        folder.lastSuccessfulSyncTime = listOfOldFolders[folder.id].lastSuccessfulSyncTime;
                        folder.entryId = listOfOldFolders[folder.id].entryId;
                        if (folder.entryId.IsNullOrEmpty())
                        {
                            ExchAnalyticsLogger.ExchLog.Warn("Entry id missing for the Existing Folder: " + folder.maskedFolderReference + ", to request in batch");
                            // Parsed from the property already expanded into this response, so no
                            // batch request is made for it.
                            folder.entryId = EntryIdParser(folder);
                        }
                        exchangeDataCache.Put(folder);
                    }
                    else
                    {
                        folder.entryId = EntryIdParser(folder);
                        exchangeDataCache.Put(folder);
                    }
                }
            }

            ExchAnalyticsLogger.ExchLog.Info($"{tenantId} - {mailboxId} - completed NonIPM Folder Sync");
            return true;
        }
        /// <summary>
        /// Builds one activity record stamped with the current UTC time. The first value pair goes
        /// to the ParentFolderId fields and the second to previousValue/currentValue; moves and
        /// deletions pass parent ids first and names second, while renames pass only names.
        /// </summary>
        private FolderActivities GetFolderChangeObj(int tenantId, Guid mailboxId, Guid Guid, string folderId, string folderName, string OldValue, string ChangedValue, string OldValue2, string ChangedValue2, string Comments, int activityType)
        {
            return new FolderActivities
            {
                tenantId = tenantId,
                mailboxId = mailboxId,
                Guid = Guid,
                folderId = folderId,
                folderName = folderName,
                updatedTime = DateTime.UtcNow,
                ParentFolderId_oldValue = OldValue,
                ParentFolderId_changedValue = ChangedValue,
                previousValue = OldValue2,
                currentValue = ChangedValue2,
                activityType = activityType,
                comments = Comments
            };
        }

        /// <summary>
        /// Applies isDeleted and DeletionState to each folder and stores it. A folder counts as
        /// changed only when the old snapshot has it with a different status; a folder absent from
        /// the snapshot is never logged and keeps its current markMessageDeletionStatus. Example:
        /// old Suspected and new Suspected gives no log and no new mark; old NonDeleted and new
        /// Suspected sets the mark and, with recordChanges, logs Deleted.
        /// </summary>
        private void MarkFolderDeletionStateAndAddLogs(ExchangeMailboxEntity thisMailbox, IDictionary<string, MailboxFolders> backUpOfFoldersOldVersion, List<MailboxFolders> allFolderToDelete, bool isDeleted, int DeletionState, ExchangeDataCache exchangeDataCache)
        {
            foreach (var folder in allFolderToDelete)
            {
                var recordDeletionStatusUpdates = false;
                if (backUpOfFoldersOldVersion.ContainsKey(folder.id))
                    recordDeletionStatusUpdates = (backUpOfFoldersOldVersion[folder.id]?.folderDeletionStatus != DeletionState);
                folder.markMessageDeletionStatus = recordDeletionStatusUpdates || folder.markMessageDeletionStatus; //if already marked deleted and reiterated Not mark again
                folder.deletedFolder = isDeleted;
                folder.folderDeletionStatus = DeletionState;
                exchangeDataCache.Put(folder); // will be utilized in Stats Computation with MarkMessageDeletionStatus 
                // The Deleted and Restored branches index backUpOfFoldersOldVersion[folder.id]
                // directly; recordDeletionStatusUpdates is only true when that key exists, so the
                // lookup always finds it.
                if (recordChanges & recordDeletionStatusUpdates)
                {
                    ExchAnalyticsLogger.ExchLog.Troubleshoot($"{(DeletionStatus)DeletionState} Response Found - Folder : {folder.displayName}");
                    // Deleted takes the new parent's name from the old snapshot, while Restored
                    // uses the folder's current parentFolderName.
                    if (DeletionState == (int)DeletionStatus.FullyDeleted)
                        FolderChangeLogs.Add(GetFolderChangeObj(tenantId, mailboxId, thisMailbox.Guid, folder.id, folder.displayName, null, null, null, null, "Permanently Deleted", (int)FolderChangeTypeEnum.PermenantlyDeleted));
                    else if (DeletionState == (int)DeletionStatus.Suspected)
                        FolderChangeLogs.Add(GetFolderChangeObj(tenantId, mailboxId, thisMailbox.Guid, folder.id, folder.displayName, backUpOfFoldersOldVersion[folder.id].parentFolderId, folder.parentFolderId, backUpOfFoldersOldVersion[folder.id].parentFolderName ?? "Unknown", backUpOfFoldersOldVersion.TryGetValue(folder.parentFolderId, out var parentFolder) ? parentFolder?.displayName ?? "Unknown" : "Unknown", "Deleted", (int)FolderChangeTypeEnum.Deleted));
                    else if (DeletionState == (int)DeletionStatus.NonDeleted)
                        FolderChangeLogs.Add(GetFolderChangeObj(tenantId, mailboxId, thisMailbox.Guid, folder.id, folder.displayName, backUpOfFoldersOldVersion[folder.id].parentFolderId, folder.parentFolderId, backUpOfFoldersOldVersion[folder.id].parentFolderName ?? "Unknown", folder.parentFolderName, "Restored", (int)FolderChangeTypeEnum.Restored));
                }
            }

        }

        /// <summary>
        /// Writes every cached folder back, replacing entryId with the batch result where one
        /// exists for its id and keeping the current value otherwise; a folder still without an
        /// entry id is logged, even if it was never requested.
        /// </summary>
        private void EntryIdTransform(ExchangeDataCache exchangeDataCache)
        {
            List<MailboxFolders> allFolders = exchangeDataCache.GetAll<MailboxFolders>();

            foreach (var folder in allFolders)
            {
                string entryId;

                if (folderEntryIds.TryGetValue(folder.id, out entryId))
                {
                    folder.entryId = entryId;
                }

                exchangeDataCache.Put(folder);

                if (folder.entryId.IsNullOrEmpty())
                    ExchAnalyticsLogger.ExchLog.Error("Entry Id not found in response for folder: " + folder.maskedFolderReference);
            }
            ExchAnalyticsLogger.ExchLog.Info("FolderEntryId transform completed");
        }
        /// <summary>
        /// Query fragment that expands the single-value extended property with id 'Binary 0xfff';
        /// EntryIdParser reads that property back. The dollar sign is literal text inside this
        /// interpolated string.
        /// </summary>
        private string GetSVEPUrl()
        {
            return $"$expand=singleValueExtendedProperties($filter=id eq 'Binary 0xfff')";
        }

        /// <summary>
        /// Serialized by JsonConvert as the $batch request body: a JSON object with a requests
        /// array.
        /// </summary>
        public class BatchRequestFolder
        {
            public virtual List<FolderAPIRequest> requests { get; set; }
        }
        /// <summary>
        /// One GET inside a batch; id, method and url come from the base type, and headers adds the
        /// per-request Content-Type.
        /// </summary>
        public class FolderAPIRequest : Request
        {
            public virtual Headers headers { get; set; }

        }

        /// <summary>
        /// Shape of each entry in the batch response; body is read as a folder so its extended
        /// properties can be parsed, and its error member is logged for non-200 entries.
        /// </summary>
        public class FolderResponse
        {
            public virtual string id { get; set; }
            public virtual int status { get; set; }
            public virtual Headers headers { get; set; }
            public virtual MailboxFolders body { get; set; }

        }

        /// <summary>
        /// A token is fetched for the tenant's full Graph scope on each call; Prefer
        /// odata.maxpagesize=100 caps each Graph page at 100 items, so larger folder trees arrive
        /// through nextLink.
        /// </summary>
        private Dictionary<string, string> GetHeader()
        {
            var token = ServiceApplicationInfoCache.GetAuthToken(tenantId, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId));
            var headers = new Dictionary<string, string>
            {
                {"Authorization", "Bearer " + token},
                {"Prefer", "odata.maxpagesize=" + 100 }
            };
            return headers;
        }
        /// <summary>
        /// Requests entry ids for the given folder ids in $batch calls of up to 20, and records
        /// each converted id in folderEntryIds under the response body's folder id. Responses are
        /// matched by body id, not by request id, because request ids restart at "0" in every
        /// batch. Any exception, including a batch with no responses, is logged and ends collection
        /// for the remaining batches without setting isFailed.
        /// </summary>
        public void GetEntryIdBatch(List<string> idsToCheck, Dictionary<string, string> headers)
        {
            try
            {
                ExchAnalyticsLogger.ExchLog.Info("FolderEntryId Collection started - to request for " + idsToCheck.Count + " folders");
                string url = "https://graph.microsoft.com/v1.0/$batch";
                double numTimesInDouble = (double)idsToCheck.Count / 20.0;
                // Ceiling of count/20. 45 ids give 2.25; Math.Round gives 2, and 2.25 > 2 adds
                // one, for 3 batches. 40 ids give exactly 2. 30 ids give 1.5, which Math.Round
                // rounds to 2, so nothing is added. 0 ids give 0 batches.
                int numTimesToCollect = numTimesInDouble > Math.Round(numTimesInDouble) ? (int)Math.Round(numTimesInDouble) + 1 : (int)Math.Round(numTimesInDouble);
                for (int n = 0; n < numTimesToCollect; n++)
                {

                    var requests = getJsonBody(idsToCheck, n);
                    int expectedResponses = requests.requests.Count;
                    var r = GraphApi.PostGraphData<FolderResponse>(tenantId, url, null, headers, JsonConvert.SerializeObject(requests));
                    // A null response, or one with no responses list, counts as zero responses.
                    int receivedResponses = r?.responses?.Count ?? 0;

                    // A partial response is logged and its received entries are still processed; a
                    // batch with no entries at all throws.
                    if (expectedResponses > 0 && receivedResponses < expectedResponses)
                    {
                        if (receivedResponses == 0)
                        {
                            throw new Exception("No Response Found for Entry Id collection Request, Response: " + r.ToJsonString());
                        }
                        else
                        {
                            ExchAnalyticsLogger.ExchLog.Error($"Response missing for {expectedResponses - receivedResponses} folders - folderEntryId requested in Graph");
                        }
                    }

                    // Only status 200 entries whose property parses add an id; a repeated folder
                    // id would make Add throw into the catch below.
                    foreach (var response in r.responses)
                    {
                        if (response.status == 200)
                        {
                            string entryId = EntryIdParser(response.body);
                            if (entryId != null)
                            {
                                folderEntryIds.Add(response.body.id, entryId);
                            }
                        }
                        else
                        {
                            ExchAnalyticsLogger.ExchLog.Warn($"Encountered staus: {response.status} for request: {response.id} - Error: {response.body?.error?.code} : {response.body?.error?.message}");
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                ExchAnalyticsLogger.ExchLog.Exception(ex, "Entry Id collection of Mailbox Folder failed!");
            }
        }
        /// <summary>
        /// Returns the converted value of the first extended property whose id, lower-cased, equals
        /// "binary 0xfff"; returns null when the folder, its property list or that property is
        /// missing.
        /// </summary>
        private string EntryIdParser(MailboxFolders folder)
        {
            if (folder?.singleValueExtendedProperties == null)
            {
                return null;
            }
            foreach (var response in folder.singleValueExtendedProperties)
            {
                if (response.id.ToLower() == "binary 0xfff")
                {
                    return EntryIdConverter(response.value);
                }
            }
            return null;
        }

        /// <summary>
        /// Turns a base64-style string into a URL-safe form. Trailing '=' characters are counted
        /// and removed, '+' becomes '-', '/' becomes '_', and the count is appended as a digit.
        /// Example: "ab+/cd==" has two '=', trims to "ab+/cd", maps to "ab-_cd" and returns
        /// "ab-_cd2"; input with no padding gets "0" appended. Null or empty input is returned
        /// unchanged.
        /// </summary>
        private string EntryIdConverter(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            int equalSignsCount = 0;
            for (int i = input.Length - 1; i >= 0 && input[i] == '='; i--)
                equalSignsCount++;

            string result = input.TrimEnd('=');
            result = result.Replace('+', '-').Replace('/', '_');
            result += equalSignsCount.ToString();
            return result;
        }
        /// <summary>
        /// Builds batch number startValue, holding the ids from startValue*20 up to 20 more.
        /// Example: startValue 2 over 45 ids takes ids 40 to 44 as requests "0" to "4". Each
        /// request selects only id plus the expanded entry-id property, and all requests share one
        /// Headers instance.
        /// </summary>
        public BatchRequestFolder getJsonBody(List<string> idsToCheck, int startValue)
        {
            var maxRequestsAllowed = 20;
            BatchRequestFolder batchRequestFolder = new BatchRequestFolder();
            batchRequestFolder.requests = new List<FolderAPIRequest>();
            var idsToCheckNew = idsToCheck.Skip(startValue * maxRequestsAllowed).Take(maxRequestsAllowed).ToList();
            var i = 0;
            var headers = new Headers();
            headers.ContentType = "application/json";
            //create requests
            foreach (var item in idsToCheckNew)
            {
                var req = new FolderAPIRequest();
                req.id = (i).ToString();
                req.method = "GET";
                req.url = $"/users/{mailboxId}/mailFolders/{item}?$select=id&" + GetSVEPUrl();
                req.headers = headers;
                batchRequestFolder.requests.Add(req);
                i++;
            }
            return batchRequestFolder;
        }

        /// <summary>
        /// For each given folder, fills the last sent, received and modified times from stored
        /// messages when its query flags ask for it, and derives inactiveDays. It copies these onto
        /// the folder's FolderStats, raises the mailbox-level primary or secondary maxima, and
        /// applies any pending deletion state to its messages. Stats and folders are then
        /// bulk-written to TableCache. The finally block clears the three cache types whatever
        /// happened.
        /// </summary>
        public void postSyncFolderProcessing(List<MailboxFolders> Folders, ExchangeMailboxEntity mailbox, ExchangeDataCache exchangeDataCache)
        {
            try
            {
                // The two MailboxStats rows keyed by the mailbox cacheId with suffix 1 and 2 are
                // used as the primary and secondary totals; if either is missing, no folder is
                // processed.
                var primaryFolderStats = TableCache.Get<MailboxStats>(mailbox.cacheId + ":" + 1);
                var secondaryFolderStats = TableCache.Get<MailboxStats>(mailbox.cacheId + ":" + 2);

                if (primaryFolderStats == null || secondaryFolderStats == null)
                {
                    ExchAnalyticsLogger.ExchLog.Error($"No Matching MailboxStats Found, id:{mailbox.Id}");
                    return;
                }

                foreach (var folder in Folders)
                {

                    var folderStats = TableCache.Get<FolderStats>(folder.cacheId);
                    // A single missing FolderStats returns from the whole method: later folders
                    // are skipped, no bulk write runs, and the finally block still clears the
                    // caches.
                    if (folderStats == null)
                    {
                        ExchAnalyticsLogger.ExchLog.Error("No Matching FolderStat Found, id:" + folder.id);
                        return;
                    }

                    // Activity times are computed only for folders with items; each query flag is
                    // cleared after its query, so the query isn't repeated unless the flag is set
                    // again.
                    if (folder.totalItemComputed > 0)
                    {
                        try
                        {
                            if (folder.needToQueryForLastModifiedTime)
                            {

                                string query = "SELECT MAX (lastModifiedDateTime) FROM MailboxMessages WHERE tenantId = :tenantId and mailboxId = :mailboxId and parentFolderId = :parentFolderId ";
                                // MAX over this folder's stored messages; with no matching rows
                                // the result is null, which becomes the folder's time.
                                var numList = DBService.GetSession()?.CreateQuery(query)?.SetParameter("tenantId", folder.tenantId).SetParameter("mailboxId", folder.mailboxId).SetParameter("parentFolderId", folder.id).List<DateTime?>();
                                folder.lastEmailModifiedTime = numList?.FirstOrDefault();
                                folder.needToQueryForLastModifiedTime = false;
                                ExchAnalyticsLogger.ExchLog.Troubleshoot("Query sucessfully executed for lastModifiedMessageTime of folder:" + folder.displayName);
                                exchangeDataCache.Put(folder);


                            }
                            if (folder.needToQueryForLastSentTime)
                            {
                                // double checking, query only when there is an email sent in the folder
                                if (folderStats.sent > 0)
                                {
                                    string query = $"SELECT MAX (sentDateTime) FROM MailboxMessages WHERE tenantId = :tenantId and mailboxId = :mailboxId and parentFolderId = :parentFolderId and deliveryStatus = {(int)DeliveryStatus.Sent}";
                                    var DatetimeList = DBService.GetSession()?.CreateQuery(query)?.SetParameter("tenantId", folder.tenantId).SetParameter("mailboxId", folder.mailboxId).SetParameter("parentFolderId", folder.id).List<DateTime?>();
                                    folder.lastEmailSentTime = DatetimeList?.FirstOrDefault();
                                    ExchAnalyticsLogger.ExchLog.Troubleshoot("Query sucessfully executed for lastSentMessageTime of folder:" + folder.displayName);
                                }
                                else
                                {
                                    folder.lastEmailSentTime = null;
                                }
                                folder.needToQueryForLastSentTime = false;
                                exchangeDataCache.Put(folder);
                            }

                            if (folder.needToQueryForLastReceviedTime)
                            {
                                // double checking, query only when there is an email received in the folder
                                if (folderStats.received > 0)
                                {
                                    string query = $"SELECT MAX (receivedDateTime) FROM MailboxMessages WHERE tenantId = :tenantId and mailboxId = :mailboxId and parentFolderId = :parentFolderId and deliveryStatus = {(int)DeliveryStatus.Received}";
                                    var DatetimeList = DBService.GetSession()?.CreateQuery(query)?.SetParameter("tenantId", folder.tenantId).SetParameter("mailboxId", folder.mailboxId).SetParameter("parentFolderId", folder.id).List<DateTime?>();
                                    folder.lastEmailReceivedTime = DatetimeList?.FirstOrDefault();
                                    ExchAnalyticsLogger.ExchLog.Troubleshoot("Query sucessfully executed for lastReceivedMessageTime of folder:" + folder.displayName);
                                }
                                else
                                {
                                    folder.lastEmailReceivedTime = null;
                                }
                                folder.needToQueryForLastReceviedTime = false;
                                exchangeDataCache.Put(folder);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A query failure is logged and processing continues with this
                            // folder's inactiveDays and stats.
                            ExchAnalyticsLogger.ExchLog.Exception(ex, "Message : " + ex.Message);
                        }
                    }
                    else
                    {
                        // setting up null for hierarchy table folders and other folders that doesn't have any messages.
                        folder.lastEmailModifiedTime = null;
                        folder.lastEmailSentTime = null;
                        folder.lastEmailReceivedTime = null;
                    }

                    // Whole days between today's local date and the modified date, ignoring the
                    // time of day: modified 10 calendar days ago gives 10. A null modified time
                    // gives 0.
                    folder.inactiveDays = folder.lastEmailModifiedTime == null ? 0 : (DateTime.Now.Date).Subtract(folder.lastEmailModifiedTime.Value.Date).Days;
                    folderStats.lastEmailSentTime = folder.lastEmailSentTime;
                    folderStats.lastEmailReceivedTime = folder.lastEmailReceivedTime;
                    folderStats.lastEmailModifiedTime = folder.lastEmailModifiedTime;
                    folderStats.inactiveDays = folder.inactiveDays;

                    //setting up lastActiviy(Email modified, sent or received time) for Primary and secondary folder stats based on foldervisiblity field.
                    if (folder.folderVisibility == (int)FolderTypes.Primary)
                    {
                        // Lifted comparison: a null folder time compares false, so only real later
                        // times raise the mailbox maxima. Folders with any other visibility don't
                        // affect them.
                        if (folder.lastEmailSentTime > primaryFolderStats.lastEmailSent)
                            primaryFolderStats.lastEmailSent = folder.lastEmailSentTime.Value;
                        if (folder.lastEmailReceivedTime > primaryFolderStats.lastEmailReceived)
                            primaryFolderStats.lastEmailReceived = folder.lastEmailReceivedTime.Value;
                        if (folder.lastEmailModifiedTime > primaryFolderStats.lastEmailModified)
                            primaryFolderStats.lastEmailModified = folder.lastEmailModifiedTime.Value;


                    }
                    else if (folder.folderVisibility == (int)FolderTypes.Secondary)
                    {
                        if (folder.lastEmailSentTime > secondaryFolderStats.lastEmailSent)
                            secondaryFolderStats.lastEmailSent = folder.lastEmailSentTime.Value;
                        if (folder.lastEmailReceivedTime > secondaryFolderStats.lastEmailReceived)
                            secondaryFolderStats.lastEmailReceived = folder.lastEmailReceivedTime.Value;
                        if (folder.lastEmailModifiedTime > secondaryFolderStats.lastEmailModified)
                            secondaryFolderStats.lastEmailModified = folder.lastEmailModifiedTime.Value;
                    }

                    // Set by the deletion marking in FolderDeltaSync; cleared below after one
                    // attempt, even when the update throws.
                    if (folder.markMessageDeletionStatus)
                    {
                        try
                        {
                            if (folder.folderDeletionStatus == (int)DeletionStatus.NonDeleted)
                            {
                                // updating messages marked deleted in a folder moved to non-deleted state
                                string query = $"UPDATE MailboxMessages SET deletedMessage = {false}, messageDeletionStatus = {(int)DeletionStatus.NonDeleted} WHERE tenantId = :tenantId and mailboxId = :mailboxId and parentFolderId = :parentFolderId and messageDeletionStatus = {(int)DeletionStatus.Suspected};";
                                // Only messages still Suspected are restored; messages in any
                                // other deletion state are left alone.
                                var num = DBService.GetSession()?.CreateQuery(query)?.SetParameter("tenantId", folder.tenantId).SetParameter("mailboxId", folder.mailboxId).SetParameter("parentFolderId", folder.id).ExecuteUpdate();
                                ExchAnalyticsLogger.ExchLog.Info($"Updated {num} Emails as non-deleted for folder Restoration - Folder: {folder.maskedFolderReference}");
                                folderStats.deletedFolderStat = false;
                                folderStats.FolderdeletionStatus = (int)FolderDeletionStatus.NotDeleted;

                            }
                            else if (folder.folderDeletionStatus == (int)DeletionStatus.Suspected)
                            {
                                // marking messages deleted in a folder that has moved to deleted state for the first time
                                string query = $"Update MailboxMessages Set deletedMessage = {true}, messageDeletionStatus = {(int)DeletionStatus.Suspected} WHERE tenantId = :tenantId and mailboxId = :mailboxId and parentFolderId = :parentFolderId and messageDeletionStatus = {(int)DeletionStatus.NonDeleted};";
                                // Only NonDeleted messages become Suspected, so messages already
                                // in another deletion state keep it.
                                var num = DBService.GetSession()?.CreateQuery(query)?.SetParameter("tenantId", folder.tenantId).SetParameter("mailboxId", folder.mailboxId).SetParameter("parentFolderId", folder.id).ExecuteUpdate();
                                ExchAnalyticsLogger.ExchLog.Info($"Updated {num} Emails as deleted for folder Deletion - Folder: {folder.maskedFolderReference}");
                                folderStats.deletedFolderStat = true;
                                folderStats.FolderdeletionStatus = (int)FolderDeletionStatus.IsSuspected;

                            }
                            else if (folder.folderDeletionStatus == (int)DeletionStatus.FullyDeleted)
                            {
                                // No need to multiple update when marked repeatedly
                                folderStats.deletedFolderStat = true;
                                folderStats.FolderdeletionStatus = (int)FolderDeletionStatus.PermanentlyDeleted;
                                // No message rows are changed in this branch; the folder's stats
                                // contribution is removed through ComputeFolderStat.
                                new ComputeFolderStat().RemovedFolderStatForDeletedFolder(folderStats, folder.mailboxCacheId, exchangeDataCache);

                            }

                        }
                        catch (Exception ex)
                        {
                            ExchAnalyticsLogger.ExchLog.Exception(ex, $"Exception in updating messages {(DeletionStatus)folder.folderDeletionStatus} folders");
                        }
                        folder.markMessageDeletionStatus = false;
                        exchangeDataCache.Put(folder);
                    }
                    // Name and parent are copied onto the stats on every run, so renames and moves
                    // show up in the stats.
                    folderStats.folderName = folder.displayName;
                    folderStats.parentFolderId = folder.parentFolderId;
                    exchangeDataCache.Put(folderStats);

                }

                // The mailbox totals are stored once, after every folder has had the chance to
                // raise the maxima.
                exchangeDataCache.Put(primaryFolderStats);
                exchangeDataCache.Put(secondaryFolderStats);

                // Written in the order FolderStats, MailboxStats, MailboxFolders; a failed write
                // logs and skips the later ones. Each write takes everything of that type in the
                // cache, not only the folders passed in.
                if (!TableCache.BulkUpdate(exchangeDataCache.GetAll<FolderStats>(), true))
                {
                    ExchAnalyticsLogger.ExchLog.Error("Failed to Update FolderStats with updated Stats");
                    return;
                }

                if (!TableCache.BulkUpdate(exchangeDataCache.GetAll<MailboxStats>(), true))
                {
                    ExchAnalyticsLogger.ExchLog.Error("Failed to Update MailboxStats with updated Stats");
                    return;
                }
                if (!TableCache.BulkUpdate(exchangeDataCache.GetAll<MailboxFolders>(), true))
                {
                    ExchAnalyticsLogger.ExchLog.Error("Failed to Update MailboxFolders with updated Stats");
                    return;
                }

            }
            catch (Exception ex)
            {
                ExchAnalyticsLogger.ExchLog.Exception(ex, ex.Message);
            }
            finally
            {
                // Runs after success, failure or an early return alike, so the folder, folder-stat
                // and mailbox-stat entries from this run are gone from exchangeDataCache
                // afterwards, whether or not they were written.
                exchangeDataCache.clearCache<FolderStats>();
                exchangeDataCache.clearCache<MailboxStats>();
                exchangeDataCache.clearCache<MailboxFolders>();
            }
        }



    }
}
