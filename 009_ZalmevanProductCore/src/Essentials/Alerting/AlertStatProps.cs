/*
 * Holds an alert count compared with a previous count, plus a per-severity breakdown of the same
 * shape in severityDict, keyed by an integer severity.
 */
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Alerting
{
    public class AlertStatProps
    {
        public long count { get; set; }
        public long prevCount { get; set; }
        public long percentage { get; set; }
        public bool isIncrement { get; set; }
        public long difference { get; set; }
        /// <summary>
        /// Starts empty rather than null, so new instances can add entries right away.
        /// </summary>
        public Dictionary<int, AlertStatProps> severityDict { get; set; } = new Dictionary<int, AlertStatProps>();

        public AlertStatProps() { }
        /// <summary>
        /// Leaves difference at zero and severityDict empty; only the other four fields are set.
        /// </summary>
        public AlertStatProps(long count, long prevCount, long percentage, bool IsInrement)
        {
            this.count = count;
            this.prevCount = prevCount;
            this.percentage = percentage;
            isIncrement = IsInrement;
        }
    }
}
