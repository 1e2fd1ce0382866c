/*
 * Holds one row of conference minutes per tenant and day. Equality uses only the inherited
 * TenantId and Date, which is the pair CsAVConferenceTimeMap declares as the composite key.
 */
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class CsAVConferenceTime : BaseReportObject
    {
        public virtual long AVConferenceMinutes { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual long ID { get; set; }
        public virtual string TenantName { get; set; }

        public override bool Equals(object obj)
        {
            CsAVConferenceTime temp = (CsAVConferenceTime)obj;
            // A null argument makes temp?.TenantId null, so the test fails before temp.Date is
            // read whenever this instance's TenantId is not null.
            if (temp?.TenantId == TenantId && temp.Date == Date)
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            return String.Join("|", new List<object> { TenantId, Date }).GetHashCode();
        }
    }
}
