/*
 * Defines the stored log record for one executed item of a management sub-task, plus its
 * NHibernate mapping. Four ids identify each record: execution, sub-task, sequence and
 * sub-sequence. The full constructor stamps the current UTC time. It reads the product id from
 * MicroserviceContext and the audit, module, executor and parent execution ids from
 * ManagementTaskContext, so both contexts must be set when it runs. The dictionary-valued
 * properties are stored as JSON columns through JsonType. Equals compares the same four ids that
 * make up the mapped composite key.
 */
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Execution
{
    public class ManagementTaskExecutionLog
    {
        public virtual int executionId { get; set; }
        public virtual int subTaskId { get; set; }
        public virtual int sequenceId { get; set; }
        public virtual int subSequenceId { get; set; }
        public virtual int parentExecutionId { get; set; }
        public virtual string nodeId { get; set; }
        public virtual string nodeName { get; set; }
        public virtual int workflowUnitType { get; set; }
        public virtual DateTime executionTime { get; set; }
        public virtual int response { get; set; }
        public virtual int executionStatus { get; set; }
        public virtual int totalTimeSaved { get; set; }
        public virtual bool isPending { get; set; }
        public virtual int retryCount { get; set; }
        /// <summary>
        /// The full constructor creates this as an empty dictionary, but the parameterless
        /// constructor leaves it null.
        /// </summary>
        public virtual Dictionary<string, List<object>> changeInfo { get; set; }
        public virtual Dictionary<string, object> contextData { get; set; }
        public virtual Dictionary<string, object> details { get; set; }
        /// <summary>
        /// No constructor assigns this, so it stays null until a caller sets it, and GetTuple then
        /// passes null along.
        /// </summary>
        public virtual List<KeyValuePair<DateTime, string>> retryLog { get; set; }
        public virtual string errorMessage { get; set; }
        public virtual string executionMessage { get; set; }
        public virtual string warningMessage { get; set; }
        public virtual Dictionary<string, List<object>> transformedChangeInfo { get; set; }
        public virtual string contextDisplayName { get; set; }
        public virtual bool isRevertable { get; set; } = false;
        public virtual Dictionary<string, object> outputValue { get; set; }
        public virtual int actionId { get; set; }
        public virtual int classId { get; set; }
        public virtual int revertCount { get; set; }
        public virtual long auditId { get; set; }
        public virtual long executedBy { get; set; }
        public virtual int moduleId { get; set; }
        public virtual int executionSource { get; set; }
        public virtual int cpiType { get; set; }
        public virtual int cpiId { get; set; }
        public virtual int serviceId { get; set; }

        /// <summary>
        /// Leaves every property at its default. NHibernate uses this constructor to build
        /// instances from database rows.
        /// </summary>
        public ManagementTaskExecutionLog() { }
        /// <summary>
        /// Note that subSequenceId is the last parameter, not next to sequenceId, so callers
        /// passing arguments by position must keep this order.
        /// </summary>
        public ManagementTaskExecutionLog(int executionId, int subTaskId, int sequenceId, string nodeId, string nodeName, int workflowUnitType, int executionStatus, bool isPending, int subSequenceId)
        {
            // Records which product wrote the log. The value comes from the ambient microservice
            // context, not from a parameter.
            serviceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();

            ManagementTaskContext currentTaskcontext = ManagementTaskContext.GetCurrentContext();

            this.executionId = executionId;
            this.subTaskId = subTaskId;
            this.sequenceId = sequenceId;
            this.subSequenceId = subSequenceId;
            this.nodeId = nodeId;
            this.nodeName = nodeName;
            this.workflowUnitType = workflowUnitType;
            this.isPending = isPending;
            // Always UTC and set at construction, so it marks when the log object was created, not
            // when it was saved.
            executionTime = DateTime.UtcNow;
            this.executionStatus = executionStatus;
            changeInfo = new Dictionary<string, List<object>>();
            transformedChangeInfo = new Dictionary<string, List<object>>();
            revertCount = 0;
            // These four values are copied from the current management task context, so every log
            // built in the same context shares them.
            auditId = currentTaskcontext.auditId;
            moduleId = currentTaskcontext.moduleId;
            executedBy = currentTaskcontext.executedBy;
            parentExecutionId = currentTaskcontext.parentExecutionId;
        }
        /// <summary>
        /// Builds a pair keyed only by sequenceId, for example sequenceId 3 gives (3,
        /// (executionTime, executionStatus, isPending, retryCount, retryLog)). subSequenceId is
        /// left out, so two logs with the same sequenceId produce the same key.
        /// </summary>
        public virtual KeyValuePair<int, Tuple<DateTime, int, bool, int, List<KeyValuePair<DateTime, string>>>> GetTuple()
        {
            var itemTuple = new KeyValuePair<int, Tuple<DateTime, int, bool, int, List<KeyValuePair<DateTime, string>>>>(sequenceId, new Tuple<DateTime, int, bool, int, List<KeyValuePair<DateTime, string>>>(executionTime, executionStatus, isPending, retryCount, retryLog));
            return itemTuple;
        }
        public override bool Equals(object obj)
        {
            // The `is` test is false for null, so Equals(null) returns false here.
            if (!(obj is ManagementTaskExecutionLog))
                return false;

            ManagementTaskExecutionLog other = (ManagementTaskExecutionLog)obj;

            // Two logs are equal only when all four key ids match, the same columns as the
            // composed id in the mapping.
            if (other?.executionId == executionId && other.subTaskId == subTaskId && other.sequenceId == sequenceId && other.subSequenceId == subSequenceId)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            // Joins three ids, for example 12, 4 and 3 become "12|4|3", then hashes that string.
            // Equal logs still hash alike, while logs that differ only in subSequenceId share a
            // hash but compare unequal.
            return string.Join("|", new List<object> { executionId, subTaskId, sequenceId }).GetHashCode();
        }

    }
    #region DB mapping class

    public class ManagementTaskExecutionLogMap : ClassMapping<ManagementTaskExecutionLog>
    {
        public ManagementTaskExecutionLogMap()
        {
            // The four-column composite key means each (execution, sub-task, sequence,
            // sub-sequence) combination maps to at most one row.
            ComposedId(map =>
            {
                map.Property(x => x.executionId);
                map.Property(x => x.subTaskId);
                map.Property(x => x.sequenceId);
                map.Property(x => x.subSequenceId);

            });
            // Message columns are declared with length 4001.
            Property(x => x.executionMessage, mapping => mapping.Length(4001));
            Property(x => x.executionTime);
            Property(x => x.executionStatus);
            Property(x => x.totalTimeSaved);
            Property(x => x.isPending);
            Property(x => x.retryCount);
            Property(x => x.nodeId);
            Property(x => x.nodeName);
            Property(x => x.errorMessage, mapping => mapping.Length(4001));
            Property(x => x.warningMessage, mapping => mapping.Length(4001));
            Property(x => x.workflowUnitType);
            // The JsonType custom type serializes the dictionary, and the column is created with
            // SQL type json. The other dictionary properties below follow the same pattern.
            Property(x => x.changeInfo, map =>
            {
                map.Type<JsonType<Dictionary<string, List<object>>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.transformedChangeInfo, map =>
            {
                map.Type<JsonType<Dictionary<string, List<object>>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.details, map =>
            {
                map.Type<JsonType<Dictionary<string, object>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.contextData, map =>
            {
                map.Type<JsonType<Dictionary<string, object>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.isRevertable);
            Property(x => x.contextDisplayName);
            Property(x => x.outputValue, map =>
            {
                map.Type<JsonType<Dictionary<string, object>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.actionId);
            Property(x => x.classId);
            Property(x => x.revertCount);
            Property(x => x.moduleId);
            Property(x => x.auditId);
            Property(x => x.executedBy);
            Property(x => x.parentExecutionId);
            Property(x => x.executionSource);
            Property(x => x.cpiType);
            Property(x => x.cpiId);
            Property(x => x.serviceId);
        }
    }
    #endregion
}
