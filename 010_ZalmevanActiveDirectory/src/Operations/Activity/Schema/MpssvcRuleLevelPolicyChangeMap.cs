/*
 * Maps MpssvcRuleLevelPolicyChange to its own table as an NHibernate joined subclass. Each row
 * joins to its parent record on the five-column key, and each string property becomes a column
 * with default settings.
 */
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class MpssvcRuleLevelPolicyChangeMap : JoinedSubclassMapping<MpssvcRuleLevelPolicyChange>
    {
        public static string tableName = $"ad_audit_{StringUtil.CamelCaseToUnderscroreCase(nameof(MpssvcRuleLevelPolicyChange))}";

        #region Map Properties
        public MpssvcRuleLevelPolicyChangeMap()
        {
            Table(tableName);
            Key(k =>
            {
                // These are the same five fields that MpssvcRuleLevelPolicyChange.Equals and
                // GetHashCode compare, so objects that are equal in memory map to the same row.
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("MachineId"), c3 => c3.Name("Computer"), c4 => c4.Name("EventID"), c5 => c5.Name("EventRecordID"));
                k.NotNullable(true);
                k.OnDelete(NHibernate.Mapping.ByCode.OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });

            // Unlike the Logon mapping, no property here sets a length, so every rule name,
            // setting value or reason is bounded by the default column length.
            Property(p => p.GroupPolicyApplied);

            Property(p => p.Profile);
            Property(p => p.OperationMode);
            Property(p => p.RemoteAdminEnabled);
            Property(p => p.MulticastFlowsEnabled);
            Property(p => p.LogDroppedPacketsEnabled);
            Property(p => p.LogSuccessfulConnectionsEnabled);

            Property(p => p.ProfileUsed);

            Property(p => p.RuleId);
            Property(p => p.RuleName);

            Property(p => p.ProfileChanged);

            Property(p => p.SettingType);
            Property(p => p.SettingValue);

            Property(p => p.ReasonForRejection);

            Property(p => p.ActiveProfile);
            Property(p => p.RuleAttr);
            Property(p => p.Error);
            Property(p => p.Reason);
        }
        #endregion
    }
}
