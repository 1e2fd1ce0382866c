/*
 * Maps daily presence records grouped by a user property onto a database table for NHibernate, and
 * creates that table's date index once. The constructor sets the table, the composite key and the
 * value columns. CreateIndexes reuses the same table name and lets a batch tracker decide whether
 * the index work is still pending.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;

namespace Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects
{
    public class DailyPresenceDataByUserPropertiesMap : ClassMapping<DailyPresenceDataByUserProperties>
    {

        /// <summary>
        /// Built once when the type is first used, so the mapping and CreateIndexes always address
        /// the same table.
        /// </summary>
        public static string tableName = ReportsAPI.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(DailyPresenceDataByUserProperties).Name);

        public DailyPresenceDataByUserPropertiesMap()
        {
            Table(tableName);
            // The five-part key allows one row per period, tenant, property type, property value
            // and date; a second record with the same five values has the same identity.
            this.ComposedId(map => {
                map.Property(x => x.period);
                map.Property(x => x.TenantId);
                map.Property(x => x.userPropertyType);
                map.Property(x => x.propertyValue);
                map.Property(x => x.Date);
            });
            // The presence flags and firstAvailableCount are mapped as plain columns outside the
            // key.
            this.Property(x => x.isAvailable);
            this.Property(x => x.isAway);
            this.Property(x => x.isBeRightBack);
            this.Property(x => x.isBusy);
            this.Property(x => x.isDoNotDisturb);
            this.Property(x => x.isInACall);
            this.Property(x => x.isInAConferenceCall);
            this.Property(x => x.isInActive);
            this.Property(x => x.isInAMeeting);
            this.Property(x => x.isOffline);
            this.Property(x => x.isOffWork);
            this.Property(x => x.isOutOfOffice);
            this.Property(x => x.isPerecenceUnknown);
            this.Property(x => x.isPresenting);
            this.Property(x => x.isUrgentInterruptionsOnly);
            this.Property(x => x.isAvailableIdle);
            this.Property(x => x.isBusyIdle);
            this.Property(x => x.firstAvailableCount);


        }

        public static bool CreateIndexes()
        {
            BatchExecutionTracker tracker = new BatchExecutionTracker("DBIndex_DailyPresenceDataByUserProperties");
            // Once no task is pending, later calls skip index creation and report success.
            if (!tracker.HasAnyPendingTask())
                return true;
            // The task name is the table name plus "_date", and the index sorts the date column in
            // descending order as a BTree.
            tracker.Execute(DailyPresenceDataByUserPropertiesMap.tableName + "_date", () => DBService.CreateIndex(DailyPresenceDataByUserPropertiesMap.tableName, new List<string> { StringUtil.CamelCaseToUnderscroreCase("Date") + " desc" }, null, false, null, "BTree", false));
            tracker.Done(false);
            // Returns true only if the tracker has nothing pending after running.
            var res = !tracker.HasAnyPendingTask();
            Log.Info($"DBIndex Status: {res}");
            return res;
        }
    }
}
