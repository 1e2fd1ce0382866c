/*
 * Holds data for a small graph: a date period, named dates, and a list of dated totals.
 */
using Zalmevan.Common.Constants;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Alerting
{
    public class MiniGraph
    {
        public DatePeriod datePeriod { get; set; }
        public Dictionary<string, DateTime> dateValue { get; set; }
        /// <summary>
        /// Starts as an empty list, so points can be added without a null check.
        /// </summary>
        public List<MiniGraphData> data { get; set; } = new List<MiniGraphData>();
    }
    public class MiniGraphData
    {
        public DateTime date { get; set; }
        public int total { get; set; }
    }
}
