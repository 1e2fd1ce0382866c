/*
 * Counts sent and received mail per address in half-hour buckets for each tenant and writes each
 * finished bucket as per-user rows. It then rolls those rows up into hourly, daily and monthly
 * statistics per user and per tenant. Static dictionaries keyed by tenant id hold the bucket
 * bounds and the per-address counters, so Initialize must run for a tenant before Update or
 * Finalize. Update flushes the bucket through Process whenever a message falls outside it.
 * Finalize flushes the last bucket and runs AggregateStats, whose passes resume from times stored
 * in EmailAggregationInfo.
 */
using Zalmevan.Common;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Type;

namespace Zalmevan.Office365.Operations.EmailAnalytics
{
    using static Zalmevan.Common.Extensions.DictionaryExtension;
    
    public class EmailDataAggregator
    {
        /// <summary>
        /// Start of the current half-hour bucket per tenant, null until the first message when no
        /// aggregation record exists.
        /// </summary>
        public static Dictionary<int, DateTime?> lastDate = new();
        /// <summary>
        /// Exclusive end of the current bucket, set to lastDate plus 30 minutes wherever lastDate
        /// is set.
        /// </summary>
        public static Dictionary<int, DateTime?> lastDateBucketEnd = new();
        public static Dictionary<int, DateTime?> toDelete = new();
        /// <summary>
        /// Per tenant, maps an address to seven counters whose indexes match the IsSent through
        /// IsSelf columns written in Process.
        /// </summary>
        public static Dictionary<int, Dictionary<string, int[]>> HourCollection = new();
        
        public static void Initialize(int tenantId)
        {
            // Only the first call for a tenant loads state; later calls keep the bucket and any
            // counters already gathered.
            if (lastDate.NotContainsKey(tenantId))
            {
                EmailAggregationInfo aggInfo = EmailAggregationInfo.Get(tenantId);
                if (aggInfo != null)
                {
                    // Resumes from the stored aggregation point, so a stored time of 10:30 gives a
                    // bucket from 10:30 to 11:00.
                    lastDate[tenantId] = aggInfo.currentAggregation;
                    lastDateBucketEnd[tenantId] = lastDate[tenantId]?.AddMinutes(30);
                    HourCollection[tenantId] = new Dictionary<string, int[]>();
                }
                else
                {
                    // With no stored record the bucket stays null, and Update derives it from the
                    // first message time.
                    lastDate[tenantId] = null;
                    lastDateBucketEnd[tenantId] = null;
                    HourCollection[tenantId] = new Dictionary<string, int[]>();
                    toDelete[tenantId] = null;
                }
            }
        }
        
        /// <summary>
        /// Adds one message to the per-address counters, first moving to the message's half-hour
        /// bucket when needed; mailFlags carries the bit layout built in
        /// MessageTraceAnalyze.Analyze.
        /// </summary>
        public static void Update(int tenantId, string sender, string receiver, DateTime mailTime, int mailFlags)
        {
            if (lastDate[tenantId] == null)
            {
                // Rounds the message time down to its half-hour, so 14:47 gives a bucket from
                // 14:30 to 15:00 and 14:12 gives 14:00 to 14:30.
                lastDate[tenantId] = mailTime.Date;
                if (mailTime.Minute < 30)
                    lastDate[tenantId] = lastDate[tenantId].Value.AddHours(mailTime.Hour);
                else
                    lastDate[tenantId] = lastDate[tenantId].Value.AddHours(mailTime.Hour).AddMinutes(30);
                lastDateBucketEnd[tenantId] = lastDate[tenantId].Value.AddMinutes(30);
            }

            // A message before the bucket start, or at or after its end, closes the bucket. An
            // earlier message therefore also writes the current counts and starts a new bucket.
            // Right after the first-message setup above, the message always lies inside the
            // bucket, so nothing is flushed.
            if (lastDate[tenantId].Value > mailTime || !(mailTime < lastDateBucketEnd[tenantId]))
            {
                Process(tenantId);
                lastDate[tenantId] = mailTime.Date;
                if (mailTime.Minute < 30)
                    lastDate[tenantId] = lastDate[tenantId].Value.AddHours(mailTime.Hour);
                else
                    lastDate[tenantId] = lastDate[tenantId].Value.AddHours(mailTime.Hour).AddMinutes(30);
                
                lastDateBucketEnd[tenantId] = lastDate[tenantId].Value.AddMinutes(30);
                // Stores the new bucket start for the tenant after the previous bucket has been
                // written.
                EmailAggregationInfo.UpdateBatchCompletion(tenantId, lastDate[tenantId].Value);
            }

            var mailDetail = mailFlags.GetEnabledPosition();
            
            // Positions 0, 2 and 4 are sender-side counts and 1, 3 and 5 receiver-side ones; each
            // side is analysed only when one of its positions is present.
            if ((mailDetail.Contains(0) || mailDetail.Contains(2)) || mailDetail.Contains(4))
                Analyse(tenantId, sender, 0, mailDetail);
            
            if ((mailDetail.Contains(1) || mailDetail.Contains(3)) || mailDetail.Contains(5))
                Analyse(tenantId, receiver, 1, mailDetail);
        }
        
