/*
 * NHibernate mapping that stores DpapiActivity in a joined-subclass table keyed by the five audit
 * key columns, with cascade delete from the parent row. SubjectLogonId, FailureReason,
 * RecoveryReason, FailureId and ProtectedDataFlags are stored only in their T_ forms, not as raw
 * strings.
 */
using Zalmevan.ActiveDirectory.Operations.Activity.Schema;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class DpapiActivityMap : JoinedSubclassMapping<DpapiActivity>
    {
        /// <summary>
        /// The table name is "ad_audit_" plus the class name as converted by StringUtil.
        /// </summary>
        public static string tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(DpapiActivity).Name);

        public DpapiActivityMap()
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

            // SubjectUserSid is stored both raw and as T_SubjectUserSid.
            Property(p => p.SubjectUserSid);
            Property(p => p.SubjectUserName);
            Property(p => p.SubjectDomainName);
            Property(p => p.MasterKeyId);
            Property(p => p.RecoveryServer);
            Property(p => p.RecoveryKeyId);
            Property(p => p.DataDescription);
            Property(p => p.CryptoAlgorithms);
            // These columns hold what Transform produced, so if Transform has not run they are
            // saved as null.
            Property(p => p.T_SubjectUserSid);
            Property(p => p.T_SubjectLogonId);
            Property(p => p.T_FailureReason);
            Property(p => p.T_RecoveryReason);
            Property(p => p.T_FailureId);
            Property(p => p.T_ProtectedDataFlags);

        }
    }
}
