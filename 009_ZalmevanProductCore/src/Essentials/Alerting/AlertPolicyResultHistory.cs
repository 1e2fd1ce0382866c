/*
 * Stores the count an alert policy run produced, keyed by policy, filter version, time window and
 * group-by values, so a later run can compare against an earlier window. UpdateProps fills an
 * instance from a run, and InsertIfUpdateFails writes it as an update-or-insert on the five key
 * fields. GetAlertPolicyResultHistoryForCompare asks ComparePolicy for the previous window and
 * loads its rows through Get. GetMatchedResult then pairs a current row with the earlier row that
 * has the same group-by string. Equals and GetHashCode use exactly the five composite-id fields,
 * as NHibernate expects of composite keys.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Alerting.PolicyExecution;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Quartz;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.Alerting
{
    public class AlertPolicyResultHistory
    {
        public virtual long alertPolicyId { get; set; }
        public virtual int filterDetailsVersionId { get; set; }
        public virtual string groupByAttributes { get; set; }
        public virtual DateTime startDateTime { get; set; }
        public virtual DateTime endDateTime { get; set; }
        public virtual long count { get; set; }
        /// <summary>
        /// Looks up a row with the same five key fields. If one exists, only its count is
        /// overwritten and saved; otherwise the given object is inserted. Exceptions are logged and
        /// swallowed, so the caller gets no sign of failure.
        /// </summary>
        public static void InsertIfUpdateFails(AlertPolicyResultHistory alertPolicyResultHistory)
        {
            List<AlertPolicyResultHistory> data = null;
            try
            {
                using (var session = DBService.GetSession())
                {
                    var cr = session.CreateCriteria<AlertPolicyResultHistory>();
                    cr.Add(Restrictions.Eq("alertPolicyId", alertPolicyResultHistory.alertPolicyId))
                        .Add(Restrictions.Eq("filterDetailsVersionId", alertPolicyResultHistory.filterDetailsVersionId))
                        .Add(Restrictions.Eq("startDateTime", alertPolicyResultHistory.startDateTime))
                        .Add(Restrictions.Eq("endDateTime", alertPolicyResultHistory.endDateTime))
                        .Add(Restrictions.Eq("groupByAttributes", alertPolicyResultHistory.groupByAttributes));
                    data = (List<AlertPolicyResultHistory>)cr.List<AlertPolicyResultHistory>();
                    if (data != null && data.Count != 0)
                    {
                        // The key fields already match, so count is the only value to carry over.
                        data[0].count = alertPolicyResultHistory.count;
                        DBService.Update(data[0], true);
                    }
                    else
                    {
                        DBService.Insert(alertPolicyResultHistory);
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Utils.Log.Exception(ex);
            }
        }

        /// <summary>
        /// Copies the run's window and count and takes the policy's current filter version, so
        /// history recorded under an older filter version is not matched later.
        /// </summary>
        public virtual void UpdateProps(AlertPolicy alertPolicy, DateTime start, DateTime end, long count, Dictionary<string, object> groupByAttributesValues)
        {
            alertPolicyId = alertPolicy.id;
            filterDetailsVersionId = alertPolicy.filterDetailsVersionId;
            startDateTime = start;
            endDateTime = end;
            this.count = count;
            // A null or empty dictionary gives an empty string, not null. Ungrouped runs therefore
            // still have a key value and compare equal to each other as strings.
            if(groupByAttributesValues != null && groupByAttributesValues.Count > 0)
            {
                this.groupByAttributes = groupByAttributesValues.ToJsonString(); 
            }
            else
            {
                this.groupByAttributes = "";
            }
        }

        public static List<AlertPolicyResultHistory> GetAlertPolicyResultHistoryForCompare(AlertPolicy alertPolicy, DateTime start, DateTime end)
        {
            List<AlertPolicyResultHistory> result = null;
            try
            {
                // Both stay at default(DateTime) unless ComparePolicy fills them through ref. If
                // either is still default, there is no earlier window and the method returns null.
                DateTime prevStart = new DateTime();
                DateTime prevEnd = new DateTime();
                ComparePolicy.UpdateStartAndEndTime(alertPolicy, start, ref prevStart, ref prevEnd);
                if (prevStart != new DateTime() && prevEnd != new DateTime())
                {
                    return Get(alertPolicy, prevStart, prevEnd);
                }
            }
            catch (Exception ex)
            {
                Common.Utils.Log.Exception(ex);
            }
            // Null means either that there is no earlier window or that an error was logged.
            return result;
        }

        /// <summary>
        /// There is no filter on groupByAttributes, so the list holds one row per group-by value
        /// set for that window. It is null after an error and may be empty otherwise.
        /// </summary>
        public static List<AlertPolicyResultHistory> Get(AlertPolicy alertPolicy, DateTime start, DateTime end)
        {
            List<AlertPolicyResultHistory> result = null;
            try
            {
                using (var session = DBService.GetSession())
                {
                    var cr = session.CreateCriteria<AlertPolicyResultHistory>();
                    cr.Add(Restrictions.Eq("alertPolicyId", alertPolicy.id))
                        .Add(Restrictions.Eq("filterDetailsVersionId", alertPolicy.filterDetailsVersionId))
                        .Add(Restrictions.Eq("startDateTime",start))
                        .Add(Restrictions.Eq("endDateTime",end));
                    result = (List<AlertPolicyResultHistory>)cr.List<AlertPolicyResultHistory>();
                }
            }
            catch (Exception ex)
            {
                Common.Utils.Log.Exception(ex);
            }
            return result;
        }

        public static AlertPolicyResultHistory GetMatchedResult(List<AlertPolicyResultHistory> prevResultList, AlertPolicyResultHistory currentResult)
        {
            if(prevResultList == null || prevResultList.Count == 0) 
            {
                return null;
            }
            // Matching is exact string equality on the serialized group-by values. The first match
            // is returned, or null if none matches.
            var result = prevResultList.Find(item => item.groupByAttributes == currentResult.groupByAttributes);
            return result;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is AlertPolicyResultHistory)) return false;
            var o = (AlertPolicyResultHistory)obj;
            if (o.alertPolicyId == this.alertPolicyId && o.filterDetailsVersionId == this.filterDetailsVersionId && o.startDateTime == this.startDateTime && o.endDateTime == this.endDateTime && o.groupByAttributes == this.groupByAttributes) return true;
            return false;
        }
        public override int GetHashCode()
        {
            // Builds the hash from the same fields Equals compares, joined by "|", so equal
            // objects hash alike.
            return (alertPolicyId.ToString() + "|" + filterDetailsVersionId.ToString() + "|" + startDateTime.ToString() + "|" + endDateTime.ToString() + "|" + groupByAttributes).GetHashCode();
        }
    }

    public class AlertPolicyResultHistoryMap : ClassMapping<AlertPolicyResultHistory>
    {
        public AlertPolicyResultHistoryMap()
        {
            ComposedId(map =>
            {
                map.Property(x => x.alertPolicyId);
                map.Property(x => x.filterDetailsVersionId);
                map.Property(x => x.startDateTime);
                map.Property(x => x.endDateTime);
                map.Property(x => x.groupByAttributes, mapping => { mapping.Length(4001); });
            });
            // count is the only column outside the key, which is why it is the only value
            // InsertIfUpdateFails changes on an existing row.
            Property(x => x.count);
        }
    }
}
