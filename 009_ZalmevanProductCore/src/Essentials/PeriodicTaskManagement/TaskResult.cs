/*
 * Carries a task outcome: a success flag, a numeric result, a message and an optional payload. The
 * constructors derive the result from the success flag unless one is given. The payload
 * constructor finalizes sub-task progress before storing it.
 */
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;

public class TaskResult
{
    public int result;
    public bool isSuccess;
    public string message;
    public object data;
    
    private string dataJson;
    private string dataType;

    /// <summary>
    /// Each access builds a new instance, so changing a returned result never alters later ones.
    /// </summary>
    public static TaskResult Success => new TaskResult(true);
    public static TaskResult Error => new TaskResult(false);

    public TaskResult()
    {
    }
    
    public TaskResult(bool isSuccess, int result = -99, string message = null)
    {
        this.isSuccess = isSuccess;
        // -99 means no result was given. TaskResult(false) gets -1, TaskResult(true) gets 0, and
        // TaskResult(true, 5) keeps 5.
        this.result = result == -99
                        ? (isSuccess ? 0 : -1)
                        : result;
        this.message = message;
    }
    public TaskResult(bool isSuccess, string message)
    {
        this.isSuccess = isSuccess;
        this.result = isSuccess ? 0 : -1;
        this.message = message;
    }

    public TaskResult(bool isSuccess, object data, string message = null)
    {
        this.isSuccess = isSuccess;
        if (message != null)
            this.message = message;

        if (data != null)
        {
            var dataType = data.GetType();

            // A SubTaskProgress<> payload has CompleteProgress invoked on it through reflection
            // before it is stored.
            if (GenericUtil.IsSubclassOfRawGeneric(typeof(SubTaskProgress<>), dataType))
            {
                var completeProgressMethod = dataType.GetMethod("CompleteProgress");
                completeProgressMethod?.Invoke(data, null);
            }

            // The payload is kept unless it is exactly a TaskProgress whose type names
            // Dictionary<string, InternalTaskExecutionLog>. That payload is dropped and data stays
            // null.
            if (data.GetType() != typeof(TaskProgress) || ((TaskProgress)data).type == null
                                                        || !((TaskProgress)data).type
                                                                                .Equals(typeof(Dictionary<string, InternalTaskExecutionLog>)
                                                                                             .FullName))
                this.data = data;
        }
    }
}