        /// <summary>
        /// Writes whatever the open bucket still holds and then runs the rollups; with no pending
        /// counters both steps are skipped. Pending counters mean Update has run, so lastDate is
        /// set for Process.
        /// </summary>
        public static void Finalize(int tenantId)
        {
            if (HourCollection[tenantId].Any())
            {
                Process(tenantId);
                AggregateStats(tenantId);
            }
        }
        
        /// <summary>
        /// Creates a zeroed seven-counter array the first time an address is seen. It then
        /// increments the counter at each position whose parity matches the role, 0 for sender and
        /// 1 for receiver. For example, positions 0, 1 and 2 with role 0 add one to the sender's
        /// IsSent and IsExternalSent and skip 1.
        /// </summary>
        private static void Analyse(int tenantId, string UserMail, int UserValue, IEnumerable<int> mailDetail)
        {
            if (!HourCollection[tenantId].ContainsKey(UserMail))
            {
                int[] userattr = new int[7];
                userattr.Initialize();
                HourCollection[tenantId].Add(UserMail, userattr);
            }

            foreach (var data in mailDetail)
            {
                if (data % 2 == UserValue)
                    HourCollection[tenantId][UserMail][data]++;
            }
        }
        
        /// <summary>
        /// Writes one Period 0 row per address for the closed bucket, then clears the counters so
        /// the next bucket starts from zero.
        /// </summary>
        private static void Process(int tenantId)
        {
            var emailDataAggregation = new AggregatedUserEmailData();
            DateTime lastDatetime = lastDate[tenantId].Value;
            int lastHour = lastDatetime.Hour;
            var dayOfWeek = (int) lastDatetime.DayOfWeek;
            // Minutes since midnight of the bucket start, so 14:30 gives 870; DayOfWeek counts
            // Sunday as 0.
            int lastTime = lastHour * 60 + lastDatetime.Minute;
            
            foreach (var keyPair in HourCollection[tenantId])
            {
                emailDataAggregation.Period = 0;
                emailDataAggregation.TenantId = tenantId;
                emailDataAggregation.UserMailId = keyPair.Key;
                emailDataAggregation.Date = lastDatetime;
                emailDataAggregation.DateInfo0 = lastDatetime.Date;
                emailDataAggregation.DateInfo1 = lastHour;
                emailDataAggregation.DateInfo2 = dayOfWeek;
                emailDataAggregation.DateInfo3 = lastTime;
                emailDataAggregation.IsSent = keyPair.Value[0];
                emailDataAggregation.IsReceived = keyPair.Value[1];
                emailDataAggregation.IsExternalSent = keyPair.Value[2];
                emailDataAggregation.IsExternalReceived = keyPair.Value[3];
                emailDataAggregation.IsInternalSent = keyPair.Value[4];
                emailDataAggregation.IsInternalReceived = keyPair.Value[5];
                emailDataAggregation.IsSelf = keyPair.Value[6];
                DBService.Insert(emailDataAggregation);
            }

            HourCollection[tenantId].Clear();
        }

