/*
 * Holds a tenant's PSTN conference dial-in and dial-out minutes for one day. Equals and
 * GetHashCode depend only on the inherited TenantId and Date, so a hashed set keeps one instance
 * per tenant and day.
 */
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class CsPSTNConferenceTime : BaseReportObject
    {
        public virtual long ID { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual Guid TenantGuid { get; set; }
        public virtual string TenantName { get; set; }
        public virtual long PSTNConferenceDialInMinutes { get; set; }
        public virtual long PSTNConferenceDialOutMinutes { get; set; }

        public override bool Equals(object obj)
        {
            CsPSTNConferenceTime temp = (CsPSTNConferenceTime)obj;
            if (temp?.TenantId == TenantId && temp.Date == Date)
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            // Both key values are rendered through ToString and joined with "|", so a single
            // string hash covers the pair.
            return String.Join("|", new List<object> { TenantId, Date }).GetHashCode();
        }
    }
}
