/*
 * Maps the ManagementSubTask entity to its table with NHibernate's by-code mapping. Each sub-task
 * row is keyed by its execution and sub-task ids together. Counters, flags, times and ids map as
 * plain columns. Sets and dictionaries are stored as JSON, and long text fields get an explicit
 * length.
 */
namespace Zalmevan.ProductCore.Essentials.Mgmt.Execution
{
    using System;
    using System.Collections.Generic;
    using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
    using NHibernate.Mapping.ByCode.Conformist;

    public class ManagementSubTaskMap:ClassMapping<ManagementSubTask>
    {
        public ManagementSubTaskMap()
        {
            // The key is composite, so one executionId can own many sub-tasks. A row is found only
            // by the pair, and the entity class must supply equality over both values for
            // NHibernate's identity handling.
            ComposedId(map =>
            {
                map.Property(x => x.executionId);
                map.Property(x => x.subTaskId);
            });
            // Properties given no options take their column name and type from NHibernate's
            // defaults.
            Property(x => x.hasPendingTask);
            Property(x => x.totalTimeSaved);
            Property(x => x.retryCount);
            Property(x => x.nextRetryTime);
            Property(x => x.displayName);
            Property(x => x.displayId);
            Property(x => x.isFailed);
            Property(x => x.failureCount);
            Property(x => x.succeededCount);
            Property(x => x.actionStatusAsNoneCount);
            Property(x => x.failedActions, map =>
            {
                // The set is serialized through JsonType into a column declared with SQL type
                // json. Because it is a HashSet, a repeated action name is kept only once.
                map.Type<JsonType<HashSet<string>>>();
                map.Column(col => col.SqlType("json"));
            });
            // Length 4001 sets the column size NHibernate uses for schema generation and for
            // string parameters on this field.
            Property(x => x.state, mapping => { mapping.Length(4001); });
            Property(x => x.updateTime);
            Property(x => x.creationTime);
            Property(x => x.waitingForApproval);
            Property(x => x.approvalRequests, map =>
            {
                map.Type<JsonType<HashSet<Guid>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.waitingForDependency);
            Property(x => x.changeInfo, map =>
            {
                // Values are List<object>, so their element types after a round trip depend on how
                // JsonType deserializes them.
                map.Type<JsonType<Dictionary<string, List<object>>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.objRef, map =>
            {
                map.Type<JsonType<Dictionary<string, object>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.uniqueKey, mapping => { mapping.Length(4001); });
            Property(x => x.failureMessage, mapping => { mapping.Length(4001); });
            Property(x => x.status);
            Property(x => x.revertableActionCount);
            Property(x => x.revertCount);
            Property(x => x.auditId);
            Property(x => x.moduleId);
            Property(x => x.executedBy);
            Property(x => x.parentExecutionId);
            Property(x => x.totalExecutedItemLogCount);
            Property(x => x.executionSource);
            Property(x => x.cpiType);
            Property(x => x.cpiId);
            Property(x => x.serviceId);
        }
    }
}
