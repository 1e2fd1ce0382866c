/*
 * Pulls Teams call records from Microsoft Graph for one tenant and turns each one into per-user
 * session rows, per-media segment rows, an overall call row, attendance and interaction rows, and
 * aggregated counts. Collect lists the call ids that started at or after a per-tenant watermark
 * kept in the tenant profile. It skips ids already in the database, then fetches each remaining
 * record with its sessions, segments and participants and hands it to the per-call Collect. The
 * per-call Collect groups sessions by user id and session id and passes them to ProcessStats,
 * which merges each user's overlapping session intervals per modality, writes per-user totals onto
 * the sessions and persists everything. After the loop the watermark is saved, and AggregateStats
 * rebuilds the aggregates and trims rows dated before the watermark day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Configurations;
using Zalmevan.Office365.MicrosoftTeam.Call.CallQuality;
using Zalmevan.Office365.MicrosoftTeam.Call.Data;
using Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject;
using Zalmevan.Office365.MicrosoftTeam.Call.Sharepoint;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;
using NHibernate.Criterion;
using Zalmevan.Configurations.Enums;

namespace Zalmevan.Office365.MicrosoftTeam.Call
{
    /// <summary>
    /// All members are static; per-tenant progress lives in the tenant profile store and the
    /// database, not in instances.
    /// </summary>
    public class CallDataCollector
    {
        /// <summary>
        /// Profile key holding this tenant's collection watermark. It is always written as the
        /// latest call start seen minus two days, never earlier than the previous value, so later
        /// runs re-list that overlap.
        /// </summary>
        private static string GetLastCollectedDateCacheKey = "callrecord-endpoint-lastUpdatedDateTime";

        /// <summary>
        /// Registers PreParsingHandler with GraphClient under "CallRecord1" once, before any member
        /// of the class is first used.
        /// </summary>
        static CallDataCollector()
        {
            GraphClient.RegisterParsingFunction("CallRecord1", PreParsingHandler);
        }

        /// <summary>
        /// Deserializes raw JSON into a CallRecord1 with Newtonsoft.Json. Any parse failure is
        /// logged and yields null instead of throwing, so whatever receives the result must handle
        /// null.
        /// </summary>
        public static Data.CallRecord1 PreParsingHandler(string value)
        {
            try
            {
                var record = Newtonsoft.Json.JsonConvert.DeserializeObject<Data.CallRecord1>(value);
                return record;
            } catch(Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }
        /// <summary>
        /// Dev-mode hook. It acts only when a profile entry named after this class plus "_tempData"
        /// is present (the is object test is a non-null check) and a calldata folder exists under
        /// the install root. It then wipes and replays the tenant's data through PrepareFullSync
        /// and writes true back to that entry.
        /// </summary>
        public static void Test(int tenantId)
        {
            if (!AppConfig.IsDevMode) return;
            if(ProfileTypeTenantManager.Get(nameof(CallDataCollector) + "_tempData", ModulesEnum.TeamsActivity, tenantId) is object)
            {
                if (Directory.Exists(ProductFolder.installedRoot + @"\calldata"))
                {
                    PrepareFullSync(tenantId);
                    ProfileTypeTenantManager.Put(nameof(CallDataCollector) + "_tempData", ModulesEnum.TeamsActivity, true, tenantId);
                }
            }
            
        }
        /// <summary>
        /// Incremental sync entry point. A full sync first clears the tenant's rows and resets the
        /// watermark, so the start time falls back to 29 days ago. The method returns true even
        /// when individual calls fail, because per-call errors are only logged.
        /// </summary>
        public static bool Collect(int tenantId, bool isFullSync = false)
        {
            if (isFullSync)
                PrepareFullSync(tenantId);

            // Wrapped so that a failure in the dev-mode hook cannot stop the real collection.
            ExceptionUtil.Try(
                    () => Test(tenantId)
                    );
            // The start is the later of the stored watermark and 29 days ago. collectionStartTime
            // keeps this value as the floor for every watermark written during this run.
            var lastCollectedDateTime = CalculateStartTime(tenantId);
            var collectionStartTime = lastCollectedDateTime;

            // Because of the post-decrement, a checkpoint happens on every 51st call that reaches
            // the counter: the count runs from 50 down to 0, and the test on 0 fires. Calls
            // skipped as already persisted, answered with 404 or failing with an exception do not
            // count.
            int refreshIntervalCounter = 50;

            // Ids of calls already stored for this tenant from the start time on, fetched as a
            // projection of callId only. Listed ids found here are not fetched again, which keeps
            // reruns over the two-day overlap cheap.
            var persistedCallIds = DBService.FetchDatabaseItemsByProjection<OverallCallStat>(Restrictions.And(Restrictions.Eq(nameof(OverallCallStat.tenantId), tenantId), Restrictions.Ge(nameof(OverallCallStat.startDateTime), lastCollectedDateTime)),
                Projections.ProjectionList().Add(Projections.Property(nameof(OverallCallStat.callId))), null, 1000).Cast<string>().ToList();
            // Lists only ids from the beta endpoint and follows paging through GetWithNextLink.
            // The startDateTime filter is formatted as UTC ISO text with the invariant culture, so
            // the format does not depend on server locale. Each full record is fetched separately
            // below.
            foreach (var call in GraphClient.GetWithNextLink<Dictionary<string, string>>(tenantId,
                MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId) + "communications/callRecords/" +
                $"?$filter=startDateTime ge {lastCollectedDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)}" + "&$select=id"))
            {
                try
                {
                    // A page entry without an id is logged and skipped rather than ending the
                    // listing.
                    if (call == null || call.NotContainsKey("id"))
                    {
                        Log.Error($"Error occurred while listing call record Ids");
                        continue;
                    }

                    var callId = call["id"];
                    if (persistedCallIds.Contains(callId))
                        continue;

                    // Fetches the record from v1.0 with sessions and their segments expanded
                    // inline. Sessions beyond the first page come back through sessionsNextLink.
                    var graphData = GraphClient.GetGraphData<Data.CallRecord1>(tenantId,
                        MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) +
                        $"communications/callRecords/{callId}" + "?$expand=sessions($expand=segments)");
                    //Checking for unrecognised errors
                    if (graphData.status == (int)HttpStatusCode.NotFound)
                    {
                        // A 404 for a listed id is logged at info level and skipped. Other
                        // statuses fall through to the value check below.
                        Log.Info($"tenantID : {tenantId} for call id: {callId} response skipped by " +
                                    $"error :{graphData.error}");
                        continue;
                    }
                    if (graphData.value != null && graphData.value.Any()) // count will be ZERO for delta
                    {
                        // participants_v2 is replaced with a fresh list and filled from its own
                        // paged endpoint before the record is processed.
                        graphData.value[0].participants_v2 = new List<Data.CallRecord1.IdentitySetV2>();
                        graphData.value[0].participants_v2.AddRange(GraphClient.GetWithNextLink<Data.CallRecord1.IdentitySetV2>(tenantId, MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) +
                            $"communications/callRecords/{callId}/participants_v2"));
                        // Remaining session pages are appended to the inline sessions, so the
                        // per-call Collect sees every session of the call.
                        if (!graphData.value[0].sessionsNextLink.IsNullOrEmpty())
                            graphData.value[0].sessions.AddRange(GraphClient.GetWithNextLink<Data.CallSessionWithSegments>(tenantId, graphData.value[0].sessionsNextLink));
                        Collect(tenantId, graphData.value[0]);
                        // Keeps a running maximum of call start times instead of taking the last
                        // record seen.
                        if (lastCollectedDateTime < graphData.value[0].startDateTime)
                            lastCollectedDateTime = graphData.value[0].startDateTime;
                    }
                    if (refreshIntervalCounter-- == 0)
                    {
                        // Saved two days behind the newest start, so records that Graph publishes
                        // late are still listed next run. It never moves back past this run's start.
                        ProfileTypeTenantManager.Put(GetLastCollectedDateCacheKey, ModulesEnum.TeamsActivity, lastCollectedDateTime.AddDays(-2) > collectionStartTime ? lastCollectedDateTime.AddDays(-2) : collectionStartTime, tenantId);
                        // Reset so that the next checkpoint comes after another 51 counted calls.
                        refreshIntervalCounter = 50;
                    }
                }
                catch (Exception e)
                {
                    // One failing call is logged and the loop moves on to the next listed id.
                    Log.Exception(e);
                }
            }

            // Final watermark save, using the same rule as the checkpoint: newest start minus two
            // days, but never earlier than this run's start. Example: the run starts 29 days back
            // and the newest call began 1 day ago, so 3 days ago is saved. If no new call was
            // seen, the start itself is saved again. AggregateStats reads this value.
            ProfileTypeTenantManager.Put(GetLastCollectedDateCacheKey, ModulesEnum.TeamsActivity, lastCollectedDateTime.AddDays(-2) > collectionStartTime ? lastCollectedDateTime.AddDays(-2) : collectionStartTime, tenantId);
            AggregateStats(tenantId, isFullSync);

            Log.Info($"T:{tenantId} Syncjob ending..");

            return true;
        }

        /// <summary>
        /// Returns the later of the stored watermark and now minus 29 days. Collection therefore
        /// never reaches back more than 29 days, even after a full sync resets the watermark to
        /// DateTime.MinValue.
        /// </summary>
        private static DateTime CalculateStartTime(int tenantId)
        {
            var afterOneMonthFilter = DateTime.UtcNow.AddDays(-29);
            var lastCollectedDateTime = ProfileTypeTenantManager.Get<DateTime>(GetLastCollectedDateCacheKey, ModulesEnum.TeamsActivity, tenantId);
            return afterOneMonthFilter > lastCollectedDateTime ? afterOneMonthFilter : lastCollectedDateTime;
        }

        private static void PrepareFullSync(int tenantId)
        {
            // Resetting the watermark to MinValue makes CalculateStartTime fall back to its 29-day
            // floor.
            ProfileTypeTenantManager.Put(GetLastCollectedDateCacheKey, ModulesEnum.TeamsActivity, DateTime.MinValue, tenantId);

            // All of the tenant's stored call data is deleted before refilling, so the
            // persisted-id check in Collect skips nothing.
            DBService.DeleteDatabaseItems<OverallCallStat>(
                    Restrictions.Eq(nameof(OverallCallStat.tenantId), tenantId)
                );
            DBService.DeleteDatabaseItems<CallSession>(
                    Restrictions.Eq(nameof(CallSession.tenantId), tenantId)
                );
            DBService.DeleteDatabaseItems<CallSegment>(
                    Restrictions.Eq(nameof(CallSegment.tenantId), tenantId)
                );
            DBService.DeleteDatabaseItems<CallRecordAttendanceReport>(
                    Restrictions.Eq(nameof(CallRecordAttendanceReport.tenantId), tenantId)
                );
            DBService.DeleteDatabaseItems<CallDataInteraction>(
                    Restrictions.Eq(nameof(CallDataInteraction.tenantId), tenantId)
                );
            DBService.DeleteDatabaseItems<AggregatedUserCallCount>(
                    Restrictions.Eq(nameof(AggregatedUserCallCount.tenantId), tenantId)
                );
            // In dev mode with a configured sample path, sample files are replayed into the
            // database. Otherwise, an existing calldata folder under the install root becomes that
            // path and is replayed. The static file-count map is cleared before each replay.
            if (AppConfig.IsDevMode && AppConfig.HasConfig("callTestDataPath"))
            {
                CallTestController.previousSyncFileCount = new Dictionary<string, int>();
                (new CallTestController()).collectfromsamples(tenantId);
                
            }
            else if (Directory.Exists(ProductFolder.installedRoot + @"\calldata"))
            {
                // Writing this config makes HasConfig true from now on, so in dev mode the
                // per-call Collect also dumps records into this folder.
                AppConfig.UpdateConfig("callTestDataPath", ProductFolder.installedRoot + @"\calldata");
                CallTestController.previousSyncFileCount = new Dictionary<string, int>();
                (new CallTestController()).collectfromsamples(tenantId);
            }
        }
        /// <summary>
        /// Alternate path that takes call ids from SharePoint list items instead of listing them
        /// from Graph. It needs per-tenant CallrecordSettings; when they are missing it returns
        /// true with nothing done. It fetches each record with its sessions but does not load
        /// participants_v2 or move the watermark, then aggregates.
        /// </summary>
        public static bool Collect_Old(int tenantId, bool isFullSync)
        {
            if (AppConfig.IsDevMode && AppConfig.HasConfig("callTestDataPath"))
            {
                (new CallTestController()).collectfromsamples(tenantId);
            }
            var settings = CallrecordSettings.Get(tenantId);
            if (settings == null)
            {
                Log.Info($"{nameof(CallrecordSettings)} not found for tenantId : {tenantId}");
                return true;
            }

            // Requires sharepointListTenantId to have a value.
            var sp = new SharePointOperations(settings.sharepointListTenantId.Value);

            var callIds = sp.GetCallIdsFromListItems(tenantId);
            foreach (var id in callIds)
            {
                try
                {
                    var graphData = GraphClient.GetGraphData<Data.CallRecord1>(tenantId,
                        MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) +
                        $"communications/callRecords/{id}" + "?$expand=sessions($expand=segments)");

                    //Checking for unrecognised errors
                    if (graphData.status == (int)HttpStatusCode.NotFound)
                    {
                        Log.Info($"tenantID : {tenantId} for call id: {id} response skipped by " +
                                    $"error :{graphData.error}");
                        continue;
                    }

                    if (graphData.value != null && graphData.value.Any()) // count will be ZERO for delta
                    {
                        if (!graphData.value[0].sessionsNextLink.IsNullOrEmpty())
                            graphData.value[0].sessions.AddRange(GraphClient.GetWithNextLink<Data.CallSessionWithSegments>(tenantId, graphData.value[0].sessionsNextLink));
                        Collect(tenantId, graphData.value[0]);
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }

            AggregateStats(tenantId, isFullSync);
            return true;
        }

        /// <summary>
        /// Runs the user-call-count and interaction aggregation maps scoped to this tenant. It then
        /// deletes rows of both tables that have period 0 and are dated before the watermark's day.
        /// Errors are logged and swallowed.
        /// </summary>
        public static void AggregateStats(int tenantId, bool isFullSync = false)
        {
            try
            {
                var lastCollectedDateTime = ProfileTypeTenantManager.Get<DateTime>(GetLastCollectedDateCacheKey, ModulesEnum.TeamsActivity, tenantId);
                var aggregationRecordsMap = new AggregatedUserCallCountAggregationMap();
                aggregationRecordsMap.AddScopeCondition("tenantId", tenantId);

                var aggregationModalityRecordsMap = new CallDataInteractionAggregationMap();
                aggregationModalityRecordsMap.AddScopeCondition("tenantId", tenantId);

                aggregationRecordsMap.AggregateStats(isFullSync);
                aggregationModalityRecordsMap.AggregateStats(isFullSync);
                var conjuction = new Conjunction();
                conjuction.Add(Restrictions.Eq("tenantId", tenantId));
                conjuction.Add(Restrictions.Eq("period", 0));
                // Compares against the date part only, so rows dated on the watermark's own day
                // are kept.
                conjuction.Add(Restrictions.Lt("date", lastCollectedDateTime.Date));
                DBService.DeleteDatabaseItems<AggregatedUserCallCount>(conjuction);

                conjuction = new Conjunction();
                conjuction.Add(Restrictions.Eq("tenantId", tenantId));
                conjuction.Add(Restrictions.Eq("period", 0));
                conjuction.Add(Restrictions.Lt("date", lastCollectedDateTime.Date));
                DBService.DeleteDatabaseItems<CallDataInteraction>(conjuction);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Turns one fully loaded call record into sessions and segments and persists them through
        /// ProcessStats. Callers must append all session pages first.
        /// </summary>
        public static void Collect(int tenantId, Data.CallRecord1 call)
        {
            // In dev mode with a sample path, the raw record is written once as a JSON file named
            // by call id inside a folder named by the tenant's scope guid. The folder is created
            // when needed. JustTry keeps any IO error from affecting persistence.
            ExceptionUtil.JustTry(() =>
            {
                if (AppConfig.IsDevMode && AppConfig.HasConfig("callTestDataPath"))
                {
                    if (!call.id.IsNullOrEmpty() && !File.Exists($"{AppConfig.ReadConfig<string>("callTestDataPath")}\\{ScopeInfoCache<Operations.Setup.Tenant.TenantInfo>.GetScopeGuid(tenantId)}\\{call.id}.json"))
                    {
                        if (!Directory.Exists($"{AppConfig.ReadConfig<string>("callTestDataPath")}\\{ScopeInfoCache<Operations.Setup.Tenant.TenantInfo>.GetScopeGuid(tenantId)}"))
                            Directory.CreateDirectory($"{AppConfig.ReadConfig<string>("callTestDataPath")}\\{ScopeInfoCache<Operations.Setup.Tenant.TenantInfo>.GetScopeGuid(tenantId)}");
                        File.WriteAllText($"{AppConfig.ReadConfig<string>("callTestDataPath")}\\{ScopeInfoCache<Operations.Setup.Tenant.TenantInfo>.GetScopeGuid(tenantId)}\\{call.id}.json", call.ToJsonString(true));
                    }
                }
            });
            // A record with neither the organizer nor the organizer_v2 form is logged and not
            // stored at all.
            if (call.organizer == null && call.organizer_v2 == null)
            {
                Log.Info("returning without persisiting call info for call ID:" + call.id + " Reason: organizer property is null");
                return;
            }
            // HandleDeprecation receives the tenant's scope guid and runs before the organizer and
            // sessions are read. Any failure in it is contained by Try, and processing continues.
            ExceptionUtil.Try(() =>
                call.HandleDeprecation(ScopeInfoCache<Operations.Setup.Tenant.TenantInfo>.GetScopeGuid(tenantId))
                );
            Log.Info("Collecting Call :" + call.id + "; organizer :" + call.organizer_v2?.identity?.GetSingleIdentity()?.id);
            call.CacheOrganizer(tenantId);

            // Keyed by user id, then by session id. A later session with the same pair replaces
            // the earlier one.
            var stats = new Dictionary<string, Dictionary<string, CallSession>>();
            foreach (var session in call.sessions)
            {
                // Each Graph session yields a row for its caller. A second row for the callee is
                // populated only when the callee has an associated identity. An unpopulated row
                // whose user id is empty is dropped by AddToStatsCache.
                var userSession = new CallSession();
                var otherSession = new CallSession();
                userSession.Populate(tenantId, call);
                userSession.Populate(session);
                userSession.Populate(session.modalities);
                userSession.Populate(session.failureInfo);
                // The boolean picks the side: true is passed with the caller, false with the
                // callee.
                userSession.Populate(session.caller, true);
                // it is one to one call with other user with assistant
                if (session.callee.associatedIdentity != null)
                {
                    otherSession.Populate(tenantId, call);
                    otherSession.Populate(session);
                    otherSession.Populate(session.modalities);
                    otherSession.Populate(session.failureInfo);
                    otherSession.Populate(session.callee, false);

                    // assistant will always be separate
                    otherSession.isSeparatedFromOneToOneSession = true;
                    userSession.isSeparatedFromOneToOneSession = true;
                }

                // Segments are matched to rows by endpoint id: caller-side matches go to the user
                // row and callee-side matches to the other row, so one segment can be added to
                // both.
                foreach (var segment in CollectSegments(tenantId, call, session))
                {
                    if (segment.callerId == userSession.userId)
                        userSession.PopulateAndAddSegment(segment);
                    if (segment.calleeId == otherSession.userId)
                        otherSession.PopulateAndAddSegment(segment);
                }

                AddToStatsCache(stats, userSession);
                AddToStatsCache(stats, otherSession);
            }

            ProcessStats(tenantId, stats, call);
        }

        /// <summary>
        /// Lazily yields one CallSegment per media entry of each segment in the session. Each one
        /// carries the call, meeting, channel, join-url and chat identifiers and the segment's time
        /// span. It is filled from the failure info, both endpoints, both networks, both devices
        /// and the first two streams, then scored by ApplyQuality. Every media entry must have at
        /// least two streams.
        /// </summary>
        private static IEnumerable<CallSegment> CollectSegments(int tenantId, CallRecord1 call,
            CallSessionWithSegments sessionWithSegments)
        {
            foreach (var segment in sessionWithSegments.segments)
            {
                foreach (var media in segment.media)
                {
                    var finalCallSegment = new CallSegment
                    {
                        tenantId = tenantId,
                        callId = call.id,
                        version = call.version,
                        callType = (int) (call.GetCallType()),
                        sessionId = sessionWithSegments.id,
                        segmentId = segment.id,
                        meetingId = call.GetMeetingId(),
                        channelId = call.GetChannelId(),
                        joinWebUrl = call.GetDecodedJoinWebUrl(),
                        joinWebUrlWithoutQuery = call.GetDecodedJoinWebUrlWithoutQuery(),
                        chatId = call.GetChatId(),
                        mediaLabel = media.label,
                        startDateTime = segment.startDateTime,
                        endDateTime = segment.endDateTime
                        
                    };

                    finalCallSegment.Populate(segment.failureInfo);
                    finalCallSegment.Populate(segment.caller, true);
                    finalCallSegment.Populate(segment.callee, false);
                    finalCallSegment.Populate(media.callerNetwork, true);
                    finalCallSegment.Populate(media.calleeNetwork, false);
                    finalCallSegment.Populate(media.callerDevice, true);
                    finalCallSegment.Populate(media.calleeDevice, false);

                    finalCallSegment.Populate(media.streams[0]);
                    finalCallSegment.Populate(media.streams[1]);

                    // Runs last, after every other field of the segment has been set.
                    CallQualityMesurement.ApplyQuality(finalCallSegment);

                    yield return finalCallSegment;
                }
            }
        }

        /// <summary>
        /// Builds the overall call row and finishes every user's sessions. Each session's interval
        /// is added to the list of every modality it used and to the Session list.
        /// ApplyModalityTime then merges those lists in place and writes per-user totals onto the
        /// sessions, so it must run before the interaction, attendance, call-stat and session
        /// writes that follow.
        /// </summary>
        private static void ProcessStats(int tenantId,
            Dictionary<string, Dictionary<string, CallSession>> statsCache, CallRecord1 call)
        {
            var callStat = new OverallCallStat();
            callStat.Transform(tenantId, call);
            callStat.ApplyPeerToPeerInfo(statsCache);

            var userModalityWithDurationTime =
                new Dictionary<string, Dictionary<Modality, List<DurationTime>>>();
            foreach (var userId in statsCache.Keys)
            {
                // Only the first session enumerated for each user gets forUniqueParticipant set to
                // 1, so each user is marked on exactly one row.
                statsCache[userId].First().Value.forUniqueParticipant = 1;
                // All seven modality keys are pre-created so that later lookups and the totals in
                // ApplyModalityTimeToSessions always find a list. A session modality outside these
                // seven would throw.
                userModalityWithDurationTime.Add(userId,
                    new Dictionary<Modality, List<DurationTime>>
                    {
                        {Modality.Video, new List<DurationTime>()},
                        {Modality.Audio, new List<DurationTime>()},
                        {Modality.VideoBasedScreenSharing, new List<DurationTime>()},
                        {Modality.Data, new List<DurationTime>()},
                        {Modality.ScreenSharing, new List<DurationTime>()},
                        {Modality.Session, new List<DurationTime>()},
                        {Modality.UnKnown, new List<DurationTime>()}
                    });

                foreach (var item in statsCache[userId])
                {
                    var session = item.Value;
                    var segments = item.Value.segments;

                    // The external-participant flag is copied from the call-level row.
                    session.isExternalUserParticipatedinacall =
                        callStat.isExternalUserParticipatedinacall;

                    // The session's quality is patched from its segments first, and then the call
                    // row is patched from that session.
                    CallQualityMesurement.PatchQuality(session, segments);
                    CallQualityMesurement.PatchQuality(callStat, session);

                    callStat.Populate(session);

                    foreach (var modality in session.modalityList)
                    {
                        userModalityWithDurationTime[userId][modality].Add(
                            new DurationTime(session.startDateTime, session.endDateTime));
                    }

                    // Every session also goes into the Session list, which feeds total call time,
                    // first join, last end and the rejoin count.
                    userModalityWithDurationTime[userId][Modality.Session].Add(
                        new DurationTime(session.startDateTime, session.endDateTime));
                }
            }

            // Mutates both arguments: it merges the interval lists and sets per-user fields on the
            // sessions. The three persistence calls below read the merged lists.
            ApplyModalityTime(userModalityWithDurationTime, statsCache);
            CallDataInteraction.Persists(tenantId, call, userModalityWithDurationTime);
            CallRecordAttendanceReport.Persist(tenantId, call, userModalityWithDurationTime, statsCache);

            callStat.Populate(statsCache, userModalityWithDurationTime);
            callStat.Persist();

            CallSession.BulkPersist(statsCache);
            AggregatedUserCallCount.Persist(tenantId, call,  statsCache, callStat);
        }

        /// <summary>
        /// Returns the sessions whose own start-to-end interval passes IsSubsetOf against the given
        /// duration. Evaluation is deferred until the result is enumerated.
        /// </summary>
        public static IEnumerable<CallSession> GetSessionsOfUserBySpecificTime(Dictionary<string, CallSession> stats,
            DurationTime duration)
        {
            return stats.Values.Where(x =>
                new DurationTime(x.startDateTime, x.endDateTime).IsSubsetOf(duration));
        }

        /// <summary>
        /// Keys are copied to an array before looping. Every user id here comes from the stats
        /// keys, so the stats lookup finds it.
        /// </summary>
        private static void ApplyModalityTime(Dictionary<string, Dictionary<Modality, List<DurationTime>>>
                userModalityWithDurationTime,
            Dictionary<string, Dictionary<string, CallSession>> stats)
        {
            foreach (var userId in userModalityWithDurationTime.Keys.ToArray())
            {
                ApplyModalityTimeToSessions(stats[userId],
                    userModalityWithDurationTime[userId]);
            }
        }

        private static void ApplyModalityTimeToSessions(Dictionary<string, CallSession> sessions,
            Dictionary<Modality, List<DurationTime>> modalityAndDurationLists)
        {
            // Keys are snapshotted because assigning values while enumerating the live key
            // collection can invalidate the enumerator. Afterwards each list holds merged
            // intervals, with nulls where entries were absorbed.
            foreach (var modality in modalityAndDurationLists.Keys.ToArray())
            {
                modalityAndDurationLists[modality] =
                    ForceSequenceDurationLists(modalityAndDurationLists[modality]);
            }

            if (sessions == null && sessions.Count == 0)
                return;

            // Per-user results are computed once on the first session and copied to the rest at
            // the end.
            var firstSession = sessions.Values.First();
            //1.time for each modality in secs
            firstSession.userAudioTimeInSecs =
                DateTimeDurationListToSecs(modalityAndDurationLists[Modality.Audio]);
            firstSession.userVideoTimeInSecs =
                DateTimeDurationListToSecs(modalityAndDurationLists[Modality.Video]);
            firstSession.userDataTimeInSecs =
                DateTimeDurationListToSecs(modalityAndDurationLists[Modality.Data]);
            firstSession.userVideoBasedScreenSharingTimeInSecs =
                DateTimeDurationListToSecs(
                    modalityAndDurationLists[Modality.VideoBasedScreenSharing]);
            firstSession.userScreenSharingTimeInSecs =
                DateTimeDurationListToSecs(modalityAndDurationLists[Modality.ScreenSharing]);
            firstSession.userCallDurationInSecs =
                DateTimeDurationListToSecs(modalityAndDurationLists[Modality.Session]);
            //2. first join, last end, rejoin
            firstSession.userFirstJoinTime =
                modalityAndDurationLists[Modality.Session].Where(x => x != null).Min(x => x.startTime) ?? DateTime.MinValue;
            // Min and Max over nullable times return null for an empty list, which ?? turns into
            // DateTime.MinValue; this holds for both first join and last end.
            firstSession.userLastEndTime =
                modalityAndDurationLists[Modality.Session].Where(x => x != null).Max(x => x.endTime) ?? DateTime.MinValue;
            //3.client agent related
            if (firstSession.isClientAgentSession)
            {
                // Rejoins are the number of separate merged Session intervals minus one, floored
                // at zero. Example: three disjoint intervals give 2 rejoins; six give 5, which
                // exceeds 4 and sets isMostRejoinFound.
                firstSession.userTotalRejoinCount = modalityAndDurationLists[Modality.Session].Where(x => x != null).Count() - 1;
                firstSession.userTotalRejoinCount = firstSession.userTotalRejoinCount < 0
                    ? 0
                    : firstSession.userTotalRejoinCount;
                firstSession.isMostRejoinFound = firstSession.userTotalRejoinCount > 4;
                // The late-join and early-leave flags compare each gap with the call length taken
                // from CallStartTime and CallEndTime, which must have values. Example: a 3600 s
                // call joined 900 s late gives 900 / 3600 * 100 = 25, which is at least 20, so the
                // user counts as late. Leaving 600 s early gives about 16.7, which is not a quick
                // leave.
                firstSession.userBehindTheCallDurationInSecs = (firstSession.userFirstJoinTime -
                                               firstSession.CallStartTime.Value).TotalSeconds;
                firstSession.isLateJoinedUser =
                    firstSession.userBehindTheCallDurationInSecs /
                    TimeDifferenceInSecs(firstSession.CallStartTime, firstSession.CallEndTime) * 100
                    >= 20;
                firstSession.userLeftEarlyDurationInSecs = (firstSession.CallEndTime.Value - firstSession.userLastEndTime).TotalSeconds;
                firstSession.isQuickLeftUser =
                    (firstSession.userLeftEarlyDurationInSecs /
                    TimeDifferenceInSecs(firstSession.CallStartTime, firstSession.CallEndTime) * 100
                    >= 20);
            }

            // Share of the call record's own length that the user spent in merged session time.
            // Example: 1800 s of a 3600 s call gives 50. A zero-length call divides a double by
            // zero, giving NaN or infinity, and the check below resets that to 0.
            firstSession.userTimePercentageToTotalCallTimeInSecs =
                ((double) firstSession.userCallDurationInSecs) /
                TimeDifferenceInSecs(
                    new DateTime?(firstSession.callRecord.startDateTime),
                    new DateTime?(firstSession.callRecord.endDateTime)) * 100.0;
            if (double.IsNaN(firstSession.userTimePercentageToTotalCallTimeInSecs) ||
                double.IsPositiveInfinity(firstSession.userTimePercentageToTotalCallTimeInSecs)
                ||
                double.IsNegativeInfinity(firstSession.userTimePercentageToTotalCallTimeInSecs)
            )
                firstSession.userTimePercentageToTotalCallTimeInSecs = 0;

            // Only client-agent sessions get the under-20-percent flag. After the reset above, a
            // zero-length call counts as 0 and is flagged.
            if (firstSession.isClientAgentSession)
                firstSession.UserTotalParticipationDurationIsLessThan20Percent =
                    firstSession.userTimePercentageToTotalCallTimeInSecs < 20;
            //4.usage product
            ExceptionUtil.Try(() =>
            {
                // A bitwise OR across all of the user's sessions combines the platform and
                // product-family flags. Aggregate throws on an empty sequence, and Try contains
                // that.
                firstSession.clientPlatformUsage = sessions.Values.Select(x => x.userAgentPlatformInt)
                    .Aggregate((s1, s2) => s1 | s2);
                firstSession.productFamilyUsage = sessions.Values.Select(x => x.userAgentProductfamily)
                    .Aggregate((s1, s2) => s1 | s2);
            });

            // Every session receives the durations, join and end times, rejoin count, gaps and
            // percentage. The flags and usage masks set above stay on the first session.
            foreach (var session in sessions.Values)
            {
                session.userAudioTimeInSecs = firstSession.userAudioTimeInSecs;
                session.userVideoTimeInSecs = firstSession.userVideoTimeInSecs;
                session.userDataTimeInSecs = firstSession.userDataTimeInSecs;
                session.userVideoBasedScreenSharingTimeInSecs =
                    firstSession.userVideoBasedScreenSharingTimeInSecs;
                session.userScreenSharingTimeInSecs = firstSession.userScreenSharingTimeInSecs;
                session.userCallDurationInSecs = firstSession.userCallDurationInSecs;
                session.userFirstJoinTime = firstSession.userFirstJoinTime;
                session.userLastEndTime = firstSession.userLastEndTime;
                session.userTotalRejoinCount = firstSession.userTotalRejoinCount;
                session.userBehindTheCallDurationInSecs = firstSession.userBehindTheCallDurationInSecs;
                session.userLeftEarlyDurationInSecs = firstSession.userLeftEarlyDurationInSecs;
                session.userTimePercentageToTotalCallTimeInSecs =
                    firstSession.userTimePercentageToTotalCallTimeInSecs;
            }
        }

        /// <summary>
        /// Sums the whole seconds of each non-null interval, skipping the nulls left by
        /// ForceSequenceDurationLists. Example: 10:00-10:05, null and 10:10-10:12 give 300 + 120 =
        /// 420.
        /// </summary>
        public static long DateTimeDurationListToSecs(List<DurationTime> durations)
        {
            long secs = 0;
            foreach (var duration in durations)
                if (duration != null)
                    secs += TimeDifferenceInSecs(duration.startTime, duration.endTime);
            return secs;
        }

        /// <summary>
        /// Single-interval form: null gives 0; otherwise it returns the truncated seconds between
        /// start and end.
        /// </summary>
        public static long DateTimeDurationToSecs(DurationTime duration)
        {
            long secs = 0;
            if (duration != null)
                secs += TimeDifferenceInSecs(duration.startTime, duration.endTime);
            return secs;
        }

        /// <summary>
        /// Merges overlapping intervals in place and returns the same list. For each live interval
        /// i it scans every other live j. A zero-length j is nulled. If i lies inside j, i is
        /// nulled. If i starts at or after j and j ends inside i, j is nulled and i's start moves
        /// back to j's. Intervals that start later than i are merged when the roles swap. Example:
        /// A is 10:00-10:30 and B is 10:20-10:45. As i, A matches nothing; as i, B absorbs A and
        /// becomes 10:00-10:45, so 2700 s are counted instead of 3300.
        /// </summary>
        private static List<DurationTime> ForceSequenceDurationLists(List<DurationTime> listOfDateDurations)
        {
            for (var i = 0; i < listOfDateDurations.Count; i++)
            {
                if (listOfDateDurations[i] == null)
                    continue;
                var start = listOfDateDurations[i].startTime;
                var end = listOfDateDurations[i].endTime;

                for (var j = 0; j < listOfDateDurations.Count; j++)
                {
                    if (i == j)
                        continue;
                    if (listOfDateDurations[j] == null)
                        continue;
                    var start2 = listOfDateDurations[j].startTime;
                    var end2 = listOfDateDurations[j].endTime;
                    // Zero-length entries add no time, so they are removed whenever they come up
                    // as j.
                    if (start2 == end2)
                    {
                        listOfDateDurations[j] = null;
                        continue;
                    }

                    // case1
                    //          i-------i
                    //     j----------------j
                    if (start >= start2 && end <= end2)
                    {
                        // Two identical intervals end here as well: the one met first as i is
                        // nulled, and the other is kept.
                        listOfDateDurations[i] = null;
                        break;
                    }
                    // case2
                    //         i--------i
                    //     j------j
                    else if (start >= start2)
                    {
                        if (end2 >= start && end2 <= end)
                        {
                            listOfDateDurations[j] = null;
                            listOfDateDurations[i].startTime = start2;
                        }
                    }
                }
            }

            return listOfDateDurations;
        }
        /// <summary>
        /// Skips rows with an empty user id. Otherwise it stores the session under its user id and
        /// session id, replacing any row already held for that pair.
        /// </summary>
        private static void AddToStatsCache(Dictionary<string, Dictionary<string, CallSession>> stats,
            CallSession session)
        {
            if (session.userId.IsNullOrEmpty())
                return;

            if (stats.NotContainsKey(session.userId))
            {
                stats.Add(session.userId, new Dictionary<string, CallSession>
                {
                    {session.SessionId, session}
                });
            }
            else
            {
                if (stats[session.userId].ContainsKey(session.SessionId))
                {
                    stats[session.userId][session.SessionId] = session;
                }
                else
                {
                    stats[session.userId].Add(session.SessionId, session);
                }
            }
        }

        /// <summary>
        /// Variant that builds segments for every session of the call, leaving out the meeting,
        /// channel, join-url and chat fields. Each segment is attached directly to the cached
        /// sessions of its caller and callee through the segment overload of AddToStatsCache.
        /// </summary>
        private static void CollectSegments(int tenantId, Data.CallRecord1 call,
            Dictionary<string, Dictionary<string, CallSession>> stats)
        {
            foreach (var sessionWithSegments in call.sessions)
            {
                foreach (var segment in sessionWithSegments.segments)
                {
                    foreach (var media in segment.media)
                    {
                        var finalCallSegment = new CallSegment
                        {
                            tenantId = tenantId,
                            callId = call.id,
                            version = call.version,
                            callType = (int) (call.GetCallType()),
                            sessionId = sessionWithSegments.id,
                            segmentId = segment.id,
                            mediaLabel = media.label,
                            startDateTime = segment.startDateTime,
                            endDateTime = segment.endDateTime
                        };

                        finalCallSegment.Populate(segment.failureInfo);
                        finalCallSegment.Populate(segment.caller, true);
                        finalCallSegment.Populate(segment.callee, false);
                        finalCallSegment.Populate(media.callerNetwork, true);
                        finalCallSegment.Populate(media.calleeNetwork, false);
                        finalCallSegment.Populate(media.callerDevice, true);
                        finalCallSegment.Populate(media.calleeDevice, false);

                        finalCallSegment.Populate(media.streams[0]);
                        finalCallSegment.Populate(media.streams[1]);

                        CallQualityMesurement.ApplyQuality(finalCallSegment);

                        AddToStatsCache(stats, finalCallSegment);
                    }
                }
            }
        }

        /// <summary>
        /// Appends the segment to the caller's and the callee's session that have the same session
        /// id, when those entries exist. Segments for users or sessions not in the cache are left
        /// out.
        /// </summary>
        private static void AddToStatsCache(Dictionary<string, Dictionary<string, CallSession>> stats,
            CallSegment segment)
        {
            if (segment.callerId != null && stats.ContainsKey(segment.callerId))
            {
                if (stats[segment.callerId].ContainsKey(segment.sessionId))
                    stats[segment.callerId][segment.sessionId].segments.Add(segment);
            }

            if (segment.calleeId != null && stats.ContainsKey(segment.calleeId))
            {
                if (stats[segment.calleeId].ContainsKey(segment.sessionId))
                    stats[segment.calleeId][segment.sessionId].segments.Add(segment);
            }
        }

        /// <summary>
        /// Returns whole seconds from start to end, truncated toward zero by the cast (90.9 s gives
        /// 90). The result is negative when end is before start, and 0 if either value is missing.
        /// </summary>
        public static long TimeDifferenceInSecs(DateTime? startDateTime, DateTime? endDateTime)
        {
            if (!startDateTime.HasValue || !endDateTime.HasValue)
                return 0;

            var start = startDateTime.Value;
            var end = endDateTime.Value;

            return (long) (end - start).TotalSeconds;
        }
    }
}
