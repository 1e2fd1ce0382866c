/*
 * Formats a duration in milliseconds below one second, seconds below one minute and minutes
 * otherwise, using the unrounded Total values, so 90 seconds prints "1.5 minutes".
 */
#nullable enable

namespace Zalmevan.Common.Extensions
{
    public static class TimeSpanExtensions
    {
        public static string FormatElapsedTime(this TimeSpan timeSpan)
        {
            if (timeSpan.TotalMilliseconds < 1000)
            {
                return $"{timeSpan.TotalMilliseconds} milliseconds";
            }
            else if (timeSpan.TotalSeconds < 60)
            {
                return $"{timeSpan.TotalSeconds} seconds";
            }
            else
            {
                return $"{timeSpan.TotalMinutes} minutes";
            }
        }
    }
}
