using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using System.Threading.Tasks;

namespace Zalmevan.ProductCore.Essentials.Tracking
{
    /// <summary>
    /// Track execution of an action (ex: Migration Plugin Installation)
    /// Every action is executed as separate Success/Failure function to keep track of the errors
    /// </summary>
    public class BatchExecutionTracker
    {
        private string identifier;

        /// <summary>
        /// status maps each module to 0 after a success or to minus the count of consecutive
        /// failures; isExecuted marks the whole batch done.
        /// </summary>
        public class ExecutionInfo
        {
            public Dictionary<String, int> status;
            public int iterationCount;
            public bool isExecuted;
            public DateTime? firstExecutionTime = null;

            public ExecutionInfo()
            {
                this.status = new Dictionary<String, int>();
                this.isExecuted = false;
            }
        }

        private ExecutionInfo _executionInfo;
        private bool anyFailure = false;
        private bool hasExecutedAnything = false;
        public readonly bool isInitialized = false;

        private bool saveExecutionInfoWhenExecuting;

        private readonly object taskLock = new object();

        /// <summary>
        /// Starts the execution
        /// </summary>
        /// <param name="identifier">unique name of process</param>
        public BatchExecutionTracker(string identifier, bool persistExecutionInfoOnExecute = false)
        {
            this.identifier = "BatchProgress-" + identifier;
            this.isInitialized = false;
            this.saveExecutionInfoWhenExecuting = persistExecutionInfoOnExecute;
            // Without an initialized cache the tracker stays uninitialized and every public call
            // becomes a no-op.
            if (CacheManager.GetInitializationStatus())
            {
                //Get an already persisted status (in case if the execution already happened before)
                this._executionInfo = CacheManager.Get<ExecutionInfo>(this.identifier) ?? new ExecutionInfo();
                // Counts how many times this batch has been started across runs, because the info
                // is reloaded from the cache.
                _executionInfo.iterationCount++;
                this.isInitialized = true;
            }
        }

        /// <summary>
        /// Records an execution as Success
        /// </summary>
        /// <param name="module">Name of action (unique across project)</param>
        private void Success(String module)
        {
            if (_executionInfo.status.ContainsKey(module))
                _executionInfo.status[module] = Math.Abs(_executionInfo.status[module]);
            else
                _executionInfo.status.Add(module, 0);
        }

        /// <summary>
        /// Records a failure
        /// </summary>
        /// <param name="module">Name of action (unique across project)</param>
        private void Failure(String module)
        {
            anyFailure = true;
            if (_executionInfo.status.ContainsKey(module))
                _executionInfo.status[module] -= 1;
            else
                _executionInfo.status.Add(module, -1);
        }

