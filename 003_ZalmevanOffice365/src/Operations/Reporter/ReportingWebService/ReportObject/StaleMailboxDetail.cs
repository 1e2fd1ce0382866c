/*
 * Describes one stale mailbox for a tenant on a date: its user name, WindowsLiveID, last login and
 * days inactive. Unlike the other report objects here, identity also includes WindowsLiveID, so
 * one tenant and day can hold a row for each account.
 */
using Zalmevan.Common.Utils;
using System;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class StaleMailboxDetail : BaseReportObject
    {
        public virtual DateTime Date
        {
            get;
            set;
        }
        public virtual Int32 DaysInactive
        {
            get;
            set;
        }
        /// <summary>
        /// This is nullable, so a mailbox with no recorded login can still be represented.
        /// </summary>
        public virtual DateTime? LastLogin
        {
            get;
            set;
        }
        public virtual String UserName
        {
            get;
            set;
        }
        public virtual String WindowsLiveID
        {
            get;
            set;
        }

        public override bool Equals(object obj)
        {
            if (((StaleMailboxDetail)obj)?.TenantId == this.TenantId && ((StaleMailboxDetail)obj)?.Date == this.Date && ((StaleMailboxDetail)obj)?.WindowsLiveID == this.WindowsLiveID)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes "TenantId|Date|WindowsLiveID"; a null WindowsLiveID is joined as empty text.
            return (TenantId.ToString() + "|" + Date.ToString() + "|" + WindowsLiveID).GetHashCode();
        }
    }
}
