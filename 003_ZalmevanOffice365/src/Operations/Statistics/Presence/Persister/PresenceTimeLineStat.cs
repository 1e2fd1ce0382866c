/*
 * Builds per-tenant, per-date Teams presence timeline statistics and hands them to a
 * caller-supplied TimeLineDataModelStaticOperation. Prepare1 builds NHibernate criteria over
 * either the period-aggregated UserPresence rows or, for PeriodType.None, the raw
 * UserPresenceEntry rows. It narrows them by tenant, delegation rules and an optional request
 * filter, then runs the steps selected by the DataPointer flags. Each step fills a shared tenant →
 * date → PresenceTimeLineStat map and records the per-user entries it creates in a
 * TenantSpecificConfig store. LoadProfilePhoto1 then enriches those entries with directory data in
 * one query. Each stat is passed to the operation through Finalize, and a response bag with the
 * enabled Teams user count and the sorted records is set last.
 */
using Zalmevan.Common;
using Zalmevan.Common.CoreHttpContext;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Statistics.ComponentDataModelHelper;
using Zalmevan.Office365.MicrosoftTeam.Presence;
using Microsoft.AspNetCore.Http;
using ISession = NHibernate.ISession;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Engine;
using NHibernate.Impl;
using NHibernate.Loader.Criteria;
using NHibernate.Persister.Entity;
using NHibernate.Type;
using Npgsql;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Zalmevan.ProductCore.Essentials.Delegation;
using Newtonsoft.Json;
using Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects;
using NHibernate.Util;
using System.Runtime.CompilerServices;
using Zalmevan.Common.Constants;
using Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.TeamsEntities;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Persistence;
namespace Zalmevan.Office365.Operations.Statistics.Presence.Persister
{
    /// <summary>
    /// One instance holds the statistics for one tenant and one date. It has one PresenceDataSet
    /// per presence activity plus a first-seen dataset, and Equals and GetHashCode identify it by
    /// scopeType, scopeId, profileId and date.
    /// </summary>
    public class PresenceTimeLineStat : TimeLineDataModel
    {
        /// <summary>
        /// Per-call store of every ThumbnailUserInfo that was actually added to some dataset.
        /// LoadProfilePhoto1 uses it to attach directory details to those same instances after all
        /// queries have run.
        /// </summary>
        public class TenantSpecificConfig
        {
            /// <summary>
            /// Keyed tenant id → user id → entries. One user can have several entries, one per date
            /// row, and the same instance can appear repeatedly when it was added to several
            /// datasets.
            /// </summary>
            public Dictionary<int, Dictionary<Guid, List<PresenceDataSet.ThumbnailUserInfo>>> thumbnailUserStore = new ();

            /// <summary>
            /// Records info under its tenant and user id only when toStore is true. Either way it
            /// returns info unchanged, so it can wrap the bool result of AddUserIfActivityPresent
            /// or AddFirstSeenData.
            /// </summary>
            public PresenceDataSet.ThumbnailUserInfo Store(PresenceDataSet.ThumbnailUserInfo info, int tenantId, bool toStore)
            {
                // A false flag means the dataset rejected the user, so nothing is recorded and no
                // directory data will be applied to this instance on its behalf.
                if (!toStore)
                    return info;
                if (!thumbnailUserStore.ContainsKey(tenantId))
                    thumbnailUserStore[tenantId] = new Dictionary<Guid, List<PresenceDataSet.ThumbnailUserInfo>>();
                if (!thumbnailUserStore[tenantId].ContainsKey(info.userInfo.userId))
                    thumbnailUserStore[tenantId][info.userInfo.userId] = new List<PresenceDataSet.ThumbnailUserInfo>();
                // Duplicates are not checked, so a user active in three activities on one date is
                // listed three times as the same object.
                thumbnailUserStore[tenantId][info.userInfo.userId].Add(info);
                return info;
            }
        }
        /// <summary>
        /// Distinct user count for this tenant and date, read from the aggregate query row. It is
        /// separate from the enabled-user total returned in the response bag.
        /// </summary>
        public virtual int totalUser { get; set; }
        /// <summary>
        /// Each dataset gets a selector that picks its seconds field from a user's activity record,
        /// plus the activity flag it represents. The seventeen activity datasets are filled in the
        /// same fixed order as the query columns.
        /// </summary>
        public PresenceDataSet availableDataSet=new(x => x.availableSeconds, PresenceActivityType.Available);
        public PresenceDataSet awayDataSet = new(x => x.awaySeconds, PresenceActivityType.Away);
        public PresenceDataSet offlineDataSet = new(x => x.offlineSeconds, PresenceActivityType.Offline);
        public PresenceDataSet busyDataSet = new(x => x.busySeconds, PresenceActivityType.Busy);
        public PresenceDataSet inACallDataSet = new(x => x.inACallSeconds, PresenceActivityType.InACall);
        public PresenceDataSet presentingDataSet = new(x => x.presentingDataSeconds, PresenceActivityType.Presenting);
        public PresenceDataSet beRightBackDataSet = new(x => x.beRightBackSeconds, PresenceActivityType.BeRightBack);
        public PresenceDataSet doNotDisturbDataSet = new(x => x.doNotDisturbSeconds, PresenceActivityType.DoNotDisturb);
        public PresenceDataSet outOfOfficeDataSet = new(x => x.outOfOfficeSeconds, PresenceActivityType.OutOfOffice);
        public PresenceDataSet offWorkDataSet = new(x => x.offWorkSeconds, PresenceActivityType.OffWork);
        public PresenceDataSet inactiveDataSet = new(x => x.inactiveDataSeconds, PresenceActivityType.Inactive);
        public PresenceDataSet inAMeetingDataSet = new(x => x.inAMeetingSeconds, PresenceActivityType.InAMeeting);
        public PresenceDataSet inAConferenceCallDataSet = new(x => x.inAConferenceCallSeconds, PresenceActivityType.InAConferenceCall);
        public PresenceDataSet urgentInterruptionsOnlyDataSet = new(x => x.urgentInterruptionsOnlySeconds, PresenceActivityType.UrgentInterruptionsOnly);
        public PresenceDataSet presenceUnknownDataSet = new(x => x.presenceUnknownSeconds, PresenceActivityType.PresenceUnknown);
        public PresenceDataSet availableIdleDataSet = new(x => x.availableIdleSeconds, PresenceActivityType.AvailableIdle);
        public PresenceDataSet busyIdleDataSet = new(x => x.busyIdleSeconds, PresenceActivityType.BusyIdle);
        /// <summary>
        /// Its selector always yields 0, so it carries counts and user lists rather than seconds.
        /// It receives the first-available-record counts, the per-user first-seen entries and the
        /// shift-predicted users.
        /// </summary>
        public PresenceDataSet firstSeenWithoutIntelliPrediction = new(x => 0, PresenceActivityType.firstAvailableRecord);

