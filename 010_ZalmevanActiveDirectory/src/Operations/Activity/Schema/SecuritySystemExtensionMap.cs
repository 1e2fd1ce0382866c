/*
 * Maps SecuritySystemExtension as an NHibernate joined subclass, so its columns live in a table of
 * their own that is joined to the parent audit record's table on a shared five-column key.
 */
using NHibernate.Mapping.ByCode.Conformist;
using static Zalmevan.Common.Utils.StringUtil;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class SecuritySystemExtensionMap : JoinedSubclassMapping<SecuritySystemExtension>
    {
        /// <summary>
        /// Built from the class name, so renaming the class also renames the table; being public
        /// and static, it can be read without an instance.
        /// </summary>
        public static string tableName = "ad_audit_" + nameof(SecuritySystemExtension).CamelCaseToUnderscroreCase();
        public SecuritySystemExtensionMap() : base()
        {
            Table(tableName);
            Key(k =>
            {
                // These five columns are both this table's key and its link to the parent row, so
                // their names must match the parent's key columns.
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("MachineId"), c3 => c3.Name("Computer"), c4 => c4.Name("EventID"), c5 => c5.Name("EventRecordID"));
                k.NotNullable(true);
                // Deleting the parent row makes the database remove this row too.
                k.OnDelete(NHibernate.Mapping.ByCode.OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });
            Property(p => p.AuthenticationPackageName);
            Property(p => p.SubjectUserSid);
            Property(p => p.SubjectUserName);
            Property(p => p.SubjectDomainName);
            Property(p => p.LogonProcessName);
            Property(p => p.NotificationPackageName);
            Property(p => p.SecurityPackageName);
Property(p => p.ServiceName);
Property(p => p.ServiceFileName);
Property(p => p.ServiceStartType);
Property(p => p.ServiceAccount);
Property(p => p.ClientProcessStartKey);
Property(p => p.ClientProcessId);
Property(p => p.ParentProcessId);
Property(p => p.T_SubjectLogonId);
Property(p => p.ServiceTypeValue);
Property(p => p.T_SubjectUserSid);
Property(p => p.T_ServiceType);
Property(p => p.T_ServiceStartType);
        }
    }
}