        /// <summary>
        /// Checks whether a module has been executed before
        /// </summary>
        /// <param name="module">Name of action (unique across project)</param>
        private bool HasExecuted(String module)
        {
            if (_executionInfo.status.ContainsKey(module) && _executionInfo.status[module] >= 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs a specific module once
        /// </summary>
        /// <param name="moduleIdentifier">Name of action (unique across project)</param>
        /// <param name="module">Function that needs to be executed as part of this task</param>
        /// <param name="maxRetry">Max retries to be done in case of failure</param>
        /// <returns>true if the module was run, false if it was skipped or threw</returns>
        /// If original module method returns void, use this function like this:
        /// track.Execute("identifer", ()=>{ Console.WriteLine("One time execution"); });
        /// If original module method expects a return value, use the function like this
        /// track.Execute("identifer", ()=>{ Console.WriteLine("One time execution"); return true; });
        /// OR
        /// track.Execute("identifer", ()=>  true;});
        /// OR track.Execute("identifer",  OriginalFunctionReturningBoolValue);
        public bool Execute(String moduleIdentifier, Func<bool> module, int maxRetry = 0)
        {
            if (!isInitialized)
                return false;
            try
            {
                if (!HasExecuted(moduleIdentifier))
                {
                    if (maxRetry > 0)
                    {
                        if (_executionInfo.status.ContainsKey(moduleIdentifier))
                        {
                            // Skips once consecutive failures equal maxRetry; with maxRetry 2, a
                            // status of -2 blocks any further attempt, and maxRetry 0 means no
                            // limit.
                            if (_executionInfo.status[moduleIdentifier] * -1 == maxRetry)
                            {
                                Log.Error("Skipped PatchModule " + moduleIdentifier + " due to MaxRetry limit.");
                                return false;
                            }
                        }
                    }

                    hasExecutedAnything = true;
                    Log.Info("Executing Batch Task: " + moduleIdentifier);
                    var result = module();
                    if (result)
                        Success(moduleIdentifier);
                    else
                        Failure(moduleIdentifier);

                    if (saveExecutionInfoWhenExecuting)
                    {
                        CacheManager.Put(identifier, _executionInfo, true);
                    }

                    // True means the module ran, whether it returned success or failure.
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, moduleIdentifier);
                Failure(moduleIdentifier);
            }
            return false;
        }

        public bool ExecuteAsTask(String moduleIdentifier, Func<bool> module, int maxRetry = 0)
        {
            // Always returns true at once; the outcome is only persisted by the background task
            // through Track.
            Task.Run(() =>
            {
                lock (taskLock)
                {
                    this.Execute(moduleIdentifier, module, maxRetry);
                    if (!isInitialized)
                        Log.Info("BatchExecutionTracker not initialized!");
                    else if (!(AppConfig.IsDevMode && _executionInfo.isExecuted) || hasExecutedAnything)
                    {
                        if (anyFailure)
                            _executionInfo.isExecuted = false;
                        this.Track();
                    }
                }
            });
            return true;
        }

        public bool HasAnyPendingTask()
        {
            if (!isInitialized)
            {
                Log.Info("BatchExecutionTracker not initialized!");
                return false;
            }
            // Dev mode always reports pending work so patches can be run again.
            if (AppConfig.IsDevMode)
                return true;
            return !_executionInfo.isExecuted;
        }

        /// <summary>
        /// Completes the execution
        /// </summary>
        /// <param name="backupLogs">Backup the log file based on the identifier</param>
        /// <param name="emailNotify">Send notification when there is an failure</param>
        public void Done(bool backupLogs = false, bool emailNotify = false)
        {
            if (!isInitialized)
            {
                Log.Info("BatchExecutionTracker not initialized!");
                return;
            }
            // A dev-mode rerun that ran nothing keeps the saved state untouched.
            if (AppConfig.IsDevMode && _executionInfo.isExecuted && !hasExecutedAnything)
                return;
            // One failure anywhere marks the whole batch as not executed, so it runs again next
            // start for the modules that have not succeeded.
            _executionInfo.isExecuted = !anyFailure;

            if (_executionInfo.firstExecutionTime==null)
                _executionInfo.firstExecutionTime = DateTime.UtcNow;

            this.Track(backupLogs, emailNotify);
        }

        private void Track(bool backupLogs = false, bool emailNotify = false)
        {
            CacheManager.Put(identifier, _executionInfo, true);

            if (backupLogs)
            {
                Log.Info("BackingUp " + identifier + " logs...");
                FileUtil.CopyFile(String.Concat(ProductFolder.logRoot, "\\webapp\\util.txt"),
                                    String.Concat(Plugin.WebPortal.configDirectory, "\\patchLog\\util-" + identifier + "-" + Guid.NewGuid() + ".txt"));
                FileUtil.CopyFile(String.Concat(ProductFolder.logRoot, "\\webapp\\util.txt"),
                                    String.Concat(ProductFolder.logRoot, "\\webapp\\patch-" + identifier + "-" + Guid.NewGuid() + ".txt"));
            }

            // Notification goes out only when the batch is left incomplete.
            if (emailNotify && !_executionInfo.isExecuted)
                Tracker.Notify("BatchExecution", "\nBatchStatus-" + identifier + "\n\n" + _executionInfo.ToJsonString(true));
        }

        /// <summary>
        /// Marks the execution as done without running any module
        /// </summary>
        public void NoPatch()
        {
            if (!isInitialized)
            {
                Log.Info("BatchExecutionTracker not initialized!");
                return;
            }
            _executionInfo.isExecuted = true;

            CacheManager.Put(identifier, _executionInfo, true);
        }

        public static bool IsPatchSuccessful(string pluginName)
        {
            // The key must match the tracker identifier built as "BatchProgress-" +
            // "Patch-<version>-<plugin>", so the results are specific to one product version.
            string identifier = "BatchProgress-Patch-" + InstallationConfig.productVersion + "-" + pluginName;
            ExecutionInfo executionInfo = CacheManager.Get<ExecutionInfo>(identifier);

            // Counts as successful if any module was recorded and none of them is left failed
            // (a negative status).
            return executionInfo != null ? executionInfo.status.Count > 0 && executionInfo.status.Values.All(status => status >= 0) : false;
        }
        public static ExecutionInfo GetExecutionInfo(string pluginName)
        {
            string identifier = "BatchProgress-Patch-" + InstallationConfig.productVersion + "-" + pluginName;
            return CacheManager.Get<ExecutionInfo>(identifier);
        }
    }
}
