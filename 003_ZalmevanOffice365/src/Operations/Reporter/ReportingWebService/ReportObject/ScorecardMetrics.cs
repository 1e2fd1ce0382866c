/*
 * Holds a scorecard metric row for a tenant on a date: service, type, metric name, threshold and
 * measured value.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class ScorecardMetrics : BaseReportObject
    {
        public virtual DateTime Date { get; set; }
        public virtual Guid TenantGuid { get; set; }        
        public virtual string Service { get; set; }    
        public virtual string Type { get; set; }
        public virtual string MetricName { get; set; }
        public virtual double Threshold { get; set; }
        public virtual double MetricValue { get; set; }
      
        /// <summary>
        /// Identity is TenantId and Date only, the composite key in ScorecardMetricsMap, so two
        /// rows with different MetricName or Service on the same date compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            ScorecardMetrics assessment = (ScorecardMetrics)obj;
            if (assessment?.TenantId == TenantId && assessment.Date == this.Date)
                return true;
            return false;
        }
        /// <summary>
        /// Hashes the "TenantId|Date" text so equal objects share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            return String.Join("|", new List<object>() { this.TenantId, this.Date }).GetHashCode();
        }
    }
}
