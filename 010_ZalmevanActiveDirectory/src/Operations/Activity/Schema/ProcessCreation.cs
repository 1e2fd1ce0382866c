/*
 * Holds one process-start or process-exit audit event (IDs 4688 and 4689) as raw text fields, then
 * derives typed and split columns from them in Transform. Transform must run after the raw fields
 * are set, because the map stores the parsed T_ forms of the logon IDs, process IDs and status,
 * not their raw text. ProcessCreationMap keys the joined table on the same five fields that Equals
 * and GetHashCode compare, so in-memory and stored identity agree.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate;
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    /* 4688(S) A new process has been created.
     * 4689(S) A process has exited.
     */
    public class ProcessCreation : ActiveDirectoryAuditRecord
    {
        /// <summary>
        /// Raw event-data values, bound by XmlSerializer from elements of the same name and kept as
        /// text until Transform derives typed copies.
        /// </summary>
        public virtual string TargetUserSid { get; set; }
        public virtual string TargetUserName { get; set; }
        public virtual string TargetDomainName { get; set; }
        public virtual string TargetLogonId { get; set; }
        public virtual string SubjectUserSid { get; set; }
        public virtual string SubjectUserName { get; set; }
        public virtual string SubjectDomainName { get; set; }
        public virtual string SubjectLogonId { get; set; }
        public virtual string NewProcessId { get; set; }
        public virtual string NewProcessName { get; set; }
        public virtual string TokenElevationType { get; set; }
        public virtual string ProcessId { get; set; }
        public virtual string ProcessName { get; set; }
        public virtual string CommandLine { get; set; }
        public virtual string ParentProcessName { get; set; }
        public virtual string MandatoryLabel { get; set; }
        public virtual string Status { get; set; }
        public virtual string TargetProcessId { get; set; }
        public virtual string TargetProcessName { get; set; }
        /// <summary>
        /// XmlIgnore keeps the derived columns out of XML binding, so they stay unset until
        /// Transform computes them.
        /// </summary>
        [XmlIgnore]
        public virtual string T_TargetUserSid { get; set; }
        [XmlIgnore]
        public virtual long? T_TargetLogonId { get; set; }
        [XmlIgnore]
        public virtual string T_SubjectUserSid { get; set; }
        [XmlIgnore]
        public virtual long? T_SubjectLogonId { get; set; }
        [XmlIgnore]
        public virtual long? T_NewProcessId { get; set; }
        [XmlIgnore]
        public virtual string T_TokenElevationType { get; set; }
        [XmlIgnore]
        public virtual long? T_ProcessId { get; set; }
        [XmlIgnore]
        public virtual string T_MandatoryLabel1 { get; set; }
        /// <summary>
        /// Non-nullable, so it stays 0 when MandatoryLabelTransformer returns null, while the other
        /// two label parts stay null.
        /// </summary>
        [XmlIgnore]
        public virtual long T_MandatoryLabel2 { get; set; }
        [XmlIgnore]
        public virtual string T_MandatoryLabel3 { get; set; }
        [XmlIgnore]
        public virtual int? T_Status { get; set; }
        [XmlIgnore]
        public virtual long? T_TargetProcessId { get; set; }
        [XmlIgnore]
        public virtual string ProcessPath { get; set; }
        [XmlIgnore]
        public virtual string NewProcessPath { get; set; }
        [XmlIgnore]
        public virtual string ParentProcessPath { get; set; }
        /// <summary>
        /// Running this twice would overwrite NewProcessPath and ParentProcessPath with the bare
        /// file names left by the first run.
        /// </summary>
        public override void Transform()
        {
            base.Transform(); 
            T_TargetUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(TargetUserSid); 
            T_SubjectUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(SubjectUserSid);
            T_TargetLogonId = ActiveDirectoryAuditValueTransformer.HexToLong(TargetLogonId);
            T_SubjectLogonId = ActiveDirectoryAuditValueTransformer.HexToLong(SubjectLogonId);
            T_TokenElevationType = ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(TokenElevationType);
            T_TargetProcessId = ActiveDirectoryAuditValueTransformer.HexToLong(TargetProcessId);
            T_Status = ActiveDirectoryAuditValueTransformer.HexToInt(Status);
            // The result is either null or a list read by position (0, 1, 2). Its dynamic elements
            // are converted when assigned, so element 1 must convert to long and the others to
            // string.
            List<dynamic> transform_MLAndLevel = ActiveDirectoryAuditValueTransformer.MandatoryLabelTransformer(MandatoryLabel);
            if (transform_MLAndLevel != null)
            {
                T_MandatoryLabel1 = transform_MLAndLevel[0];
                T_MandatoryLabel2 = transform_MLAndLevel[1];
                T_MandatoryLabel3 = transform_MLAndLevel[2];
            }
            /* If EventId is 4689, It's a ProcessTermination event, we save the data in NewProcess column */
            if (EventID == 4689)
            {
                NewProcessName = ProcessName;
                NewProcessId = ProcessId;
            }
            T_NewProcessId = ActiveDirectoryAuditValueTransformer.HexToLong(NewProcessId);
            T_ProcessId = ActiveDirectoryAuditValueTransformer.HexToLong(ProcessId);
            // The full path is saved before the name is cut to its file name. For example,
            // C:\Windows\System32\cmd.exe gives NewProcessPath C:\Windows\System32\cmd.exe and
            // NewProcessName cmd.exe. A null name stays null in both.
            NewProcessPath = NewProcessName;
            NewProcessName = Path.GetFileName(NewProcessName);
            ParentProcessPath = ParentProcessName;
            ParentProcessName = Path.GetFileName(ParentProcessName);
        }
        /// <summary>
        /// Identity is the five-part key also used by the map. Because the cast accepts subclasses,
        /// a ProcessTermination with the same key compares equal.
        /// </summary>
        public override Boolean Equals(object obj)
        {
            ProcessCreation target = (ProcessCreation)obj;
            if (target.TenantId == TenantId && target.MachineId == MachineId && target.Computer == Computer && target.EventID == EventID && target.EventRecordID == EventRecordID)
                return true;
            else return false;
        }
        /// <summary>
        /// Joins the same five fields with "|". For example, the values 1, 2, DC01, 4688 and 77
        /// hash the text 1|2|DC01|4688|77, so equal records hash alike. Null parts join as empty
        /// text.
        /// </summary>
        public override int GetHashCode()
        {
            return string.Join("|", new List<object> { TenantId , MachineId , Computer , EventID, EventRecordID }).GetHashCode();
        }
    }
    /// <summary>
    /// The joined-subclass table joins to the base record table through the five-column key.
    /// Deleting the base row cascades here.
    /// </summary>
    public class ProcessCreationMap : JoinedSubclassMapping<ProcessCreation>
    {
        public static string tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(ProcessCreation).Name);
        public ProcessCreationMap()
        {
            Table(tableName);
            Key(k =>
            {
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("MachineId"), c3 => c3.Name("Computer"), c4 => c4.Name("EventID"), c5 => c5.Name("EventRecordID"));
                k.NotNullable(true);
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });
            //Event Data Properties
            Property<string>(p => p.TargetUserSid);
            // SIDs, names, token type and mandatory label are stored both raw and derived, while
            // logon IDs, process IDs and status are stored only in parsed form.
            Property<string>(p => p.T_TargetUserSid);
            Property<string>(p => p.TargetUserName);
            Property<string>(p => p.TargetDomainName);
            Property<long?>(p => p.T_TargetLogonId);
            Property<string>(p => p.SubjectUserSid);
            Property<string>(p => p.T_SubjectUserSid);
            Property<string>(p => p.SubjectUserName);
            Property<string>(p => p.SubjectDomainName);
            Property<long?>(p => p.T_SubjectLogonId);
            Property<long?>(p => p.T_NewProcessId);
            Property<string>(p => p.NewProcessName);
            Property<string>(p => p.TokenElevationType);
            Property<string>(p => p.T_TokenElevationType);
            Property<long?>(p => p.T_ProcessId);
            // An explicit length of 4001 keeps long command lines from being limited to the
            // default string column size.
            Property<string>(p => p.CommandLine, mapping => mapping.Length(4001));
            Property<string>(p => p.ParentProcessName);
            Property<string>(p => p.MandatoryLabel);
            Property<string>(p => p.T_MandatoryLabel1);
            Property<long>(p => p.T_MandatoryLabel2);
            Property<string>(p => p.T_MandatoryLabel3);
            Property<int?>(p => p.T_Status);
            Property<long?>(p => p.T_TargetProcessId);
            Property<string>(p => p.TargetProcessName);
            Property<string>(p => p.ParentProcessPath);
            Property<string>(p => p.NewProcessPath);
        }
    }
}
