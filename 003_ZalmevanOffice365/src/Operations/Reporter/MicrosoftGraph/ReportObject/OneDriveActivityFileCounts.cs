/*
 * Keeps four file activity counts for one tenant: viewed or edited, synced, shared internally and
 * shared externally. Equality and hashing work on tenantId and reportRefreshDate. Transform fills
 * missing counts with zero.
 */
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using FluentMigrator;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
	/// <summary>
	/// Personal cloud-drive file activity counts; mapped by OneDriveActivityFileCountsMap in ODMUsageReports.cs.
	/// </summary>
	public class OneDriveActivityFileCounts : UsageReport
    {
        public virtual int? viewedOrEdited { get; set; }
        public virtual int? synced { get; set; }
        public virtual int? sharedInternally { get; set; }
        public virtual int? sharedExternally { get; set; }

        public virtual string reportPeriod { get; set; }


        public override bool Equals(object obj)
        {
            try
            {
                var other = (OneDriveActivityFileCounts)obj;
                if (other?.tenantId == tenantId && other?.reportRefreshDate == reportRefreshDate)
                    return true;
            }
            catch (Exception) { }
            return false;
        }
        public override int GetHashCode()
        {
            // Builds a string from the same two fields that Equals compares, so objects that
            // Equals accepts share a hash.
            return string.Join("|", new List<object>() { tenantId, reportRefreshDate }).GetHashCode();
        }

        public override void Transform()
        {
            // Each null count becomes 0 and present counts are kept; for example, a null synced
            // becomes 0, while a sharedExternally of 3 stays 3.
            this.viewedOrEdited = this.viewedOrEdited ?? 0;
            this.synced = this.synced ?? 0;
            this.sharedInternally = this.sharedInternally ?? 0;
            this.sharedExternally = this.sharedExternally ?? 0;
        }
    }
   
}
