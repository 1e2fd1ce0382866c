/*
 * Runs registered handlers over string payloads one at a time per type, and stores each pending
 * item in a database table so it survives a restart. Initialize reloads stored items and sends
 * them through Process with their existing ids. Process and AddItem store new items and put their
 * ids on a per-type in-memory queue. A background task runs the handler when a type's queue goes
 * from empty to one item. After the handler returns, Run removes and deletes the head item, then
 * starts the next one by rereading its value from the database.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.Essentials.Queue;

public class PersistentQueue
{
    /// <summary>
    /// Type name mapped to waiting item ids; the head id is the item being handled now.
    /// </summary>
    private static Dictionary<string, Queue<long>>     Queue     = new Dictionary<string, Queue<long>>();
    /// <summary>
    /// Handlers keyed by assembly-qualified type name, the same key Process&lt;T&gt; builds.
    /// </summary>
    private static Dictionary<string, Func<string, bool>> Callbacks = new Dictionary<string, Func<string, bool>>();
    /// <summary>
    /// Guards every queue change; C# locks are reentrant, so AddItem's inner lock does not block
    /// while Initialize holds it.
    /// </summary>
    private static object                          ExecutionLock = new object();

    public static void Initialize()
    {
        lock (ExecutionLock)
        {
            try
            {
                int totalAdded = 0;
                using (DelegationContext.App)
                {
                    var items = DBService.FetchDatabaseItems<PersistentQueueItem>(null,null,1000);
                    foreach (var item in items)
                    {
                        totalAdded++;
                        // Stored items keep their ids, so AddItem queues them without inserting a
                        // second row.
                        Process(item.type, item.value, item.id);
                    }
                }
                if (totalAdded > 0)
                {
                    Log.Info($"Total Added Items: {totalAdded}");
                    foreach (var kvp in Queue)
                    {
                        Log.Info($"{kvp.Key} : {kvp.Value.Count} item(s)");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
    }

    public static void RegisterCallback<T>(Func<string, bool> callback)
    {
        string type = typeof(T).AssemblyQualifiedName;
        // A second registration for the same type is logged and ignored; the first handler stays.
        if (Callbacks.ContainsKey(type))
        {
            Log.Error("The callback for type " + type + " is already registered");
            return;
        }

        Callbacks[type] = callback;
    }

    public static void Process(string typeName, string value, long itemId = 0)
    {
        // A missing handler is only logged; the item is still queued, and when its turn comes
        // Callbacks[typeName] throws, which Run logs before removing it.
        if (Callbacks.NotContainsKey(typeName)) Log.Error("The callback for type " + typeName + " is not found!");
        if (Queue.NotContainsKey(typeName)) Queue[typeName] = new Queue<long>();

        AddItem(typeName, value, itemId);
    }

    public static void Process<T>(string value, long itemId = 0)
    {
        string type = typeof(T).AssemblyQualifiedName;
        Process(type, value, itemId);
    }

    private static void AddItem(string typeName, string value, long itemId = 0)
    {
        // Id 0 marks a new item, so it is inserted first and the generated id is queued; the
        // insert happens outside the lock.
        if (itemId == 0) itemId = PersistentQueueItem.Add(typeName, value);

        lock (ExecutionLock)
        {
            Queue[typeName].Enqueue(itemId);
            // A count of 1 means no runner was active for this type, so at most one handler runs
            // per type. For example, A is added (count 1, runner starts) and then B (count 2, none
            // starts); when A finishes, Run dequeues A, peeks B and starts it.
            if (Queue[typeName].Count == 1)
            {
                Task.Run(() => Run(typeName, value));
            }
        }
    }

    /// <summary>
    /// The value is passed in only for the first item; later items are reread from the database.
    /// </summary>
    private static void Run(string typeName, string value)
    {
        try
        {
            // The handler's bool result is ignored; an item is removed once the handler returns,
            // whether true or false, or throws.
            try
            {
                Callbacks[typeName](value);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error in PersistentQueue");
            }
            lock (ExecutionLock)
            {
                // The head is the item just handled, so it is the one removed and deleted.
                long id = Queue[typeName].Dequeue();
                PersistentQueueItem.Delete(id);

                if (Queue[typeName].Count > 0)
                {
                    id = Queue[typeName].Peek();
                    // The queue holds only ids, so the payload is loaded from its stored row.
                    PersistentQueueItem item = PersistentQueueItem.Get(id);
                    Task.Run(() => Run(typeName, item.value));
                }
            }
        }
        catch (Exception ex)
        {
            // Errors while advancing the queue are logged.
            Log.Exception(ex, "Error in PersistentQueue");
        }
    }
}