        /// <summary>
        /// Appends the seven counter sums in a fixed order; callers read them right after their
        /// grouping columns, at positions 3 to 9 for users and 2 to 8 for tenants.
        /// </summary>
        private static void PrepareProjectionColumns(ProjectionList projectionList)
        {
            projectionList.Add(Projections.Sum("IsSent"));
            projectionList.Add(Projections.Sum("IsReceived"));
            projectionList.Add(Projections.Sum("IsExternalSent"));
            projectionList.Add(Projections.Sum("IsExternalReceived"));
            projectionList.Add(Projections.Sum("IsInternalSent"));
            projectionList.Add(Projections.Sum("IsInternalReceived"));
            projectionList.Add(Projections.Sum("IsSelf"));
        }

        /// <summary>
        /// Runs the passes in dependency order: tenant hourly reads user hourly rows, tenant daily
        /// reads tenant hourly rows and tenant monthly reads tenant daily rows. The hourly and
        /// daily passes all start from dailyStatsUpdated, and only the time returned by the last of
        /// them, the tenant daily pass, is saved back.
        /// </summary>
        private static void AggregateStats(int tenantId)
        {
            var aggInfo = EmailAggregationInfo.Get(tenantId) ?? new EmailAggregationInfo(tenantId);
            Zalmevan.Common.Utils.Log.Info($"Preparing Hourly Stats for User in Tenant:{tenantId}");
            var processedTime = ProcessPeriodicAggregation(tenantId, aggInfo.dailyStatsUpdated, PeriodType.Hourly);
            Zalmevan.Common.Utils.Log.Info($"Preparing Hourly Stats for Tenant:{tenantId}");
            processedTime = ProcessPeriodicAggregationForTenant(tenantId, aggInfo.dailyStatsUpdated, PeriodType.Hourly);
            Zalmevan.Common.Utils.Log.Info($"Preparing Daily Stats for User in Tenant:{tenantId}");
            processedTime = ProcessPeriodicAggregation(tenantId, aggInfo.dailyStatsUpdated, PeriodType.Daily);
            Zalmevan.Common.Utils.Log.Info($"Preparing Daily Stats for Tenant:{tenantId}");
            processedTime = ProcessPeriodicAggregationForTenant(tenantId, aggInfo.dailyStatsUpdated, PeriodType.Daily);
            aggInfo.dailyStatsUpdated = processedTime;
            // Saved before the monthly passes, so daily progress is stored separately from them.
            EmailAggregationInfo.Put(aggInfo);

            Zalmevan.Common.Utils.Log.Info($"Preparing Monthly Stats for User in Tenant:{tenantId}");
            processedTime = ProcessPeriodicAggregation(tenantId, aggInfo.monthlyStatsUpdated, PeriodType.Monthly);
            Zalmevan.Common.Utils.Log.Info($"Preparing Monthly Stats for Tenant:{tenantId}");
            processedTime = ProcessPeriodicAggregationForTenant(tenantId, aggInfo.monthlyStatsUpdated, PeriodType.Monthly);
            aggInfo.monthlyStatsUpdated = processedTime;
            EmailAggregationInfo.Put(aggInfo);
        }

        private static void Persist(List<AggregatedUserEmailData> bulkObjects)
        {
            DBService.BulkForceInsertOrUpdate(bulkObjects, 50);
            Zalmevan.Common.Utils.Log.Info($"Count of objects Inserted/updated : {bulkObjects.Count}");
        }
        
