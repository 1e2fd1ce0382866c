/*
 * Holds an event count and a list of times at which events were seen. The first and last seen
 * times are the list's first and last entries, not its minimum and maximum, so they depend on the
 * order in which times were added. Both return DateTime's default when the list is null or empty.
 */
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Alerting.PolicyExecution
{
    public class EventSummary
    {
        /// <summary>
        /// Set separately from eventSeenTimeList; nothing here keeps the two in step.
        /// </summary>
        public int count { get; set; } = 0;
        public DateTime firstEventSeenTime
        {
            get
            {
                if (eventSeenTimeList != null && eventSeenTimeList.Count > 0)
                {
                    return eventSeenTimeList[0];
                }

                return default;
            }
        }
        public DateTime lastEventSeenTime
        {
            get
            {
                if (eventSeenTimeList != null && eventSeenTimeList.Count > 0)
                {
                    return eventSeenTimeList[eventSeenTimeList.Count - 1];
                }

                return default;
            }
        }
        public List<DateTime> eventSeenTimeList { get; set; }

        public EventSummary()
        {
            eventSeenTimeList = new List<DateTime>();
        }

        public string Print()
        {
            return $"count:{count} firstEventSeenTime:{firstEventSeenTime} lastEventSeenTime:{lastEventSeenTime}";
        }
    }
}
