/*
 * Bundles a saved filter's details with its column view settings so both travel together as one
 * object.
 */
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;

namespace Zalmevan.ProductCore.Essentials.Reporting
{
    public class UnifiedReportView
    {
        public ReportFilterInfo reportsFilter { get; set; }
        public ViewsColumnsInfo viewsColumnInfo{ get; set; }
    }
}
