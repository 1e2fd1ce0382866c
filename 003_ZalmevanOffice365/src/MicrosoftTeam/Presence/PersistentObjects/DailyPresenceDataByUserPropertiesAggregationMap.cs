/*
 * Sets up an incremental daily aggregation that turns UserPresenceUserInfoView rows into
 * DailyPresenceDataByUserProperties records. Rows are scoped by tenant and property type, then
 * grouped by a property value and date. Presence counters are summed, and a raw SQL projection
 * counts rows flagged by an activity-type bit. The grouping value comes from the constructor
 * argument, so the same map can group by whichever view column the caller passes.
 */
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByCode;
using NHibernate.Type;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects
{
    public class DailyPresenceDataByUserPropertiesAggregationMap : ProjectionMapping<UserPresenceUserInfoView, DailyPresenceDataByUserProperties>
    {
        public DailyPresenceDataByUserPropertiesAggregationMap(Expression<Func<UserPresenceUserInfoView, object>> propertyValueExpression)
        {
            Map(() =>
            {
                RunTime(ProductCore.Essentials.PeriodicAggregator.PeriodicDataCruncherRunTime.Incremental);

                PeriodTypes(Common.Constants.PeriodType.Daily);

                Period(f => f.period);

                // Each mapping lists the target selector first and the view selector second.
                Scope(f => f.TenantId, d => d.TenantId);
                Scope(f => f.userPropertyType);

                // The view side of the grouping key is the expression handed to the constructor.
                GroupBy(f => f.propertyValue, propertyValueExpression);
                Date(f => f.Date, f => f.Date);

                // Each target counter sums its paired numbered view column, so swapping pairs
                // silently swaps counts between statuses.
                Sum(f => f.isAvailable, f => f.dummy1);
                Sum(f => f.isAway, f => f.dummy2);
                Sum(f => f.isBeRightBack, f => f.dummy3);
                Sum(f => f.isBusy, f => f.dummy4);
                Sum(f => f.isDoNotDisturb, f => f.dummy5);
                Sum(f => f.isInACall, f => f.dummy6);
                Sum(f => f.isInAConferenceCall, f => f.dummy7);
                Sum(f => f.isInActive, f => f.dummy8);
                Sum(f => f.isInAMeeting, f => f.dummy9);
                Sum(f => f.isOffline, f => f.dummy10);
                Sum(f => f.isOffWork, f => f.dummy11);
                Sum(f => f.isOutOfOffice, f => f.dummy12);
                Sum(f => f.isPerecenceUnknown, f => f.dummy13);
                Sum(f => f.isPresenting, f => f.dummy14);
                Sum(f => f.isUrgentInterruptionsOnly, f => f.dummy15);
                Sum(f => f.isAvailableIdle, f => f.dummy16);
                Sum(f => f.isBusyIdle, f => f.dummy17);

                // Counts rows whose ActivityType column has every bit of the constant set, since x
                // = (x | m) holds only then. With m = 4, x = 6 gives 6|4 = 6 and counts, while x =
                // 2 gives 6 and does not.
                string firstAvailQuery = StringUtil.Format("sum(case when {0} = ({0} | {1}) then 1 else 0 end) as _first_avail", StringUtil.CamelCaseToUnderscroreCase("ActivityType"), 262144);
                // The alias _first_avail must match the query text, and it is read back as Int64
                // into firstAvailableCount.
                SQLProjectionP(firstAvailQuery, new List<string> { "_first_avail" }.ToArray(), new List<IType> { NHibernate.NHibernateUtil.Int64 }.ToArray<IType>(), f => f.firstAvailableCount, false, true);
            });

        }
    }
}