        public PresenceDataSet firstSeenByIntelliPrediction = new(x => 0,PresenceActivityType.unKnown);
        public PresenceTimeLineStat(int scopeType, int scopeId, long profileId) : base(scopeType, scopeId, profileId)
        {
        }

        public PresenceTimeLineStat()
        {
        }

        /// <summary>
        /// Two stats are equal when scopeType, scopeId, profileId and date all match. Any other
        /// object type, or an exception while comparing, gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                if(obj is not PresenceTimeLineStat) return false;
                var other = (PresenceTimeLineStat)obj;
                if (other?.scopeType == scopeType && other.scopeId == scopeId && other.profileId == profileId && other.date == date)
                    return true;
            }
            catch (Exception) { }
            return false;
        }
        /// <summary>
        /// Hashes the same four fields that Equals compares, joined with "|", so equal stats always
        /// produce equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            return (scopeId.ToString() + "|" + scopeType.ToString() + "|" + profileId.ToString() + "|" + date.ToString()).GetHashCode();
        }

        /// <summary>
        /// Entry point for the timeline framework. startTime and endTime are not read here. The
        /// period type, thumbnail page size, DataPointer flags and a constant date are taken from
        /// the dynamic additionalParams object, and exceptions thrown by Prepare1 are logged rather
        /// than rethrown.
        /// </summary>
        public static void Compute(int scopeType,int scopeId, long profileId,DateTime startTime,DateTime endTime , int callerContext, TimeLineDataModelStaticOperation obj = null, object additionalParams = null)
        
        {
            PeriodType periodType = (PeriodType)((dynamic)additionalParams).periodType;
            int thumbnailUsersPageSize = (int)((dynamic)additionalParams).thumbnailUserPageSize;
            // dataPointer arrives as a long. It is narrowed to int before the enum cast, so only
            // its low 32 bits select DataPointer flags.
            long dataPointer = (long)((dynamic)additionalParams).dataPointer;
            DateTime cDate = (DateTime)((dynamic)additionalParams).constantDate;
                try
                {
                    Prepare1(scopeId, profileId, cDate, callerContext, obj, periodType, thumbnailUsersPageSize,(PresenceDataSet.DataPointer)(int) dataPointer);
                }
                catch(Exception e) { Log.Exception(e); }
            
        }

        /// <summary>
        /// Runs a criteria query as raw SQL so the generated SQL can be wrapped in an outer query.
        /// The wrapper keeps only rows whose r1 column is at most thumbanilUserCount. The criteria
        /// must therefore project an r1 column, which both thumbnail criteria in Prepare1 do with a
        /// row_number() window.
        /// </summary>
        public static IList<object> ExecuteSqlString(ICriteria criteria,int thumbanilUserCount)
        {
            try
            {
                var impl = criteria as CriteriaImpl;
                var session = impl.Session;
                var hbmSession = session as ISession;
                var factory = session.Factory;
                // Only the first implementor of the criteria's entity is loaded, so the generated
                // SQL targets that one mapped class.
                string[] implementors = factory.GetImplementors(impl.EntityOrClassName);

                var loader = new CriteriaLoader((factory.GetEntityPersister(implementors[0]) as IOuterJoinLoadable), factory, impl, implementors[0], session.EnabledFilters);
                // The bound values are taken in the translator's named-parameter order. The
                // placeholder renaming below assumes this matches the order of the "?" markers in
                // the SQL.
                var a = loader.Translator.GetQueryParameters().NamedParameters.Select(x => x.Value.Value).ToArray();
                var regex = new Regex(@" from (\w+) (\w+) ", RegexOptions.IgnoreCase);
                var r1 = new Regex(@"\?");
                int count = 0;
                // Each positional "?" becomes a numbered named parameter in order of appearance.
                // For example, "tenant_id = ? and date >= ?" becomes "tenant_id = :p0 and date >=
                // :p1".
                var modifiedQuery = r1.Replace(loader.SqlString.ToString(), m => $":p{count++}");
                var query = new StringBuilder(modifiedQuery);
                // Wraps the query as "select * from ( ... ) as temp1 where temp1.r1<=N". Because
                // r1 is numbered per date and activity type, a page size of 5 keeps at most five
                // rows for each date and activity combination.
                query.Insert(0, "select  * from (");
                query.Insert(query.Length, $" ) as temp1 where temp1.r1<={thumbanilUserCount}");
                var hibernateQuery = hbmSession.CreateSQLQuery(query.ToString());
                for (int i = 0; i < a.Length; i++)
                {
                    var p = a[i];
                    // Collections such as an IN list are bound with SetParameterList. Strings and
                    // byte arrays are also IEnumerable, but they are excluded so that they bind as
                    // single scalar values.
                    if ((p is IEnumerable && !(p is string)) && !(p is byte[]))
                    {
                        hibernateQuery.SetParameterList(string.Format("p{0}", i), (IEnumerable)p);
                    }
                    else
                    {
                        hibernateQuery.SetParameter(string.Format("p{0}", i), p);
                    }
                }
                Log.Enabled($"{hibernateQuery}");
                return hibernateQuery.List<object>();
            }
            catch (Exception e) { Log.Exception(e); }
            // Any failure while building or running the query is logged, and an empty list is
            // returned, so the caller's loop simply adds no thumbnail users.
            return new List<object>() ;
        }

        /// <summary>
        /// Builds all queries, runs the steps selected by dataPointer, merges their rows into ret,
        /// removes first-seen duplicates, and finally writes the results and total user count into
        /// obj. cDate is not read. obj must be non-null for the final response-bag step.
        /// </summary>
        public static void Prepare1(int scopeId, long profileId, DateTime cDate, int callerContext,  TimeLineDataModelStaticOperation obj, PeriodType periodType, int thumbnailUsersPageSize, PresenceDataSet.DataPointer dataPointer )
        {
            // State shared across the steps. ret maps tenant id to date to stat.
            // distinctShiftPredictedUsersPerData collects, per tenant, users that came from shift
            // prediction so the later dedupe pass can find them.
            TenantSpecificConfig config = new TenantSpecificConfig();
            Dictionary<int, Dictionary<DateTime, PresenceTimeLineStat>> ret = new();
            Dictionary<int, HashSet<Guid>> distinctShiftPredictedUsersPerData = new(); 
            int totalUsers;
            using (ISession session = DBService.GetSession())
            {
                // The "period" restriction applies only to the UserPresence criteria. The
                // UserPresenceEntry criteria serve PeriodType.None and carry no period column
                // filter.
                ICriteria aggCriteria = session.CreateCriteria<UserPresence>().Add(Restrictions.Eq("period", (int)periodType));
                ICriteria _aggCriteriaPeriodNone = session.CreateCriteria<UserPresenceEntry>();
                ICriteria thumbnailUsersCriteria = session.CreateCriteria<UserPresence>().Add(Restrictions.Eq("period", (int)periodType));
                ICriteria _thumbnailUsersCriteriaPeriodNone = session.CreateCriteria<UserPresenceEntry>();
                ICriteria shiftPredictionCriteria = session.CreateCriteria<UsersShiftInfo>();

                // A scopeId of 0 adds no tenant restriction, so all tenants visible after
                // delegation rules are queried. Rows are still split by TenantId in ret.
                if (scopeId != 0)
                {
                    aggCriteria.Add(Restrictions.Eq("TenantId", scopeId));
                    thumbnailUsersCriteria.Add(Restrictions.Eq("TenantId", scopeId));
                    shiftPredictionCriteria.Add(Restrictions.Eq("TenantId", scopeId));
                    _aggCriteriaPeriodNone.Add(Restrictions.Eq("TenantId", scopeId));
                    _thumbnailUsersCriteriaPeriodNone.Add(Restrictions.Eq("TenantId", scopeId));
                }
                // Delegation rules are applied to every criteria before any filter or projection
                // is set, so each query only sees rows the current delegation allows.
                Zalmevan.ProductCore.Essentials.Delegation.DelegationRuleManager.UpdateDelegationRules(aggCriteria);
                Zalmevan.ProductCore.Essentials.Delegation.DelegationRuleManager.UpdateDelegationRules(thumbnailUsersCriteria);
                Zalmevan.ProductCore.Essentials.Delegation.DelegationRuleManager.UpdateDelegationRules(shiftPredictionCriteria);
                Zalmevan.ProductCore.Essentials.Delegation.DelegationRuleManager.UpdateDelegationRules(_aggCriteriaPeriodNone);
                Zalmevan.ProductCore.Essentials.Delegation.DelegationRuleManager.UpdateDelegationRules(_thumbnailUsersCriteriaPeriodNone);

                HttpContext context = HttpContextAccessorProxy.GetCurrentContext();
                // The request payload is read from the current HTTP context items. Compute
                // therefore needs to run inside a request that stored a "payload" dictionary.
                var payload = (Dictionary<string, object>)context.Items["payload"]; 
                PresenceActivityType ? activityFilter=null;
                // When the client sends "easyFilterForServer", its date and user-id filters go to
                // all five criteria. The activity filter goes to the four presence criteria only,
                // and its returned flags decide which activity columns are computed.
                if (payload != null && payload.ContainsKey("easyFilterForServer") )
                {
                    var filter = JsonConvert.DeserializeObject<PresenceDataSet.Filter>(payload["easyFilterForServer"].ToJsonString());
                    filter.ApplyDateFilter(scopeId,aggCriteria,thumbnailUsersCriteria,shiftPredictionCriteria,_aggCriteriaPeriodNone,_thumbnailUsersCriteriaPeriodNone);
                    filter.ApplyUserIdFilter(scopeId, aggCriteria, thumbnailUsersCriteria, shiftPredictionCriteria, _aggCriteriaPeriodNone, _thumbnailUsersCriteriaPeriodNone);
                    activityFilter = filter.ApplyActivityType(aggCriteria, thumbnailUsersCriteria, _aggCriteriaPeriodNone, _thumbnailUsersCriteriaPeriodNone);
                }
                else
                {
                    // Without a client filter, only a static date filter based on today's local
                    // date is applied, and every activity stays included.
                    PresenceDataSet.Filter.ApplyDateFiterStatic(scopeId,DateTime.Now.Date,aggCriteria, thumbnailUsersCriteria, shiftPredictionCriteria, _aggCriteriaPeriodNone, _thumbnailUsersCriteriaPeriodNone);
                }

                // With no activity filter every activity is included. Otherwise an activity is
                // included only when all its flag bits are set in the filter. For example, a
                // filter of Away|Busy includes Away and Busy, and Available becomes a constant 0
                // column.
                Func<PresenceActivityType, bool> toInclude = x => !activityFilter.HasValue || activityFilter.Value.HasFlag(x);

                // Index 0 and 1 are the grouping keys. Index 2 to 18 hold the seventeen activity
                // columns as {property, flag, label}. The order of the entries fixes the column
                // positions that the parsing code and QueryField rely on.
                Dictionary<int, object[]> aggregateQueryFieldsMap = new()
                {
                    { 0,new object[]{"Date"} },
                    { 1,new object[]{"TenantId"} },
                    { 2,new object[]{"isAvailable",PresenceActivityType.Available,"available" } },
                    { 3,new object[]{"isAway",PresenceActivityType.Away,"away" } },
                    { 4,new object[]{"isBeRightBack",PresenceActivityType.BeRightBack,"beRightBack" } },
                    { 5,new object[]{"isBusy",PresenceActivityType.Busy,"busy" } },
                    { 6,new object[]{"isDoNotDisturb",PresenceActivityType.DoNotDisturb,"doNotDisturb" } },
                    { 7,new object[]{"isInACall",PresenceActivityType.InACall,"inACall" } },
                    { 8,new object[]{"isInAConferenceCall",PresenceActivityType.InAConferenceCall,"inAConferenceCall" } },
                    { 9,new object[]{"isInActive",PresenceActivityType.Inactive,"inActive" } },
                    { 10,new object[]{"isInAMeeting",PresenceActivityType.InAMeeting,"inAMeeting" } },
                    { 11,new object[]{"isOffline",PresenceActivityType.Offline,"offline" } },
                    { 12,new object[]{"isOffWork",PresenceActivityType.OffWork,"offWork" } },
                    { 13,new object[]{"isOutOfOffice",PresenceActivityType.OutOfOffice,"outOfOffice" } },
                    { 14,new object[]{"isPerecenceUnknown",PresenceActivityType.PresenceUnknown,"presenceUnknown" } },
                    { 15,new object[]{"isPresenting",PresenceActivityType.Presenting,"presenting" } },
                    { 16,new object[]{"isUrgentInterruptionsOnly",PresenceActivityType.UrgentInterruptionsOnly,"urgentInterruptionsOnly" } },
                    { 17,new object[]{"isAvailableIdle",PresenceActivityType.AvailableIdle,"availableIdle" } },
                    { 18,new object[]{"isBusyIdle",PresenceActivityType.BusyIdle,"busyIdle" } }
                };

                // cumulative (sum) is calculated by this criteria 
                var aggregatedCriteriaProjection = Projections.ProjectionList();
                // Groups by Date and TenantId, which become row positions 0 and 1 of each
                // aggregate row.
                aggregateQueryFieldsMap.Values.Take(2).ForEach(x => aggregatedCriteriaProjection.Add(Projections.GroupProperty((string)x[0])));
                int thumbnailProjectionStepCount = aggregatedCriteriaProjection.Length;
                // Positions 2 to 18 hold the summed seconds per activity, or 0 for an excluded
                // activity, so that the column positions do not shift.
                aggregateQueryFieldsMap.Values.Skip(2).ForEach(x => aggregatedCriteriaProjection.Add(toInclude((PresenceActivityType)x[1]) ? Projections.Sum((string)x[0]) : Projections.Constant(0)));
                // Position 19 holds the distinct user count read into totalUser for period
                // queries.
                aggregatedCriteriaProjection.Add(Projections.CountDistinct("UserId"));
                // Positions 20 to 36 hold, per activity, the number of distinct users with more
                // than zero seconds in it. The raw SQL uses the CamelCaseToUnderscroreCase form of
                // the property names, and excluded activities project 0.
                aggregateQueryFieldsMap.Values.Skip(2).ForEach(x => aggregatedCriteriaProjection.Add(Projections.SqlProjection(toInclude((PresenceActivityType)x[1]) ? $"count(distinct case when {(((string)x[0]).CamelCaseToUnderscroreCase())}  >0 then {("UserId".CamelCaseToUnderscroreCase())}  end) as {((string)x[0])}" : "0  as " + (string)x[0], new[] { (string)x[0] }, new IType[] { NHibernate.NHibernateUtil.Int32 })));
                aggCriteria.SetProjection(aggregatedCriteriaProjection);
                // distinct usersid (cumulative) is calculated by this criteria 

                // userstats to show in thumbnail view is calculated by this criteria
                var thumbnailUserCriteriaProjection = Projections.ProjectionList();
                // Per-user row layout for period queries. Positions 0 and 1 hold Date and
                // TenantId, and positions 2 to 18 hold the activity seconds. UserId, ActivityType
                // and r1 follow at positions 19, 20 and 21.
                aggregateQueryFieldsMap.Values.Take(2).ForEach(x => thumbnailUserCriteriaProjection.Add(Projections.Property((string)x[0])));
                int thumbnailUsersProjectionStepCount = thumbnailUserCriteriaProjection.Length;
                aggregateQueryFieldsMap.Values.Skip(2).ForEach(x => thumbnailUserCriteriaProjection.Add(toInclude((PresenceActivityType)x[1]) ? Projections.Property((string)x[0]) : Projections.Constant(0)));
                // r1 numbers rows within each Date and ActivityType partition. ExecuteSqlString
                // filters on it to cap the thumbnail users per partition.
                thumbnailUserCriteriaProjection.Add(Projections.Property("UserId")).Add(Projections.Property("ActivityType")).Add(Projections.SqlProjection($"row_number() over(partition by {("Date".CamelCaseToUnderscroreCase())},{("ActivityType".CamelCaseToUnderscroreCase())}) as r1", new[] { "r1" }, new[] { NHibernate.NHibernateUtil.Int64 }));
                thumbnailUsersCriteria.SetProjection(thumbnailUserCriteriaProjection);
                // userstats to show in thumbnail view is calculated by this criteria

                // data is calculated by day and grouped by period in hibernate by this criteria 
                var _agProj = Projections.ProjectionList()
                    .Add(Projections.GroupProperty("Date"))
                    .Add(Projections.GroupProperty("TenantId"));
                int _agProjStepCount = _agProj.Length;
                // For raw entries, each activity column counts rows whose activity_type bitmask
                // contains the activity's bits. For example, with a mask of 5 and a flag of 4, 5|4
                // is 5, so the row counts; with a flag of 2, 5|2 is 7, so it does not.
                aggregateQueryFieldsMap.Values.Skip(2).ForEach(x => _agProj.Add(
                     Projections.SqlProjection(
                     toInclude((PresenceActivityType)x[1]) ? 
                     $"sum(case when {("ActivityType".CamelCaseToUnderscroreCase())} = ({("ActivityType".CamelCaseToUnderscroreCase())} | {(int)x[1]}) then 1 else 0 end)  as r{(string)x[0]}" :
                     "0 as r" + (string)x[0],
                     new[] { $"r{(string)x[0]}" }, new[] { NHibernate.NHibernateUtil.Int64 })
                     ));



                // Position 19 counts rows that carry the firstAvailableRecord bits, and position
                // 20 is the distinct user count. The PeriodType.None parsing reads totalUser from
                // index 20 and first-seen from index 19.
                _agProj
                    .Add(Projections.SqlProjection(toInclude(PresenceActivityType.firstAvailableRecord) ? $"sum(case when {"ActivityType".CamelCaseToUnderscroreCase()} = ({"ActivityType".CamelCaseToUnderscroreCase()} | {(int)PresenceActivityType.firstAvailableRecord}) then 1 else 0 end)  as r{(nameof(PresenceActivityType.firstAvailableRecord))}" : "0 as r" + nameof(PresenceActivityType.firstAvailableRecord), new[] { "r" + nameof(PresenceActivityType.firstAvailableRecord) }, new[] { NHibernateUtil.Int64 }))
                    .Add(Projections.CountDistinct("UserId"));
                _aggCriteriaPeriodNone.SetProjection(_agProj);
                // Raw-entry thumbnail layout is Date, TenantId, UserId, ActivityType and r1 at
                // positions 0 to 4, matching queryUserId and queryActivityType.
                _thumbnailUsersCriteriaPeriodNone.SetProjection(Projections.ProjectionList().Add(Projections.Property("Date")).Add(Projections.Property("TenantId")).Add(Projections.Property("UserId")).Add(Projections.Property("ActivityType")).Add(Projections.SqlProjection($"row_number() over(partition by {("Date".CamelCaseToUnderscroreCase())},{("ActivityType".CamelCaseToUnderscroreCase())}) as r1", new[] { "r1" }, new[] { NHibernateUtil.Int64 })));
                // data is calculated by day and grouped by period in hibernate by  this criteria 

                dynamic statData = null;

                // Runs only the steps whose flags are set in dataPointer, in enum value order. The
                // order matters because shiftPrediction matches its dates against keys that the
                // earlier steps put into ret.
                foreach (PresenceDataSet.DataPointer p in Enum.GetValues(typeof(PresenceDataSet.DataPointer)).Cast<PresenceDataSet.DataPointer>().Where(x => dataPointer.HasFlag(x)).ToArray())
                {
                    switch (p)
                    {
                        case PresenceDataSet.DataPointer.AggregatedCount:
                            statData = null;
                            // Uses the raw-entry aggregate for PeriodType.None and the
                            // pre-aggregated UserPresence rows otherwise. The two row layouts
                            // differ, and the indexes below follow that choice.
                            if (periodType == PeriodType.None)
                            {
                                PresenceDataCollector.LogElapsedTime(() => statData = _aggCriteriaPeriodNone.List<object>(), "_aggCriteria query result");
                            }
                            else
                            {
                                PresenceDataCollector.LogElapsedTime(() => statData = aggCriteria.List<object>(), "aggCriteria query result");
                            }
                            Log.Info("aggCriteria query result executed");
                            foreach (var rowData in statData)
                            {
                                object[] row = rowData as Object[];
                                DateTime Date = Convert.ToDateTime(row[((int)QueryField.queryDate)]);
                                int TenantId = Convert.ToInt32(row[((int)QueryField.queryTenantId)]);
                                // Creates the tenant map and the stat for this date on first
                                // sight. scopeType comes from the current delegation tenant id,
                                // and scopeId is the row's tenant.
                                if (ret.NotContainsKey(TenantId))
                                    ret.Add(TenantId, new() { { Date, new PresenceTimeLineStat(Office365DelegationControl.Tenant.id, TenantId, profileId) } });
                                if (ret[TenantId].NotContainsKey(Date))
                                    ret[TenantId].Add(Date, new PresenceTimeLineStat(Office365DelegationControl.Tenant.id, TenantId, profileId));
                                ret[TenantId][Date].date = Date;
                                // Period rows read seconds from 2 and user counts from 20, with
                                // totalUser at 19. PeriodType.None rows pass 2 for both, so each
                                // activity's row count serves as both value and user count, and
                                // totalUser is read from 20.
                                int statStartIndex = (int)QueryField.queryAvailable;
                                int startIndexOfUserCount = 19;
                                if (periodType == PeriodType.None)
                                    startIndexOfUserCount = 20;
                                int j = (int)(periodType == PeriodType.None ? QueryField.querySelectFieldCountNone : QueryField.querySelectFieldCount);
                                ret[TenantId][Date].totalUser = Convert.ToInt32(row[startIndexOfUserCount]);
                                // These calls must stay in the same order as
                                // aggregateQueryFieldsMap entries 2 to 18. Each call advances both
                                // indexes by one.
                                ret[TenantId][Date].availableDataSet.ApplyTotalOrgSecsAndUserCount(row, statStartIndex++,j++);
                                ret[TenantId][Date].awayDataSet.ApplyTotalOrgSecsAndUserCount(row, statStartIndex++, j++);
                                ret[TenantId][Date].beRightBackDataSet.ApplyTotalOrgSecsAndUserCount(row, statStartIndex++ , j++);
                                ret[TenantId][Date].busyDataSet.ApplyTotalOrgSecsAndUserCount(row, statStartIndex++ , j++);
                                ret[TenantId][Date].doNotDisturbDataSet.ApplyTotalOrgSecsAndUserCount(row, statStartIndex++ , j++);
                                ret[TenantId][Date].inACallDataSet.ApplyTotalOrgSecsAndUserCount(row, statStartIndex++ , j++);
                                ret[TenantId][Date].inAConferenceCallDataSet.ApplyTotalOrgSecsAndUserCount(row, statStartIndex++ , j++);
                                ret[TenantId][Date].inactiveDataSet.ApplyTotalOrgSecsAndUserCount(row, statStartIndex++ , j++);
                                ret[TenantId][Date].inAMeetingDataSet.ApplyTotalOrgSecsAndUserCount(row, statStartIndex++ , j++);
                                ret[TenantId][Date].offlineDataSet.ApplyTotalOrgSecsAndUserCount(row, statStartIndex++ , j++);
                                ret[TenantId][Date].offWorkDataSet.ApplyTotalOrgSecsAndUserCount(row, statStartIndex++ , j++);
                                ret[TenantId][Date].outOfOfficeDataSet.ApplyTotalOrgSecsAndUserCount(row, statStartIndex++ , j++);
                                ret[TenantId][Date].presenceUnknownDataSet.ApplyTotalOrgSecsAndUserCount(row, statStartIndex++ , j++);
                                ret[TenantId][Date].presentingDataSet.ApplyTotalOrgSecsAndUserCount(row, statStartIndex++ , j++);
                                ret[TenantId][Date].urgentInterruptionsOnlyDataSet.ApplyTotalOrgSecsAndUserCount(row, statStartIndex++ , j++);
                                ret[TenantId][Date].availableIdleDataSet.ApplyTotalOrgSecsAndUserCount(row, statStartIndex++ , j++);
                                ret[TenantId][Date].busyIdleDataSet.ApplyTotalOrgSecsAndUserCount(row, statStartIndex++ , j++);

                                // After the seventeen activities, statStartIndex is 19. Only
                                // PeriodType.None rows carry the firstAvailableRecord count there,
                                // so period rows never set first-seen from this step.
                                if (statStartIndex < row.Length && periodType == PeriodType.None )
                                    ret[TenantId][Date].firstSeenWithoutIntelliPrediction.userCount = Convert.ToInt64(row[statStartIndex++]) / 1;
                            }
                            break;
                        case PresenceDataSet.DataPointer.ThumbnailUsers:
                            statData = null;
                            if (periodType == PeriodType.None)
                            {
                                // Thumbnail rows are limited to thumbnailUsersPageSize per date
                                // and activity partition through the r1 wrapper.
                                PresenceDataCollector.LogElapsedTime(() => statData = ExecuteSqlString(_thumbnailUsersCriteriaPeriodNone,thumbnailUsersPageSize), "thumbnailUsersCriteria query result executed");
                            }
                            else
                            {
                                PresenceDataCollector.LogElapsedTime(() => statData = ExecuteSqlString(thumbnailUsersCriteria,thumbnailUsersPageSize), "thumbnailUsersCriteria query result executed");
                            }
                            Log.Info("thumbnailUsersCriteria query result executed");
                            foreach (var rowData in statData)
                            {
                                object[] row = rowData as Object[];
                                DateTime Date = Convert.ToDateTime(row[((int)QueryField.queryDate)]);
                                int TenantId = Convert.ToInt32(row[((int)QueryField.queryTenantId)]);
                                // The UserId position depends on the layout: index 2 for raw
                                // entries and index 19 (rowDataStartIndex) for period rows.
                                Guid userId = new Guid(Convert.ToString(row[periodType == PeriodType.None ? ((int)QueryField.queryUserId) : ((int)QueryField.rowDataStartIndex)]));
                                // Period rows hold per-user seconds from index 2 in map order.
                                // Raw-entry rows carry no seconds, only the activity bitmask at
                                // index 3.
                                int rowDataStartIndex = ((int)QueryField.querySelectFieldCountUser);
                                var userInfo = new PresenceDataSet.ThumbnailUserInfo(userId);
                                if (periodType != PeriodType.None)
                                {
                                    userInfo.activity.availableSeconds = Convert.ToInt64(row[rowDataStartIndex++]);
                                    userInfo.activity.awaySeconds = Convert.ToInt64(row[rowDataStartIndex++]);
                                    userInfo.activity.beRightBackSeconds = Convert.ToInt64(row[rowDataStartIndex++]);
                                    userInfo.activity.busySeconds = Convert.ToInt64(row[rowDataStartIndex++]);
                                    userInfo.activity.doNotDisturbSeconds = Convert.ToInt64(row[rowDataStartIndex++]);
                                    userInfo.activity.inACallSeconds = Convert.ToInt64(row[rowDataStartIndex++]);
                                    userInfo.activity.inAConferenceCallSeconds = Convert.ToInt64(row[rowDataStartIndex++]);
                                    userInfo.activity.inactiveDataSeconds = Convert.ToInt64(row[rowDataStartIndex++]);
                                    userInfo.activity.inAMeetingSeconds = Convert.ToInt64(row[rowDataStartIndex++]);
                                    userInfo.activity.offlineSeconds = Convert.ToInt64(row[rowDataStartIndex++]);
                                    userInfo.activity.offWorkSeconds = Convert.ToInt64(row[rowDataStartIndex++]);
                                    userInfo.activity.outOfOfficeSeconds = Convert.ToInt64(row[rowDataStartIndex++]);
                                    userInfo.activity.presenceUnknownSeconds = Convert.ToInt64(row[rowDataStartIndex++]);
                                    userInfo.activity.presentingDataSeconds = Convert.ToInt64(row[rowDataStartIndex++]);
                                    userInfo.activity.urgentInterruptionsOnlySeconds = Convert.ToInt64(row[rowDataStartIndex++]);
                                    userInfo.activity.availableIdleSeconds = Convert.ToInt64(row[rowDataStartIndex++]);
                                    userInfo.activity.busyIdleSeconds = Convert.ToInt64(row[rowDataStartIndex++]);

                                }
                                else
                                {
                                    userInfo.activity.activity = (PresenceActivityType)Convert.ToInt64(row[(int)QueryField.queryActivityType]);
                                }

                                // A stat created here does not get its date set; only the
                                // aggregate and shift steps assign date.
                                if (ret.NotContainsKey(TenantId))
                                    ret.Add(TenantId, new Dictionary<DateTime, PresenceTimeLineStat>() { { Date, new PresenceTimeLineStat(Office365DelegationControl.Tenant.id,TenantId, profileId) } });
                                if (ret[TenantId].NotContainsKey(Date))
                                    ret[TenantId][Date] = new PresenceTimeLineStat(Office365DelegationControl.Tenant.id, TenantId, profileId);
                                // Each dataset decides from userInfo whether the user belongs to
                                // its activity. The same userInfo instance is recorded in the
                                // config store once for every dataset that accepted it.
                                config.Store(userInfo, TenantId, ret[TenantId][Date].availableDataSet.AddUserIfActivityPresent(userInfo));
                                config.Store(userInfo, TenantId, ret[TenantId][Date].awayDataSet.AddUserIfActivityPresent(userInfo));
                                config.Store(userInfo, TenantId, ret[TenantId][Date].beRightBackDataSet.AddUserIfActivityPresent(userInfo));
                                config.Store(userInfo, TenantId, ret[TenantId][Date].busyDataSet.AddUserIfActivityPresent(userInfo));
                                config.Store(userInfo, TenantId, ret[TenantId][Date].doNotDisturbDataSet.AddUserIfActivityPresent(userInfo));
                                config.Store(userInfo, TenantId, ret[TenantId][Date].inACallDataSet.AddUserIfActivityPresent(userInfo));
                                config.Store(userInfo, TenantId, ret[TenantId][Date].inAConferenceCallDataSet.AddUserIfActivityPresent(userInfo));
                                config.Store(userInfo, TenantId, ret[TenantId][Date].inactiveDataSet.AddUserIfActivityPresent(userInfo));
                                config.Store(userInfo, TenantId, ret[TenantId][Date].inAMeetingDataSet.AddUserIfActivityPresent(userInfo));
                                config.Store(userInfo, TenantId, ret[TenantId][Date].offlineDataSet.AddUserIfActivityPresent(userInfo));
                                config.Store(userInfo, TenantId, ret[TenantId][Date].offWorkDataSet.AddUserIfActivityPresent(userInfo));
                                config.Store(userInfo, TenantId, ret[TenantId][Date].outOfOfficeDataSet.AddUserIfActivityPresent(userInfo));
                                config.Store(userInfo, TenantId, ret[TenantId][Date].presenceUnknownDataSet.AddUserIfActivityPresent(userInfo));
                                config.Store(userInfo, TenantId, ret[TenantId][Date].presentingDataSet.AddUserIfActivityPresent(userInfo));
                                config.Store(userInfo, TenantId, ret[TenantId][Date].urgentInterruptionsOnlyDataSet.AddUserIfActivityPresent(userInfo));
                                config.Store(userInfo, TenantId, ret[TenantId][Date].availableIdleDataSet.AddUserIfActivityPresent(userInfo));
                                config.Store(userInfo, TenantId, ret[TenantId][Date].busyIdleDataSet.AddUserIfActivityPresent(userInfo));
                                // Offers the user to the first-seen dataset with 0, the value used
                                // for non-predicted users. The shift step passes 1.
                                config.Store(userInfo, TenantId, ret[TenantId][Date].firstSeenWithoutIntelliPrediction.AddFirstSeenData(userInfo, 0));
                            }
                            break;
                        case PresenceDataSet.DataPointer.shiftPrediction:
                            // Shift predictions are only merged into raw-entry (PeriodType.None)
                            // timelines.
                            if (periodType != PeriodType.None)
                                break;

                            IList<UsersShiftInfo>? result = null;

                            PresenceDataCollector.LogElapsedTime(() => result = shiftPredictionCriteria.List<UsersShiftInfo>(),"shiftPredictionCriteria query result executed");
                            Log.Info("shiftPredictionCriteria query result executed");

                            foreach (var userShift in result)
                            {
                                var tenantId = userShift.TenantId;
                                if (ret.NotContainsKey(tenantId))
                                    ret.Add(tenantId, new Dictionary<DateTime, PresenceTimeLineStat>() { { userShift.startTime, new PresenceTimeLineStat(Office365DelegationControl.Tenant.id, tenantId, profileId) } });

                                // Takes the first existing date key that lies less than five
                                // minutes before the shift start. Keys that lie after the start
                                // are not matched. Key order is insertion order, so the earlier
                                // steps decide which key wins.
                                var nearestDate = ret[tenantId].Keys.Where(x => x <= userShift.startTime && userShift.startTime.Subtract(x).TotalMinutes < 5).FirstOrDefault();
                                // A default DateTime means no existing key was within the
                                // five-minute window. The stat is then keyed by the shift start
                                // itself.
                                if (nearestDate == new DateTime())
                                {
                                    Log.Error($"Nearest Date Not Available : UserId : {userShift.UserId}");
                                    nearestDate = userShift.startTime;
                                }

                                if (ret[tenantId].NotContainsKey(nearestDate))
                                     ret[tenantId][nearestDate] = new PresenceTimeLineStat(Office365DelegationControl.Tenant.id, tenantId, profileId);
                                ret[tenantId][nearestDate].date = nearestDate;
                                var userInfo = new PresenceDataSet.ThumbnailUserInfo(userShift.UserId);
                                userInfo.activity.availableSeconds = userShift.available;
                                userInfo.activity.awaySeconds = userShift.away;
                                userInfo.activity.beRightBackSeconds = userShift.beRightBack;
                                userInfo.activity.busySeconds = userShift.busy;
                                userInfo.activity.doNotDisturbSeconds = userShift.doNotDisturb;
                                userInfo.activity.inACallSeconds = userShift.inACall;
                                userInfo.activity.inAConferenceCallSeconds = userShift.inAConferenceCall;
                                userInfo.activity.inactiveDataSeconds = userShift.inActive;
                                userInfo.activity.inAMeetingSeconds = userShift.inAMeeting;
                                userInfo.activity.offlineSeconds = userShift.offline;
                                userInfo.activity.offWorkSeconds = userShift.offWork;
                                userInfo.activity.outOfOfficeSeconds = userShift.outOfOffice;
                                userInfo.activity.presenceUnknownSeconds = userShift.presenceUnknown;
                                userInfo.activity.presentingDataSeconds = userShift.presenting;
                                userInfo.activity.urgentInterruptionsOnlySeconds = userShift.urgentInterruptionsOnly;
                                userInfo.activity.availableIdleSeconds = userShift.availableIdle;
                                userInfo.activity.busyIdleSeconds = userShift.busyIdle;
                                // Marks the entry as a shift-predicted first-available record,
                                // which lets the dedupe pass after the loop prefer it over a plain
                                // first-seen entry for the same user.
                                userInfo.activity.activity = PresenceActivityType.firstAvailableRecord;
                                userInfo.userInfo.isShiftPredicted = true;
                                // Every shift row adds one to the first-seen count. Overlaps with
                                // users already listed from the thumbnail step are subtracted
                                // again after the loop.
                                ret[tenantId][nearestDate].firstSeenWithoutIntelliPrediction.userCount += 1;
                                if (!distinctShiftPredictedUsersPerData.ContainsKey(tenantId))
                                    distinctShiftPredictedUsersPerData[tenantId] = new();
                                distinctShiftPredictedUsersPerData[tenantId].Add(userShift.UserId);
                                config.Store(userInfo, tenantId, ret[tenantId][nearestDate].firstSeenWithoutIntelliPrediction.AddFirstSeenData(userInfo, 1));
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            // The directory lookup runs once for all stored users, after the session used by the
            // queries is closed.
            if (config.thumbnailUserStore.Any())
                LoadProfilePhoto1(scopeId, config);
            foreach (var pair in ret.Values)
            {
                foreach (var stat in pair.Values)
                {
                    // For tenants with shift-predicted users, first-seen entries are kept when the
                    // user has no prediction or when the entry itself is predicted. For example,
                    // if user U in tenant 7 has both kinds of entry, the plain one is dropped and
                    // userCount falls by 1.
                    if (stat.firstSeenWithoutIntelliPrediction?.ThumbnailUsers?.Any() == true && distinctShiftPredictedUsersPerData.ContainsKey(stat.scopeId)) { 
                        var removedUsers = 0;
                        stat.firstSeenWithoutIntelliPrediction.ThumbnailUsers =
                            stat.firstSeenWithoutIntelliPrediction.ThumbnailUsers.Where(x => {
                                // The rule is applied per tenant across all dates, so a prediction
                                // on one date also removes that user's plain first-seen entries on
                                // other dates of that tenant.
                                if (!distinctShiftPredictedUsersPerData[stat.scopeId].Contains(x.userInfo.userId) || (distinctShiftPredictedUsersPerData[stat.scopeId].Contains(x.userInfo.userId) && x.userInfo.isShiftPredicted))
                                    return true;
                                removedUsers ++;
                                return false;
                                }).ToList();
                        stat.firstSeenWithoutIntelliPrediction.userCount-=removedUsers;
                    }
                    // Hands each finished stat to obj, after deduplication and after directory
                    // data has been applied.
                    stat.Finalize(callerContext, obj);
                }
            }

            // Counts enabled Teams user entities for the response bag, restricted to the scope and
            // to delegation rules the same way as the presence queries.
            using (var sess = DBService.GetSession())
            {
                var criteria = sess.CreateCriteria<TeamsUserEntity>()
                .Add(ETService.enabledEntitiesCriteria);
                if (scopeId != 0)
                    criteria.Add(Restrictions.Eq("ScopeId", scopeId));
                Zalmevan.ProductCore.Essentials.Delegation.DelegationRuleManager.UpdateDelegationRules(criteria);
                criteria.SetProjection(NHibernate.Criterion.Projections.RowCountInt64());
                // The long row count is narrowed to int. An empty result gives 0.
                totalUsers = (int)criteria.List<long>().FirstOrDefault();
            }

            // Rebuilds obj.stat by inserting its entries in descending key order before it is
            // exposed as Records.
            obj.stat = obj.stat.OrderByDescending(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            obj.CustomResponseBag = new { TotalUsers = totalUsers, Records = obj.stat };
        }

        /// <summary>
        /// Row index constants shared by the different query layouts, which is why several names
        /// have the same value. They must stay in step with the projection order in Prepare1.
        /// </summary>
        private enum QueryField
        {
            queryDate = 0,
            queryTenantId = 1,
            queryUserId = 2,
            queryActivityType = 3,
            queryAvailable = 2,
            rowDataStartIndex = 19,
            querySelectFieldCountNone = 2,
            querySelectFieldCount = 20,
            querySelectFieldCountUser = 2,
        }

        /// <summary>
        /// Passes this stat to the operation's Update. A null operation is skipped silently.
        /// </summary>
        public virtual void Finalize(int callerContext, TimeLineDataModelStaticOperation obj)
        {
            obj?.Update(this);
        }

        /// <summary>
        /// Loads objectId, photo96, userPrincipalName, displayName and tenantId for every stored
        /// user, and applies them to each stored ThumbnailUserInfo of the matching tenant and user.
        /// Exceptions are logged and leave the entries without directory data.
        /// </summary>
        public static void LoadProfilePhoto1(int scopeId, TenantSpecificConfig config)
        {
            try
            {
                using (ISession sess = DBService.GetSession())
                {
                    var criteria = sess.CreateCriteria<Office365.Operations.Reporter.Azure.DirectoryObject.User>();
                    if (scopeId != 0)
                        criteria.Add(Restrictions.Eq("tenantId", scopeId));
                    // One IN query covers the user ids of all tenants together. The tenant match
                    // is rechecked per row against the store below.
                    criteria.Add(Restrictions.In("objectId", config.thumbnailUserStore.Values.SelectMany(x => x.Keys).ToArray()));
                    var statisticsProjectionList = NHibernate.Criterion.Projections.ProjectionList();
                    statisticsProjectionList.Add(Projections.Property("objectId"), "objectId");
                    statisticsProjectionList.Add(Projections.Property("photo96"), "photo96");
                    statisticsProjectionList.Add(Projections.Property("userPrincipalName"), "userPrincipalName");
                    statisticsProjectionList.Add(Projections.Property("displayName"), "displayName");
                    statisticsProjectionList.Add(Projections.Property("tenantId"), "tenantId");
                    criteria.SetProjection(statisticsProjectionList);

                    var result = criteria.List<object>();
                    foreach (var stat in result)
                    {
                        var row = (object[])(stat);
                        // Rows without an objectId are skipped, since no user key can be built
                        // from them.
                        if (row[0]==null) continue;
                        var tenantId = Convert.ToInt32(row[4]);
                        var userId = new Guid(Convert.ToString(row[0]));
                        // Applies photo96, userPrincipalName and displayName in projection order
                        // to every entry listed for the user. An instance listed several times
                        // receives the same values several times.
                        if(config.thumbnailUserStore.ContainsKey(tenantId) && config.thumbnailUserStore[tenantId].ContainsKey(userId))
                            config.thumbnailUserStore[tenantId][userId].ForEach(x => x.ApplyUserInfo(userId, (Convert.ToString(row[1])), (Convert.ToString(row[2])), (Convert.ToString(row[3]))));
                    }
                }
                return;
            }
            catch (Exception e) { Log.Exception(e); }
            return;
        }
    }
}
