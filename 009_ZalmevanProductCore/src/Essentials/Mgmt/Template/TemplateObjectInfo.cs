/*
 * Distributes the attribute changes of a management task execution over the templates that list
 * them. UpdateChangeInfo reads the current management and task contexts, builds an instance from
 * the ongoing subtask's execution log, and calls UpdateTemplateInfo with the context's template
 * map. The constructor flattens the log's context data and output values into ObjectInfo.
 * UpdateTemplateInfo makes a JSON clone per template holding the changed global ids that template
 * lists, plus one clone with TemplateId -1 for unclaimed changes, and sends each clone to
 * MgmtAttributeSummary.CreateOrUpdate. Finally TemplatedObject.UpdateOrDelete receives the
 * collected results.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Template
{
    public class TemplateObjectInfo
    {
        public static string tablePreffix = "pc_ot_";

        #region Fields
        public virtual int TemplateId { get; set; }
        public virtual long ExecutionId { get; set; }
        public Zalmevan.ProductCore.Essentials.Mgmt.Execution.ManagementTaskExecutionLog executionLog;
        public virtual string Persistent { get; set; }
        public virtual Dictionary<string, object> ObjectInfo { get; set; }
        public virtual string UsedBy { get; set; }
        public virtual Dictionary<string, object> changesByGlobalId { get; set; }

        public virtual DateTime LastUpdatedOn { get; set; }
        public virtual bool byInteractiveMode { get; set; }
        #endregion

        public TemplateObjectInfo()
        {

        }

        /// <summary>
        /// Builds a snapshot from an execution log: LastUpdatedOn comes from dateTime, a delegation
        /// context, when present, supplies the interactive flag and user mail, and every
        /// context-data and output key is cut to its segment after the last pipe, e.g. Group|Email
        /// becomes Email. Output values are written after context data, so on a shared short name
        /// the output value wins; the log and its contextData must be non-null.
        /// </summary>
        public TemplateObjectInfo(ManagementTaskExecutionLog taskExecutionLog, string persistentModel, System.DateTime dateTime)
        {
            var taskContext = ManagementTaskContext.GetCurrentContext();
            executionLog = taskExecutionLog;
            LastUpdatedOn = dateTime;
            Persistent = persistentModel;
            ExecutionId = executionLog.executionId;
            ObjectInfo = new Dictionary<string, object>();
            var delegationCtx = DelegationContext.GetCurrentContext();
            if (delegationCtx != null)
            {
                byInteractiveMode = delegationCtx.byInteractiveMode;
                UsedBy = delegationCtx.user?.mail;
            }
            foreach (var objP in executionLog.contextData)
            {
                var actualProp = objP.Key.Split('|').LastOrDefault();
                ObjectInfo[actualProp] = objP.Value;
            }

            if (executionLog.outputValue != null)
            {
                foreach (var objP in executionLog.outputValue)
                {
                    var actualProp = objP.Key.Split('|').LastOrDefault();
                    ObjectInfo[actualProp] = objP.Value;
                }
            }
        }

        /// <summary>
        /// Does nothing unless a management task context exists and the current task info, the
        /// ongoing execution log and its context data are all present; the task's start time
        /// becomes LastUpdatedOn. Exceptions are logged and not rethrown.
        /// </summary>
        public static void UpdateChangeInfo()
        {
            try
            {
                var taskContext = ManagementTaskContext.GetCurrentContext();
                if (taskContext != null)
                {
                    TaskInfo taskInfo = TaskContext.GetCurrent();
                    ManagementTaskExecutionLog executionInfo = taskContext.executionProgress.onGoingSubTask.currentExecutionLog;
                    if (taskInfo != null && executionInfo != null && executionInfo.contextData != null)
                    {
                        var objTemplate = new TemplateObjectInfo(taskContext.executionProgress.onGoingSubTask.currentExecutionLog, taskContext.persistentModel, taskInfo.taskDetail.startTime);
                        objTemplate.UpdateTemplateInfo(taskContext.templateInfo);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// templateInfos maps a template id to a dictionary keyed by global id. Each changed id
        /// goes to the first template in enumeration order that lists it, taking that template's
        /// value, and is then removed from the working copy, so no id reaches two templates.
        /// Example: changes a and c with template 5 listing a and b give template 5 the change a,
        /// and c falls through to the -1 clone.
        /// </summary>
        public void UpdateTemplateInfo(Dictionary<int, Dictionary<string, object>> templateInfos)
        {
            // The change map is copied so removing claimed ids leaves executionLog.changeInfo
            // intact.
            var clonedChangedInfo = new Dictionary<string, List<object>>(executionLog.changeInfo);
            var templated = new Dictionary<int, TemplatedObject>();
            if (templateInfos != null)
                foreach (var tmpInfo in templateInfos)
                {
                    var clone = this.CloneByJson();
                    clone.TemplateId = tmpInfo.Key;
                    clone.changesByGlobalId = new Dictionary<string, object>();
                    var changedIds = clonedChangedInfo.Keys.Intersect(tmpInfo.Value.Keys).ToList();
                    foreach (var chId in changedIds)
                    {
                        clone.changesByGlobalId[chId] = tmpInfo.Value[chId];
                        clonedChangedInfo.Remove(chId);
                    }
                    // A template that claims no change produces no summary.
                    if (clone.changesByGlobalId.Count > 0)
                        MgmtAttributeSummary.CreateOrUpdate(clone, templated);
                }
            // Changes no template claimed go into one clone with TemplateId -1, taking element 1
            // of each change's list, so every such list must hold at least two items.
            if (clonedChangedInfo.Count > 0)
            {
                var clone = this.CloneByJson();
                clone.TemplateId = -1;
                clone.changesByGlobalId = new Dictionary<string, object>();
                foreach (var hasChanged in clonedChangedInfo)
                {
                    clone.changesByGlobalId[hasChanged.Key] = hasChanged.Value[1];
                }
                MgmtAttributeSummary.CreateOrUpdate(clone, templated);
            }
            // The templated map shared by every CreateOrUpdate call is handed over as a list of
            // its values, together with this instance.
            TemplatedObject.UpdateOrDelete(this, templated.Values.ToList());
        }
    }
}
