/*
 * Defines the persisted record of one task execution and its NHibernate mapping. A TaskDetail is
 * created at start with a UTC start time. Update copies the live TaskInfo state into it, inserting
 * the row on the first call and updating it afterwards, and End stamps the result, end time and
 * duration. MarkUncompletedTasks runs a bulk update that marks executions left unfinished since
 * the previous check as interrupted, using a cached timestamp to bound that window.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement
{
    public class TaskDetail
    {
        /// <summary>
        /// Identity key generated by the database. 0 means the row is not inserted yet, which is
        /// how Update chooses between insert and update.
        /// </summary>
        public virtual int executionId { get; set; }
        public virtual string taskType { get; set; }

        public virtual int subTaskType { get; set; }
        public virtual int taskId { get; set; }

        public virtual string taskName { get; set; }
        public virtual int status { get; set; }
        public virtual DateTime startTime { get; set; }
        public virtual DateTime endTime { get; set; }
        /// <summary>
        /// Seconds between startTime and endTime, set by End.
        /// </summary>
        public virtual Double timeTaken { get; set; }
        public virtual long executor { get; set; }
        public virtual bool isSuccess { get; set; }
        public virtual int result { get; set; }

        public virtual string message { get; set; }
        public virtual string data { get; set; }
        /// <summary>
        /// Holds either a TaskProgress's own type value or the assembly-qualified type name of
        /// other result data stored in data.
        /// </summary>
        public virtual string dataType { get; set; }

        /// <summary>
        /// Filled from SubTaskProgress's counters by UpdateTaskStatus.
        /// </summary>
        public virtual int totalSubTask { get; set; }
        public virtual int failedSubTask { get; set; }

        public virtual int totalExecutionLog { get; set; }
        public virtual int successExecutionLog { get; set; }
        public virtual int partialSuccessExecutionLog { get; set; }
        public virtual int failedExecutionLog { get; set; }
        public virtual bool hideInActivityHistory { get; set; }
        public virtual bool isPausable { get; set; }


        public virtual int serviceId { get; set; }

        /// <summary>
        /// Stored as JSON in a json-typed column through the mapping below.
        /// </summary>
        public virtual List<string> itemTypes { get; set; }

        public TaskDetail()
        {

        }

        /// <summary>
        /// executionId defaults to 0 so that the first Update inserts a new row.
        /// </summary>
        public TaskDetail(int serviceId, string taskType, int taskId, string taskName, int executionId=0, bool hideInActivityHistory = false, List<string> itemTypes = null, bool isPausable = true)
        {
            this.serviceId = serviceId;
            this.taskType = taskType;
            this.taskId = taskId;
            this.taskName = taskName;
            this.executionId = executionId;
            this.startTime = DateTime.UtcNow;
            this.hideInActivityHistory = hideInActivityHistory;
            this.itemTypes = itemTypes;
            this.isPausable = isPausable;
        }

        public virtual void Update(TaskInfo taskInfo)
        {
            status = taskInfo.runStatus;
            subTaskType = taskInfo.subTaskType;
            message = taskInfo.message;

            if (taskInfo.progressInfo != null)
            {
                data = taskInfo.progressInfo.ToJsonString();
                dataType = taskInfo.progressInfo.type;
            }

            // After the insert, executionId is copied to taskInfo.currentTaskExecutionId so the
            // running task keeps the row's key.
            if (executionId == 0)
            {
                DBService.Insert(this, false);
                taskInfo.currentTaskExecutionId = executionId;
            }
            else
                DBService.Update(this, true);

        }

        public virtual void End(TaskInfo taskInfo, TaskResult taskResult)
        {
            try
            {
                isSuccess = taskResult.isSuccess;
                // A Stopped run is stored as Completed; every other run status is stored
                // unchanged.
                status = taskInfo.runStatus == (int)TaskStatus.Stopped ? (int)TaskStatus.Completed : taskInfo.runStatus;
                message = taskResult.message;
                result = taskResult.result;
                endTime = DateTime.UtcNow;
                // A run that started 90 seconds before End is recorded with timeTaken 90.0.
                timeTaken = endTime.Subtract(startTime).TotalSeconds;
                if (taskResult.data != null)
                {
                    data = taskResult.data.ToJsonString();
                    if (taskResult.data.GetType() == typeof(TaskProgress))
                    {
                        dataType = ((TaskProgress)taskResult.data).type;
                    }
                    else
                        dataType = taskResult.data.GetType().AssemblyQualifiedName;
                }
                DBService.Update(this, true);
            }
            catch (Exception e)
            {
                // Failures are logged with the result JSON and swallowed, so finishing a task is
                // not broken by a persistence error.
                Log.Exception(e, taskResult?.ToJsonString());
            }
        }

        /// <summary>
        /// Cache key holding the UTC time of the last sweep for interrupted tasks.
        /// </summary>
        public static string persistentKey = "TaskDetail.LastCompletionVerifyTime";

        public static void MarkUncompletedTasks()
        {
            try
            {
                var lastPersistentDate = CacheManager.Get<DateTime>(persistentKey);
                // With no stored time yet, the first call only records the current time and marks
                // nothing.
                if (lastPersistentDate == default(DateTime))
                {
                    CacheManager.Put(persistentKey, DateTime.UtcNow, true);
                    return;
                }

                using (var session = DBService.GetSession(false))
                {
                    var query = session.CreateCriteria<TaskDetail>();
                    // Only executions started since the previous sweep, and not Completed or
                    // Paused, are selected.
                    query.Add(Restrictions.Ge(nameof(startTime), lastPersistentDate));
                    query.Add(Restrictions.Not(Restrictions.In(nameof(status),
                        new List<int> { (int)TaskStatus.Completed, (int)TaskStatus.Paused })));

                    // The update text names columns directly, so the property names are converted
                    // from camel case to underscore case to match them.
                    var statusKey = StringUtil.CamelCaseToUnderscroreCase(nameof(status));
                    var isSuccessKey = StringUtil.CamelCaseToUnderscroreCase(nameof(isSuccess));

                    string updateString = $"{statusKey} = {TaskStatus.Interrupted}" + $", {isSuccessKey} = false";

                    var response = query.Update(updateString);

                    // The stored time moves only after the update succeeds. After an exception it
                    // stays put, so the next call sweeps the same window again.
                    CacheManager.Put(persistentKey, DateTime.UtcNow, true);
                    Log.Info("Response: " + response);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
    }

    public class TaskDetailMap : ClassMapping<TaskDetail>
    {
        /// <summary>
        /// Columns follow the mapper's defaults. message, dataType and data get length 4001, and
        /// itemTypes uses the custom JsonType over a json column.
        /// </summary>
        public TaskDetailMap()
        {
            Id(x => x.executionId, map => { map.Generator(Generators.Identity); });
            Property(x => x.taskType);
            Property(x => x.taskId);

            Property(x => x.subTaskType);
            Property(x => x.status);

            Property(x => x.taskName);
            Property(x => x.startTime);
            Property(x => x.endTime);
            Property(x => x.timeTaken);
            Property(x => x.executor);
            Property(x => x.isSuccess);
            Property(x => x.message, (mapping) => { mapping.Length(4001); });
            Property(x => x.dataType, (mapping) => { mapping.Length(4001); });
            Property(x => x.data, (mapping) => { mapping.Length(4001); });
            Property(x => x.totalSubTask);
            Property(x => x.failedSubTask);
            Property(x => x.totalExecutionLog);
            Property(x => x.successExecutionLog);
            Property(x => x.partialSuccessExecutionLog);
            Property(x => x.failedExecutionLog);
            Property(x => x.hideInActivityHistory);
            Property(x => x.serviceId);
            Property(x => x.itemTypes, map =>
            {
                map.Type<AutomatedDataCollection.JsonCustomNhibernateType.JsonType<List<string>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.isPausable);
        }
    }
}
