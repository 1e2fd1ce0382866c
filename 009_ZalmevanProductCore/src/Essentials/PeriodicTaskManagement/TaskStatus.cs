namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement
{
    public enum TaskStatus
    {
        /// <summary>
        /// Unknown is zero; the states after Idle count up from 1, so Queued is 2 through
        /// Interrupted at 5.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Idle is the default state after task is registered
        /// </summary>
        Idle = 1,
        /// <summary>
        /// Queued is the state when user explicitly starts task manually, and waiting to be scheduled.
        /// </summary>
        Queued,
        /// <summary>
        /// Running is the state when task is being executed (run)
        /// </summary>
        Running,
        /// <summary>
        /// Paused is the state when user explicitly requested (paused)
        /// </summary>
        Paused,
        /// <summary>
        /// Interrupted is when the scheduler encounters an unhandled error
        /// </summary>
        Interrupted,

        /// <summary>
        /// Values from 6 on are fixed explicitly and follow Interrupted at 5.
        /// </summary>
        Background = 6,
        Preparation=7,
        Completed =8,
        PreparingToPause=9,
        Error = 10,
        PauseTriggered = 11,
        Stopped = 12,
        Cancelled = 13,
    }
}
