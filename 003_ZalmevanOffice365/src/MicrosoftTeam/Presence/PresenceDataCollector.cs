/*
 * Pulls current Teams presence for every enabled user of one tenant from Microsoft Graph, stores
 * one row per user per sync, then recomputes the tenant's aggregates. Collect creates a collector
 * and fixes a second-precision sync time in Init. CollectBatch then reads each user's id,
 * first-available time and added date into a cache while grouping ids into getPresencesByUserId
 * requests, which are sent 16 at a time as Graph batches. Each returned entry is stamped with the
 * tenant and sync time, has its activity flags merged, has first-available logic applied from the
 * cache, and is buffered in bulkObjStore. All buffered rows are bulk-inserted once after the last
 * batch, and DoTimeBasedActions then runs the aggregations.
 */
using Humanizer;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.TeamsEntities;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.Setup;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using Quartz;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Zalmevan.Office365.MicrosoftTeam.Presence
{
    public class PresenceDataCollector
    {
        /// <summary>
        /// Passed to ForEachWithBatch as the group size, so each getPresencesByUserId request
        /// carries the ids from one group of rows.
        /// </summary>
        public static int maxUserIds_toGetUserPresence = 650;
        public static object lockObj = new object();
        public static string graphResource = "presence.read.all";
        public static Dictionary<int, int> nextHourForShiftPrediction = new Dictionary<int, int>();
        public static Dictionary<int, int> nextHourForAggregation = new Dictionary<int, int>();
        public List<UserPresence> missingDataTemplate = new List<UserPresence>();
        public int tenantId;
        /// <summary>
        /// Presence entries waiting for Persist. The list grows across every Graph batch of a sync
        /// and is only written and replaced after CollectBatch has sent all requests, so memory use
        /// follows the tenant's user count.
        /// </summary>
        public List<UserPresenceEntry> bulkObjStore = new();
        /// <summary>
        /// Sync time shared by every entry of a run (set as its Date) and recorded through
        /// LatestPresenceSyncInfo. Init must run before CollectBatch, or this stays
        /// DateTime.MinValue.
        /// </summary>
        public DateTime syncStartedDateTime;

        public PresenceDataCollector(int tenantId)
        {
            this.tenantId = tenantId;
        }

        ~PresenceDataCollector()
        {
        }

        public static string GetScope(int tenantId = 0)
        {
            // A tenantId of 0 takes the application-wide Graph endpoint and any other value takes
            // that tenant's endpoint. In both cases the Graph ".default" scope suffix is appended.
            return tenantId == 0 ? AzureAppSettings.GetMicrosoftGraphEndpoint() + ".default" : MicrosoftEndpointUtil.GetMicrosoftGraphEndpoint(tenantId) + ".default";
        }

        public static void Collect(int tenantId)
        {
            TaskInfo currentTask = TaskContext.GetCurrent();
            currentTask?.Start();
            try
            {
                Log.Info("Teams Presence Data Sync for TenantId : " + tenantId);

                PresenceDataCollector collector = new PresenceDataCollector(tenantId);
                // Init has to come first because CollectBatch stamps entries with
                // syncStartedDateTime and hands it to LatestPresenceSyncInfo.
                collector.Init();
                LogElapsedTime(() => collector.CollectBatch(), "Total DataCollection Time");
                collector.Finally();
                currentTask?.UpdateClients("Computing stats");

                // Aggregation starts only after CollectBatch has bulk-inserted this sync's rows.
                LogElapsedTime(() => collector.DoTimeBasedActions(), $"DoTimeBasedActions total time. T{tenantId}");

                currentTask?.Finish(TaskResult.Success);
            }
            catch (Exception e)
            {
                // Any failure in collection or aggregation ends here: it is logged and the task
                // finishes as Error. A failure during aggregation therefore marks the whole run as
                // failed even though the rows were already inserted.
                Log.Exception(e);
                currentTask?.Finish(TaskResult.Error);
            }
        }

        private void Init()
        {
            // Example: a start of 10:15:30.789 becomes 10:15:30.000. The rebuilt DateTime has
            // Unspecified kind instead of the Local kind of DateTime.Now.
            var syncStartTime = DateTime.Now;
            //Truncating milliseconds is due to Performance concerns in DB fretch operations due to the use the presence's in multiple times
            syncStartedDateTime = new DateTime(syncStartTime.Year, syncStartTime.Month, syncStartTime.Day, syncStartTime.Hour, syncStartTime.Minute, syncStartTime.Second);
        }
        private void Finally()
        {
        }

        private void DoTimeBasedActions()
        {
            LogElapsedTime(() => AggregateStats(tenantId), $"aggregation total time. T:{tenantId}");
        }

        internal static void AggregateStats(int tenantId)
        {
            // The aggregation map is limited to this tenant's rows before AggregateStats runs.
            // DailyPresenceDataByUserProperties is then aggregated for the same tenant.
            UserPresenceAggregationMap mAp = new UserPresenceAggregationMap();
            mAp.AddScopeCondition("TenantId", tenantId);
            mAp.AggregateStats();

            DailyPresenceDataByUserProperties.AggregateData(tenantId);
        }

        private void CollectBatch()
        {
            TaskInfo currentTask = TaskContext.GetCurrent();
            ScanInfo metaInfo = new ScanInfo();

            metaInfo.mainMessage = "Syncing presence informations..";
            BatchRequestCollection request = new BatchRequestCollection() { requests = new List<BatchRequest>() };
            int index = 0;
            int totalEntitiesScanned = 0;
            // Row count of the tenant's enabled users, used only in the progress text.
            int totalEnities = Convert.ToInt32(DBService.FetchDatabaseItemsByProjection<TeamsUserEntity>(Restrictions.And(ETService.enabledEntitiesCriteria, Restrictions.Eq("ScopeId", tenantId)), Projections.ProjectionList().Add(Projections.RowCount())).First());

			//holds, per user, the first available time of the day and the date the user was added
			Dictionary<Guid , DateTime[]> cache = new ();
			// Projects each enabled user to an object[] of userId, firstAvailableToday and
			// AddedDate. The returned count is only logged.
			int batchCount = DBService.FetchDatabaseItemsByProjection<TeamsUserEntity>(Restrictions.And(ETService.enabledEntitiesCriteria, Restrictions.Eq("ScopeId", tenantId)), Projections.ProjectionList().Add(Projections.Property(nameof(TeamsUserEntity.userId)))
				.Add(Projections.Property(nameof(TeamsUserEntity.firstAvailableToday))).Add(Projections.Property(nameof(TeamsUserEntity.AddedDate))), null, 1000)
				.ForEachWithBatch(0, maxUserIds_toGetUserPresence, (userEntities) =>
            {
                foreach (var userEntity in userEntities)

                {
                    // The cache entry is written before the user's id goes into a request, so a
                    // returned presence normally finds its dates. A null date column converts to
                    // DateTime.MinValue.
                    cache[(Guid)((object[])userEntity)[0]] = new DateTime[] { Convert.ToDateTime(((object[])userEntity)[1]),Convert.ToDateTime(((object[])userEntity)[2]) };
                }
                totalEntitiesScanned+=userEntities.Count;
                Dictionary<string, IEnumerable<Guid>> data = new Dictionary<string, IEnumerable<Guid>>() { { "ids", userEntities.Select(x => (Guid)((object[])x)[0]) } };
                // index is the request id inside the Graph batch and is never reset. Ids keep
                // rising across batches, and the final value is the total number of requests.
                request.requests.Add(BatchRequest.Create($"{index}", "POST", $"/communications/getPresencesByUserId", data, new Dictionary<string, string>() { { "Content-Type", "application/json" } }));
                // At 16 queued requests the batch is sent synchronously and the list is replaced.
                // Example: 7,000 users in groups of 650 give 11 requests, which never reach 16, so
                // all 11 go out in the send after the loop.
                if (request.requests.Count >= 16)
                {
                    metaInfo.progress = $"Scanning {totalEntitiesScanned} / {totalEnities} users of presence informations";
                    currentTask?.UpdateClients(metaInfo.mainMessage, new TaskProgress(metaInfo));
                    LogElapsedTime(() => ProcessPresenceData(cache, BatchGraphClient.Send(request, tenantId, ServiceApplicationName.ZalmeVanServiceApplication, true, GetScope(tenantId))), index + "");
                    request.requests = new();
                }
                index++;
            });
            // Sends whatever remains after the last full batch of 16.
            if (request.requests.Count > 0)
                ProcessPresenceData(cache, BatchGraphClient.Send(request, tenantId, ServiceApplicationName.ZalmeVanServiceApplication, true, GetScope(tenantId)));
            // Rows are inserted before the sync date is recorded, so the recorded date advances
            // only after this run's entries are written.
            Persist();
			LatestPresenceSyncInfo.UpdatePresenceDate(tenantId, syncStartedDateTime);
            Log.Info($"precence data sync for tenant-{tenantId} complete successfully batch size - ({maxUserIds_toGetUserPresence}) / batchCount - {batchCount} ; request sent count :{index}");
        }

        /// <summary>
        /// Only buffers the entry; nothing reaches the database until Persist.
        /// </summary>
        private void StoreAndPersist(UserPresenceEntry obj)
        {
            bulkObjStore.Add(obj);
        }

        private void Persist()
        {
            DBService.BulkInsertStreamWriter(bulkObjStore);
            Log.Info("Insert operation ended");
            // A fresh list replaces the written one so a later Persist does not insert the same
            // rows again.
            bulkObjStore = new();
        }

        private void ProcessPresenceData(Dictionary<Guid, DateTime[]> cache, BatchResponseCollection responses)
        {
            // A whole batch that is null or empty is logged and dropped, and the users in it get
            // no entry for this sync.
            if (responses == null || responses.responses == null || responses.responses.Count == 0)
            {
                Log.Error("Invalid BatchResponse " + responses?.ToJsonString());
                return;
            }
            foreach (BatchResponse response in responses.responses)
            {
                // A failed request is logged and skipped, so the other requests of the same batch
                // are still processed.
                if (response.status != 200)
                {
                    Log.Error("Batch Response Error;id:" + response.id + ";response:" + response?.ToJsonString(true));
                    continue;
                }
                // The body is serialized back to JSON and read as a Graph list of
                // UserPresenceEntry. A null or empty value list yields no entries.
                GraphResponse<UserPresenceEntry> presenceResponse = JsonConvert.DeserializeObject<GraphResponse<UserPresenceEntry>>(response.body.ToJsonString());
                if (presenceResponse == null || presenceResponse.value == null || presenceResponse.value.Count <= 0)
                {
                    continue;
                }
                ProcessPresenceData(cache, presenceResponse.value);
            }
        }
        public static void LogElapsedTime(Action act, string logText = "")
        {
            // If act throws, the exception propagates and no time is logged.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            act.Invoke();
            sw.Stop();
            Log.Enabled($"{logText} elapsed time1:{sw.Elapsed.TotalSeconds} humanized: " + sw.Elapsed.Humanize());
        }

        private void ProcessPresenceData(Dictionary<Guid, DateTime[]> cache, List<UserPresenceEntry> value)
        {
            foreach (var userPresenceFromGraph in value)
            {
				userPresenceFromGraph.TenantId = tenantId;

				// A user missing from the cache is treated as having neither a first-available
				// time nor an added date, both as DateTime.MinValue.
				if (!cache.TryGetValue(userPresenceFromGraph.UserId, out var dateInfo)) dateInfo = new DateTime[] { DateTime.MinValue , DateTime.MinValue };
				populatePresenceInfo(dateInfo[0],dateInfo[1],userPresenceFromGraph);
				StoreAndPersist(userPresenceFromGraph);
			}
		}

        /// <summary>
        /// Stamps the entry with the sync time and derives its ActivityType bit flags from the
        /// activity string and, when it differs, from availability. It then sets the display type
        /// and lets outOfOfficeSettings and statusMessage transform the entry when they are
        /// present.
        /// </summary>
        private void populatePresenceInfo(DateTime previousFirstSeenDateTime , DateTime entityAddedDateTime,UserPresenceEntry userStat)
        {
            userStat.Date = syncStartedDateTime;
            // An unparseable activity string falls back to PresenceActivityType.unKnown. Populate
            // then ORs this value into itself, so only its switch case has an effect.
            userStat.ActivityType = (int)userStat.supplimentaryActivityString.EnumParser<PresenceActivityType>(PresenceActivityType.unKnown, true);
            Populate(previousFirstSeenDateTime, entityAddedDateTime,userStat, userStat.ActivityType);

            // Availability is merged as a second flag only when it differs from the activity
            // string and parses as a PresenceActivityType. If it parses to the same flag,
            // ActivityType stays unchanged.
            if (userStat.availability != userStat.supplimentaryActivityString && System.Enum.TryParse(userStat.availability, out PresenceActivityType pActivityType))
                Populate(previousFirstSeenDateTime, entityAddedDateTime,userStat, (int)pActivityType);

            userStat.presenceActivityDisplayType = userStat.availability.intEnumParser(PresenceActivityDisplayType.unKnown, true);

            userStat.outOfOfficeSettings?.Transform(userStat);
            userStat.statusMessage?.Transform(userStat);
        }

        /// <summary>
        /// ORs one flag into ActivityType. For the values 1, 2, 16, 1024, 2048, 32768 and 131072 it
        /// also calls TeamsUserEntity.ApplyFirstAvailable with the cached dates; other listed cases
        /// and any unlisted or combined value only add the bits. Because populatePresenceInfo can
        /// call this twice, ApplyFirstAvailable can run twice for one entry.
        /// </summary>
        private void Populate(DateTime previousFirstSeenDateTime , DateTime entityAddedDateTime, UserPresenceEntry userStat, int supplimentaryActivity)
        {
            userStat.ActivityType = userStat.ActivityType | supplimentaryActivity;

            switch (supplimentaryActivity)
            {
                case 1:
                    {
                        TeamsUserEntity.ApplyFirstAvailable( userStat , previousFirstSeenDateTime , entityAddedDateTime);
                        break;
                    }
                case 4:
                    {
                        break;
                    }
                case 8:
                    {
                        break;
                    }
                case 16:
                    {
                        TeamsUserEntity.ApplyFirstAvailable(userStat, previousFirstSeenDateTime , entityAddedDateTime);
                        break;
                    }
                case 64:
                    {
                        break;
                    }
                case 1024:
                    {
                        TeamsUserEntity.ApplyFirstAvailable(userStat, previousFirstSeenDateTime , entityAddedDateTime);
                        break;
                    }
                case 2048:
                    {
                        TeamsUserEntity.ApplyFirstAvailable(userStat, previousFirstSeenDateTime , entityAddedDateTime);
                        break;
                    }
                case 4096:
                    {
                        break;
                    }
                case 131072:
                    {
                        TeamsUserEntity.ApplyFirstAvailable(userStat, previousFirstSeenDateTime , entityAddedDateTime);
                        break;
                    }
                case 128:
                    {
                        break;
                    }
                case 8192:
                    {
                        break;
                    }
                case 16384:
                    {
                        break;
                    }
                case 256:
                    {
                        break;
                    }
                case 32768:
                    {
                        TeamsUserEntity.ApplyFirstAvailable(userStat, previousFirstSeenDateTime , entityAddedDateTime);
                        break;
                    }
                case 65536:
                    {
                        break;
                    }
                case 2:
                    {
                        TeamsUserEntity.ApplyFirstAvailable(userStat, previousFirstSeenDateTime , entityAddedDateTime);
                        break;
                    }
                case 32:
                    {
                        break;
                    }
            }
        }
    }
}
