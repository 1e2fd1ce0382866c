/*
 * Maps CallDataInteraction with NHibernate onto a table named from the entity's type name, keyed
 * by period, tenant, date and the source and target user object ids. The public static tableName
 * is shared with CallDataInteractionUserInfoViewMap, which builds its view SQL over this table.
 * createIndex adds a descending index on the date column once, through a BatchExecutionTracker.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;

namespace Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject
{
    public class CallDataInteractionMap : ClassMapping<CallDataInteraction>
    {
        /// <summary>
        /// This is the underscored form of the entity class name behind a fixed prefix, so renaming
        /// the class renames the table and the view built over it.
        /// </summary>
        public static string tableName = "o365_call_record_" + StringUtil.CamelCaseToUnderscroreCase(typeof(CallDataInteraction).Name);

        public CallDataInteractionMap()
        {

            Table(tableName);
            // Rows are unique per period, tenant, date, source user and target user.
            // CallDataInteractionUserInfoView uses the same five fields for its key and for
            // equality.
            ComposedId(map =>
            {
                map.Property(x => x.period);
                map.Property(x => x.tenantId);
                map.Property(x => x.date);
                map.Property(x => x.sourceUserObjectId);
                map.Property(x => x.targetUserObjectId);

            });
            // Tenant id strings and domain names are plain columns, not key parts, so they do not
            // distinguish rows that share the five key fields.
            Property(x => x.sourceUserTenantidString);
            Property(x => x.sourceUserTenantDomainName);
            Property(x => x.targetUserTenantidString);
            Property(x => x.targetUserTenantDomainName);
            Property(x => x.peerToPeerCallCount);
            Property(x => x.groupCallCount);
            Property(x => x.channelMeetingCount);
            Property(x => x.calendarMeetingCount);
            Property(x => x.totalPartcipantionCount);
            Property(x => x.peerToPeerSourceUserCallInitiated);
            Property(x => x.peerToPeerTargetUserCallInitiated);
            Property(x => x.groupCallSourceUserCallInitiated);
            Property(x => x.groupCallTargetUserCallInitiated);
            Property(x => x.channelMeetingSourceUserCallInitiated);
            Property(x => x.channelMeetingTargetUserCallInitiated);
            Property(x => x.calendarMeetingSourceUserCallInitiated);
            Property(x => x.calendarMeetingTargetUserCallInitiated);
            Property(x => x.peerToPeerAudioSec);
            Property(x => x.peerToPeerVideoSec);
            Property(x => x.peerToPeerVbssSec);
            Property(x => x.peerToPeerScreenSharingSec);
            Property(x => x.peerToPeerDataSec);

            Property(x => x.peerToPeerTotalSec);
            Property(x => x.TotalMeetingCount);
        }

        /// <summary>
        /// Returns true without touching the database when the tracker reports no pending task.
        /// Otherwise it returns the outcome of the index step.
        /// </summary>
        public static bool createIndex()
        {
            bool result = true;
            // The tracker's name identifies this batch, so its pending state is separate from
            // other index batches.
            BatchExecutionTracker tracker = new BatchExecutionTracker("DBIndex_CallDataInteraction");
            if (!tracker.HasAnyPendingTask()) return result;
            // The &= means a failed Execute makes the method return false. Done is still called on
            // the next line either way. The index is named tableName + "_date" and orders the date
            // column descending.
            result &= tracker.Execute(tableName + "_date", () => DBService.CreateIndex(tableName, new List<string> { StringUtil.CamelCaseToUnderscroreCase("date") + " desc" }, tableName + "_date"));
            tracker.Done();
            return result;
        }
    }
}
