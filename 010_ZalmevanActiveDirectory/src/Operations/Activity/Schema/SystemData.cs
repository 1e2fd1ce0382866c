/*
 * Holds the header fields of one event record: nested objects for correlation, execution,
 * provider, creation time, security and event ID, plus scalar values such as keywords, level,
 * channel, computer and record number. The numeric fields are nullable, so a value missing from
 * the input stays null instead of becoming zero.
 */
namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    using System;

    public class SystemData
    {
        public virtual Correlation Correlation { get; set; }

        public virtual Execution Execution { get; set; }

        public virtual Provider Provider { get; set; }

        public virtual TimeCreated TimeCreated { get; set; }

        public virtual Security Security { get; set; }

        public virtual EventID EventID { get; set; }

        public virtual string Keywords { get; set; }

        public virtual Byte? Opcode { get; set; }

        public virtual Byte? Level { get; set; }

        public virtual string LevelDisplayName { get; set; }

        public virtual string Channel { get; set; }

        public virtual string Computer { get; set; }

        public virtual string OpcodeDisplayName { get; set; }

        public virtual Int64? EventRecordID { get; set; }

        public virtual Guid? RelatedActivityId { get; set; }

        public virtual Int32? Task { get; set; }

        public virtual Byte? Version { get; set; }
    }
}
