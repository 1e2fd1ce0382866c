/*
 * Holds one tenant's audit state as a plain property bag. ADAdvancedReportingInfo.Initialize gives
 * each tenant a fresh default instance.
 */
using System;

namespace Zalmevan.ActiveDirectory.Helpers
{
    public class ADAuditStatusInfo
    {
        /// <summary>
        /// Static, so a single value is shared by every instance; it starts false.
        /// </summary>
        public static bool hasAnyTenantWithoutAuditEnable = false;
        
        public virtual int tenantId { get; set; }
        public virtual bool isEnabled { get; set; }
        public virtual DateTime optInTime { get; set; }
        public virtual DateTime setupTime { get; set; }
        public virtual string status { get; set; }
        public virtual int totalEvents { get; set; }
        public virtual int totalSync { get; set; }
        public virtual bool isAuditUserStatsReady { get; set; }
        public virtual bool hasError { get; set; }
    }
}
