/*
 * Builds a persisted record of a dependency raised while a management task runs, stamped with the
 * ids of the current ManagementTaskContext and its execution log. DependencyInfoMap maps it with
 * NHibernate, using workflowId, subTaskId, sequenceId, executionId and subSequenceId as a
 * composite key. Equals and GetHashCode use those same five fields, which NHibernate relies on to
 * identify composite-keyed rows.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Function.Dependency
{
    public class DependencyInfo
    {

        public virtual string dependencyName { get; set; }



        public virtual int workflowId { get; set; }



        public virtual int subTaskId { get; set; }

        public virtual int sequenceId { get; set; }

        public virtual int subSequenceId { get; set; }

        public virtual int taskDetailId { get; set; }



        public virtual int executionId { get; set; }



        public virtual DateTime addedOn { get; set; }



        public virtual DateTime triggerAfter { get; set; }



        public virtual string function { get; set; }



        public virtual string sourceData { get; set; }



        public virtual string toUpdate { get; set; }
        /// <summary>
        /// Starts as an empty list so it is never null on new objects, and is stored as a JSON
        /// column by the mapping below.
        /// </summary>
        public virtual List<string> dependentList { get; set; } = new List<string>();

        public virtual bool isMainSource { get; set; }

        public DependencyInfo(string dependencyName, string function, Dictionary<string, object> sourceData, Dictionary<string, object> toUpdate, bool isMainSource = false)
        {
            this.dependencyName = dependencyName;
            // This constructor needs an active management task context and execution log, so it
            // must run inside a task execution.
            var currentMGMTContext = ManagementTaskContext.GetCurrentContext();
            var currentMgmtLog = currentMGMTContext.GetCurrentExecutionLog();
            // workflowId takes cpiId only when the log's profile type is WorkflowProfile;
            // otherwise it is 0.
            workflowId = currentMgmtLog.cpiType == (int)Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile.ConfigurationProfileType.WorkflowProfile ? currentMgmtLog.cpiId : 0;
            sequenceId = currentMGMTContext.sequenceId;
            taskDetailId = currentMGMTContext.taskDetailId;
            subTaskId = currentMGMTContext.subTaskId;
            executionId = currentMGMTContext.executionId;
            subSequenceId = currentMGMTContext.subSequenceId;
            addedOn = DateTime.UtcNow;
            var dependencyConfig = DependencyTracker.GetDependency(dependencyName);
            // When no configuration exists for the name, triggerAfter keeps its default DateTime
            // value.
            if (dependencyConfig != null)
            {
                // For example, addedOn 10:00 UTC with timeToVerify 15 gives triggerAfter 10:15
                // UTC.
                triggerAfter = addedOn.AddMinutes(dependencyConfig.timeToVerify);
            }
            this.function = function;
            // Both dictionaries are stored as JSON strings, and the mapping sets these columns to
            // length 4001.
            this.sourceData = sourceData.ToJsonString();
            this.toUpdate = toUpdate.ToJsonString();
            this.isMainSource = isMainSource;
        }

        /// <summary>
        /// NHibernate needs this parameterless constructor to build instances from rows.
        /// </summary>
        public DependencyInfo()
        {

        }

        /// <summary>
        /// Equality compares only workflowId, subTaskId, sequenceId, executionId and subSequenceId. Any exception
        /// yields false.
        /// </summary>
        public override bool Equals(object obj)
        {

            try
            {
                if (obj is not DependencyInfo)
                {
                    return false;
                }

                var dependencyInfo = (DependencyInfo)obj;
                // dependencyName and taskDetailId are not compared, so two records from the same
                // execution step with different names are equal.
                if (dependencyInfo?.workflowId == workflowId && dependencyInfo.subTaskId == subTaskId
                      && dependencyInfo.sequenceId == sequenceId && dependencyInfo.executionId == executionId
                      && dependencyInfo.subSequenceId == subSequenceId)
                {
                    return true;
                }

            }
            catch (Exception)
            {

            }
            return false;

        }

        public override int GetHashCode()
        {
            // Hashes the same five fields as Equals joined with "|", e.g. "5|2|3|100|1".
            return string.Join("|", new List<object>() { workflowId, subTaskId, sequenceId, executionId, subSequenceId }).GetHashCode();
        }

    }


    public class DependencyInfoMap : ClassMapping<DependencyInfo>
    {

        public DependencyInfoMap()
        {
            // These five columns form the row key, matching the fields that Equals compares.
            ComposedId(map =>
            {
                map.Property(x => x.workflowId);
                map.Property(x => x.subTaskId);
                map.Property(x => x.sequenceId);
                map.Property(x => x.executionId);
                map.Property(x => x.subSequenceId);
            });
            Property(x => x.taskDetailId);
            Property(x => x.dependencyName);
            Property(x => x.addedOn);
            Property(x => x.triggerAfter);
            Property(x => x.isMainSource);
            Property(x => x.function);
            Property(x => x.sourceData, mapping => { mapping.Length(4001); });
            Property(x => x.toUpdate, mapping => { mapping.Length(4001); });
            Property(x => x.dependentList, map =>
            {
                // The JsonType custom type converts the list to and from a column declared with
                // SQL type json.
                map.Type<JsonType<List<string>>>();
                map.Column(col => col.SqlType("json"));
            });


        }
    }

}
