/*
 * Holds a tenant's Skype for Business user-count report row with three nullable counts and a
 * period string. Two rows are equal when tenantId and reportRefreshDate match, and GetHashCode
 * joins those two values with "|" so equal rows hash alike. Transform replaces each null count
 * with zero and leaves reportPeriod as it is.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;
using System;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    /// <summary>
    /// Same shape and rules as SkypeForBusinessActivityCounts. Its mapping class is in
    /// SkypeForBusinessActivityUserCounts.Mapping.cs.
    /// </summary>
    public class SkypeForBusinessActivityUserCounts : UsageReport
    {
        public virtual int? peerToPeer { get; set; }
        public virtual int? organized { get; set; }
        public virtual int? participated { get; set; }
        public virtual string reportPeriod { get; set; }

        /// <summary>
        /// An argument of another type makes the cast throw; the exception is logged and false is
        /// returned.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                SkypeForBusinessActivityUserCounts objToCompare = (SkypeForBusinessActivityUserCounts)obj;
                if (objToCompare?.tenantId == tenantId && objToCompare.reportRefreshDate == reportRefreshDate) return true;
            }
            catch (Exception)
            {
                Log.Dev("Exception while Equal comparison");
            }
            return false;
        }

        public override int GetHashCode()
        {
            return String.Join("|", new List<object> { tenantId, reportRefreshDate}).GetHashCode();
        }

        public override void Transform()
        {
            peerToPeer = peerToPeer ?? 0;
            organized = organized ?? 0;
            participated = participated ?? 0;
        }
    }
}
