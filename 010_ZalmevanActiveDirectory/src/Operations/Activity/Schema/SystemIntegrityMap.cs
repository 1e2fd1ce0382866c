/*
 * Maps SystemIntegrity to its own joined-subclass table, keyed by the same five columns that
 * SystemIntegrity.Equals compares, and lists the properties that get columns. Raw strings are
 * mapped alongside the values Transform computes, such as T_ReturnCode, T_KeyType, FilePath and
 * FileName, so both forms are stored.
 */
namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    using Zalmevan.Common.Utils;
    using NHibernate.Mapping.ByCode.Conformist;
    using System;

    public class SystemIntegrityMap : JoinedSubclassMapping<SystemIntegrity>
    {
        /// <summary>
        /// Derived from the class name when the type is initialized and reused by Table below, so
        /// renaming the class renames the table.
        /// </summary>
        public static String tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(SystemIntegrity).Name);

        public SystemIntegrityMap()
        {
            this.Table(tableName);

            // There is one row here per parent row. The key is not nullable and is unique, and the
            // database deletes this row when the parent row is deleted.
            this.Key(k =>
            {
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("MachineId"), c3 => c3.Name("Computer"), c4 => c4.Name("EventID"), c5 => c5.Name("EventRecordID"));
                k.NotNullable(true);
                k.OnDelete(NHibernate.Mapping.ByCode.OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });

            // A SystemIntegrity property with no line below gets no column and is not saved.
            Property(p => p.TargetUserSid);
            Property(p => p.T_TargetUserSid);
            Property(p => p.TargetUserName, mapping => { mapping.Length(4001); });
            Property(p => p.TargetUserDomain);
            Property(p => p.SubjectUserSid);
            Property(p => p.T_SubjectUserSid);
            Property(p => p.SubjectUserName, mapping => { mapping.Length(4001); });
            Property(p => p.SubjectDomainName);
            Property(p => p.SubjectLogonId);
            Property(p => p.AuditsDiscarded);
            Property(p => p.PeerName);
            Property(p => p.ProtocolSequence);
            Property(p => p.SecurityError);
            Property(p => p.OrgEventId);
            Property(p => p.EventCount);
            Property(p => p.ComputerName, mapping => { mapping.Length(4001); });
            Property(p => p.Duration);
            Property(p => p.param1);
            Property(p => p.param2);
            Property(p => p.param3);
            Property(p => p.Module);
            Property(p => p.T_ReturnCode);
            Property(p => p.ProviderName);
            Property(p => p.AlgorithmName);
            Property(p => p.Reason);
            Property(p => p.KeyName);
            Property(p => p.KeyType);
            Property(p => p.T_KeyType);
            Property(p => p.OperationCode);
            Property(p => p.T_Operation);
            // FilePath gets length 4001 while FileName keeps the default, because FilePath can
            // hold the whole param1 string.
            Property(p => p.FilePath, mapping => { mapping.Length(4001); });
            Property(p => p.FileName);
        }
    }
}
