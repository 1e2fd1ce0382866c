/*
 * A periodic task that is inert: CanStart always returns false with code -99 and null data, the
 * access checker approves every id, the schedule getter returns DateTime.MaxValue, and Start does
 * nothing.
 */
using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;

namespace Zalmevan.ProductCore.Entity.Tracking
{
    public class EntityTrackingJob : IPeriodicTask
    {
        public TaskResult CanStart(int taskId, Dictionary<string, object> taskData) =>
            new TaskResult(false, -99, null);

        public Func<int, long, bool> RegisterAccessChecker() => (taskId, id) => true;

        public Func<int, DateTime> RegisterNextScheduleTimeGetter() =>
            (taskId) => DateTime.MaxValue;

        public void Start(int taskId, Dictionary<string, object> taskData)
        {
        }
    }
}
