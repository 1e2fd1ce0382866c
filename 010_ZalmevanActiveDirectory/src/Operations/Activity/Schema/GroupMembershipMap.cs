/*
 * Maps the GroupMembership audit record to its own table as a joined subclass, so each row holds
 * only the fields listed here and joins to the shared audit record row through a five-column key.
 * The table name is fixed once from the type name. The constructor then declares the key and the
 * columns, and gives the longer text fields an explicit length of 4001.
 */
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class GroupMembershipMap : JoinedSubclassMapping<GroupMembership>
    {
        /// <summary>
        /// Computed once, when the class is first used, from ad_audit_ plus the type name as
        /// converted by StringUtil, so renaming GroupMembership changes the table it maps to.
        /// </summary>
        public static string tableName = $"ad_audit_{StringUtil.CamelCaseToUnderscroreCase(typeof(GroupMembership).Name)}";
        public GroupMembershipMap()
        {
            base.Table(tableName);
            // The five key columns must match the base record's key; with cascade, the database
            // deletes this row when the base row is deleted.
            base.Key(k =>
            {
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("MachineId"), c3 => c3.Name("Computer"), c4 => c4.Name("EventID"), c5 => c5.Name("EventRecordID"));
                k.NotNullable(true);
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });
            Property(p => p.TargetUserSid);
            Property(p => p.T_TargetUserSid);
            Property(p => p.TargetUserName, mapping => mapping.Length(4001));
            Property(p => p.TargetDomainName);
            Property(p => p.T_TargetLogonId); 
            Property(p => p.SubjectUserSid);
            Property(p => p.T_SubjectUserSid);
            Property(p => p.SubjectUserName, mapping => mapping.Length(4001));
            Property(p => p.SubjectDomainName);
            Property(p => p.T_SubjectLogonId);
            Property(p => p.LogonType);
            Property(p => p.EventIdx);
            Property(p => p.EventCountTotal);
            Property(p => p.EventInSequence);
            Property(p => p.GroupMembershipList, mapping => mapping.Length(4001));
            Property(p => p.T_GroupMembership, mapping => mapping.Length(4001));
            Property(p => p.T_TargetUserName, mapping => mapping.Length(4001));
            Property(p => p.T_TargetDomainName);
        }

    }
}
