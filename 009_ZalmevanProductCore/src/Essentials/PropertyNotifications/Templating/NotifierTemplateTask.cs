/*
 * Implements IPeriodicTask with fixed answers: every task and user pass the access check, the next
 * run time is always the current UTC time, CanStart always succeeds, and Start does nothing.
 */
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;


internal class NotifierTemplateTask : IPeriodicTask
{
    public Func<int, long, bool> RegisterAccessChecker()
    {
        return (taskId, userId) => true;
    }

    public Func<int, DateTime> RegisterNextScheduleTimeGetter()
    {
        return taskId => DateTime.UtcNow;
    }

    public TaskResult CanStart(int taskId, Dictionary<string, Object> taskData)
    {
        return TaskResult.Success;
    }

    public void Start(int taskId, Dictionary<string, Object> taskData)
    {
    }
}
