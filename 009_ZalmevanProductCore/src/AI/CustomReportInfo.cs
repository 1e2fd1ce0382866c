/*
 * Holds a custom report's id, name, description and aggregation flag, together with the global
 * search settings attached to that report.
 */
using System;

namespace Zalmevan.ProductCore.AI
{
    public class CustomReportInfo
    {
        public virtual Guid Id { get; set; }
        public virtual int reportId { get; set; }
        public virtual string reportName { get; set; }
        public virtual string reportDescription { get; set; }
        public virtual bool IsAggregation { get; set; } = false;
        public virtual GlobalSearchConfig SearchConfig { set; get; }
    }
}
