/*
 * Maps TaskInfo to its table for NHibernate. The composite key is taskType plus taskId, and only
 * the listed properties are stored, so runtime state such as progress, message and the taskData
 * dictionary is not saved.
 */
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;

public class TaskInfoMap : ClassMapping<TaskInfo>
{
    public TaskInfoMap()
    {
        ComposedId(map =>
        {
            map.Property(x => x.taskType);
            map.Property(x => x.taskId);
        });
        Property(x => x.id);
        Property(x => x.subTaskType);
        Property(x => x.executedBy);
        Property(x => x.taskName);
        Property(x => x.timeTaken);
        Property(x => x.lastRunTime);
        Property(x => x.lastSucccessTime);
        Property(x => x.lastFailureTime);
        Property(x => x.nextSchedule);
        Property(x => x.triggerCount);
        Property(x => x.runStatus);
        Property(x => x.lastTaskExecutionId);
        Property(x => x.currentTaskExecutionId);
        Property(x => x.result);
        // taskData is persisted only through this JSON column, whose length is set to 4001.
        Property(x => x.taskDataJson, mapping => { mapping.Length(4001); });
    }
}
