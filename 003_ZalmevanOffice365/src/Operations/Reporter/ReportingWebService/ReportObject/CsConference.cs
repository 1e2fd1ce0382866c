/*
 * Holds a tenant's conference counts for one day, split by kind alongside TotalConferences.
 * Identity rests only on the inherited TenantId and Date, so the counts and ID can change without
 * altering an instance's key.
 */
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class CsConference : BaseReportObject
    {
        public virtual long ApplicationSharingConferences { get; set; }
        public virtual long AVConferences { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual long ID { get; set; }
        public virtual long IMConferences { get; set; }
        public virtual long TelephonyConferences { get; set; }
        public virtual string TenantName { get; set; }
        public virtual long TotalConferences { get; set; }
        public virtual long WebConferences { get; set; }
        public virtual long PSTNConferences { get; set; }

        public override bool Equals(object obj)
        {
            CsConference temp = (CsConference)obj;
            // DateTime == compares ticks and ignores Kind, so local and UTC values with equal
            // ticks match.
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
