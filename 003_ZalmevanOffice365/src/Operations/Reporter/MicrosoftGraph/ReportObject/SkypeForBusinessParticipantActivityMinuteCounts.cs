/*
 * Holds one tenant's participant audio/video minute count from a usage report. Equality and the
 * hash both use tenant and refresh date. Transform turns a null count into zero.
 */
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class SkypeForBusinessParticipantActivityMinuteCounts : UsageReport
    {
        public virtual int? audiovideo { get; set; }
        public virtual string reportPeriod { get; set; }

        public override bool Equals(object obj)
        {
            try
            {
                // A cast failure is caught and logged, and the method returns false.
                var item = (SkypeForBusinessParticipantActivityMinuteCounts)obj;
                if (item?.tenantId == tenantId && item.reportRefreshDate == reportRefreshDate)
                    return true;
            }
            catch (Exception ex)
            {
                Log.Dev("Exception while Equal comparison");
            }
            return false;
        }
        public override int GetHashCode()
        {
            List<object> fieldValuesList = new List<object>() { tenantId, reportRefreshDate };
            return string.Join("|", fieldValuesList).GetHashCode();
        }

        public override void Transform()
        {
            // A missing count is stored as 0 rather than null.
            audiovideo = audiovideo ?? 0;
        }
    }
}
