/*
 * Holds concurrency limits and pause flags for each task type, created lazily with a default cap
 * of one, plus process-wide pause flags. TaskManager reads these settings on every start and
 * dispatch. ContinueSync combines them with the scope state of the task's plugin.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;

namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;

public class TaskSettings
{
    public int maxConcurrentTasks;
    public bool isPaused;
    public string pausedReason;
    public bool isInterruptHandled;
    
    /// <summary>
    /// Keyed by Type. For&lt;T&gt; and For(string) share entries, so both return the same settings
    /// object for a task type that TypeInfo maps to that Type.
    /// </summary>
    private static Dictionary<Type, TaskSettings> Settings = new Dictionary<Type, TaskSettings>();
    public static bool pauseAll = false;
    public static string pauseAllReason = "";

    public TaskSettings()
    {
        maxConcurrentTasks = 1;
    }

    public static TaskSettings For<T>()
    {
        var type = typeof(T);
        if (Settings.NotContainsKey(type))
            Settings[type] = new TaskSettings();

        return Settings[type];
    }
    
    
    /// <summary>
    /// Returns null for a name not in TypeInfo, whereas For&lt;T&gt; always creates settings.
    /// </summary>
    public static TaskSettings For(string taskType)
    {
        if (TaskManager.TypeInfo.ContainsKey(taskType))
        {
            var type = TaskManager.TypeInfo[taskType];
            if (Settings.NotContainsKey(type))
                Settings[type] = new TaskSettings();

            return Settings[type];
        }

        return null;
    }

    /// <summary>
    /// Sync continues only if nothing is paused and the IScope implementation of the task's plugin
    /// (its assembly, and within it the task's root namespace, such as Zalmevan.Office365, since the
    /// plugins share one library) has a scope that is enabled and not scheduled for deletion.
    /// </summary>
    public static bool ContinueSync(string taskType, int scopeId)
    {
        if (pauseAll)
            return false;

        var taskInfo = TaskSettings.For(taskType);
        if (taskInfo == null || taskInfo.isPaused)
            return false;

        var taskTypeTemp = TaskManager.TypeInfo[taskType];
        
        var assemblyString = taskTypeTemp.Assembly.FullName;
        // Example: a task type in namespace Zalmevan.Office365.Sync yields the prefix
        // "Zalmevan.Office365.", and the first IScope implementation found in that assembly under
        // that prefix is used.
        var pluginNamespace = string.Join(".", taskTypeTemp.Namespace.Split('.').Take(2)) + ".";
        var scopeType = InterfaceUtil.GetImplementedClasses(typeof(Zalmevan.Configurations.Entities.IScope), assemblyString, pluginNamespace)
                                      .FirstOrDefault();

        if (scopeType == null)
            return false;

        var scope = ScopeInfoCache.Get(scopeType, scopeId);
        // Also false when the scope is not in ScopeInfoCache, when its deletion is scheduled, or
        // when its sync status is anything other than Enabled.
        return scope != null && !scope.IsDeleteScheduled && (scope.SyncStatus == (int)ScopeSyncStatus.Enabled);
    }
    
    public static bool IsPaused(string taskType)
    {
        return pauseAll || For(taskType).isPaused;
    }

    public static void UpdateTaskStatus(string taskType, bool isPaused, string pausedReason = null)
    {
        var task = For(taskType);
        if (task != null)
        {
            task.isPaused = isPaused;
            // Unpausing clears the reason, and pausing without a reason stores an empty string.
            // Unknown task type names are ignored.
            task.pausedReason = isPaused
                                    ? (pausedReason ?? string.Empty)
                                    : string.Empty;
        }
    }
}
