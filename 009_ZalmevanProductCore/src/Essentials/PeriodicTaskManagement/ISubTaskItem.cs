using Zalmevan.ProductCore.Essentials.Mgmt.Enum;

namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement
{
    /// <summary>
    /// Status and message for one sub task.
    /// </summary>
    public interface ISubTaskItem
    {
        SubTaskStatus status { get; set; }

        string message { get; set; }
    }
}
