/*
 * Synchronises Microsoft Teams data for one tenant from the Microsoft Graph API into partitioned
 * tables, as a task that can be resumed. CollectIntialData first stores every team-provisioned
 * group as a GroupsDetails row and opens new partitions. It then repeatedly reads up to 1000 of
 * those rows and scans each team in parallel through CollectGroupDetails, which fetches members,
 * channels and apps and hands each channel to UpdateChannels. Each scanned GroupsDetails row is
 * deleted, so the rows that remain are the work still to do, and GetTaskState and Resume carry
 * only the TeamsSyncProgressInfo flag and count across a restart. After the loop, old partitions
 * are dropped unless a channel failed, and views, change tracking and statistics are refreshed.
 */
using ChangeManagementService = Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.ChangeManagementService;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.ResilienceTaskManagement;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.MicrosoftTeam;
using Zalmevan.Office365.MicrosoftTeam.Data;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Reporting;
using Zalmevan.Office365.MicrosoftTeam.TeamsEntities;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;
using Newtonsoft.Json.Linq;
using NHibernate.Criterion;

namespace Zalmevan.Office365.Operations.Graph {
    /// <summary>
    /// Holds the state of one tenant's sync run. The methods below read tenantId, ProgressInfo,
    /// taskInfo and the team counter from these fields instead of taking them as arguments.
    /// </summary>
    public class TeamsDataCollector : ResilienceTask {
        /// <summary>
        /// Created in CollectIntialData before the scan loop. UpdateChannels calls
        /// CountExternalTenant on it for each shared-channel member, so it must be set before any
        /// channel is processed.
        /// </summary>
        public MicrosoftTeam.Reporting.TeamsDataUpdater teamsDataUpdater = null;
        /// <summary>
        /// Serialised by GetTaskState and replaced by Resume. Its IsGroupDetailsCollected flag
        /// decides whether a run fetches the group list again.
        /// </summary>
        public TeamsDataCollector.TeamsSyncProgressInfo ProgressInfo = null;
        public int tenantId;

        public bool isInitialSync;
        public long initiator;
        public bool isManualSync;
        /// <summary>
        /// Captured from TaskContext.GetCurrent in the tenant constructor and again in Resume. The
        /// parameterless constructor leaves it null, so one of those two paths must run before
        /// CollectIntialData.
        /// </summary>
        private TaskInfo taskInfo;
        /// <summary>
        /// Set to true by UpdateChannels when a channel fails. While it is true, the end of
        /// CollectIntialData keeps the previous partitions instead of deleting them.
        /// </summary>
        public bool retainOldPartition = false;
        /// <summary>
        /// Upper bound on how many teams Parallel.ForEach scans at once. It is read once from
        /// configuration and defaults to 1, which scans teams one after another.
        /// </summary>
        private static readonly int TeamThreadCount = AppConfig.ReadConfig<int>("TeamThreadCount", 1);
        private static CustomLogger TeamsLog = new CustomLogger("TeamsLog",ProductFolder.logRoot + "\\webapp\\teamsUtil.txt");