        /// <summary>
        /// Rolls per-user rows up into the given period for one tenant and returns the latest
        /// period start written, or startTime when nothing matched. Source rows are chosen by
        /// Period 0, 1 or 2 for hourly, daily and monthly, and output rows are tagged with the
        /// integer value of periodType. Because the date filter is inclusive, the period at the
        /// returned time is read again on the next run. Errors are logged rather than thrown, and
        /// the time reached so far is returned.
        /// </summary>
        private static DateTime ProcessPeriodicAggregation(int tenantId, DateTime startTime, PeriodType periodType)
        {
            try
            {
                var enumScope = (int)periodType;
                var projectionList = Projections.ProjectionList();
                projectionList.Add(Projections.GroupProperty("UserMailId"));
                if (periodType == PeriodType.Hourly)
                {
                    // Groups by address, calendar date and stored hour, so half-hour rows at 14:00
                    // and 14:30 merge into one; result positions are address 0, date 1 and hour 2.
                    projectionList.Add(Projections.GroupProperty(Projections.SqlFunction(
                        "date",
                        NHibernateUtil.Int32,
                        Projections.GroupProperty("Date"))));
                    projectionList.Add(Projections.GroupProperty("DateInfo1"));
                }
                else
                {
                    // Daily groups by calendar date and monthly by month, and position 2 holds the
                    // earliest Date of each group, which the monthly branch uses.
                    var dbFunctionReturnType = (periodType == PeriodType.Daily) ? (NHibernate.Type.IType)NHibernateUtil.Int32 : NHibernateUtil.Date;
                    
                    var sqlFunction = (periodType == PeriodType.Daily) ?
                        Projections.SqlFunction("date",dbFunctionReturnType, Projections.GroupProperty("Date"))
                        : Projections.SqlFunction("month", dbFunctionReturnType, Projections.GroupProperty("Date"));
                    
                    projectionList.Add(Projections.GroupProperty(sqlFunction));
                    projectionList.Add(Projections.Min("Date"));
                }
                PrepareProjectionColumns(projectionList);
                using (var session = DBService.GetSession())
                {
                    var criteria = session.CreateCriteria<AggregatedUserEmailData>();
                    criteria.Add(Restrictions.Eq("TenantId", tenantId))
                        .Add(Restrictions.Ge("Date", startTime))
                        .Add(Restrictions.Eq("Period", periodType == PeriodType.Hourly ? 0 : periodType == PeriodType.Daily ? 1
                            : 2));
                    criteria.SetProjection(projectionList);
                    var results = criteria.List<object>();
                    var objects = new List<AggregatedUserEmailData>();
                    foreach (var result in results)
                    {
                        var row = (object[])result;
                        var obj = new AggregatedUserEmailData();
                        obj.Period = enumScope;
                        obj.TenantId = tenantId;
                        obj.UserMailId = (string)row[0];
                        if(periodType == PeriodType.Hourly)
                        {
                            obj.DateInfo1 = (int)row[2];
                            // Rebuilds the hour start, so the calendar date plus 14 hours gives
                            // the 14:00 row.
                            obj.Date = Convert.ToDateTime(row[1]).AddHours(obj.DateInfo1);
                            obj.DateInfo2 = (int)obj.Date.DayOfWeek;
                        }
                        else if (periodType == PeriodType.Daily)
                        {
                            
                            obj.Date = Convert.ToDateTime(row[1]);
                            obj.DateInfo1 = obj.Date.Day;
                            obj.DateInfo2 = (int)obj.Date.DayOfWeek;
                        }
                        else
                        {
                            
                            // The group's earliest date is moved to the first day of its month,
                            // and DateInfo1 and DateInfo2 then hold the month and the year.
                            obj.Date = Zalmevan.Common.Utils.DateRangeUtil.Compute(Convert.ToDateTime(row[2])).firstDayOfThisMonth;
                            obj.DateInfo1 = obj.Date.Month;
                            obj.DateInfo2 = obj.Date.Year;
                        }
                        
                        obj.DateInfo0 = obj.Date.Date;
                        obj.IsSent = Convert.ToInt32(row[3]);
                        obj.IsReceived = Convert.ToInt32(row[4]);
                        obj.IsExternalSent = Convert.ToInt32(row[5]);
                        obj.IsExternalReceived = Convert.ToInt32(row[6]);
                        obj.IsInternalSent = Convert.ToInt32(row[7]);
                        obj.IsInternalReceived = Convert.ToInt32(row[8]);
                        obj.IsSelf = Convert.ToInt32(row[9]);
         
                        objects.Add(obj);        
                        // Tracks the latest period start, which becomes the resume point.
                        if (obj.Date > startTime) startTime = obj.Date;
                    }
                    Persist(objects);
                }
            }
            catch (Exception ex)
            {
                Zalmevan.Common.Utils.Log.Exception(ex);
            }

            return startTime;
        }

