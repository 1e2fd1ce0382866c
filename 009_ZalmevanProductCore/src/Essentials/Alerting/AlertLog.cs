/*
 * Defines a stored sub-alert record and the NHibernate mapping that persists it. CreateAlert
 * copies the policy id, parent alert id, current and previous counts, and any time-window values
 * found in the trigger row into a new record. It then inserts the record through DBService and
 * logs the result. The caller gets the record back whether or not the insert succeeded.
 */
using System;


using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.Common.Extensions;
using NHibernate.Criterion;
using NHibernate;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.Essentials.Alerting
{
    /// <summary>
    /// One row per sub-alert. It links an alert policy and a parent alert to the counts and time
    /// windows that were in effect when it was created.
    /// </summary>
    public class SubAlerts
    {
        public virtual long alertPolicyId { get; set; }
        public virtual long alertId { get; set; }
        /// <summary>
        /// Left at zero by CreateAlert. The mapping declares an identity generator, so the database
        /// assigns this key on insert.
        /// </summary>
        public virtual long subAlertId { get; set; }
        public virtual string dynamicAttributes { get; set; }
        public virtual DateTime startDateTime { get; set; }
        public virtual DateTime endDateTime { get; set; }
        public virtual DateTime eventStartDateTime { get; set; }
        public virtual DateTime eventEndDateTime { get; set; }
        public virtual long count { get; set; }
        /// <summary>
        /// The prev* window and previousCount hold the comparison period, alongside the current
        /// window and count.
        /// </summary>
        public virtual DateTime prevStartDateTime { get; set; }
        public virtual DateTime prevEndDateTime { get; set; }
        public virtual long previousCount { get; set; }
        /// <summary>
        /// Each of the six window values is read from triggerParamsRow under its AlertEngine key. A
        /// key that is absent gives the default DateTime (DateTime.MinValue) instead of throwing,
        /// so a row with only START_DATE_TIME still yields a record.
        /// </summary>
        public static SubAlerts CreateAlert(AlertPolicy alertPolicy, long count, long previousCount, Reporting.Configuration.ReportDetails reportDetails, long alertId, string dynamicAttributes, Dictionary<string, DateTime> triggerParamsRow)
        {
            SubAlerts alert = new SubAlerts();
            {
                alert.alertPolicyId = alertPolicy.id;
                alert.alertId = alertId;
                alert.dynamicAttributes = dynamicAttributes;
                alert.count = count;
                alert.previousCount = previousCount;
                alert.startDateTime = triggerParamsRow.ContainsKey(AlertEngine.START_DATE_TIME) ? triggerParamsRow[AlertEngine.START_DATE_TIME] : new DateTime();
                alert.endDateTime = triggerParamsRow.ContainsKey(AlertEngine.END_DATE_TIME) ? triggerParamsRow[AlertEngine.END_DATE_TIME] : new DateTime();
                alert.eventStartDateTime = triggerParamsRow.ContainsKey(AlertEngine.EVENT_START_DATE_TIME) ? triggerParamsRow[AlertEngine.EVENT_START_DATE_TIME] : new DateTime();
                alert.eventEndDateTime = triggerParamsRow.ContainsKey(AlertEngine.EVENT_END_DATE_TIME) ? triggerParamsRow[AlertEngine.EVENT_END_DATE_TIME] : new DateTime();
                alert.prevStartDateTime = triggerParamsRow.ContainsKey(AlertEngine.PREV_START_DATE_TIME) ? triggerParamsRow[AlertEngine.PREV_START_DATE_TIME] : new DateTime();
                alert.prevEndDateTime = triggerParamsRow.ContainsKey(AlertEngine.PREV_END_DATE_TIME) ? triggerParamsRow[AlertEngine.PREV_END_DATE_TIME] : new DateTime();
            }

            // The record is logged after the insert whether it succeeded or not. A failed insert
            // adds a second log line, and the unsaved record is still returned.
            bool isInserted = DBService.Insert(alert, false);
            Common.Utils.Log.Preview($"{alertPolicy.idForLog} SubAlerts for alertId {alertId} count {count} dynamicAttributes:{dynamicAttributes?.ToJsonString(false)} - subAlerts: {alert.ToJsonString(false)}");
            if (!isInserted)
            {
                Common.Utils.Log.Preview(alertPolicy.idForLog + " subAlert insertion error occurred.");
            }
            return alert;
        }
    }
    /// <summary>
    /// Maps each SubAlerts property to a column of the same name, except that subAlertId is the
    /// identity key.
    /// </summary>
    public class SubAlertsMap : NHibernate.Mapping.ByCode.Conformist.ClassMapping<SubAlerts>
    {
        public SubAlertsMap()
        {
            Id(x => x.subAlertId, map => map.Generator(NHibernate.Mapping.ByCode.Generators.Identity));
            Property(x => x.alertPolicyId);
            Property(x => x.alertId);
            Property(x => x.dynamicAttributes, mapping => { mapping.Length(4001); });
            Property(x => x.startDateTime);
            Property(x => x.endDateTime);
            Property(x => x.eventStartDateTime);
            Property(x => x.eventEndDateTime);
            Property(x => x.count);
            Property(x => x.prevStartDateTime);
            Property(x => x.prevEndDateTime);
            Property(x => x.previousCount);
        }
    }
}
