namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement
{
    /// <summary>
    /// The run states of TaskInfo.runStatus as the plain numbers that the field holds, so they compare
    /// with it directly. The numbers are those of TaskStatus; the upper-case names are the same states
    /// under the names some callers use.
    /// </summary>
    public static class TaskRunStatus
    {
        public const int Idle = (int)TaskStatus.Idle;
        public const int Queued = (int)TaskStatus.Queued;
        public const int Running = (int)TaskStatus.Running;
        public const int Paused = (int)TaskStatus.Paused;
        public const int Aborted = (int)TaskStatus.Interrupted;
        /// <summary>
        /// A task handed to the background runner.
        /// </summary>
        public const int BackgroundQueued = (int)TaskStatus.Background;
        /// <summary>
        /// A task being brought back to run after a pause; it counts as running.
        /// </summary>
        public const int Resume = (int)TaskStatus.Preparation;

        public const int STARTED = Running;
        public const int RUNNING = Running;
        public const int COMPLETED = (int)TaskStatus.Completed;
    }
}
