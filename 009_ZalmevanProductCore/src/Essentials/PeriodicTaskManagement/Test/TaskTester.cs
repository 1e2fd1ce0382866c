/*
 * Manual check that TaskManager keeps one task type within its cap. It makes ten Run calls for ids
 * 0 to 9, waiting five seconds before ids 8 and 9.
 */
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.Test;

public class TaskTester
{
    public static void NoSimultaneousExecution()
    {
        Log.Info("Starting...");
        for (int i = 0; i < 10; i++)
        {
            if (i > 7)
                Thread.Sleep(TimeSpan.FromSeconds(5));
            TaskManager.Run<TestTaskJob>(i, 0);
        }
    }
}

/// <summary>
/// Test job that always grants access and can always start. Its run sleeps taskId % 2 seconds, so
/// odd ids hold a slot for one second and even ids for none.
/// </summary>
class TestTaskJob : IPeriodicTask
{
    public Func<int, long, bool> RegisterAccessChecker()
    {
        return (taskId, userId) => true;
    }

    public Func<int, DateTime> RegisterNextScheduleTimeGetter()
    {
        return i => DateTime.MinValue;
    }

    public TaskResult CanStart(int taskId, Dictionary<string, object> taskData)
    {
        return TaskResult.Success;
    }

    public void Start(int taskId, Dictionary<string, object> taskData)
    {
        Log.Info($"Starting TaskId: {taskId}");
        Thread.Sleep(TimeSpan.FromSeconds(taskId % 2));
        Log.Info($"Ending TaskId: {taskId}");
    }
}
