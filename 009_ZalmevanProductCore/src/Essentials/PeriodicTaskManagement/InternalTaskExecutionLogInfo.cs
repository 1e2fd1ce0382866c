/*
 * Holds the settings for one InternalTaskExecutionLog: whether it is shown to clients, its share
 * of the task's percentage and how many sub logs to expect.
 */
namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement
{
    public class InternalTaskExecutionLogInfo
    {
        /// <summary>
        /// Example: a quota of 100 over 4 sub logs gives 25.0 per sub log; with 0 sub logs the
        /// result is 0.
        /// </summary>
        public double SingleExecutionLogPercentage => SubExecutionLogCount > 0 ? (double) TaskPercentageQuota / SubExecutionLogCount : 0;

        public bool ShowExecutionProgressToClient { get; set; } = true;
        public bool ShowStatusMessageToClient { get; set; } = true;
        public int TaskPercentageQuota { get; set; } = 100;
        public int SubExecutionLogCount { get; set; } = 0;

        public InternalTaskExecutionLogInfo() {
        }

        public InternalTaskExecutionLogInfo(int taskPercentageQuota, int subExecutionLogCount = 0)
        {
            TaskPercentageQuota = taskPercentageQuota;
            SubExecutionLogCount = subExecutionLogCount;
        }

        /// <summary>
        /// Here the status-message flag defaults to false, while the property default is true.
        /// </summary>
        public InternalTaskExecutionLogInfo(bool showExecutionProgressToClient, bool showStatusMessageToClient = false)
        {
            ShowExecutionProgressToClient = showExecutionProgressToClient;
            ShowStatusMessageToClient = showStatusMessageToClient;
        }
    }
}
