/*
 * Holds one tenant's per-day counts of users by client platform. Two instances are equal when
 * their inherited TenantId and Date match, whatever their TenantGuid, TenantName or counts, which
 * mirrors the composite key in CsClientDeviceMap.
 */
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class CsClientDevice : BaseReportObject
    {
        public virtual long ID { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual Guid TenantGuid { get; set; }
        public virtual string TenantName { get; set; }
        public virtual long WindowsUsers { get; set; }
        public virtual long WindowsPhoneUsers { get; set; }
        public virtual long AndroidUsers { get; set; }
        public virtual long iPhoneUsers { get; set; }
        public virtual long iPadUsers { get; set; }

        public override bool Equals(object obj)
        {
            CsClientDevice temp = (CsClientDevice)obj;
            if (temp?.TenantId == TenantId && temp.Date == Date)
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            // If TenantId is 7, the hashed string is "7|" followed by Date formatted in the
            // current culture, so instances that are equal under Equals hash alike.
            return String.Join("|", new List<object> { TenantId, Date }).GetHashCode();
        }
    }
}
