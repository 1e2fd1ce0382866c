/*
 * Holds per-user, per-day activity counts by client platform within a tenant. Equals, GetHashCode
 * and the composite key in CsClientDeviceDetailMap all use the same triple: the inherited
 * TenantId, Date and UserName.
 */
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class CsClientDeviceDetail : BaseReportObject
    {
        public virtual long ID { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual Guid TenantGuid { get; set; }
        public virtual string TenantName { get; set; }
        public virtual string UserName { get; set; }

        public virtual long WindowsActivities { get; set; }
        public virtual long WindowsPhoneActivities { get; set; }
        public virtual long AndroidActivities { get; set; }
        public virtual long iPhoneActivities { get; set; }
        public virtual long iPadActivities { get; set; }

        public override bool Equals(object obj)
        {
            CsClientDeviceDetail temp = (CsClientDeviceDetail)obj;
            // UserName is compared with string ==, which is ordinal and case-sensitive, so names
            // that differ only in case count as distinct here.
            if (temp?.TenantId == TenantId && temp.Date == Date && temp.UserName == UserName)
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            // A null UserName joins as an empty string, so null and empty names share a hash while
            // Equals still tells them apart.
            return String.Join("|", new List<object> { TenantId, Date, UserName }).GetHashCode();
        }
    }
}
