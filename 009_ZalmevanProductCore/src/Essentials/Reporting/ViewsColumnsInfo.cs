/*
 * Holds a column configuration as a list of name-to-value maps, tagged by config type and id, with
 * filter and scheduled report ids defaulting to zero.
 */
using System;
using System.Collections.Generic;

using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.ProductCore.Essentials.Reporting
{
    public class ViewsColumnsInfo
    {

        public int filterId = 0;
        public int scheduledReportId = 0;

        public int configType;
        public int configTypeId;
        public List<Dictionary<String, Object>> columnConfig;
    }
}
