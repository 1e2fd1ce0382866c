/*
 * Maps the ComplianceDLPSharePoint entity with NHibernate mapping-by-code as a joined subclass, so
 * its columns live in a table of their own that is joined to the base record's table on a shared
 * key. The constructor names the table, declares the composite key that links each row to its base
 * row, and then lists each property as a column. Text columns are given length 4001, while dates,
 * GUIDs, numbers and flags take NHibernate's default type mapping.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System.Linq.Expressions;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class ComplianceDLPSharePointMap : JoinedSubclassMapping<ComplianceDLPSharePoint>
    {
        /// <summary>
        /// Public and static, so other code can read the table name without building the mapping;
        /// it is the fixed prefix followed by the class name passed through StringUtil's converter.
        /// </summary>
        public static string tableName = "O365Audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(ComplianceDLPSharePoint).Name);

        public ComplianceDLPSharePointMap()
        {
            Table(tableName);

            Key(k =>
            {
                // Each subclass row is found by the same TenantId and Id pair as its base record,
                // so these columns must match the base table's key.
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("Id"));
                k.NotNullable(true);
                // Deleting the base row also removes the matching row here through the cascading
                // foreign key.
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });

            // Each column takes the name of its property, so renaming a property renames its
            // column.
            Property<string>(x => x.T_From, mapping => mapping.Length(4001));
            // Value types such as this DateTime take no length; an unset one holds the type's
            // default, such as DateTime.MinValue, and is stored as that value.
            Property<System.DateTime>(x => x.itemCreationTime);
            Property<int>(x => x.siteType);
            Property<System.Guid>(x => x.SiteCollectionGuid);
            Property<string>(x => x.SiteCollectionUrl, mapping => mapping.Length(4001));
            Property<string>(x => x.FileName, mapping => mapping.Length(4001));
            Property<string>(x => x.FileOwner, mapping => mapping.Length(4001));
            Property<string>(x => x.FilePathUrl, mapping => mapping.Length(4001));
            Property<string>(x => x.UniqueId, mapping => mapping.Length(4001));
            Property<long>(x => x.FileSize);
            Property<bool>(x => x.IsViewableByExternalUsers);
            Property<bool>(x => x.IsVisibleOnlyToOdbOwner);
            Property<System.DateTime>(x => x.ItemLastModifiedTime);
            Property<System.DateTime>(x => x.ItemLastSharedTime);
            Property<string>(x => x.SensitivityLabelIds, mapping => mapping.Length(4001));
            Property<string>(x => x.SharedBy, mapping => mapping.Length(4001));
            Property<string>(x => x.SiteAdmin, mapping => mapping.Length(4001));
            Property<string>(x => x.PolicyDetails, mapping => mapping.Length(4001));
            Property<bool>(x => x.SensitiveInfoDetectionIsIncluded);
            Property<string>(x => x.IncidentId, mapping => mapping.Length(4001));
            Property<string>(x => x.policyId, mapping => mapping.Length(4001));
            Property<string>(x => x.policyName, mapping => mapping.Length(4001));
            Property<string>(x => x.T_GenerateAlert, mapping => mapping.Length(4001));
            Property<string>(x => x.T_GenerateIncidentReport, mapping => mapping.Length(4001));
            Property<long>(x => x.actions);
            Property<bool>(x => x.ConditionMatchedInNewScheme);
            Property<string>(x => x.T_SensitiveInformationTypeName, mapping => mapping.Length(4001));
            Property<string>(x => x.T_SensitiveType, mapping => mapping.Length(4001));
            Property<string>(x => x.sensitiveInformation, mapping => mapping.Length(4001));
            Property<System.Guid>(x => x.ManagementRuleId);
            Property<string>(x => x.T_RuleId, mapping => mapping.Length(4001));
            Property<string>(x => x.T_RuleName, mapping => mapping.Length(4001));
            Property<string>(x => x.RuleMode, mapping => mapping.Length(4001));
            Property<string>(x => x.T_severity, mapping => mapping.Length(4001));
            Property<string>(x => x.OtherConditions, mapping => mapping.Length(4001));
            Property<long>(x => x.OverriddenActions);
            Property<string>(x => x.UndoReason, mapping => mapping.Length(4001));
        }
    }
}
