/*
 * Holds an optional start and end time, treats two instances as equal when both times match, and
 * tests whether this interval lies inside another.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.MicrosoftTeam.Call
{
    public class DurationTime
    {
        public DateTime? startTime;
        public DateTime? endTime;

        public DurationTime(DateTime? start,DateTime? end)
        {
            startTime = start;
            endTime = end;
        }
        public override bool Equals(object obj)
        {
            DurationTime duration = obj as DurationTime;
            if (duration == null)
                return false;
            // Lifted nullable comparison: two null starts, or two null ends, count as equal.
            if (duration.startTime == startTime &&
                duration.endTime == endTime)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            // string.Join writes a null time as an empty string, so equal instances produce equal
            // keys.
            string keyValue = string.Join("|", new List<object> { startTime, endTime });
            return keyValue.GetHashCode();
        }

        internal bool IsSubsetOf(DurationTime duration1)
        {
            // If either compared time is null, the lifted <= or >= yields false, so the method
            // returns false.
            if (duration1.startTime <= startTime &&
                duration1.endTime >= endTime)
                return true;

            return false;
        }
    }
}