        /// <summary>
        /// Reflection handles looked up by name with Instance | NonPublic binding. They are generic
        /// method definitions, so a caller has to close them with MakeGenericMethod before invoking
        /// them.
        /// </summary>
        public static MethodInfo enumerableDataFetcher = typeof(TeamsDataCollector).GetMethod("CollectDataEnumerable", BindingFlags.Instance | BindingFlags.NonPublic);
        public static MethodInfo dataFetcher = typeof(TeamsDataCollector).GetMethod("CollectData", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Number of teams scanned so far in this run. Parallel workers update it through
        /// Interlocked, so concurrent increments are not lost.
        /// </summary>
        private int _teamCount;

        public int TeamCount => _teamCount;

        public void IncrementTeamCount()
        {
            Interlocked.Increment(ref _teamCount);
        }

        /// <summary>
        /// Resume uses this to restore the count saved in TeamsSyncProgressInfo, so progress
        /// messages continue from the earlier total.
        /// </summary>
        public void SetTeamCount(int value)
        {
            Interlocked.Exchange(ref _teamCount, value);
        }

        public TeamsDataCollector() {
        }

        /// <summary>
        /// Starts a fresh run: the progress flag is false and the count is zero, so
        /// CollectIntialData will fetch the group list.
        /// </summary>
        public TeamsDataCollector(int tenantId) {
            this.tenantId = tenantId;
            ProgressInfo = new TeamsSyncProgressInfo(tenantId);
            taskInfo = TaskContext.GetCurrent();
        }

        /// <summary>
        /// Only constructs the collector; the sync itself starts when CollectIntialData is called.
        /// </summary>
        public static TeamsDataCollector Collect(int tenantId) {
            TeamsDataCollector obj = new TeamsDataCollector(tenantId);
            return obj;
        }

        /// <summary>
        /// Runs the whole sync. Every exception ends in the catch at the bottom, which finishes the
        /// task as failed instead of propagating. Resume also calls this method, and the
        /// IsGroupDetailsCollected flag then sends it straight to the scan loop.
        /// </summary>
        public void CollectIntialData() {
            try {
                Checkpoint();
                taskInfo.Start();
                taskInfo.UpdateClients("Starting Sync...", "Collecting Preliminary Teams Data.....");
                Log.Info("Started Teams Sync - " + tenantId);

                TeamsLog.Info("Started Teams Sync - " + tenantId);
                
                // The first phase stores the group list and opens the new partitions, then sets
                // the flag that GetTaskState saves. A run resumed from that state therefore
                // neither fetches the groups again nor opens another set of partitions.
                if (!ProgressInfo.IsGroupDetailsCollected) {
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    // Stores every group whose resourceProvisioningOptions contain 'Team' as a
                    // GroupsDetails row, following nextLink pages. canCommit is true, so each page
                    // is written as it arrives.
                    CollectDataV1<GroupsDetails>(MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "groups?$filter=resourceProvisioningOptions/Any(x:x eq 'Team')", null, null, true);
                    stopwatch.Stop();
                    // Opens new partitions for the eight tables the scan writes to; the matching
                    // DeleteOldPartition calls after the loop drop the partitions of the previous
                    // run.
                    MultiTenantTableManager.CreateNewPartition<Teams>(tenantId);
                    MultiTenantTableManager.CreateNewPartition<TeamMembers>(tenantId);
                    MultiTenantTableManager.CreateNewPartition<TeamsChannels>(tenantId);
                    MultiTenantTableManager.CreateNewPartition<TeamsApp>(tenantId);
                    MultiTenantTableManager.CreateNewPartition<TeamsTab>(tenantId);
                    MultiTenantTableManager.CreateNewPartition<ChannelMembers>(tenantId);
                    MultiTenantTableManager.CreateNewPartition<ScSharedWithTeams>(tenantId);
                    MultiTenantTableManager.CreateNewPartition<ScSharedWithTeamMembers>(tenantId);
                    ProgressInfo.IsGroupDetailsCollected = true;
                    Checkpoint();
                    Log.Info("Preliminary Teams Time Taken. - " + stopwatch.Elapsed.TotalMilliseconds);
                    TeamsLog.Info("Preliminary Teams Time Taken. - " + stopwatch.Elapsed.TotalMilliseconds);
                }
                taskInfo.UpdateClients("Starting Teams Sync...");
                var teamsCollector = new Teams();
                teamsDataUpdater = new TeamsDataUpdater(tenantId);
                // Batch size of the scan loop. The query always reads from offset 0 because
                // CollectGroupDetails deletes each row it handles, on success or failure, so every
                // batch holds only unscanned groups.
                int limit = 1000;
                List<GroupsDetails> groupsDetailsList = null;
                bool isNested = false;
                // Stops after a batch smaller than the limit. Example: 2,350 groups give batches
                // of 1000, 1000 and 350, and the third batch ends the loop; exactly 2,000 groups
                // need a third, empty read before it stops.
                while (isNested == false) {
                    using (var session = DBService.GetSession()) {
                        var query = session.CreateCriteria<GroupsDetails>()
                                .Add(Restrictions.Eq("TenantId", tenantId))
                                .SetFirstResult(0)
                                .SetMaxResults(limit);
                        groupsDetailsList = query.List<GroupsDetails>().ToList();
                    }
                    // Teams in a batch are scanned concurrently by at most TeamThreadCount
                    // workers. ForEach returns only after the whole batch is done, so the count
                    // and checkpoint below reflect complete batches.
                    Parallel.ForEach(groupsDetailsList, new ParallelOptions {MaxDegreeOfParallelism = TeamThreadCount}, (group) => {
                        CollectGroupDetails(group);
                    });
                    // The count is copied into ProgressInfo before Checkpoint so that the state
                    // returned by GetTaskState carries it for Resume.
                    ProgressInfo.TeamCount = TeamCount;
                    Checkpoint();
                    if(groupsDetailsList == null || groupsDetailsList.Count != limit){
                        isNested = true;
                    }
                }
                // Old partitions are dropped only when no channel failed in UpdateChannels;
                // otherwise the previous data is kept alongside the new.
                if (!retainOldPartition) {
                MultiTenantTableManager.DeleteOldPartition<Teams>(tenantId);
                MultiTenantTableManager.DeleteOldPartition<TeamMembers>(tenantId);
                MultiTenantTableManager.DeleteOldPartition<TeamsChannels>(tenantId);
                MultiTenantTableManager.DeleteOldPartition<TeamsApp>(tenantId);
                MultiTenantTableManager.DeleteOldPartition<TeamsTab>(tenantId);
                MultiTenantTableManager.DeleteOldPartition<ChannelMembers>(tenantId);
                MultiTenantTableManager.DeleteOldPartition<ScSharedWithTeams>(tenantId);
                MultiTenantTableManager.DeleteOldPartition<ScSharedWithTeamMembers>(tenantId);
                }
                
                TeamsLog.Info("Entering into TeamsAnalyticsCPanel View Creation");
                // Views, change tracking and statistics are rebuilt only after every batch has
                // been written and the old partitions handled.
                TeamsAnalyticsCPanel.UpdatePartitionDependentViews();
                TeamsLog.Info("Existing From TeamsAnalyticsCPanel View Creation");

                TeamsLog.Info("Entering into UpdatePostCollection in Teams");
                ChangeManagementService.ChangeTrackPostCollection.UpdatePostCollection(false, AuditDataModule.Azure);
                StatsComputationFinal.ComputeStats(tenantId, ProductCore.AutomatedDataCollection.Constants.DynamicClassesNamespace + ".TeamsSettingsStat",true);
                StatsComputationFinal.ComputeStats(tenantId, ProductCore.AutomatedDataCollection.Constants.DynamicClassesNamespace + ".ChannelSettingsStats",true);

                TeamsLog.Info("Existing From UpdatePostCollection in Teams");

                Log.Info("Ending Teams Sync - " + tenantId);
                TeamsLog.Info("Ending Teams Sync - " + tenantId);
                taskInfo.Finish(new TaskResult(true, -99));
            } catch (Exception e) {
                // Any failure, including one from CollectDataV1 in the first phase, finishes the
                // task with an error. IsGroupDetailsCollected keeps whatever value it last had.
                TeamsLog.Error("Collecting Group Details Error Occurs "+ e.ToJsonString(false));
                taskInfo.Finish(TaskResult.Error);
            }
        }

        /// <summary>
        /// Lazy form of CollectData: pages are fetched only as the caller enumerates, and each item
        /// is stamped with the tenant, transformed and optionally inserted just before it is
        /// yielded. Because nothing runs until enumeration, errors from the Graph call or the
        /// insert surface inside the caller's foreach rather than at the call.
        /// </summary>
        private IEnumerable<T> CollectDataEnumerable<T>(string endPoint, object obj, object subObj, bool canCommit = false) where T : ReportsAPI, IPartitionRecord {
            TeamsLog.Info("T:"+tenantId+" EndPoint "+": " + endPoint);
            GraphResponse<T> response = null;
            // Follows nextLink. The first pass uses the given endpoint, and each later pass
            // replaces it with the link from the previous page until a page has no nextLink.
            do {
                if (response != null && response.nextLink != null)
                    endPoint = response.nextLink;
                TeamsLog.Info("T:"+tenantId+"  EndPoint : " + endPoint);
                response = GraphClient.GetGraphData<T>(tenantId, endPoint); 
                if (response != null && response.value!=null) {
                    foreach (T value in response.value) {
                        value.TenantId = tenantId;
                        value.Transform(obj, subObj);               
                        if (canCommit) DBService.InsertPartitionRecord(value);
                        yield return value;
                    }
                }
             } while (response.nextLink != null);
        }

        /// <summary>
        /// Fetches one page, stamps and transforms each item, and inserts it when canCommit is
        /// true. It then recurses on nextLink and appends the later pages to this page's list;
        /// three pages of 100 give a 300-item list in page order, one recursion level per extra
        /// page. A page with no value and a Retry status throws. Callers cast the returned object
        /// to List&lt;T&gt;.
        /// </summary>
        public object CollectData<T>(string endPoint, object obj, object subObj, bool canCommit = false) where T : ReportsAPI, IPartitionRecord {
            TeamsLog.Info("T:"+tenantId+ "  EndPoint : " + endPoint);
            GraphResponse<T> response = GraphClient.GetGraphData<T>(tenantId, endPoint);
            if(response!=null && response.status!=GraphQueryStatus.Success)
                TeamsLog.Info("T:"+tenantId+"  Failed Request : "+response.status + " : "+response.ToJsonString(true));
            if (response != null && response.value != null) {
                foreach (T value in response.value) {
                    value.TenantId = tenantId;
                    value.Transform(obj, subObj);                    
                    if (canCommit) DBService.InsertPartitionRecord(value);
                }
                if (response.nextLink != null) {
                    response.value.AddRange((List<T>)CollectData<T>(response.nextLink, obj, subObj, canCommit));
                    return response.value;
                }

            }else if(response!=null && response.status == GraphQueryStatus.Retry){
                throw new Exception("T:"+tenantId + "Teams Data Sync Exception (Network interruption suspected)");
            }
            return response.value;
        }
        
        /// <summary>
        /// Same paging and per-item handling as CollectData, but it returns nothing and writes with
        /// ForceInsertOrUpdate instead of InsertPartitionRecord. T only needs to be ReportsAPIV1,
        /// not a partition record; it is used for the GroupsDetails list.
        /// </summary>
        public void CollectDataV1<T>(string endPoint, object obj, object subObj, bool canCommit = false) where T : ReportsAPIV1 {
            TeamsLog.Info("T:"+tenantId+ "  EndPoint : " + endPoint);
            GraphResponse<T> response = GraphClient.GetGraphData<T>(tenantId, endPoint);
            if(response!=null && response.status!=GraphQueryStatus.Success)
                TeamsLog.Info("T:"+tenantId+"  Failed Request : "+response.status + " : "+response.ToJsonString(true));
            if (response != null && response.value != null) {
                foreach (T value in response.value) {
                    value.TenantId = tenantId;
                    value.Transform(obj, subObj);                    
                    if (canCommit) DBService.ForceInsertOrUpdate(value);

                }
                if (response.nextLink != null) {
                    CollectDataV1<T>(response.nextLink, obj, subObj, canCommit);
                }

            }else if(response!=null && response.status == GraphQueryStatus.Retry){
                throw new Exception("T:"+tenantId + "Teams Data Sync Exception (Network interruption suspected)");
            }
        }
        
        /// <summary>
        /// Scans one team and deletes its GroupsDetails row at the end, after success or after an
        /// exception. That deletion is what lets the batch loop in CollectIntialData advance from
        /// offset 0, and it also means a failed team is not retried within the run. Returns false
        /// only when an exception reaches the catch.
        /// </summary>
        private bool CollectGroupDetails(GroupsDetails groupdata) {
            try {
                taskInfo.UpdateClients("Scanning Team '" + groupdata.displayName + "'...");
                taskInfo.taskDetail.message = $"Scanned Team Count : {TeamCount} , Scanning Team '{groupdata.displayName}'...";
                // Ids of team members with roleFlags 1. UpdateChannels uses them to tell whether a
                // private or shared channel contains any team owner.
                var groupOwnerGuid = new HashSet<Guid>();
                // Members are inserted as TeamMembers rows while they are fetched, and Transform
                // receives the group id.
                var teamsMembers = ExceptionUtil.Try(() => (List<TeamMembers>)CollectData<TeamMembers>(MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "teams/" + groupdata.id.ToString() + "/members", groupdata.id, null, true));

                if (teamsMembers != null) {
                    // roleFlags 1 counts as an owner, 3 as a member and 2 as a guest, and a guest
                    // is also counted as a member; other values are not counted. Example: one
                    // owner, two members and one guest give activeOwners 1, activeMembers 3 and
                    // activeGuestUsers 1.
                    foreach (var member in teamsMembers) {
                        var roleflags = member.roleFlags;
                        if (roleflags==1) {
                            groupdata.activeOwners++;
                            groupOwnerGuid.Add(member.userId);
                        } else if (roleflags==3)
                            groupdata.activeMembers++;
                        else if (roleflags==2) {
                            groupdata.activeGuestUsers++;
                            groupdata.activeMembers++;
                        }
                    }
                } 
                // The team record is fetched without committing, and only its first item is used.
                // It is inserted after its channels are processed, so the counters that
                // UpdateTeams and UpdateChannels add to it are saved with it.
                var team = ExceptionUtil.Try(() => ((List<Teams>)CollectData<Teams>(MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "teams/" + groupdata.id.ToString(), groupdata, null, false))?[0]);
                if (team != null) {
                    // Channels come from the beta allChannels endpoint and are not committed here;
                    // UpdateChannels inserts each one after filling in its counts.
                    List<TeamsChannels> teamsChannelsList = ExceptionUtil.Try(() => (List<TeamsChannels>)CollectData<TeamsChannels>(MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId) + "teams/" + groupdata.id.ToString() + "/allChannels", team, null, false));
                    // Blank or whitespace-only descriptions are stored as an empty string.
                    if (string.IsNullOrWhiteSpace(team.description)) {
                        team.description = "";
                    }
                    team.channelCount = teamsChannelsList!=null?teamsChannelsList.Count:0;
                    if(teamsChannelsList != null)
                        taskInfo.UpdateClients("Scanning Team '" + team.displayName + "'...", $"Found {team.totalMemberCount} Team Members and {teamsChannelsList.Count} Channels", "Analyzing Team Members and Channels");
                    else
                        taskInfo.UpdateClients("Scanning Team '" + team.displayName + "'...", $"Found {team.totalMemberCount} Team Members", "Analyzing Team Members and Channels");

                    // Installed apps are inserted as TeamsApp rows while they are fetched; a null
                    // result counts as zero apps.
                    List<TeamsApp> teamsAppsList = ExceptionUtil.Try(() => (List<TeamsApp>)CollectData<TeamsApp>(MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "teams/" + groupdata.id.ToString() + "/installedApps?$expand=teamsAppDefinition", team, null, true));
                    team.appsCount = teamsAppsList != null ? teamsAppsList.Count : 0;

                    if (teamsChannelsList != null) {
                        foreach (TeamsChannels channel in teamsChannelsList) {
                            // The channel's site address is the part of filesFolderWebUrl before
                            // '/Shared Documents', so '.../sites/Sales/Shared Documents/General'
                            // yields '.../sites/Sales'. A URL without that segment is kept whole.
                            if (channel.filesFolderWebUrl != null) {
                                channel.channelSiteUri = channel.filesFolderWebUrl.Split(new string[] { "/Shared Documents" }, StringSplitOptions.RemoveEmptyEntries)[0];
                            }
                            TeamsChannels teamChannel = channel;
                            UpdateChannels(groupOwnerGuid, team, teamChannel);
                            // Every channel is added to change tracking after UpdateChannels, even
                            // when UpdateChannels logged a failure, because its catch does not
                            // rethrow.
                            ChangeTrackPuRule.AddToChangeTrack(channel, typeof (TeamsChannels), AuditDataModule.Azure);
                        }
                    }
                    // IncrementTeamCount runs whether or not the insert succeeded, so TeamCount
                    // counts scanned teams, not stored ones. Change tracking is added only after a
                    // successful insert, and a failed insert is logged as JSON.
                    bool success = DBService.InsertPartitionRecord(team);
                    IncrementTeamCount();
                    if (success && team != null)
                        ChangeTrackPuRule.AddToChangeTrack(team, typeof (Teams), AuditDataModule.Azure);
                    if (!success)
                        TeamsLog.Info(((object)team).ToJsonString(false) ?? "");
                }
            } catch (Exception e) {
                // A failure here is logged and the row is deleted as on the success path, so the
                // team is skipped rather than retried; it does not set retainOldPartition.
                TeamsLog.Info("T:"+tenantId + " Teams Data Sync Exception Occured .." + e.GetBaseException());
                int deletedRows = DBService.DeleteDatabaseItems<GroupsDetails>(Restrictions.And(Restrictions.Eq("TenantId", tenantId), Restrictions.Eq(nameof(GroupsDetails.id), groupdata.id)));
                return false;
            }
            int deleteRows = DBService.DeleteDatabaseItems<GroupsDetails>(Restrictions.And(Restrictions.Eq("TenantId", tenantId), Restrictions.Eq(nameof(GroupsDetails.id), groupdata.id)));
            return true;
        }

