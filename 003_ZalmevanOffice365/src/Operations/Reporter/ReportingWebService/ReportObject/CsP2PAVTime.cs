/*
 * Holds a tenant's peer-to-peer audio and video minutes for one day. Two instances are treated as
 * the same row when the inherited TenantId and Date match.
 */
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class CsP2PAVTime : BaseReportObject
    {
        public virtual DateTime Date { get; set; }
        public virtual long ID { get; set; }
        public virtual Guid TenantGuid { get; set; }
        public virtual string TenantName { get; set; }
        public virtual long TotalAudioMinutes { get; set; }
        public virtual long TotalVideoMinutes { get; set; }

        public override bool Equals(object obj)
        {
            CsP2PAVTime temp = (CsP2PAVTime)obj;
            if (temp?.TenantId == TenantId && temp.Date == Date)
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            // A new string is hashed on every call, so TenantId and Date must not change while the
            // instance sits in a hashed set or an NHibernate session.
            return String.Join("|", new List<object> { TenantId, Date }).GetHashCode();
        }
    }
}
