using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement
{
    /// <summary>
    /// Periodic task management covers below criterias:
    ///  To provide, the structure and signature, for the new task creation,
    ///  To provide the periodic task execution logs generation,
    ///  To provide the foundation of the task progress notification,
    ///  To provide the stat crunch/export actions, both per request or periodic basis,
    ///  To provide the integration of dependent task execution such as,
    ///  Export after crunch, task chaining
    /// </summary>
    public interface IPeriodicTask
    {
        /// <summary>
        /// Register the callback to check the user is allowed to view the task.
        /// </summary>
        Func<int, long, bool> RegisterAccessChecker();

        /// <summary>
        /// Register to get the next execution time for the task, which is useful for grid sorting
        /// </summary>
        Func<int, DateTime> RegisterNextScheduleTimeGetter();

        /// <summary>
        /// Should implement below in intended logic.
        ///  Concurrency management
        ///  If task is already running, it will return EnumTaskCanStartResult.AlreadyRunning, 
        ///  If any dependent tasks are running, return EnumTaskCanStartResult.DependentTaskIsRunning
        /// </summary>
        TaskResult CanStart(int taskId, Dictionary<string, dynamic> taskData);

        /// <summary>
        /// Should implement per task, CreateRun, Initiate cancellation event
        /// </summary>
        void Start(int taskId, Dictionary<string, dynamic> taskData);
    }
}
