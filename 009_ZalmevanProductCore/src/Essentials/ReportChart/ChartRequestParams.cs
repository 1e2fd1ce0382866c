using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.ProductCore.Essentials.ReportChart
{
    // This class contains the request params of the chart request received from end users
    public class ChartRequestParams
    {
        // This defines the report details, as how the chart query will be built and rendered as chart
        public ReportDetails reportDetails { get; set; }

        // This is a custom rule defined by admins to prepare the chart model
        public CustomChartRule customChart { get; set; }

        // This is a rule that will be applied as a global condition in the report
        /// here it will be referred as chartPreparationDateRange time range
        // it is used in following ways in chart
        // 1. Parse the rule and limit the report preparation date to show the chart until the given date
        // 2. In the auto complete data of birds eye cards to show the statistics
        public ReportRule chartPreparationDateRange { get; set; }

        // This is one rule that will be passed as a report filter for the chart processing only
        public List<ReportRule> dataConditionRules { get; set; }
    }
}
