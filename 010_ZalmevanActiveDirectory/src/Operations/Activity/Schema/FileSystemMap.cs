/*
 * Maps FileSystem audit records to their joined-subclass table, keyed by the same five columns as
 * the base audit record, so a loaded entity is assembled from both tables. For SubjectLogonId,
 * HandleId, AccessMask and ProcessId only the T_ values are mapped. Those columns hold what
 * FileSystem.Transform computed and stay null for records saved before it runs. Other fields keep
 * raw forms, some also with their transformed forms, and long text gets length 4001.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
	public class FileSystemMap : JoinedSubclassMapping<FileSystem>
	{
        public static string tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(FileSystem).Name);
        public FileSystemMap()
		{
			Table(tableName);
			
			// The key doubles as primary key and as foreign key to the base audit table, so the
			// column order has to follow the base key's columns.
			Key(k =>
			{
				k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("MachineId"), c3 => c3.Name("Computer"), c4 => c4.Name("EventID"), c5 => c5.Name("EventRecordID"));
				k.NotNullable(true);
				// Deleting the base row deletes this row in the database itself, without
				// NHibernate loading it first.
				k.OnDelete(OnDeleteAction.Cascade);
				k.Unique(true);
				k.Update(true);
			});
            Property(p => p.SubjectUserSid);
            Property(p => p.T_SubjectUserSid);
            Property(p => p.SubjectUserName,mapping=>
            {
                mapping.Length(4001);
            } );
            Property(p => p.SubjectDomainName);
            Property(p => p.T_SubjectLogonId);
            Property(p => p.ObjectServer);
            Property(p => p.ObjectType);
            Property(p => p.ObjectName,mapping=>
            {
                mapping.Length(4001);
            } );
            Property(p => p.T_HandleId);
            Property(p => p.TransactionId);
            Property(p=>p.AccessList, mapping => mapping.Length(4001));
            Property(p => p.T_AccessList, mapping => mapping.Length(4001));
            Property(p => p.AccessReason, mapping => mapping.Length(4001));
            Property(p => p.T_AccessReason, mapping => mapping.Length(4001));
            Property(p => p.T_AccessMask);
            Property(p => p.PrivilegeList, mapping => mapping.Length(4001));
            Property(p => p.RestrictedSidCount);
            Property(p => p.T_ProcessId);
            Property(p => p.ProcessName);
            Property(p => p.ResourceAttributes, mapping => mapping.Length(4001));
            Property(p => p.FileName,mapping=>
            {
                mapping.Length(4001);
            } );
            Property(p => p.LinkName,mapping=>
            {
                mapping.Length(4001);
            } );
            Property(p => p.NewState);
            Property(p => p.ResourceManager);
            // The security descriptor strings use length 4001 here, as FileShareMap
            // gives its descriptors length 4001.
            Property(p => p.OldSd, mapping => mapping.Length(4001));
            Property(p => p.NewSd, mapping => mapping.Length(4001));
            Property(p => p.ObjectValueName);
            // Raw and transformed operation and value-type strings are both kept, so the original
            // value stays next to its MessageTable_Transformer result.
            Property(p => p.OperationType);
            Property(p => p.T_OperationType);
            Property(p => p.OldValueType);
            Property(p => p.T_OldValueType);
            Property(p => p.NewValueType);
            Property(p => p.T_NewValueType);
            // OldValue, NewValue, ObjectPath and ObjectVirtualPath have no Length, so they use
            // NHibernate's default string length.
            Property(p => p.OldValue);
            Property(p => p.NewValue);
            Property(p => p.ObjectPath);
            Property(p => p.ObjectVirtualPath);
        }

	}
}
