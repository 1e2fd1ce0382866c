/*
 * Exposes HTTP endpoints under api/task to start, pause and resume periodic tasks, print their
 * running state and page through stored execution details. Execute passes the type and id to
 * TaskManager.Run together with the delegated user's id. Pause and Resume both go through
 * UpdateTaskJob, which first asks IsTaskAllowed. It then acts on a single task instance when an id
 * is given, on a whole task type otherwise, or on every task when the type is "ALL". The read
 * endpoints pass straight through to TaskDetailRetriever and TaskInfo.Get.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ResilienceTaskManagement;
using Zalmevan.ProductCore.Essentials.Security;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement
{
    [Route("api/task")]
    [ApiController]
    public class TaskController : ControllerBase
    {
        /// <summary>
        /// Task types listed here skip the super-admin rule and are governed by a license feature
        /// and ownership instead; see IsTaskAllowed.
        /// </summary>
        private readonly HashSet<string> splTaskType = new HashSet<string> { "ManagementActionTask" };

        /* @api {GET} http://localhost/api/task/execute/:type/:id
         * @apiName ExecuteTask
         * @apiGroup Task
         *
         * @apiParam {String} type Task type. You can get this from the scripts section. This will be in the format "ScriptName." For example, "ActivityHistory."
         * @apiParam {int} id Task id. You can get this parameter from runningstatus task list api.
         */

        [HttpGet]
        [Route("execute/{type}/{id}")]
        public object Execute(string type, int id = 0)
        {
            // SyncSourceConfig.GetTaskName supplies the task name. The result is logged as JSON
            // and then returned unchanged.
            var result = TaskManager.Run(type, id, DelegationContext.GetCurrentContext().userId, SyncSourceConfig.GetTaskName(type, false), 0, null);
            Log.Info(result.ToJsonString());
            return result;
        }

        /* @api {GET} http://localhost/api/task/pause/:type/:id
         * @apiName PauseTask
         * @apiGroup Task
         *
         * @apiParam {String} type Task type. You can get this from the scripts section. This will be in the format "ScriptName." For example, "ActivityHistory."
         * @apiParam {int} id Task id. You can get this parameter from runningstatus task list api.
         *
         * @apiSuccessExample {string} Success-Response:
         * HTTP/1.1 200 OK
         * true
         */

        [HttpGet]
        [Route("pause/{type}/{id}")]
        public object Pause(string type, int id = 0)
        {
            return UpdateTaskJob(type, id, true);
        }

        /* @api {GET} http://localhost/api/task/resume/:type/:id
         * @apiName ResumeTask
         * @apiGroup Task
         *
         * @apiParam {String} type Task type. You can get this from the scripts section. This will be in the format "ScriptName." For example, "ActivityHistory."
         * @apiParam {int} id Task id. You can get this parameter from runningstatus task list api.
         *
         * @apiSuccessExample {string} Success-Response:
         * HTTP/1.1 200 OK
         * true
         */

        [HttpGet]
        [Route("resume/{type}/{id}")]
        public object Resume(string type, int id = 0)
        {
            return UpdateTaskJob(type, id, false);
        }

        [HttpGet]
        [Route("runningstatus")]
        [AllowLocalhostOnly]
        public string PrintStatus()
        {
            // AllowLocalhostOnly restricts this endpoint; it returns TaskManager's text dump as
            // is.
            return TaskManager.Print();
        }

        [HttpGet]
        [Route("taskDetail/listByUser/{pageIndex}")]
        [CancelableQuery]
        public object taskDetailByUser(int pageIndex = 0)
        {
            return TaskDetailRetriever.GetByLoggedInUser(pageIndex);
        }

        [HttpGet]
        [Route("taskDetail/getTaskDataById/{executionId}/{pageIndex}")]
        [CancelableQuery]
        public object getTaskDataById(int executionId, int pageIndex = 0)
        {
            return TaskDetailRetriever.GetByTaskId(executionId, pageIndex);
        }

        [HttpGet]
        [Route("taskDetail/listByTask/{taskType}/{taskId}/{pageIndex}")]
        [CancelableQuery]
        public object taskDetailByUser(string taskType, int taskId, int pageIndex = 0)
        {
            return TaskDetailRetriever.GetByTaskTypeAndId(taskType, taskId, pageIndex);
        }

        [HttpGet]
        [Route("taskInfo/listByTask/{taskType}/{taskId}")]
        [CancelableQuery]
        public object taskInfoByUser(string taskType, int taskId)
        {
            return TaskInfo.Get(taskType, taskId, 0);
        }
        
        // Allow single user job pause
        public bool UpdateTaskJob(string type, int id, bool status)
        {           
            // A true status means pause and false means resume. Anything IsTaskAllowed refuses
            // returns false without changes.
            if (IsTaskAllowed(type, id))
            {
                if (id != 0)
                {
                    var taskInfo = TaskInfo.Get(type, id, 0);

                    if (status)
                    {
                        if (taskInfo == null)
                            return false;

                        // Pausing an instance only sets its status to PreparingToPause and
                        // returns. Nothing here waits for the pause to take effect.
                        taskInfo.UpdateStatus(TaskStatus.PreparingToPause);
                        return true;
                    }

                    // Resuming ignores taskInfo and needs a resumable job known to
                    // ResilienceTaskManager. The resume runs on a thread-pool thread, and the
                    // request returns true without waiting for it.
                    var resumeableTask = ResilienceTaskManager.GetResumableJob(type, id);
                    if (resumeableTask != null)
                    {
                        Task.Run(() => ResilienceTaskManager.Resume(resumeableTask));
                        return true;
                    }

                    return false;
                }

                // With id 0 and type "ALL", the global pause flag is set and the pausing user's
                // display name is recorded as the reason. Resuming clears the flag and the reason.
                if (type == "ALL")
                {
                    TaskSettings.pauseAll = status;
                    TaskSettings.pauseAllReason = status ? "The job has been paused by user '" + DelegationContext.GetCurrentContext().user.displayName + "'" : "";
                    return true;
                }

                Log.Info("Updating task status for " + type + " with " + !status + " status.");
                // Otherwise the per-type settings are changed. An unknown type yields null
                // settings, so the call returns false.
                var taskSettings = TaskSettings.For(type);
                if (taskSettings != null)
                {
                    taskSettings.isPaused = status;
                    return true;
                }
            }

            return false;
        }

        // Allowing pause to all user for user operation tasks
        // Allow pause of any task to a super admin
        private bool IsTaskAllowed(string taskType, int id)
        {
            // Special types need the workflow operation feature licensed, and the logged-in user
            // must be the one who executed that instance. A missing instance or a different
            // executor is refused, even for a super admin, because the super-admin check sits in
            // the else branch.
            if (splTaskType.Contains(taskType))
            {
                //Allowing for spl workflow based operations - Spl Feature License
                if (!LicenseManagement.CheckIsFeatureAllowed(FeatureNames.Workflow, FeatureNames.HandleOperation))
                    return false;

                var taskInfo = TaskInfo.Get(taskType, id, 0);

                if (taskInfo != null)
                {
                    var taskExecutor = taskInfo.executedBy;
                    if (taskExecutor == AppAuthenticator.GetLoggedInUserId())
                        return true;
                }
            }
            else if (DelegationContext.GetCurrentContext().user.isSuperAdmin)
                return true;

            return false;
        }
    }
}
