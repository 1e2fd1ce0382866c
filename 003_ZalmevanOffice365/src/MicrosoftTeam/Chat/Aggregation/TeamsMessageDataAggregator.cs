/*
 * Aggregates collected Teams message data per tenant and sync type. AggregateData finds rows of T
 * not yet aggregated and groups their chat ids by AggregationStartTime. For each group it builds
 * one aggregator, then calls AggregationCore, ResetMessageCollectionDetails and
 * DeleteOldUserToChatIdActivityStats in that order. AggregationCore sets nextAggregationStartDate,
 * and the two later calls read it to re-stamp the source rows and to prune old daily stats. Each
 * projection mapping is scoped by tenant id and sync type, and its criteria are narrowed to the
 * group's chat ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.TeamsEntities;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.ProductCore.Persistence.Utils;
using log4net.Core;
using NHibernate;
using NHibernate.Criterion;
using static Zalmevan.Common.Utils.Log.LogContext;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects.CommonProperty;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.Aggregation

{
    /// <summary>
    /// Each instance covers one tenant, one sync type, one aggregation start time and one set of
    /// chat ids.
    /// </summary>
    public class TeamsMessageDataAggregator
    {
        public int tenantId;
        public int syncType;
        public DateTime startTime;
        /// <summary>
        /// Read-only alias of startTime, used as the fallback stamp in
        /// ResetMessageCollectionDetails.
        /// </summary>
        public DateTime currentAggregationStartTime {get{ return startTime; }}
        public string[] chatIds;
        /// <summary>
        /// Captured from the current task context at construction.
        /// </summary>
        public TaskInfo taskInfo;
        /// <summary>
        /// Stays DateTime.MinValue until AggregationCore assigns it; the later steps treat MinValue
        /// as "not set".
        /// </summary>
        public DateTime nextAggregationStartDate;

        /// <summary>
        /// Static state shared by all instances; InitializeLoggerIfNot sets it once per process.
        /// </summary>
        public static            bool             isInitialized;
        public static            CustomLogger     logger;
        /// <summary>
        /// One mapping per aggregation step; AggregationCore runs them in a fixed order.
        /// </summary>
        private ProjectionDecorationMapping<Mentions,InteractionsByMentions>  mentionAggregation;
        private ProjectionDecorationMapping<Reactions,InteractionsByReactions>  reactionAggregation;
        private ProjectionDecorationMapping<UserToChatidActivityStats>  userToChatIdAggregation;
        private ProjectionDecorationMapping<UserToChatidActivityStats,ChatidActivityStats>  chatIdAggregation;
        private ProjectionDecorationMapping<UserToChatidActivityStats,UserActivityStats>  userActivityAggregation;

        public              TeamsMessageDataAggregator(int tenantId, int syncType, DateTime startTime, string[] chatIds)
        {
            this.tenantId = tenantId;
            this.syncType = syncType;
            this.startTime = startTime;
            this.chatIds = chatIds;
            this.taskInfo = TaskContext.GetCurrent();
            
            mentionAggregation  = new         ProjectionDecorationMapping<Mentions, InteractionsByMentions>();
            // The mention and reaction mappings scope on the property name "tenantId"; the
            // user-to-chat mappings below use "TenantId".
            mentionAggregation.                AddScopeCondition("tenantId", tenantId); mentionAggregation.                AddScopeCondition("syncType", syncType);
            
            reactionAggregation = new         ProjectionDecorationMapping<Reactions, InteractionsByReactions>();
            reactionAggregation.               AddScopeCondition("tenantId", tenantId); reactionAggregation.               AddScopeCondition("syncType", syncType);
            
            userToChatIdAggregation = new         ProjectionDecorationMapping<UserToChatidActivityStats>();
            userToChatIdAggregation.               AddScopeCondition("TenantId", tenantId); userToChatIdAggregation.               AddScopeCondition("syncType", syncType);

            chatIdAggregation       = new         ProjectionDecorationMapping<UserToChatidActivityStats, ChatidActivityStats>();
            chatIdAggregation.               AddScopeCondition("TenantId", tenantId); chatIdAggregation.               AddScopeCondition("syncType", syncType);
            
            userActivityAggregation = new         ProjectionDecorationMapping<UserToChatidActivityStats, UserActivityStats>();
            userActivityAggregation.               AddScopeCondition("TenantId", tenantId); userActivityAggregation.               AddScopeCondition("syncType", syncType);
        }

        public static void          InitializeLoggerIfNot() 
        {
            if (!isInitialized)
            {
                logger = new CustomLogger("TeamsAnalytics-Aggregation", ProductFolder.logRoot+@"\webapp\TeamsAnalytics-Aggregation.txt");
                isInitialized = true;
            }
        }

        /// <summary>
        /// T is the table that tracks per-chat collection state. Any exception is logged and
        /// swallowed, so a failure in one start-time group skips the remaining groups and the
        /// caller never sees it.
        /// </summary>
        public static void          AggregateData<T>(int tenantId, int syncType, string logContextDisplayText) where T : class, IResilienceChatDataCollection
        {
            try
            {
                InitializeLoggerIfNot();
                using (PrintLogsUsing(logger.CustomLog)) {
                    Log.Info($"T:{tenantId} SyncType:{syncType} Aggregating message data. identifier:[{logContextDisplayText}] ....");
                    // Sync type 2 rows are keyed by ScopeId and chatId. Every other sync type uses
                    // TenantId and id.
                    string        eqPropName  = "TenantId";
                    string distinctColumnName = "id";
                    if (syncType == 2)
                    {
                        eqPropName = "ScopeId";
                        distinctColumnName = "chatId";
                    }
                    
                    // Only rows still flagged IsAggregated = false are considered, so groups
                    // stamped by ResetMessageCollectionDetails drop out of later runs.
                    Junction  commonHardConditions  = Restrictions.Conjunction().Add(Restrictions.Eq(eqPropName, tenantId)).Add(Restrictions.Eq(nameof(IResilienceChatDataCollection.IsAggregated), false));
                    // Groups pending rows by AggregationStartTime and counts distinct chat keys
                    // per group. For example, chats a and b at start S1 and chat c at S2 give {S1:
                    // 2, S2: 1}.
                    Dictionary<DateTime, int> startTime_chatIdsCountMapping = DBService.FetchDatabaseItemsByProjection<T>(commonHardConditions, Projections.ProjectionList().Add(Projections.GroupProperty(Projections.Property(nameof(IResilienceChatDataCollection.AggregationStartTime)))).Add(Projections.CountDistinct(Projections.Property(distinctColumnName)))).Cast<object[]>().ToDictionary(x => Convert.ToDateTime(x[0]), y => Convert.ToInt32(y[1]));
                    Log.Info($"StartTime count : {startTime_chatIdsCountMapping.Count()}, ChatIds count : {startTime_chatIdsCountMapping.Values.Sum()}");
                    foreach (DateTime startTime in startTime_chatIdsCountMapping.Keys)
                    {
                        // Re-queries the ids for this start time. The cast to string requires the
                        // key column to hold strings.
                        string[] chatIds = DBService.FetchDatabaseItemsByProjection<T>(Restrictions.And(commonHardConditions, Restrictions.Eq(nameof(IResilienceChatDataCollection.AggregationStartTime), startTime)), Projections.ProjectionList().Add(Projections.Property(distinctColumnName))).Cast<string>().ToArray();
                        // Groups that return no ids are skipped, so no aggregator is built for
                        // them.
                        if (chatIds != null && chatIds.Any())
                        {
                            // This order is required: AggregationCore sets
                            // nextAggregationStartDate, which the next two calls read.
                            TeamsMessageDataAggregator teamsMessageDataAggregator = new TeamsMessageDataAggregator(tenantId, syncType, startTime, chatIds);
                            teamsMessageDataAggregator.AggregationCore();
                            teamsMessageDataAggregator.ResetMessageCollectionDetails();
                            teamsMessageDataAggregator.DeleteOldUserToChatIdActivityStats();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public void DeleteOldUserToChatIdActivityStats() 
        {
            // Keeps daily rows from one day before the next start onward. A next start on day D
            // deletes rows dated before D-1. If the value is still MinValue, Lt(MinValue) matches
            // no rows and nothing is deleted.
            DateTime minDateToKeep = nextAggregationStartDate;
            if (minDateToKeep != DateTime.MinValue)
                minDateToKeep = minDateToKeep.AddDays(-1);
            // Deletes only rows for this tenant, sync type and chat set whose period is 0.
            DBService.DeleteDatabaseItems<UserToChatidActivityStats>(Restrictions.Conjunction().
                Add(Restrictions.Eq("TenantId", tenantId)).
                Add(Restrictions.Eq("syncType", syncType)).
                Add(PrepareRestrictionsForChatTypeChatIds()).
                Add(Restrictions.Eq("period", 0)).
                Add(Restrictions.Lt("date", minDateToKeep)));
        }

        public void             AggregationCore()
        {
            // One chat-id criterion list, shared by the mention, reaction, user-to-chat and
            // chat-id steps.
            List<ICriterion> scopedChatWindowCriterion = new List<ICriterion> { PrepareRestrictionsForChatTypeChatIds() };
            
            // Every mapping call passes startTime as the lower bound and default(DateTime) as the
            // other date argument.
            mentionAggregation.dontSaveCache = true;
            mentionAggregation.AggregateStats(PrepareRestrictionsForToAndFromTable<Mentions, InteractionsByMentions>(), false, startTime, default(DateTime), scopedChatWindowCriterion); //Mentions interaction aggregated by using mentions table 
            reactionAggregation.dontSaveCache = true;
            reactionAggregation.AggregateStats(PrepareRestrictionsForToAndFromTable<Reactions, InteractionsByReactions>(), false, startTime, default(DateTime), scopedChatWindowCriterion); //Reactions interaction aggregated by using Reactions table 
            
            // The first-level update runs before the three mappings built on
            // UserToChatidActivityStats. Its nextAggregationDateTime, cut to a date, becomes
            // nextAggregationStartDate.
            StatsUpdater.FirstLevelAggreationForBaseTableScopedUserActivityInfo statsUpdateInfo = new StatsUpdater.FirstLevelAggreationForBaseTableScopedUserActivityInfo(tenantId);
            statsUpdateInfo.previousAggregationDateTime = startTime;
            statsUpdateInfo.scopedChatWindowCriterion = PrepareRestrictionsForChatTypeChatIds();
            StatsUpdater.FirstLevelAggreationForScopedUserActivityTable(tenantId, syncType, statsUpdateInfo);
            nextAggregationStartDate = statsUpdateInfo.nextAggregationDateTime.Date;

            userToChatIdAggregation.dontSaveCache = true;
            userToChatIdAggregation.AggregateStats(PrepareRestrictionsForToAndFromTable<UserToChatidActivityStats, UserToChatidActivityStats>(), false, startTime, default(DateTime), scopedChatWindowCriterion); // aggreate records on the daily level into chat level
            
            chatIdAggregation.dontSaveCache = true;
            // The source is restricted to daily rows of this sync type in the chat set; the target
            // is restricted to the chat set.
            chatIdAggregation.AggregateStats(PrepareRestrictionsForChatIdActivityStats(syncType), false, startTime, default(DateTime), scopedChatWindowCriterion); // aggregate stats of all chat windows

            userActivityAggregation.dontSaveCache = true;
            // The user-level step scopes on the unique-users subquery instead of the chat-id list,
            // because it aggregates across users rather than chats.
            userActivityAggregation.AggregateStats(PrepareRestrictionsForUserActivityStats(syncType, startTime), false, startTime, default(DateTime), new List<ICriterion>{UniqueUsersInChatRestriction(startTime)}); //aggregate stats of all users 
        }

        public ICriterion               PrepareRestrictionsForChatTypeChatIds()
        {
            // Every table here is filtered on a property named chatId. The In criterion uses the
            // chatIds array passed to the constructor.
            return Restrictions.In(Projections.Property("chatId"), chatIds);
        }

        public Dictionary<Type, List<ICriterion>>       PrepareRestrictionsForToAndFromTable<FROMTABLE, TOTABLE>() where TOTABLE : class
        {
            ICriterion typeChatIdCriteria = PrepareRestrictionsForChatTypeChatIds();
            // Source and target get the same criterion. When FROMTABLE and TOTABLE are the same
            // type, the second indexer assignment replaces the first with an equivalent list.
            return new Dictionary<Type, List<ICriterion>> {
                 [typeof(FROMTABLE)] = new List<ICriterion> {typeChatIdCriteria},
                 [typeof(TOTABLE)] = new List<ICriterion> {typeChatIdCriteria}
                };
        }

        public Dictionary<Type, List<ICriterion>> PrepareRestrictionsForChatIdActivityStats(int syncType)
        {
            Dictionary<Type, List<ICriterion>> RestrictionscommonForUserToChatIdActivityStatsYearlyAndMonthly = PrepareRestrictionsForUsertoChatIdActivityStatsDaily(syncType);
            // Safe to mutate: the helper builds a new dictionary and new lists on every call.
            RestrictionscommonForUserToChatIdActivityStatsYearlyAndMonthly[typeof(UserToChatidActivityStats)].Add(PrepareRestrictionsForChatTypeChatIds());
            RestrictionscommonForUserToChatIdActivityStatsYearlyAndMonthly[typeof(ChatidActivityStats)] = new List<ICriterion> { PrepareRestrictionsForChatTypeChatIds() };
            return RestrictionscommonForUserToChatIdActivityStatsYearlyAndMonthly;
        }

        public static Dictionary<Type, List<ICriterion>> PrepareRestrictionsForUsertoChatIdActivityStatsDaily(int syncType)
        {
            Dictionary<Type, List<ICriterion>> Restrictions = new Dictionary<Type, List<ICriterion>>();
            // The entry is keyed only by UserToChatidActivityStats and filters on the daily period
            // and the given sync type.
            Restrictions[typeof(UserToChatidActivityStats)] = new List<ICriterion> { NHibernate.Criterion.Restrictions.Eq("period", (int)Zalmevan.Common.Constants.PeriodType.Daily), NHibernate.Criterion.Restrictions.Eq("syncType", syncType) };
            return Restrictions;
            }

        public Dictionary<Type, List<ICriterion>> PrepareRestrictionsForUserActivityStats(int syncType, DateTime startTime)
        {
            ICriterion uniqueUsersInchatCriteria = UniqueUsersInChatRestriction(startTime);
            Dictionary<Type, List<ICriterion>> RestrictionsForUserActivityLastMonthSupportLevelAndMonthly = PrepareRestrictionsForUsertoChatIdActivityStatsDaily(syncType);
            RestrictionsForUserActivityLastMonthSupportLevelAndMonthly[typeof(UserToChatidActivityStats)].Add(uniqueUsersInchatCriteria);
            RestrictionsForUserActivityLastMonthSupportLevelAndMonthly[typeof(UserActivityStats)] = new List<ICriterion> { uniqueUsersInchatCriteria };
            return RestrictionsForUserActivityLastMonthSupportLevelAndMonthly;
        }

        /// <summary>
        /// In decoration we use subquery of period = PeriodType.Daily. For other period to powerbi visibilty (directly hits to DB ) provided only subquery
        /// </summary>
        public ICriterion UniqueUsersInChatRestriction(DateTime startTime)
        {
            // Selects the EntityType and EntityId pair of every daily row for this tenant in the
            // chat set, dated on or after startTime.
            DetachedCriteria distinctEntityTypeAndIdCriteria = DetachedCriteria.For<UserToChatidActivityStats>().SetProjection(Projections.ProjectionList().Add(Projections.Property("EntityType")).Add(Projections.Property("EntityId"))).
                                    Add(Restrictions.Eq("TenantId", tenantId)).
                                    Add(Restrictions.Eq("period", (int)Zalmevan.Common.Constants.PeriodType.Daily)).
                                    Add(Restrictions.Ge("date", startTime)).
                                    Add(PrepareRestrictionsForChatTypeChatIds());
            // Matches rows whose (EntityType, EntityId) pair appears in the subquery.
            return new MultiPropertiesSubqueryExpression(new[] { "EntityType", "EntityId" }, "in", distinctEntityTypeAndIdCriteria);
        }


        private void            ResetMessageCollectionDetails()
        {
            // When AggregationCore produced no date, the rows are re-stamped with the start time
            // they already had.
            if (nextAggregationStartDate == DateTime.MinValue)
                nextAggregationStartDate = currentAggregationStartTime;

            // Sync type 1 updates ChatWindow rows by TenantId and id. Sync type 2 updates
            // TeamsChannelEntity rows by ScopeId and chatId. Any other sync type updates nothing.
            if (syncType == 1)
            {
                using (var session = DBService.GetSession())
                {
                    // Column names are built by converting the property names to underscore case.
                    // The date is written in invariant culture with milliseconds, so the SQL
                    // literal does not depend on the server's locale.
                    session.CreateCriteria<ChatWindow>().Add(Restrictions.Eq("TenantId", tenantId)).
                        Add(Restrictions.In(Projections.Property("id"), chatIds)).Update($"{StringUtil.CamelCaseToUnderscroreCase(nameof(IResilienceChatDataCollection.IsAggregated))} = true, {StringUtil.CamelCaseToUnderscroreCase(nameof(IResilienceChatDataCollection.AggregationStartTime))} = '{nextAggregationStartDate.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)}'");
                }
            } if (syncType == 2)
            {
                using (var session = DBService.GetSession())
                {
                    session.CreateCriteria<TeamsChannelEntity>().Add(Restrictions.Eq("ScopeId", tenantId)).Add(PrepareRestrictionsForChatTypeChatIds()).
                        Update($"{StringUtil.CamelCaseToUnderscroreCase(nameof(IResilienceChatDataCollection.IsAggregated))} = true, {StringUtil.CamelCaseToUnderscroreCase(nameof(IResilienceChatDataCollection.AggregationStartTime))} = '{nextAggregationStartDate.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)}'");
                }
            }
        }
    }
}
