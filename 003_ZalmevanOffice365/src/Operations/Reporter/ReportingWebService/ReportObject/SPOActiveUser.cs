/*
 * Holds one active-user row for a tenant on a date, with unique, total and license counts; Equals
 * and GetHashCode use only TenantId and Date, the same pair SPOActiveUserMap makes the composite
 * key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Caching;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class SPOActiveUser : BaseReportObject
    {
        public virtual long ID { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual Guid TenantGuid { get; set; }
        public virtual string TenantName { get; set; }
        public virtual long UniqueUsers { get; set; }
        public virtual long LicensesAssigned { get; set; }
        public virtual long LicensesAcquired { get; set; }
        public virtual long TotalUsers { get; set; }

        public override bool Equals(object obj)
        {
            SPOActiveUser sol = (SPOActiveUser)obj;
            if (sol?.TenantId == TenantId && sol.Date == Date)
                return true;
            return false;
        }
        /// <summary>
        /// Hashes the text "TenantId|Date", so any two objects that Equals treats as the same
        /// tenant and date get the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            return String.Join("|", new List<object>() { this.TenantId, this.Date }).GetHashCode();
        }
    }
}
