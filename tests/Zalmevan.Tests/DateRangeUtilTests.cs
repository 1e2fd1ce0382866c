using System;
using Xunit;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;

namespace Zalmevan.Tests
{
    [CollectionDefinition("Local time zone", DisableParallelization = true)]
    public class LocalTimeZoneCollection { }

    /// <summary>
    /// Runs alone, as it sets the process's local time zone for the time of a test.
    /// </summary>
    [Collection("Local time zone")]
    public class DateRangeUtilTests
    {
        // Out of UTC mode the ranges are those of the local calendar: a UTC moment that is already the next day at
        // +05:30 gives that day, from its local midnight.
        [Fact]
        public void LocalRangesStartAtLocalMidnight()
        {
            var zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Kolkata");
            TimeZoneInfo.ClearCachedData();
            try
            {
                var ranges = DateRangeUtil.Compute(new DateTime(2024, 5, 10, 22, 0, 0, DateTimeKind.Utc), default, false);

                Assert.Equal(new DateTime(2024, 5, 11), ranges.today);
                Assert.Equal(new DateTime(2024, 5, 11), ranges.duration[DatePeriod.Today][0]);
                Assert.Equal(TimeSpan.Zero, ranges.duration[DatePeriod.ThisWeek][0].TimeOfDay);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
