/*
 * Gathers what a report request returns: several column lists and a paged list, all typed as
 * object, saved and unsaved filter rules, sort options and report details.
 */
using System.Collections.Generic;

using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
namespace Zalmevan.ProductCore.Essentials.Reporting
{
    public class ReportsResult
    {

        public object selectedColumnList;
        /// <summary>
        /// These three column lists start as null and stay null unless set, so a consumer must
        /// check for null before using them.
        /// </summary>
        public object defaultSelectedColumnList = null;
        public object dynamicColumnList = null;
        public object mergedColumnList = null;
        public object pagedList;

        public ReportsToFilterForClient reportsToFiltersForClient;
        public List<ReportRule> filters;
        public List<ReportRule> unsavedFilters;

        public Dictionary<string, int> sortOptions;
        public ReportDetails reportDetails;
        public int reportId = 0;
        public string searchStr = "";

    }
}
