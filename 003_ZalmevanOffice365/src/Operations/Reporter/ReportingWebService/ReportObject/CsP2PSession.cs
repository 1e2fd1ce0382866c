/*
 * Holds a tenant's peer-to-peer session counts for one day, one count per session kind plus
 * TotalP2PSessions. Identity rests on the inherited TenantId and Date only.
 */
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class CsP2PSession : BaseReportObject
    {
        public virtual DateTime Date { get; set; }
        public virtual long ID { get; set; }
        public virtual long P2PApplicationSharingSessions { get; set; }
        public virtual long P2PAudioSessions { get; set; }
        public virtual long P2PFileTransferSessions { get; set; }
        public virtual long P2PIMSessions { get; set; }
        public virtual long P2PVideoSessions { get; set; }
        public virtual Guid TenantGuid { get; set; }
        public virtual string TenantName { get; set; }
        public virtual long TotalP2PSessions { get; set; }

        public override bool Equals(object obj)
        {
            // A non-null obj of another type makes this cast throw InvalidCastException instead of
            // returning false.
            CsP2PSession temp = (CsP2PSession)obj;
            if (temp?.TenantId == TenantId && temp.Date == Date)
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            // Date is formatted with the current culture, but equal DateTime values format alike
            // within one process, so equal objects still share a hash.
            return String.Join("|", new List<object> { TenantId, Date }).GetHashCode();
        }
    }
}
