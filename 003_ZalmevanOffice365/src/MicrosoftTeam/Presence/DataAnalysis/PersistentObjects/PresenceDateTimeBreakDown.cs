/*
 * Records, per tenant, user and date, which half-hour slots of a day a presence activity touched,
 * as a persistent row whose table name combines a shared prefix with the class name.
 * InsertOrUpdate walks an availability span in 30-minute steps, groups the slots by calendar date
 * and sets each matching slot property, found by reflection, to 1 on the given object.
 */
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.Data;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.PersistentObjects
{
    public class PresenceDateTimeBreakDownMap
    {
        /// <summary>
        /// Computed once when the type is first used, from the processed-table prefix plus the
        /// class name converted by StringUtil, so renaming the class changes the table name.
        /// </summary>
        public static string tableName = PresenceDataProcessedTablePrefix.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(PresenceDateTimeBreakDown).Name);
    }
    public class PresenceDateTimeBreakDown
    {
        public virtual int tenantId { get; set; }
        public virtual int period { get; set; }
        public virtual DateTime date { get; set; }
        public virtual int suplimentaryActivityInt { get; set; }
        public virtual string userId { get; set; }

        public virtual string GetTableName()
        {
            return PresenceDateTimeBreakDownMap.tableName;
        }
        public override bool Equals(Object obj)
        {
            if (obj == null)
                return false;
            PresenceDateTimeBreakDown item = (PresenceDateTimeBreakDown)obj;
            if (this.tenantId == item.tenantId && this.date == item.date && this.userId == item.userId && this.suplimentaryActivityInt == item.suplimentaryActivityInt)
                return true;
            else
                return false;
        }
        public override int GetHashCode()
        {
            return string.Join("|", new List<object>() { tenantId, period, date, userId, suplimentaryActivityInt }).GetHashCode();
        }


        internal static void InsertOrUpdate(PresenceDateTimeBreakDown obj, AvailabilitySet node)
        {
            // Maps each calendar date to the slot properties the span covers on that date, so a
            // span crossing midnight yields one entry per day.
            Dictionary<DateTime, List<PropertyInfo>> HMdicDatewise = new Dictionary<DateTime, List<PropertyInfo>>();

            /// Suppose one activity happened from 02:14 A.M to 05:28 A.M, so 02:00, 02:30, 03:00, 03:30, 04:00, 04:30 and 05:00 will be calculated.
            /// So the iteration starts from the half hour slot that holds the start time.
            DateTime iterator = node.startTime;
            // Removes only the minutes and keeps seconds and milliseconds, so 02:14:45 becomes
            // 02:00:45, and the loop bound below compares against those kept seconds.
            DateTime temp = iterator.AddMinutes(-iterator.Minute);
            // Minutes 30 to 59 divide to 1 and move the start to the half hour, e.g. 02:45 becomes
            // 02:30, while minutes 0 to 29 stay on the hour.
            iterator = temp.AddMinutes(iterator.Minute / 30 == 1 ? 30 : 0);
            for (; iterator < node.endTime; iterator = iterator.AddMinutes(30))
            {
                List<PropertyInfo> slots;
                // Keying on iterator.Date splits a span from 23:40 to 00:20 into the 23:30 slot
                // under the first day and the 00:00 slot under the next.
                if (!HMdicDatewise.TryGetValue(iterator.Date, out slots))
                    HMdicDatewise[iterator.Date] = slots = new List<PropertyInfo>();

                // The property name is HM_ plus the two-digit hour and minute, e.g. 14:30 gives
                // HM_14_30 and 09:00 gives HM_09_00.
                if (iterator.Minute == 30)
                    slots.Add(typeof(PresenceDateTimeBreakDown).GetProperty("HM_" + iterator.Hour.ToString("D2") + "_" + 30.ToString("D2")));
                else
                    slots.Add(typeof(PresenceDateTimeBreakDown).GetProperty("HM_" + iterator.Hour.ToString("D2") + "_" + 0.ToString("D2")));
            }

            foreach (var DateSet in HMdicDatewise)
            {
                obj.date = DateSet.Key;
                if (DateSet.Value != null && DateSet.Value.Any())
                {
                    foreach (PropertyInfo data in DateSet.Value)
                    {
                        // GetProperty returns null for a name the type does not declare, and such
                        // slots are skipped here instead of throwing.
                        if (data != null)
                            data.SetValue(obj, 1);
                    }
                }
            }
        }
    }
}
