/*
 * Maps UsersShiftInfo to a prefixed table with NHibernate's mapping-by-code and creates its date
 * index through a batch tracker. Rows are keyed by a composite of tenant, date, user, shift id and
 * start time, and the per-activity presence values are stored as plain columns. CreateIndexes does
 * work only while the tracker reports a pending task.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;
using System.Linq.Expressions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.PersistentObjects
{
    public class UsersShiftInfoMap : ClassMapping<UsersShiftInfo>
    {
        /// <summary>
        /// Built once, when the type is initialised, from the shared prefix plus the class name
        /// passed through CamelCaseToUnderscroreCase; both the mapping and CreateIndexes use this
        /// name.
        /// </summary>
        public static string tableName = PresenceDataProcessedTablePrefix.tablePrefix + typeof(UsersShiftInfo).Name.CamelCaseToUnderscroreCase();


        public UsersShiftInfoMap()
        {
            Table(tableName);
            // These five properties together form the primary key, giving one row per tenant,
            // date, user, shift and start time; endTime and all later properties are ordinary
            // columns.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
                map.Property(x => x.UserId);
         
                map.Property(x => x.shiftId);
                map.Property(x => x.startTime);
            });
            Property(x => x.endTime);

            Property(x => x.TrueStartTime);
            Property(x => x.round);
       
            Property(x => x.available);

            Property(x => x.away);
            Property(x => x.beRightBack);
            Property(x => x.busy);
            Property(x => x.doNotDisturb);
            Property(x => x.inACall);
            Property(x => x.inAConferenceCall);
            Property(x => x.inActive);
            Property(x => x.inAMeeting);
            Property(x => x.offline);
            Property(x => x.offWork);
            Property(x => x.outOfOffice);
            Property(x => x.presenceUnknown);
            Property(x => x.presenting);
            Property(x => x.urgentInterruptionsOnly);
            Property(x => x.availableIdle);
            Property(x => x.busyIdle);

            Property(x => x.userPrincipalName);
        }

        /// <summary>
        /// Returns true at once when nothing is pending; otherwise it runs the index step, marks
        /// the batch done, and reports success only if no task is still pending.
        /// </summary>
        public static bool CreateIndexes()
        {

            var tracker = new BatchExecutionTracker("DBIndex_UsersShiftInfo", false);
            if (!tracker.HasAnyPendingTask())
                return true;

            // Creates a descending BTree index on the date column, tracked under the key tableName
            // plus "_date".
            tracker.Execute(tableName + "_date", () => DBService.CreateIndex(tableName, new List<string>() { "Date".CamelCaseToUnderscroreCase() + " desc" }, null, false, null, "BTree", false), 0);


            tracker.Done(false, false);

            bool indexStatus = !tracker.HasAnyPendingTask();
            Log.Info($"DBIndex Status: {indexStatus}");

            return indexStatus;

        }
    }

}
