/*
 * Declares how CallDataInteraction rows are rolled up into daily and monthly periods, scoped by
 * tenant and dated by the row's date. Rows are grouped on the source and target tenant strings,
 * domains and user object ids, and every counter and seconds column is summed.
 */
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByCode;

namespace Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject
{
    public class CallDataInteractionAggregationMap : ProjectionMapping<CallDataInteraction>
    {
        public CallDataInteractionAggregationMap()
        {
            Map(() =>
            {
                PeriodTypes(PeriodType.Daily, PeriodType.Monthly);
                Period(x => x.period);
                Scope(x => x.tenantId);
                Date(x => x.date);
                // The two object ids match the entity's composed id keys. The tenant id strings
                // and domain names are listed as group keys so that they stay attached to each
                // rolled-up row rather than being summed.
                GroupBy(x => x.sourceUserTenantidString);
                GroupBy(x => x.sourceUserTenantDomainName);
                GroupBy(x => x.targetUserTenantidString);
                GroupBy(x => x.targetUserTenantDomainName);
                GroupBy(x => x.sourceUserObjectId);
                GroupBy(x => x.targetUserObjectId);
                // Each counter column here is also mapped in CallDataInteractionMap. A new numeric
                // column added to the entity has to be listed here as well, or it is not part of
                // this aggregation.
                Sum(x => x.peerToPeerCallCount);
                Sum(x => x.groupCallCount);
                Sum(x => x.channelMeetingCount);
                Sum(x => x.calendarMeetingCount);
                Sum(x => x.totalPartcipantionCount);
                Sum(x => x.TotalMeetingCount);
                Sum(x => x.peerToPeerSourceUserCallInitiated);
                Sum(x => x.peerToPeerTargetUserCallInitiated);
                Sum(x => x.groupCallSourceUserCallInitiated);
                Sum(x => x.groupCallTargetUserCallInitiated);
                Sum(x => x.channelMeetingSourceUserCallInitiated);
                Sum(x => x.channelMeetingTargetUserCallInitiated);
                Sum(x => x.calendarMeetingSourceUserCallInitiated);
                Sum(x => x.calendarMeetingTargetUserCallInitiated);
                // The seconds columns are long, so a month of summed durations has far more
                // headroom than the int call counts above.
                Sum(x => x.peerToPeerAudioSec);
                Sum(x => x.peerToPeerVideoSec);
                Sum(x => x.peerToPeerVbssSec);
                Sum(x => x.peerToPeerScreenSharingSec);
                Sum(x => x.peerToPeerDataSec);
                Sum(x => x.peerToPeerTotalSec);
                
            });
        }
    }
}
