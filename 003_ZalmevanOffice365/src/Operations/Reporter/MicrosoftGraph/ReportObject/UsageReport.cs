/*
 * Base class for usage report rows: each carries a tenantId tagged as SubPartitionId, a refresh
 * date and an optional report date, plus empty PreTransform and Transform hooks that subclasses
 * override.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using System;
using System.Text.Json;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class UsageReport
    {
        public static string tablePrefix = "o365_ur_";

        [SubPartitionId]
        public virtual int tenantId { get; set; }
        public virtual DateTime reportRefreshDate { get; set; }
        public virtual DateTime? reportDate { get; set; }
        public virtual void Transform() { }
        public virtual void PreTransform() { }
    }
}
