/*
 * Maps Logoff to its own joined-subclass table keyed by the five identity fields, storing raw and
 * transformed values together. The logon id is stored only as the numeric T_TargetLogonId, not as
 * its raw hex text.
 */
using Zalmevan.ActiveDirectory.Operations.Activity.Schema;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class LogoffMap : JoinedSubclassMapping<Logoff>
    {
        public static string tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(Logoff).Name);

        public LogoffMap()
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
            Property(p => p.TargetUserSid);
            Property(p => p.T_TargetUserSid);
            // Length 4001 widens the user name column beyond the default string length that the
            // other properties get. T_TargetUserName is given the same length.
            Property(p => p.TargetUserName, mapping => mapping.Length(4001));
            Property(p => p.TargetDomainName);
            Property(p => p.T_TargetLogonId);
            Property(p => p.LogonType);
            Property(p => p.IsUserInitiated);
            Property(p => p.T_TargetUserName, mapping => mapping.Length(4001));
            Property(p => p.T_TargetDomainName);
        }
    }
}
