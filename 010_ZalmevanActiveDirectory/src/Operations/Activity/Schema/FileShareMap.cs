/*
 * Maps FileShare audit records onto their own table with NHibernate mapping-by-code, as a joined
 * subclass. Each row shares a five-column key with the base audit row, and NHibernate joins the
 * two tables on that key when a record is loaded. The class only configures the mapper; NHibernate
 * reads it when the mappings are compiled. Raw event fields and transformed T_ values are stored
 * side by side, and long free-text columns get length 4001.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class FileShareMap : JoinedSubclassMapping<FileShare>
	{
        /// <summary>
        /// Static so other code can read the table name without building a mapping; it is the
        /// "ad_audit_" prefix joined to the StringUtil conversion of the type's name.
        /// </summary>
        public static string tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(FileShare).Name);
        public FileShareMap()
		{
			Table(tableName);
			
			Key(k =>
			{
				// These key columns are this table's primary key and also its foreign key to the
				// base audit table, so their order has to follow the base key's columns.
				k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("MachineId"), c3 => c3.Name("Computer"), c4 => c4.Name("EventID"), c5 => c5.Name("EventRecordID"));
				k.NotNullable(true);
				// Cascade is put on the foreign key itself, so the database removes this row when
				// the matching base audit row is deleted.
				k.OnDelete(OnDeleteAction.Cascade);
				k.Unique(true);
				k.Update(true);
			});
            Property(p => p.SubjectUserSid);
            Property(p => p.T_SubjectUserSid);
            Property(p => p.SubjectUserName,mapping=>
            {
                // 4001 is one past 4000, so dialects whose sized string types stop at 4000 fall
                // back to their unbounded text type; properties without Length get NHibernate's
                // default string length.
                mapping.Length(4001);
            } );
            Property(p => p.SubjectDomainName);
            Property(p => p.T_SubjectLogonId);
            Property(p => p.ObjectType);
            Property(p => p.IpAddress);
            Property(p => p.IpPort);
            Property(p => p.ShareName,mapping=>
            {
                mapping.Length(4001);
            } );
            Property(p => p.ShareLocalPath,mapping=>
            {
                mapping.Length(4001);
            });
            Property(p => p.T_AccessMask);
            Property(p=>p.AccessList);
            Property(p => p.T_AccessList, mapping => mapping.Length(4001));
            Property(p => p.SpnName);
            Property(p => p.T_ErrorCode);
            Property(p => p.ErrorCodeValue);
            Property(p => p.ServerNames, mapping => mapping.Length(4001));
            Property(p => p.ConfiguredNames, mapping => mapping.Length(4001));
            Property(p => p.OldSD, mapping => mapping.Length(4001));
            Property(p => p.NewSD, mapping => mapping.Length(4001));
            Property(p => p.IpAddresses, mapping => mapping.Length(4001));
            Property(p => p.OldRemark, mapping => mapping.Length(4001));
            Property(p => p.NewRemark, mapping => mapping.Length(4001));
            Property(p => p.T_OldMaxUsers);
            Property(p => p.T_NewMaxUsers);
            Property(p => p.T_OldShareFlags);
            Property(p => p.T_NewShareFlags);
        }

	}
}
