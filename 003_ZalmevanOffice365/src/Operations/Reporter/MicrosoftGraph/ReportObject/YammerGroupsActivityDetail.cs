/*
 * Holds one Yammer group's activity row, identified by tenant, refresh date and groupId rather
 * than by any name. Transform resolves the owner's id from the owner principal name and replaces
 * missing counts with zero.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Sync;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class YammerGroupsActivityDetail : UsageReport
    {
        public virtual string groupDisplayName { get; set; }
        public virtual bool isDeleted { get; set; }
        public virtual string ownerPrincipalName { get; set; }
        public virtual DateTime? lastActivityDate { get; set; }
        public virtual string groupType { get; set; }
        public virtual bool office365Connected { get; set; }
        public virtual int? memberCount { get; set; }
        public virtual int? postedCount { get; set; }
        public virtual int? readCount { get; set; }
        public virtual int? likedCount { get; set; }
        public virtual string reportPeriod { get; set; }

        public virtual Guid groupId { get; set; }
        public virtual Guid ownerId { get; set; }

        public override bool Equals(object obj)
        {
            try
            {
                YammerGroupsActivityDetail other = (YammerGroupsActivityDetail)obj;
                // A different type throws on the cast and is caught, returning false, and a null
                // obj also returns false.
                if (other?.tenantId == tenantId && other?.reportRefreshDate == reportRefreshDate && other?.groupId == groupId) return true;
            }
            catch (Exception) { }
            return false;
        }
        public override int GetHashCode()
        {
            List<object> hashKeys = new() { tenantId, reportRefreshDate, groupId };
            return string.Join("|", hashKeys).GetHashCode();
        }
        public override void Transform()
        {
            ownerId = UserIdCache.Get(tenantId, ownerPrincipalName);
            // The ??= operator leaves present values untouched and turns null into 0; for example,
            // a null memberCount becomes 0 while 12 stays 12, so later code sees numbers instead
            // of nulls. groupId is not set here.
            memberCount ??= 0;
            postedCount ??= 0;
            readCount ??= 0;
            likedCount ??= 0;
        }
    }
}
