using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    /// <summary>
    /// Client operating system usage count row for a tenant on a given date.
    /// </summary>
    public class ScorecardClientOS : BaseReportObject
    {
        public virtual DateTime Date { get; set; }
        public virtual Guid TenantGuid { get; set; }
        public virtual string Name { get; set; }
        public virtual int UserCount { get; set; }
        public virtual string Category { get; set; }
        public virtual int DisplayOrder { get; set; }

        /// <summary>
        /// Equality rests on TenantId, Date and Name, the composed key. UserCount is ignored, and a
        /// non-matching type throws on the cast.
        /// </summary>
        public override bool Equals(Object obj)
        {
            ScorecardClientOS row = (ScorecardClientOS)obj;

            if (row?.TenantId == this.TenantId && row?.Date == this.Date && row?.Name == this.Name)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Hash comes from the same "TenantId|Date|Name" string used for equality.
        /// </summary>
        public override int GetHashCode()
        {
            var type = new List<Object> { this.TenantId, this.Date, this.Name };
            return string.Join("|", type).GetHashCode();
        }
    }
}
