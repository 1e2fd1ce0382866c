/*
 * Buffers property-update-rule trigger parameters in a static in-memory queue that up to five
 * background executor tasks drain through PuRuleExecution.Execute, and spills the overflow to
 * MessagePack files on disk when the queue is full or spilled data is still pending. AddToQueue
 * routes each item through QueueManager, then claims a free executor slot and starts the single
 * CheckDumpExecutor task. Idle executors reload spilled data, and ProcessPuRuleQueueFiles reads
 * files in ascending tracker-key order. A one-permit semaphore keeps file writes and file reads
 * from overlapping. All state is static and shared by every caller and task.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Caching.HybridCache;
using Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend;
using MessagePack;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Zalmevan.Common.Extensions;
using Microsoft.Extensions.ObjectPool;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    public class PuRuleOrganizer
    {
        /// <summary>
        /// Guards routing in AddToQueue, batch dequeues, executor slot selection after a file load,
        /// and the swaps of puRuleParamsForFile.
        /// </summary>
        private static readonly object lockObj = new Object();
        private static readonly object executorLockobj = new Object();
        /// <summary>
        /// Created lazily by GetQueue; Executor and the file methods read this field directly, so
        /// GetQueue (reached through AddToQueue) must have run first.
        /// </summary>
        static ConcurrentQueue<PuRuleTriggerParams> queue = null;
        /// <summary>
        /// Period of the CheckDumpExecutor loop, and the amount added to its idle counter on each
        /// tick.
        /// </summary>
        static int THREAD_REST_TIME = 500; //500 ms
        /// <summary>
        /// Executor adds 5 to its idle counter per 10 ms tick, so this limit is passed after 12,000
        /// idle ticks, roughly 120 s of polling.
        /// </summary>
        static int THREAD_IDLE_TIMEOUT = 60000; //60 seconds
        /// <summary>
        /// CheckDumpExecutor adds 500 per 500 ms tick, so this limit is met after 240 idle ticks,
        /// about 120 s.
        /// </summary>
        static int DUMPEXECUTOR_IDLE_TIMEOUT = 120000; //120 seconds
        /// <summary>
        /// Sizes ExecutorTask and ExecutorTaskStatus when the type initializes; changing it later
        /// does not resize those arrays.
        /// </summary>
        public static int MaxWorkersCount = 5;
        /// <summary>
        /// QueueManager enqueues directly only below this count, and ProcessPuRuleQueueFiles loads
        /// no files while the queue holds more than half of it (75,000).
        /// </summary>
        public static int maxQueueCount = 150000;
        /// <summary>
        /// Milliseconds accumulated by CheckDumpExecutor; at 300,000 it triggers a status report
        /// and resets to 0.
        /// </summary>
        public static int LOG_TIMER = 0;
        /// <summary>
        /// Number of buffered items QueueManager collects before writing them out as one file.
        /// </summary>
        public static int queueCountForFile = 5000;
        static int BatchCount = 5;
        static int QueueCountForExecutorTask = 10;
        /// <summary>
        /// A slot counts as free only when its entry here is null and its ExecutorTaskStatus flag
        /// is false; StartExecutor sets both and StopExecutor clears both.
        /// </summary>
        public static Task[] ExecutorTask = new Task[MaxWorkersCount];
        public static bool[] ExecutorTaskStatus = new bool[MaxWorkersCount];
        /// <summary>
        /// Item each executor id is currently running; an exception from Execute skips the removal,
        /// so the entry stays until that id finishes another item.
        /// </summary>
        public static ConcurrentDictionary<int, PuRuleTriggerParams> processingPuRuleTriggerParams = new ConcurrentDictionary<int, PuRuleTriggerParams>();
        public static string puRuleQueueFileName = "PuRuleQueueData";
        /// <summary>
        /// Base name of the most recently written spill file, for example "PuRuleQueueData1".
        /// </summary>
        public static string currentQueueFile = puRuleQueueFileName + 1.ToString();
        /// <summary>
        /// Key is the file's sequence number and value its base name; while this is non-empty,
        /// QueueManager keeps new items out of the queue so they do not run ahead of spilled ones.
        /// </summary>
        public static ConcurrentDictionary<int, string> puRuleQueueFileTracker = new ConcurrentDictionary<int, string>();
        public static TextWriter currentTextWriter = null;
        /// <summary>
        /// Executor tasks keyed by executor id as a string, added on start and removed on stop.
        /// </summary>
        public static ConcurrentDictionary<string, Task> puRuleTasks = new ConcurrentDictionary<string, Task>();
        static Task CheckDumpTask = null;
        static bool CheckDumpTaskInitialized = false;
        /// <summary>
        /// In-memory spill buffer holding items that wait for a file write or a return to the
        /// queue; under lockObj it is replaced by a fresh list rather than cleared.
        /// </summary>
        public static List<PuRuleTriggerParams> puRuleParamsForFile = new List<PuRuleTriggerParams>();
        /// <summary>
        /// One permit, so only one file write or file read runs at a time and each new tracker key
        /// from Keys.Max is computed alone.
        /// </summary>
        public static System.Threading.SemaphoreSlim semaphoreSlim = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// Once true, executors and CheckDumpExecutor leave their loops at their next check.
        /// </summary>
        public static bool engineOff = false;
        /// <summary>
        /// True while ProcessPuRuleQueueFiles holds the semaphore; QueueManager reads it before
        /// starting another reader task.
        /// </summary>
        public static bool fileReading = false;
        public static void AddToQueue(PuRuleTriggerParams puRuleTriggerParams)
        {
            lock (lockObj)
            {
                QueueManager(puRuleTriggerParams);
                var availableTaskExecutorId = IsExecutorAvailable();

                // The item may have gone to the spill buffer instead of the queue, so an executor
                // is started only when the queue actually has work.
                if (availableTaskExecutorId >= 0 && GetQueue().Count > 0)
                {
                    StartExecutor(availableTaskExecutorId);
                    InitializeCheckDump();
                }
            }

        }

        /// <summary>
        /// Runs on the executor's own task after its loop ends, freeing the slot for
        /// IsExecutorAvailable to reuse.
        /// </summary>
        private static void StopExecutor(int executorId)
        {
            Log.PuruleDebug($"{Task.CurrentId} Executor task {executorId} exited.");
            ExecutorTaskStatus[executorId] = false;
            ExecutorTask[executorId] = null;
            RemovePuRuleTasks(executorId.ToString());
        }

        private static void StartExecutor(int executorId)
        {
            if (ExecutorTask[executorId] == null)
            {
                Log.PuruleDebug($"Created new task - taskExecutorId:{executorId} and available total task in running status {ExecutorTask.Count(task => task != null)}");
                // The busy flag is set before the task starts, so the slot already reads as taken
                // before ExecutorTask[executorId] is assigned.
                ExecutorTaskStatus[executorId] = true;
                Task task = Task.Run(() => Executor(executorId));
                AddOrReplaceTask(executorId.ToString(), task);
                ExecutorTask[executorId] = task;
            }
        }

        /// <summary>
        /// Returns the lowest free slot index, or -1 when all slots are busy; with slots 0 and 1
        /// busy and slot 2 free, it returns 2.
        /// </summary>
        private static int IsExecutorAvailable()
        {
            for (int i = 0; i < ExecutorTask.Length; i++)
            {
                if (ExecutorTask[i] == null && !ExecutorTaskStatus[i])
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// If newQueue is true Create a queue and returns it
        /// </summary>
        /// <param name="newQueue"></param>
        /// <returns></returns>
        public static ConcurrentQueue<PuRuleTriggerParams> GetQueue(bool newQueue = false)
        {
            // Passing true replaces the shared reference, so items still in the old queue are no
            // longer seen by code that reads the field.
            if (newQueue || queue == null)
            {
                queue = new System.Collections.Concurrent.ConcurrentQueue<PuRuleTriggerParams>();
            }
            return queue;
        }

        /// <summary>
        /// Desc: Get the batch count of time
        /// </summary>
        /// <returns></returns>
        private static List<PuRuleTriggerParams> GetBatchList()
        {
            // Takes up to BatchCount items under lockObj and returns fewer, or an empty list, when
            // the queue runs out first.
            List<PuRuleTriggerParams> batchList = new List<PuRuleTriggerParams>();
            Log.PuruleDebug($"{Task.CurrentId} Waiting to get Batch List");

            lock (lockObj)
            {
                PuRuleTriggerParams item;
                while (batchList.Count < BatchCount && queue.TryDequeue(out item))
                {
                    batchList.Add(item);
                }
            }
            Log.PuruleDebug($"{Task.CurrentId} Batch list sent {batchList.Count}");
            return batchList;
        }

        /// <summary>
        /// Parmas:taskExecutorId - ID of the executor whose executer request to terminate.
        /// Desc:This method acts as an Executor for Property Update Rule Engine. Typically more that one instance of this method will run as independent threads.
        /// This method will read the records from the ConcurrentQueue and call the PuRuleExecution.Execute() method.
        /// Note: Cuncurrent queue is a collection of small continous queues which is an unbounded collection of elements. This Collection has been utilized for processing high volume of data.
        /// </summary>
        public static async Task Executor(int taskExecutorId)
        {
            // Polls every 10 ms; each tick either drains the queue completely or counts as one
            // idle tick.
            PeriodicTimer timer = new PeriodicTimer(TimeSpan.FromMilliseconds(10));
            try
            {
                try
                {
                    Log.PuruleDebug($"{Task.CurrentId} Executor new Task {taskExecutorId} started.");
                    int CounterInIdle = 0;
                    while (await timer.WaitForNextTickAsync())
                    {
                        if (engineOff) break;
                        if (queue.Count > 0)
                        {
                            CounterInIdle = 0;
                            Log.PuruleDebug($"Executor Task Current Queue count is {queue.Count}");
                            try
                            {
                                int triggeredCount = 0;
                                // Runs items one at a time until TryDequeue fails or engineOff is
                                // set, then falls back to the timer loop.
                                while (true)
                                {
                                    if (engineOff) break;
                                    PuRuleTriggerParams item = null;
                                    if (queue.TryDequeue(out item))
                                    {
                                        Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
                                        processingPuRuleTriggerParams[taskExecutorId] = item;
                                        PuRuleExecution.Execute(item, taskExecutorId);
                                        processingPuRuleTriggerParams.TryRemove(taskExecutorId, out _);
                                        stopwatch.Stop();
                                    }
                                    else
                                    {
                                        break;
                                    }
                                    item = null;

                                }
                                Log.PuruleDebug($"{Task.CurrentId}Executor Completed ");
                            }
                            catch (System.InvalidOperationException)
                            {
                            }
                            catch (Exception error)
                            {
                                var e = error as Exception;
                                Log.PuruleError($"{Task.CurrentId} Executor Exception occurred {e.StackTrace}");
                                Log.Exception(e);
                            }
                        }

                        else
                        {
                            CounterInIdle += 5;

                            // After 6,000 idle ticks (counter above 30,000), swaps out the spill
                            // buffer under the lock and forces a file read. forceAdd lets the read
                            // run even while another read holds fileReading, and it enqueues the
                            // buffered items even if files remain. This repeats on every idle tick
                            // while spilled data exists.
                            if (CounterInIdle > 30000 && (puRuleQueueFileTracker.Count > 0 || puRuleParamsForFile.Count > 0))
                            {
                                List<PuRuleTriggerParams> paramsForFile = new List<PuRuleTriggerParams>();
                                lock (lockObj)
                                {
                                    paramsForFile = new List<PuRuleTriggerParams>(puRuleParamsForFile);
                                    puRuleParamsForFile = new List<PuRuleTriggerParams>();
                                };
                                ProcessPuRuleQueueFiles(paramsForFile, true);
                            }
                            if (CounterInIdle > THREAD_IDLE_TIMEOUT)
                            {
                                Log.PuruleDebug($" {Task.CurrentId} Executor Current queue count is empty");
                                Log.PuruleDebug($"Executor As {CounterInIdle / 60000} minutes waited and no data received from Queue so quiting executor task.");
                                break;
                            }
                        }
                        // Also true at 0, so after every tick that found work (which resets the
                        // counter) this logs "0 minutes".
                        if (CounterInIdle % 60000 == 0)
                        {
                            Log.PuruleDebug($"{Task.CurrentId} Executor Task is sleeping {CounterInIdle / 60000} minutes");
                        }
                    }
                    // Reached only when the loop breaks; an exception that escapes to the outer
                    // catch skips this, so the slot stays marked busy.
                    StopExecutor(taskExecutorId);
                }
                catch (Exception e)
                {
                    Log.PuruleError("Exception Occured PuRuleExecution Stoped " + e.ToJsonString());
                }
            }
            finally
            {
                timer.Dispose();
            }
        }
        /// <summary>
        /// Starts at most one CheckDumpExecutor; the flag is cleared again when that task ends,
        /// which allows a later restart.
        /// </summary>
        public static void InitializeCheckDump()
        {
            if (!CheckDumpTaskInitialized)
            {
                CheckDumpTask = Task.Run(() => CheckDumpExecutor());
                CheckDumpTaskInitialized = true;
            }
        }

        public static async Task CheckDumpExecutor()
        {
            Log.PuruleDebug($"CheckDumpExecutor Task started");

            int CounterInIdle = 0;

            while (true)
            {
                // A new timer is created on each pass and disposed in the finally block.
                PeriodicTimer timer = new PeriodicTimer(TimeSpan.FromMilliseconds(THREAD_REST_TIME));
                if (engineOff) break;
                try
                {
                    // Treats the engine as active while the queue has items or any executor slot
                    // is flagged running.
                    if (queue?.Count > 0 || ExecutorTaskStatus.Any(i => i == true))
                    {
                        CounterInIdle = 0;
                        PuRuleExecution.CheckAndDump(false);
                    }
                    else
                    {
                        CounterInIdle += THREAD_REST_TIME;
                        // The counter grows by 500, so this logs every 120 idle ticks, once per
                        // minute of idleness.
                        if (CounterInIdle % 60000 == 0)
                        {
                            Log.PuruleDebug($"{Task.CurrentId} CheckDumpExecutor Task is sleeping {CounterInIdle / 60000} minutes. No one is working");
                        }
                        if (CounterInIdle >= DUMPEXECUTOR_IDLE_TIMEOUT)
                        {
                            Log.PuruleDebug($"As CheckDumpExecutor {CounterInIdle / 60000} minutes waited and no data received from Queue so quiting CheckDumpExecutor task.");
                            break;
                        }
                    }
                    // Counts every pass whether busy or idle; after 600 passes (300,000 ms) the
                    // status report runs.
                    LOG_TIMER += THREAD_REST_TIME;
                    if (LOG_TIMER >= (60000 * 5))
                    {
                        PuRuleApiController.PuRuleExecuteStatus();
                        LOG_TIMER = 0;
                    }
                    await timer.WaitForNextTickAsync();
                    continue;
                }
                catch (Exception e)
                {
                    // An exception skips the await inside the try, so the loop restarts at once
                    // with a new timer instead of waiting a tick.
                    Log.PuruleError("CheckDumpExecutor " + e.StackTrace);
                    Log.Exception(e);
                }
                finally
                {
                    timer.Dispose();
                }
            }
            Log.PuruleDebug("CheckAndDump Executor Task Completed");
            CheckDumpTaskInitialized = false;
        }
        /// <summary>
        /// Dequeues up to count items without taking lockObj and stops at the first empty dequeue;
        /// a count of zero or less returns an empty list.
        /// </summary>
        public static List<PuRuleTriggerParams> DequeueItemsInPuRuleQueue(int count)
        {
            List<PuRuleTriggerParams> items = new List<PuRuleTriggerParams>();
            for (int i = 0; i < count; i++)
            {
                if (queue.TryDequeue(out PuRuleTriggerParams item))
                {
                    items.Add(item);
                }
                else
                {
                    break;
                }
            }
            return items;
        }
        public static void QueueManager(PuRuleTriggerParams Params)
        {
            // Direct enqueue happens only when no spilled data exists, which keeps older spilled
            // items ahead of newer ones.
            if (GetQueue().Count < maxQueueCount && puRuleParamsForFile.Count == 0 && puRuleQueueFileTracker.Count == 0)
            {
                queue.Enqueue(Params);
                return;
            }
            else if (puRuleQueueFileTracker.Count > 0 && queue.Count < 1000)
            {
                if (!fileReading)
                {
                    Task.Run(() => ProcessPuRuleQueueFiles(new List<PuRuleTriggerParams>()));
                }

                puRuleParamsForFile.Add(Params);
            }
            else
            {
                // With 4,999 items buffered the check fails, so the 5,000th item is added and the
                // full list is copied, replaced, and written to a file in the background.
                if (puRuleParamsForFile.Count < queueCountForFile - 1)
                    puRuleParamsForFile.Add(Params);
                else
                {
                    puRuleParamsForFile.Add(Params);
                    List<PuRuleTriggerParams> paramsForFile = new List<PuRuleTriggerParams>(puRuleParamsForFile);
                    puRuleParamsForFile = new List<PuRuleTriggerParams>();
                    Task.Run(() => WritePuRuleQueueToFile(paramsForFile));
                }
            }
        }

        public static void WritePuRuleQueueToFile(List<PuRuleTriggerParams> paramsForFile)
        {
            semaphoreSlim.Wait();
            try
            {
                // With no tracked files, numbering restarts at 1 and the tracker is replaced by a
                // new dictionary holding only that entry.
                if (puRuleQueueFileTracker.Count == 0)
                {
                    currentQueueFile = puRuleQueueFileName + 1.ToString();

                    var option = MessagePackSerializerOptions.Standard.WithResolver(CustomMessagePackResolver.Instance);
                    var bytes = MessagePackSerializer.Serialize(paramsForFile, option);
                    System.IO.File.WriteAllBytes(AutomatedDataCollection.Constants.PuRuleCacheBackupPath + "/" + currentQueueFile + ".txt", bytes);
                    puRuleQueueFileTracker = new ConcurrentDictionary<int, string>() { [1] = currentQueueFile };

                }
                else
                {
                    // Next key is the highest tracked key plus one; with keys {3, 4} this writes
                    // PuRuleQueueData5 and tracks it under 5.
                    currentQueueFile = puRuleQueueFileName + (puRuleQueueFileTracker.Keys.Max() + 1).ToString();

                    var option = MessagePackSerializerOptions.Standard.WithResolver(CustomMessagePackResolver.Instance);
                    var bytes = MessagePackSerializer.Serialize(paramsForFile, option);
                    System.IO.File.WriteAllBytes(AutomatedDataCollection.Constants.PuRuleCacheBackupPath + "/" + currentQueueFile + ".txt", bytes);
                    puRuleQueueFileTracker[puRuleQueueFileTracker.Keys.Max() + 1] = currentQueueFile;
                }
            }
            catch (Exception e)
            {
                // On failure the batch is only logged and never added to the tracker, so it is not
                // read back.
                Log.PuruleError(e.ToJsonString());
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }

        public static void ProcessPuRuleQueueFiles(List<PuRuleTriggerParams> paramsForFile, bool forceAdd = false)
        {
            // A non-forced call returns at once while a read is in progress; forced calls wait on
            // the semaphore instead.
            if (fileReading && !forceAdd) return;

            semaphoreSlim.Wait();
            try
            {
                fileReading = true;
                // While the queue holds more than 75,000 items, the supplied items go back to the
                // front of the spill buffer so they stay ahead of newer ones, and no file is read.
                if (queue.Count > maxQueueCount / 2)
                {
                    if (paramsForFile.Count > 0)
                    {
                        lock (lockObj)
                        {
                            puRuleParamsForFile.InsertRange(0, paramsForFile);
                        }
                    }
                    return;
                }
                if (puRuleQueueFileTracker.IsEmpty)
                {
                    if (paramsForFile.Count > 0)
                    {
                        paramsForFile.ForEach(pm => queue.Enqueue(pm));
                        paramsForFile = new List<PuRuleTriggerParams>();
                    }
                    return;
                }

                int fileRead = 0;

                // Sorted by key so the oldest files load first; at most 20 files are read per
                // call.
                var entries = puRuleQueueFileTracker.OrderBy(file => file.Key).ToList();
                foreach (var file in entries)
                {
                    if (fileRead == 20)
                    {
                        break;
                    }
                    string path = AutomatedDataCollection.Constants.PuRuleCacheBackupPath + "/" + file.Value + ".txt";
                    if (!File.Exists(path))
                    {
                        Log.Error($"This PuRule backUp File is Not Present {path}");
                        // A tracked file that no longer exists is dropped from the tracker so it
                        // is not looked for again.
                        puRuleQueueFileTracker.TryRemove(file);
                    }
                    else
                    {
                        // Read the binary content of the file
                        byte[] bytes = System.IO.File.ReadAllBytes(path);
                        var option = MessagePackSerializerOptions.Standard.WithResolver(CustomMessagePackResolver.Instance);
                        List<PuRuleTriggerParams> Data = MessagePackSerializer.Deserialize<List<PuRuleTriggerParams>>(bytes, option);


                        foreach (var item in Data)
                        {
                            // After deserializing the list, AuditRowObject is not the concrete
                            // record type, so it is serialized again and deserialized as
                            // item.AuditLogRecordType.
                            if (item.AuditRowObject != null)
                            {
                                byte[] byteArray = MessagePackSerializer.Serialize(item.AuditRowObject, option);


                                // Looks up the Deserialize<T>(ReadOnlyMemory<byte>, options,
                                // CancellationToken) overload and closes it over a runtime type,
                                // which the generic call cannot take directly; the null argument
                                // reaches the CancellationToken parameter as its default value.
                                MethodInfo? deserializeMethod = typeof(MessagePackSerializer).GetMethod("Deserialize", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(ReadOnlyMemory<byte>), typeof(MessagePackSerializerOptions), typeof(CancellationToken) }, null);
                                deserializeMethod = deserializeMethod?.MakeGenericMethod(item.AuditLogRecordType);
                                var instance = deserializeMethod.Invoke(null, new object[] { new ReadOnlyMemory<byte>(byteArray), option, null! });
                                item.AuditRowObject = instance;
                            }

                            queue.Enqueue(item);
                        }
                        // The file is deleted and untracked only after all of its items are
                        // enqueued; an exception partway through leaves it tracked, so it is read
                        // again later and items already enqueued are added a second time.
                        FileUtil.DeleteFile(path);
                        puRuleQueueFileTracker.TryRemove(file);

                        // Claims an executor after each file so the loaded items start running
                        // while further files load.
                        lock (lockObj)
                        {
                            var availableTaskExecutorId = IsExecutorAvailable();
                            if (availableTaskExecutorId >= 0)
                            {
                                StartExecutor(availableTaskExecutorId);
                                InitializeCheckDump();
                            }
                        }
                        fileRead = fileRead + 1;
                    }
                }
                // Parsed as (items and no files left) or (forced and items), so the supplied items
                // are enqueued once all files are consumed, or at once when forced.
                if (paramsForFile.Count > 0 && puRuleQueueFileTracker.Count == 0 || forceAdd && paramsForFile.Count > 0)
                {
                    paramsForFile.ForEach(pm => queue.Enqueue(pm));
                }

            }
            catch (Exception error)
            {
                var e = error as Exception;
                Log.Exception(e);
                TrendPuRule.trendLog.Error("Failed to process the PuRuleQueue Files " + e.ToJsonString());
            }
            finally
            {
                // Runs on every exit, including the early returns, so the flag and the permit
                // never stay held.
                fileReading = false;
                semaphoreSlim.Release();
            }
        }


        public static List<PuRuleTriggerParams> ReadPuRuleTriggerParams(string filePath)
        {
            Stopwatch stopwatch = new Stopwatch();
            List<PuRuleTriggerParams> puRuleTriggerParams = new List<PuRuleTriggerParams>();
            // Reads a JSON list with Newtonsoft.Json, a different format from the MessagePack
            // files written by WritePuRuleQueueToFile.
            using (StreamReader reader = new StreamReader(filePath))
            using (JsonTextReader jsonReader = new JsonTextReader(reader))
            {
                JsonSerializer serializer = new JsonSerializer();
                // Advances the reader to the first token before the list is deserialized.
                bool test = jsonReader.Read();
                puRuleTriggerParams = serializer.Deserialize<List<PuRuleTriggerParams>>(jsonReader);
            }

            return puRuleTriggerParams;
        }

        public static void AddOrReplaceTask(string key, Task newTask)
        {
            // TryAdd leaves an existing entry for the same key unchanged; StopExecutor removes the
            // key before its slot can be reused.
            puRuleTasks.TryAdd(key, newTask);
        }

        public static void RemovePuRuleTasks(string key)
        {
            Task task;
            // Removing a key that is absent has no effect.
            puRuleTasks.TryRemove(key, out task);
        }
    }

}
