/*
 * Keeps the id of the task that the current async flow is working on, so code anywhere in that
 * flow can reach its TaskInfo without passing it along. Constructing a TaskContext with a TaskInfo
 * stores the id in an AsyncLocal slot and remembers the previous value. Dispose restores that
 * value, so nested using blocks return to the outer task. GetCurrent reads the slot and looks the
 * TaskInfo up in TableCache by that key.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using System;
using System.Threading;

namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement
{
    [Serializable]
    public class TaskContext : IDisposable
    {
        public TaskInfo TaskInfo;
        public string instantiatedAt;

        public static TaskContext SetTaskContext<T>(int taskId) where T:IPeriodicTask
        {
            TaskInfo taskInfo = TaskInfo.Get<T>(taskId, 0);

            return new TaskContext(taskInfo);
        }

        public static TaskContext SetTaskContext(TaskInfo taskInfo)
        {
            return new TaskContext(taskInfo);
        }

        public static TaskInfo GetCurrent()
        {
            try
            {
                object TaskContext = TaskContextTS.LogicalGetData();
                if (TaskContext != null)
                {
                    string taskKey = (string)TaskContext;
                    // The stored value is cast to string and used as the cache key. Any exception
                    // is logged and null is returned, so callers must handle null.
                    return TableCache.Get<TaskInfo>(taskKey);
                }
            }
            catch(Exception e)
            {
                Log.Exception(e);
            }
            
            return null;
        }

        private object previousScope = null;

        /// <summary>
        /// previousScope stays null here, so disposing an instance built this way clears the slot,
        /// including any context that was active.
        /// </summary>
        public TaskContext()
        {
            instantiatedAt = Log.GetMethodInfo(2);
        }

        public TaskContext(TaskInfo taskInfo)
        {
            // Captured before the slot is overwritten, so that Dispose can restore it.
            previousScope = TaskContextTS.LogicalGetData();
            instantiatedAt = Log.GetMethodInfo(2);
            
            this.TaskInfo = taskInfo;

            TaskContextTS.LogicalSetData(taskInfo.id);
            Print();
        }

        public void Print()
        {
        }

        public void Dispose()
        {
            TaskContextTS.LogicalSetData(previousScope);
        }

        [System.Diagnostics.DebuggerDisplayAttribute("TaskContext = {Context}")]
        class TaskContextTS
        {
            public object Context
            {
                get
                {
                    object taskContextTS = _taskContextTS.Value;
                    if (taskContextTS != null)
                    {
                        return ((TaskContextContextHolder)taskContextTS).Context;
                    }
                    return null;
                }

                set
                {
                    // Writes a fresh holder instead of changing the existing one, so other flows
                    // that captured the old holder keep their value. A null value leaves the slot
                    // empty.
                    object taskContextTS = _taskContextTS.Value;
                    if (taskContextTS != null)
                        _taskContextTS.Value = null;
                    if (value != null)
                        _taskContextTS.Value = new TaskContextContextHolder { Context = value };
                }
            }

            public static object LogicalGetData()
            {
                object taskContextTS = _taskContextTS.Value;
                if (taskContextTS != null)
                {
                    return ((TaskContextContextHolder)taskContextTS).Context;
                }
                return null;
            }

            public static void LogicalSetData(object context)
            {
                new TaskContextTS().Context = context;
            }

            /// <summary>
            /// AsyncLocal values flow into awaited continuations and tasks started from this flow,
            /// but changes made inside those do not flow back.
            /// </summary>
            private static readonly AsyncLocal<object> _taskContextTS = new AsyncLocal<object>();

            private sealed class TaskContextContextHolder
            {
                public object Context;
            }
        }
    }
}
