/*
 * A periodic task whose hooks accept everything: CanStart always succeeds, every task and user
 * passes the access check, and Start does nothing.
 */
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.Common.Utils;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.HeadlessChrome
{
    public class ChromeExportJob : IPeriodicTask
    {
        public TaskResult CanStart(int taskId, Dictionary<string, object> taskData)
        {
            return TaskResult.Success; 
        }

        public Func<int, long, bool> RegisterAccessChecker()
        {
            return (taskId,userId) => {

                return true;
            };
        }

        /// <summary>
        /// The next run time is always the current local time, whenever the getter is asked.
        /// </summary>
        public Func<int, DateTime> RegisterNextScheduleTimeGetter()
        {
            return (taskId) =>
            {
                return DateTime.Now;
            };
        }


        public void Start(int taskId, Dictionary<string, object> taskData)
        {
        }
    }
}
