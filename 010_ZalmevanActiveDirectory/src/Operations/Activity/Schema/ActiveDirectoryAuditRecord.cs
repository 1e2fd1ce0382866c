/*
 * Represents one Windows event log record, read from event XML by XmlSerializer and stored through
 * the persistence layer. Properties marked XmlIgnore are not read from the XML; Transform and
 * other code fill them afterwards. Two records are equal when tenant, machine, computer name,
 * event id and event record id all match. GetHashCode hashes the same values, so hashed
 * collections agree with Equals.
 */
using Zalmevan.ActiveDirectory.Operations.Activity.Configurations;
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using System.Diagnostics.Eventing.Reader;
using System.Xml.Serialization;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class ActiveDirectoryAuditRecord
    {
        public const string TablePrefix = "ad_audit_";

        public virtual int TenantId { get; set; }

        [XmlIgnore]
        public virtual int MachineId { get; set; }

        public virtual string Computer { get; set; }

        /// <summary>
        /// The XML element is Provider_Name, but the value is kept as Source.
        /// </summary>
        [XmlElement(ElementName = "Provider_Name")]
        public virtual string Source { get; set; }

        public virtual Guid? Provider_Guid { get; set; }

        public virtual string Provider_EventSourceName { get; set; }

        public virtual int EventID { get; set; }

        public virtual int EventID_Qualifiers { get; set; }

        public virtual short Version { get; set; }

        public virtual short Level { get; set; }

        public virtual string LevelDisplayName { get; set; }

        public virtual int Task { get; set; }

        public virtual string TaskDisplayName { get; set; }

        public virtual short Opcode { get; set; }

        public virtual StandardEventOpcode OpcodeDisplayName { get; set; }

        public virtual string Keywords { get; set; }

        public virtual DateTime TimeCreated_SystemTime { get; set; }

        public virtual Int64 TimeCreated_RawTime { get; set; }

        public virtual Int64 EventRecordID { get; set; }

        public virtual Guid? Correlation_ActivityID { get; set; }

        public virtual Guid? Correlation_RelatedActivityID { get; set; }

        public virtual int Execution_ProcessID { get; set; }

        public virtual int Execution_ThreadID { get; set; }

        public virtual short Execution_ProcessorID { get; set; }

        public virtual int Execution_SessionID { get; set; }

        public virtual int Execution_KernelTime { get; set; }

        public virtual int Execution_UserTime { get; set; }

        public virtual int Execution_ProcessorTime { get; set; }

        public virtual string Channel { get; set; }

        public virtual string Security_UserID { get; set; }

        [XmlIgnore]
        public virtual long? T_Keywords { get; set; }

        [XmlIgnore]
        public virtual int WorkloadId { get; set; }

        [XmlIgnore]
        public virtual string Operation { get; set; }

        [XmlIgnore]
        public virtual int CategoryId { get; set; }

        [XmlIgnore]
        public virtual string T_Security_UserID { get; set; }

        [XmlIgnore]
        public virtual string? AuditStatus { get; set; }

        [XmlIgnore]
        public virtual DateTime AuditLoggedDate { get; set; }

        [XmlIgnore]
        public virtual int MachineType { get; set; }

        [XmlIgnore]
        public virtual int AuditSuccess { get; set; }

        [XmlIgnore]
        public virtual int AuditFailure { get; set; }

        [XmlIgnore]
        public virtual bool IsSystemOrServiceEvent { get; set; }

        /// <summary>
        /// Derives the query fields from the raw event in this order: operation info, then Keywords
        /// parsed from hex into T_Keywords, then AuditStatus from that number, then the success or
        /// failure flag and the logged date. When Keywords is null, T_Keywords and AuditStatus
        /// become null and neither flag is set.
        /// </summary>
        public virtual void Transform()
        {
            ActiveDirectoryAuditOperationInfo.Transform(this);

            T_Keywords = Keywords != null ? ActiveDirectoryAuditValueTransformer.HexToLong(Keywords) : null;

            AuditStatus = T_Keywords != null ? ActiveDirectoryAuditValueTransformer.Keywords(T_Keywords) : null;



            // At most one flag is set, and if both bits are present success wins. Example: if
            // Keywords parses to 0x8020000000000000, the first mask matches and AuditSuccess
            // becomes 1. Neither flag is reset to 0, so a 1 from an earlier call stays.
            if (T_Keywords != null && (T_Keywords.Value & 0x0020000000000000) != 0)
            {
                AuditSuccess = 1;
            }
            else if (T_Keywords != null && (T_Keywords.Value & 0x0010000000000000) != 0)
            {
                AuditFailure = 1;
            }
            // The date is taken in server local time, so an event at 23:30 UTC on a server two
            // hours ahead of UTC is logged under the next day.
            AuditLoggedDate = TimeCreated_SystemTime.ToLocalTime().Date;

        }

        public override bool Equals(object obj)
        {
            if (obj is not ActiveDirectoryAuditRecord another)
                return false;

            if (another.TenantId == TenantId
                && another.MachineId == MachineId
                && another.Computer == Computer
                && another.EventID == EventID
                && another.EventRecordID == EventRecordID)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            // A null Computer is joined as empty text, so tenant 1, machine 2, no computer, event
            // 100 and record 9 hash the text 1|2||100|9.
            return String.Join("|", new List<object> { TenantId, MachineId, Computer, EventID, EventRecordID }).GetHashCode();
        }

        public static DateTime GetOldestCreationTime(int machineId)
        {
            try
            {
                // The query uses the mapped entity and property names rather than table columns,
                // and binds machineId as a named parameter.
                string queryString = $"SELECT MIN({nameof(TimeCreated_SystemTime)}) FROM {nameof(ActiveDirectoryAuditRecord)} WHERE {nameof(MachineId)} = :machineId";

                var result = DBService.GetSession().CreateQuery(queryString).SetParameter("machineId", machineId).List();

                if (result != null && result.Count > 0)
                {
                    // The result is turned back into a DateTime through its text form and only
                    // labelled as UTC, not shifted. Any failure, including an empty or null
                    // result, ends in DateTime.MinValue.
                    var oldestCreationTime = DateTime.SpecifyKind(DateTime.Parse(result[0].ToString()), DateTimeKind.Utc);

                    return oldestCreationTime;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return DateTime.MinValue;
        }
    }
}
