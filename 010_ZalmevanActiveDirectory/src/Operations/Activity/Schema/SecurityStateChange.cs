using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    //https://msdn.microsoft.com/en-IN/library/windows/desktop/dd973942(v=vs.85).aspx
   public class SecurityStateChange: ActiveDirectoryAuditRecord
   {
        // Instant of Time Changed  - Displayed_On Date and Time
        // If Administrator set the time to manually => He is the Subject 
        // If the computer synchronizes to the time server (a domain controller), the "Changed By" user is "LOCAL SERVICE" and domain "NT AUTHORITY"
        public virtual string SubjectUserSid { get; set; }
        public virtual string SubjectUserName { get; set; }
        public virtual string SubjectDomainName { get; set; }
        public virtual string SubjectLogonId { get; set; }
        public virtual string PreviousDate { get; set; }
        /*
         * time it was set to before the change. This is displayed according to the current time zone setting.
         */
        public virtual DateTime PreviousTime { get; set; }
        public virtual string NewDate { get; set; }
        /*
         *time it was set to after the change
         */
        public virtual DateTime NewTime { get; set; }
        public virtual string ProcessId { get; set; }
        public virtual string ProcessName { get; set; }
        /* Crash On Audit Fail */
        /* 0=Disabled;1=Enabled
         * If CrashOnAuditFail is enabled and an administrator fails to a change in the audit state, the computer is shut down (a "fail fast" event). This can result in lost data; therefore, Security should be collected and archived as part of your security notification methodology to prevent loss of audit records.
         * source: https://support.microsoft.com/en-us/kb/921468
         */
        public virtual int? CrashOnAuditFailValue { get; set; }
        [XmlIgnore]
        public virtual string T_SubjectUserSid { get; set; }
        [XmlIgnore]
        public virtual long? T_SubjectLogonId { get; set; }
        [XmlIgnore]
        public virtual long? T_ProcessId { get; set; }
        public override void Transform()
        {
            // Base fields are transformed first; the raw strings stay as they are and are stored
            // next to their T_ forms.
            base.Transform();
            T_SubjectUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(SubjectUserSid);
            T_SubjectLogonId = ActiveDirectoryAuditValueTransformer.HexToLong(SubjectLogonId);
            T_ProcessId = ActiveDirectoryAuditValueTransformer.HexToLong(ProcessId);
        }
        public override Boolean Equals(Object obj)
        {
            // The cast throws on an object of another type; equality uses the same five fields as
            // the table key.
            SecurityStateChange target = (SecurityStateChange)obj;
            if (target.TenantId == TenantId && target.MachineId == MachineId && target.Computer == Computer && target.EventID == EventID && target.EventRecordID == EventRecordID)
                return true;
            else return false;
        }
        public override int GetHashCode()
        {
            // The hash is built from the same five fields as Equals, so two equal records always
            // hash alike.
            return String.Join("|", new List<object> { TenantId, MachineId, Computer , EventID, EventRecordID }).GetHashCode();
        }
    }
    public class SecurityStateChangeMap : JoinedSubclassMapping<SecurityStateChange>
    {
        /// <summary>
        /// The table name comes from the class name, so renaming the class renames its table.
        /// </summary>
        public static string tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(SecurityStateChange).Name);
        public SecurityStateChangeMap()
        {
            Table(tableName);
            Key(k =>
         {
             // This composite key joins the row to its base-class row; its columns must match the
             // fields used by Equals and GetHashCode.
             k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("MachineId"), c3 => c3.Name("Computer"), c4 => c4.Name("EventID"), c5 => c5.Name("EventRecordID"));
             k.NotNullable(true);
             // Deleting the base row also deletes the row in this table.
             k.OnDelete(OnDeleteAction.Cascade);
             k.Unique(true);
             k.Update(true);
         });
            //@2 Event Data
            //[SubjectInformation]
            Property<string>(p => p.SubjectUserSid);
            Property<string>(p => p.T_SubjectUserSid);
            Property<string>(p => p.SubjectUserName);
            Property<string>(p => p.SubjectDomainName);
            Property<long?>(p => p.T_SubjectLogonId);
            //[StateChange]
            Property<DateTime>(p => p.PreviousTime);
            Property<string>(p => p.PreviousDate);
            Property<DateTime>(p => p.NewTime);
            Property<string>(p => p.NewDate);
            //[AdditionalInformation]
            Property<long?>(p => p.T_ProcessId);
            Property<string>(p => p.ProcessName);
            // Nullable, so an event that carries no CrashOnAuditFail value is stored as null
            // rather than 0.
            Property<int?>(p => p.CrashOnAuditFailValue);
        }
    }
}