        /// <summary>
        /// Rolls rows up to tenant level for one period and returns the latest period start
        /// written, or startTime when nothing matched. Rows from startTime onward are deleted first
        /// and then rebuilt with plain inserts, so rerunning from the same time replaces those rows
        /// instead of adding more. Errors are logged and the time reached so far is returned.
        /// </summary>
        private static DateTime ProcessPeriodicAggregationForTenant(int tenantId, DateTime startTime, PeriodType periodType)
        {
            try
            {
                var period = (int)periodType;
                // MinValue means there was no earlier run, so there is nothing to remove.
                if(startTime != DateTime.MinValue)
                    RemoveStaleStat<AggregatedTenantEmailData>(tenantId, startTime, period);
                var projectionList = Projections.ProjectionList();
                if (periodType == PeriodType.Hourly)
                {
                    projectionList.Add(Projections.GroupProperty("Date"));
                }
                else
                {
                    var sqlFunction = periodType == PeriodType.Daily ?
                        Projections.SqlFunction("date", NHibernateUtil.Int32, Projections.GroupProperty("Date"))
                        : Projections.SqlFunction("month", NHibernateUtil.Date, Projections.GroupProperty("Date"));
                    
                    projectionList.Add(Projections.GroupProperty(sqlFunction));
                }
                // Position 0 is the group key, position 1 the group's earliest Date and positions
                // 2 to 8 the sums.
                projectionList.Add(Projections.Min("Date"));
                PrepareProjectionColumns(projectionList);
                
                using (var session = DBService.GetSession())
                {
                    var criteria = periodType == PeriodType.Hourly ? session.CreateCriteria<AggregatedUserEmailData>() :
                        session.CreateCriteria<AggregatedTenantEmailData>();
                    criteria.Add(Restrictions.Eq("TenantId", tenantId))
                        .Add(Restrictions.Ge("Date", startTime))
                        .Add(Restrictions.Eq("Period", periodType == PeriodType.Monthly ? (int)PeriodType.Daily : (int)PeriodType.Hourly));
                    criteria.SetProjection(projectionList);
                    var results = criteria.List<object>();
                    foreach (var result in results)
                    {
                        var row = (object[])result;
                        var obj = new AggregatedTenantEmailData();
                        obj.Period = period;
                        obj.TenantId = tenantId;
                        if (periodType == PeriodType.Monthly)
                        {
                            obj.Date = Zalmevan.Common.Utils.DateRangeUtil.Compute(Convert.ToDateTime(row[1])).firstDayOfThisMonth;
                            obj.DateInfo1 = obj.Date.Month;
                            obj.DateInfo2 = obj.Date.Year;
                        }
                        else
                        {
                            // For hourly the key is the exact hour start and for daily the
                            // calendar date, so DateInfo1 holds the hour or the day of the month.
                            obj.Date = Convert.ToDateTime(row[0]);
                            obj.DateInfo2 = (int) obj.Date.DayOfWeek;
                            obj.DateInfo1 = periodType != PeriodType.Hourly ? obj.Date.Day : obj.Date.Hour;
                        }
                        
                        obj.DateInfo0 = obj.Date.Date;
                        obj.IsSent = Convert.ToInt32(row[2]);
                        obj.IsReceived = Convert.ToInt32(row[3]);
                        obj.IsExternalSent = Convert.ToInt32(row[4]);
                        obj.IsExternalReceived = Convert.ToInt32(row[5]);
                        obj.IsInternalSent = Convert.ToInt32(row[6]);
                        obj.IsInternalReceived = Convert.ToInt32(row[7]);
                        obj.IsSelf = Convert.ToInt32(row[8]);
                        DBService.Insert(obj);
                        if (obj.Date > startTime) startTime = obj.Date;
                    }
                }
            }
            catch (Exception ex)
            {
                Zalmevan.Common.Utils.Log.Exception(ex);
            }
            return startTime;
        }

        /// <summary>
        /// Deletes rows of entity T for one tenant and period whose Date is at or after startTime.
        /// It uses the property names of AggregatedUserEmailData, so T must have properties with
        /// the same names. Tenant id and period go into the query text as integers, and only the
        /// time is bound as a parameter.
        /// </summary>
        private static void RemoveStaleStat<T>(int tenantId, DateTime startTime, int periodType)
        {
            using (var session = DBService.GetSession())
            {
                string updateQuery = $"delete from {typeof(T).Name} where {nameof(AggregatedUserEmailData.Period)}={periodType} and {nameof(AggregatedUserEmailData.TenantId)}={tenantId} and {nameof(AggregatedUserEmailData.Date)}>=:startTime";
                var query = session.CreateQuery(updateQuery).SetParameter("startTime", startTime);
                var updateCount = query.ExecuteUpdate();
                Zalmevan.Common.Utils.Log.Enabled($"delete query response: {updateCount}");
            }
        }
    }
}