        /// <summary>
        /// Fills in one channel's counters, adds to the team's counters and inserts the channel.
        /// Any exception is logged and sets retainOldPartition, so the run keeps the previous
        /// partitions. Channels of one team are handled one after another by the worker scanning
        /// that team, so the team object is updated from that single thread.
        /// </summary>
        private void UpdateChannels(HashSet<Guid> groupOwnerGuid, Teams team, TeamsChannels channel) {
            try {
                UpdateTeams(team, channel);
                // Tabs are fetched only for channels that are not external, using the host team id
                // in the path, and are inserted as TeamsTab rows.
                if (!channel.IsExternalChannel) {
                    List<TeamsTab> teamsTabList = ExceptionUtil.Try(() => (List<TeamsTab>)CollectData<TeamsTab>(MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "teams/" + channel.HostTeamId.ToString() + "/channels/" + channel.id + "/tabs?$expand=teamsApp", team, channel, true));
                    channel.tabsCount = teamsTabList != null ? teamsTabList.Count : 0;
                }

                bool groupOwnerChannelMember = false;

                // membershipTypeCode 1 is handled as private and 3 as shared, and any other code
                // takes the team-wide counts in the final branch. UpdateTeams uses the same codes
                // for the team counters.
                if (channel.membershipTypeCode == 1) {
                    taskInfo.UpdateClients("Scanning Team '" + team.displayName + "'...", "Analyzing Private Channel '" + channel.displayName + "'", "Analyzing Private Channel Members");
                    // Members come lazily from the beta endpoint and are inserted while the loop
                    // below enumerates them.
                    IEnumerable<ChannelMembers> privateChannelMembers = ExceptionUtil.Try(() => CollectDataEnumerable<ChannelMembers>(MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId) + "teams/" + team.id.ToString() + "/channels/" + channel.id + "/members", team, channel, true));
                    if (privateChannelMembers != null) {
                        // Roles are lower-cased and compared with the names of TeamsRoles.owner
                        // and TeamsRoles.guest. Guests also count as members, and every member
                        // adds to totalMemberCount. Example: one owner, one guest and two others
                        // give ownerCount 1, guestCount 1, memberCount 3 and totalMemberCount 4.
                        foreach (var member in privateChannelMembers) {
                            if (member.roles?.ConvertAll(role => role.ToLowerInvariant()).Contains(TeamsRoles.owner.ToString()) == true)
                                channel.ownerCount++;
                            else if (member.roles?.ConvertAll(role => role.ToLowerInvariant()).Contains(TeamsRoles.guest.ToString()) == true) {
                                channel.guestCount++;
                                channel.memberCount++;
                            } else
                                channel.memberCount++;
                            channel.totalMemberCount++;
                            if (!groupOwnerChannelMember && groupOwnerGuid.Contains(member.userId))
                                groupOwnerChannelMember = true;
                        }
                    }
                    // A channel in which no member is a team owner is flagged and counted on the
                    // team. A null member list also sets the flag, since no owner was seen.
                    if (!groupOwnerChannelMember) {
                        channel.isnonOwnerPrivateChannel = true;
                        team.nonOwnerPrivateChannelsCount++;
                    }
                    taskInfo.UpdateClients("Scanning Team '" + team.displayName + "'...", $"Found {channel.totalMemberCount} Channel Members in '{channel.displayName}'");
                } else if (channel.membershipTypeCode == 3) {
                    // Shared channels marked external get no member or shared-team analysis, only
                    // the insert at the end.
                    if (!channel.IsExternalChannel) {
                        taskInfo.UpdateClients("Scanning Team '" + team.displayName + "'...", "Analyzing Shared Channel '" + channel.displayName + "'", "Analyzing Shared Channel Members");
                        IEnumerable<ChannelMembers> sharedChannelMembers = ExceptionUtil.Try(() => CollectDataEnumerable<ChannelMembers>(MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId) + "teams/" + channel.HostTeamId.ToString() + "/channels/" + channel.id + "/members", team, channel, true));
                        if (sharedChannelMembers != null) {
                            // Owners are counted by role. Other members count as external when
                            // isExternalMember is set, and every non-owner adds to memberCount.
                            // Each member is also passed to CountExternalTenant on
                            // teamsDataUpdater.
                            foreach (var member in sharedChannelMembers) {
                                if (member.roles?.ConvertAll(role => role.ToLowerInvariant()).Contains(TeamsRoles.owner.ToString()) == true)
                                    channel.ownerCount++;
                                else if (member.isExternalMember) {
                                    channel.externalMemberCount++;
                                    channel.memberCount++;
                                } else
                                    channel.memberCount++;
                                channel.totalMemberCount++;
                                if (!groupOwnerChannelMember && groupOwnerGuid.Contains(member.userId))
                                    groupOwnerChannelMember = true;
                                teamsDataUpdater.CountExternalTenant(member);
                            }
                        }
                        if (!groupOwnerChannelMember) {
                            channel.isnonOwnerSharedChannel = true;
                            team.nonOwnerSharedChannelsCount++;
                        }
                        // Teams the channel is shared with are inserted as ScSharedWithTeams rows.
                        // A team whose LinkedTenantId differs from this tenant's GUID raises
                        // ExternalTeamCount and has its allowed members fetched and inserted as
                        // ScSharedWithTeamMembers rows; a team in the same tenant only raises
                        // InternalTeamCount.
                        List<ScSharedWithTeams> sharedWithTeamsList = ExceptionUtil.Try(() => (List<ScSharedWithTeams>)CollectData<ScSharedWithTeams>(MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "teams/" + channel.HostTeamId.ToString() + "/channels/" + channel.id + "/sharedWithTeams", team, channel, true));
                        Guid tenantGuid = ScopeInfoCache<TenantInfo>.GetScopeGuid(tenantId);
                        if (sharedWithTeamsList != null) {
                            foreach (ScSharedWithTeams ExternalTeam in sharedWithTeamsList) {
                                
                                if(ExternalTeam.LinkedTenantId!=tenantGuid){
                                    channel.ExternalTeamCount++;
                                    List<ScSharedWithTeamMembers> externalMembers = ExceptionUtil.Try(() => (List<ScSharedWithTeamMembers>)CollectData<ScSharedWithTeamMembers>(MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "teams/" + channel.HostTeamId.ToString() + "/channels/" + channel.id + "/sharedWithTeams/" + ExternalTeam.LinkedTeamId.ToString()+"/allowedMembers", ExternalTeam, channel, true));
                                }
                                else{
                                    channel.InternalTeamCount++;
                                }
                            }
                        }
                        taskInfo.UpdateClients("Scanning Team '" + team.displayName + "'...", $"Found {channel.totalMemberCount} Channel Members in '{channel.displayName}'");
                    }
                } else {
                    // Channels that are neither private nor shared copy the team's total, guest,
                    // owner and member counts instead of fetching channel members.
                    channel.totalMemberCount = team.totalMemberCount;
                    channel.guestCount = team.externalUsercount;
                    channel.ownerCount = team.ownersCount;
                    channel.memberCount = team.memberCount;
                }
                // The channel is inserted only after all its counters are set, so an exception
                // before this point leaves it unsaved.
                DBService.InsertPartitionRecord(channel);
            } catch (Exception e) {
                TeamsLog.Info("T:"+tenantId + " Exception Occured in Teams Syncing Data : " + e.GetBaseException());
                // Parallel workers can reach this line, and it only ever sets the flag to true, so
                // one failing channel anywhere keeps the old partitions at the end of the run.
                retainOldPartition = true;
            }
        }

        /// <summary>
        /// Adds one channel to the team's counters: code 2 is public, 1 private and 3 shared, and
        /// shared channels are further split by sharedChannelTypeCode into 2 incoming and 1 hosted.
        /// A null isFavoriteByDefault counts as not favourite.
        /// </summary>
        private void UpdateTeams(Teams team, TeamsChannels channel) {
            if (channel.membershipTypeCode==2) {
                team.publicChannel++;                
            } else if (channel.membershipTypeCode==1) {
                team.privateChannel++;                
            }else if (channel.membershipTypeCode==3) {
                team.sharedChannel++;                
                if (channel.sharedChannelTypeCode==2) team.incomingSharedChannel++;
                else if(channel.sharedChannelTypeCode==1) team.hostedSharedChannel++;
            }
            if (channel.isFavoriteByDefault != null && (bool)channel.isFavoriteByDefault) team.favouriteChannel++;
        }

        /// <summary>
        /// Checks Graph access for the tenant by requesting the team group list with a bearer
        /// token. It returns false when no token is available or when the request, the JSON parse
        /// or the deserialisation of the value array throws, and true otherwise; nothing is stored.
        /// </summary>
        public bool TestTeams() {
            String reqestUrl1 = MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "groups?$filter=resourceProvisioningOptions/Any(x:x eq 'Team')";
            string authToken = ServiceApplicationInfoCache.GetAuthToken(tenantId, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId));
            if (authToken!=null) {
                Dictionary<string, string> header1 = new Dictionary<string, string>() {
                    {"Authorization", $"{"Bearer"} {authToken}"}
                };
                try {
                    String response1 = HttpUtil.Get(reqestUrl1, null, header1);
                    var jO = JObject.Parse(response1);
                    List<Teams> teamsldata = jO["value"].ToString().DeserializeFromJson<List<Teams>>();
                    foreach (Teams team in teamsldata) {
                    }
                } catch (Exception exception) {
                    Log.Exception(exception);
                    return false;
                }
            }else{
                return false;
            }
            return true;

        }


        /// <summary>
        /// The saved task state is ProgressInfo as JSON: the tenant id, whether the group list was
        /// collected, and the team count.
        /// </summary>
        public override string GetTaskState() {
            return ProgressInfo.ToJsonString(false);
        }

        /// <summary>
        /// Restores the tenant, progress flag and team count, then reruns CollectIntialData, which
        /// skips the group fetch when IsGroupDetailsCollected is set and scans the GroupsDetails
        /// rows still left. The TeamsChannelEntity rule runs afterwards even if the sync failed,
        /// because CollectIntialData catches its own exceptions.
        /// </summary>
        public override void Resume(string taskState) {
            TeamsSyncProgressInfo resume = taskState.DeserializeFromJson<TeamsSyncProgressInfo>();
            tenantId = resume.TenantId;
            ProgressInfo = resume;
            SetTeamCount(resume.TeamCount);
            taskInfo = TaskContext.GetCurrent();
            Log.Info("Resuming Teams Sync - " + tenantId);
            TeamsLog.Info("Resuming Teams Sync - " + tenantId);
            CollectIntialData();

            EntityTracker.ExecuteRule<TeamsChannelEntity>(Office365DelegationControl.Tenant.id, resume.TenantId, null, false);
        }

        /// <summary>
        /// Progress of one tenant's run that can be carried across a restart; GetTaskState writes
        /// it and Resume reads it back.
        /// </summary>
        public class TeamsSyncProgressInfo {

            public TeamsSyncProgressInfo(int tenantId) {
                TenantId = tenantId;
            }

            public int TenantId {
                get;
                set;
            }

            public bool IsGroupDetailsCollected {
                get;
                set;
            }
            public int TeamCount {
                get;
                set;
            }
        }
    }
}
