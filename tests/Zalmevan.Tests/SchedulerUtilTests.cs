using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Quartz;
using Xunit;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;

namespace Zalmevan.Tests
{
    public class SchedulerUtilTests
    {
        public class RecordingJob : IJob
        {
            public static readonly TaskCompletionSource<string> Ran = new(TaskCreationOptions.RunContinuationsAsynchronously);

            public Task Execute(IJobExecutionContext context)
            {
                Ran.TrySetResult(context.MergedJobDataMap.GetString("id"));
                return Task.CompletedTask;
            }
        }

        public class IdleJob : IJob
        {
            public Task Execute(IJobExecutionContext context) => Task.CompletedTask;
        }

        [Fact]
        public async Task ScheduledJobWaitsForStandbyStartThenRunsOnQuartz()
        {
            var trigger = SchedulerUtil.PrepareTrigger("run-now_trigger", "run-now", PeriodType.None);
            var scheduler = SchedulerUtil.ScheduleJob<RecordingJob>("run-now", "run-now", new Dictionary<string, object> { { "id", "job-data" } }, trigger);

            Assert.True(scheduler.InStandbyMode || !scheduler.IsStarted);
            await Task.Delay(300);
            Assert.False(RecordingJob.Ran.Task.IsCompleted);

            SchedulerUtil.StartStandbySchedulers();

            var finished = await Task.WhenAny(RecordingJob.Ran.Task, Task.Delay(TimeSpan.FromSeconds(15)));
            Assert.Same(RecordingJob.Ran.Task, finished);
            Assert.Equal("job-data", await RecordingJob.Ran.Task);
        }

        [Fact]
        public void DailyTriggerFiresAtItsHourUntilUnscheduled()
        {
            var trigger = SchedulerUtil.PrepareTrigger("daily_trigger", "daily", PeriodType.Daily, 2, 30, -1, -1, 24, 0);
            var scheduler = SchedulerUtil.ScheduleJob<IdleJob>("daily", "daily", null, trigger);

            var next = QuartzUtil.GetNextFireTime(scheduler, "daily", "daily").ToLocalTime();
            Assert.Equal(new TimeSpan(2, 30, 0), next.TimeOfDay);
            Assert.InRange(next - DateTime.Now, TimeSpan.Zero, TimeSpan.FromDays(1));

            SchedulerUtil.UnScheduleJob("daily_trigger", "daily");
            Assert.Equal(DateTime.MinValue, QuartzUtil.GetNextFireTime(scheduler, "daily", "daily"));
        }

        // As PgsqlMaintenanceJob schedules the VACUUM (monthly, no date) and ScheduleReportOrganizer a weekly report:
        // one bit per weekday (Wednesday 03:30).
        [Theory]
        [InlineData(PeriodType.Monthly)]
        [InlineData(PeriodType.Weekly)]
        public void MonthlyAndWeeklyTriggersWithAWeekdayBitFireOnThatWeekdayEveryWeek(PeriodType type)
        {
            var trigger = SchedulerUtil.PrepareTrigger("vacuum_trigger", null, type, 3, 30, -1, 1 << (int)DayOfWeek.Wednesday, 24, 0, null, null);

            var first = trigger.GetFireTimeAfter(DateTimeOffset.Now).Value.ToLocalTime().DateTime;
            var second = trigger.GetFireTimeAfter(first).Value.ToLocalTime().DateTime;
            Assert.Equal(DayOfWeek.Wednesday, first.DayOfWeek);
            Assert.Equal(new TimeSpan(3, 30, 0), first.TimeOfDay);
            Assert.Equal(first.AddDays(7), second);
        }
    }
}
