/*
 * Maps the PowerBIAudit entity to its own table as a joined subclass in NHibernate's
 * mapping-by-code, so each row here pairs with a row of the base class table that shares its key.
 * The constructor sets the table name from a static field, declares the two-column key that links
 * to the parent row, and then lists the columns. These settings take effect only once this map is
 * registered with NHibernate's model mapper.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class PowerBIAuditMap : JoinedSubclassMapping<PowerBIAudit>
    {
        /// <summary>
        /// Computed once, when the class is first initialized: the prefix O365Audit_ followed by
        /// the class name passed through StringUtil.CamelCaseToUnderscroreCase, so renaming
        /// PowerBIAudit renames the table. Because it is public and static, other code can read the
        /// same name without building a mapping.
        /// </summary>
        public static String tableName = $"O365Audit_{StringUtil.CamelCaseToUnderscroreCase(typeof(PowerBIAudit).Name)}";
        public PowerBIAuditMap():base()
        {
            this.Table(tableName);
            // The key pairs TenantId with Id, so a row joins its base row only when both values
            // match, and these columns must line up with the base class's key columns. Cascade
            // delete lets the database remove this row when its base row is deleted, without
            // NHibernate loading it first.
            this.Key(k => { k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("Id")); k.NotNullable(true); k.Unique(true); k.Update(true); k.OnDelete(OnDeleteAction.Cascade); });

            #region Property

            // A length of 4001 is one past 4000, the largest bounded string length NHibernate's
            // SQL Server dialects emit, so there such columns become unbounded text. The same
            // length is repeated for the text columns below.
            this.Property(x => x.WorkspaceId, mapping => { mapping.Length(4001); });
            this.Property(x => x.DatasetId, mapping => { mapping.Length(4001); });
            this.Property(x => x.ReportId, mapping => { mapping.Length(4001); });
            this.Property(x => x.WorkSpaceName, mapping => { mapping.Length(4001); });
            this.Property(x => x.DatasetName, mapping => { mapping.Length(4001); });
            this.Property(x => x.ReportName, mapping => { mapping.Length(4001); });
            this.Property(x => x.ItemName, mapping => { mapping.Length(4001); });
            this.Property(x => x.DashboardName, mapping => { mapping.Length(4001); });
            this.Property(x => x.DataConnectivityMode, mapping => { mapping.Length(4001); });
            this.Property(x => x.T_MembershipInformation, mapping => { mapping.Length(4001); });
            this.Property(x => x.OrgAppPermission, mapping => { mapping.Length(4001); });
            this.Property(x => x.Activity, mapping => { mapping.Length(4001); });
            this.Property(x => x.UserAgent, mapping => { mapping.Length(4001); });
            this.Property(x => x.DashboardId, mapping => { mapping.Length(4001); });
            this.Property(x => x.T_Datasets, mapping => { mapping.Length(4001); });
            this.Property(x => x.T_SharingInformation, mapping => { mapping.Length(4001); });
            this.Property(x => x.T_Schedules, mapping => { mapping.Length(4001); });
            this.Property(x => x.UpdatedName, mapping => { mapping.Length(4001); });
            this.Property(x => x.UpdatedDescription, mapping => { mapping.Length(4001); });
            // Properties with no mapping lambda get the column type NHibernate infers from their
            // CLR type.
            this.Property(x => x.IsSuccess);
            this.Property(x => x.RequestId);
            this.Property(x => x.DatasetId);
            this.Property(x => x.ActivityId);
            this.Property(x => x.ConsumptionMethod, mapping => { mapping.Length(4001); });
            this.Property(x => x.DataflowName, mapping => { mapping.Length(4001); });
            this.Property(x => x.DataflowType, mapping => { mapping.Length(4001); });
            this.Property(x => x.DataflowId);
            this.Property(x => x.DistributionMethod, mapping => { mapping.Length(4001); });
            this.Property(x => x.ReportType, mapping => { mapping.Length(4001); });
            this.Property(x => x.TemplateAppObjectId);
            this.Property(x => x.TemplatePackageName, mapping => { mapping.Length(4001); });
            this.Property(x => x.TemplateAppVersion);
            this.Property(x => x.TemplateAppOwnerTenantObjectId);
            this.Property(x => x.TemplateAppFolderObjectId);
            this.Property(x => x.AppName, mapping => { mapping.Length(4001); });
            this.Property(x => x.AppReportId);
            this.Property(x => x.ArtifactId);
            this.Property(x => x.ArtifactName, mapping => { mapping.Length(4001); });
            this.Property(x => x.CustomVisualAccessTokenResourceId, mapping => { mapping.Length(4001); });
            this.Property(x => x.CustomVisualAccessTokenSiteUri, mapping => { mapping.Length(4001); });
            this.Property(x => x.IsUpdateAppActivity);
            this.Property(x => x.RefreshType, mapping => { mapping.Length(4001); });
            this.Property(x => x.AuditedArtifactInformation, mapping => { mapping.Length(4001); });
            this.Property(x => x.MentionedUsersInformation, mapping => { mapping.Length(4001); });
            this.Property(x => x.CapacityName, mapping => { mapping.Length(4001); });
            this.Property(x => x.CapacityUsers, mapping => { mapping.Length(4001); });
            this.Property(x => x.CapacityState, mapping => { mapping.Length(4001); });
            this.Property(x => x.CapacityId);
            this.Property(x => x.ArtifactKind, mapping => { mapping.Length(4001); });
            // No property here sets a column name, so every column, this one included, is named
            // after its property.
            this.Property(x => x.LastRefreshTime);
            this.Property(x => x.ItemId);
            this.Property(x => x.RefreshEnforcementPolicy, mapping => { mapping.Length(4001); });
            this.Property(x => x.BillingType, mapping => { mapping.Length(4001); });

            #endregion

        }
    }
}
