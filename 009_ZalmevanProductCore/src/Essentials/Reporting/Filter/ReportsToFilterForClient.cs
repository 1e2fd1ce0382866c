/*
 * Carries a report id, an object class and its filters to the client. Both constructors start with
 * an empty filter list, so callers can add to it without a null check.
 */
namespace Zalmevan.ProductCore.Essentials.Reporting.Filter;

using System.Collections.Generic;

public class ReportsToFilterForClient
{
    //Variables
    public int reportId { get; set; }
    public string objectClass { get; set; }
    public List<ReportsFilter> reportFilters { get; set; }

    //end

    //constructor
    public ReportsToFilterForClient()
    {
        // Defaults are 0 and an empty string.
        this.reportId = 0;
        this.objectClass = "";
        this.reportFilters = new List<ReportsFilter>();
    }

    public ReportsToFilterForClient(int reportId, string objectClass)
    {
        this.reportId = reportId;
        this.objectClass = objectClass;
        this.reportFilters = new List<ReportsFilter>();
    }
}
