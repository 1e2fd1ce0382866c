/*
 * Maps SpecialLogon to its own table under NHibernate's joined-subclass scheme. Each row shares
 * the parent record's five-column key, and each listed property becomes one column. The table name
 * is computed once from the class name, and the key and the column list are set when the mapping
 * is constructed.
 */
namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    using Zalmevan.Common.Utils;
    using NHibernate.Mapping.ByCode.Conformist;
    using System;

    public class SpecialLogonMap : JoinedSubclassMapping<SpecialLogon>
    {
        /// <summary>
        /// Built from typeof(SpecialLogon).Name, so renaming the class also renames the table that
        /// Table uses below.
        /// </summary>
        public static String tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(SpecialLogon).Name);

        public SpecialLogonMap()
        {
            this.Table(tableName);//ad_audit_

            // The five key columns join this table's row to the parent record's row. With OnDelete
            // Cascade, the database removes this row when the parent row is deleted.
            this.Key(k =>
            {
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("MachineId"), c3 => c3.Name("Computer"), c4 => c4.Name("EventID"), c5 => c5.Name("EventRecordID"));
                k.NotNullable(true);
                k.OnDelete(NHibernate.Mapping.ByCode.OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });

            Property(p => p.TargetUserSid);
            Property(p => p.T_TargetUserSid);
            // Length 4001 is set only on the user-name and list columns; the other properties keep
            // NHibernate's default string length.
            Property(p => p.TargetUserName, mapping => { mapping.Length(4001); });
            Property(p => p.TargetDomainName);
            Property(p => p.T_TargetLogonId);
            Property(p => p.TargetLogonGuid);
            Property(p => p.SubjectUserSid);
            Property(p => p.T_SubjectUserSid);
            Property(p => p.SubjectUserName);
            Property(p => p.SubjectDomainName);
            Property(p => p.T_SubjectLogonId);
            Property(p => p.LogonGuid);
            Property(p => p.SidList, mapping => mapping.Length(4001));
            Property(p => p.T_SidList, mapping => mapping.Length(4001));
            Property(p => p.PrivilegeList, mapping => mapping.Length(4001));
            Property(p => p.T_PrivilegeList, mapping => mapping.Length(4001));
            Property(p => p.T_SubjectUserName);
            Property(p => p.T_TargetUserName, mapping => { mapping.Length(4001); });
            Property(p => p.T_TargetDomainName);
            Property(p => p.T_SubjectDomainName);
        }
    }
}
