/*
 * Holds the audit record for other event kinds, mixing string fields with nullable numeric and
 * Guid fields. After the base step, Transform derives T_SubjectUserSid from SubjectUserSid. Equals
 * and GetHashCode identify a record by TenantId, MachineId, Computer, EventID and EventRecordID,
 * so copies of one event collapse in hash-based sets.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class OtherEvents : ActiveDirectoryAuditRecord
    {
        public virtual string Reason { get; set; }

        public virtual string SubjectUserSid { get; set; }

        public virtual string SubjectUserName { get; set; }

        public virtual string SubjectDomainName { get; set; }

        /// <summary>
        /// Unlike OtherAccountManagement, the logon id gets no converted form here; Transform only
        /// derives the SID.
        /// </summary>
        public virtual string SubjectLogonId { get; set; }

        public virtual int? ClientProcessId { get; set; }

        public virtual long? ClientProcessStartKey { get; set; }

        public virtual int? PercentFull { get; set; }

        public virtual string AutoBackup_Channel { get; set; }

        public virtual string BackupPath { get; set; }

        public virtual int? ErrorCode { get; set; }

        public virtual string EventProcessingFailure_EventID { get; set; }

        public virtual string PublisherName { get; set; }

        public virtual Guid? PublisherGuid { get; set; }

        public virtual int? ProcessID { get; set; }

        public virtual string PubID { get; set; }

        public virtual string PublisherID { get; set; }

        /// <summary>
        /// Excluded from XML and set only by Transform, so it stays null until Transform runs.
        /// </summary>
        [XmlIgnore]
        public virtual string T_SubjectUserSid { get; set; }

        public override void Transform()
        {
            base.Transform();
            T_SubjectUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(SubjectUserSid);
        }

        /// <summary>
        /// Equal only when obj is an OtherEvents whose five key values all match. Other fields are
        /// ignored, and null gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not OtherEvents other)
                return false;
            if ((other.TenantId == TenantId && other.MachineId == MachineId && other.Computer == Computer && other.EventID == EventID && other.EventRecordID == EventRecordID))
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return String.Join("|", new List<object>() { TenantId, MachineId, Computer, EventID , EventRecordID}).GetHashCode();
        }
    }

}
