/*
 * Maps AzureActiveDirectory to its own table in an NHibernate joined-subclass hierarchy, so each
 * row here extends a parent-table row with the columns listed. The table name is the O365Audit_
 * prefix plus the type name passed through CamelCaseToUnderscroreCase, computed once at type
 * initialization. Only the properties named in the constructor are persisted by this map.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class AzureActiveDirectoryMap : JoinedSubclassMapping<AzureActiveDirectory>
    {
	public static string tableName = $"O365Audit_{typeof(AzureActiveDirectory).Name.CamelCaseToUnderscroreCase()}";

	public AzureActiveDirectoryMap()
	{
		Table(tableName);
		// The join key is the composite TenantId and Id pair, the same pair
		// AzureActiveDirectoryAccountLogon uses for equality. Deleting the parent row cascades in
		// the database to this row.
		Key(k => {
			k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("Id"));
			k.NotNullable(true);
			k.OnDelete(OnDeleteAction.Cascade);
			k.Unique(true);
			k.Update(true);
		});
		Property(x => x.AzureActiveDirectoryEventType);
		// String columns get length 4001 throughout; properties with no Length call, such as the
		// event type and the flags, take NHibernate's default for their type.
		Property(x => x.T_ExtendedProperties, mapping => { mapping.Length(4001); });
		Property(x => x.T_ModifiedProperties, mapping => { mapping.Length(4001); });
		Property(x => x.T_Actor, mapping => { mapping.Length(4001); });
		Property(x => x.ActorContextId, mapping => { mapping.Length(4001); });
		Property(x => x.ActorIpAddress, mapping => { mapping.Length(4001); });
		Property(x => x.InterSystemsId, mapping => { mapping.Length(4001); });
		Property(x => x.IntraSystemId, mapping => { mapping.Length(4001); });
		Property(x => x.SupportTicketId, mapping => { mapping.Length(4001); });
		Property(x => x.T_Target, mapping => { mapping.Length(4001); });
		Property(x => x.TargetContextId, mapping => { mapping.Length(4001); });
		Property(x => x.ExtractDetailsString, mapping => { mapping.Length(4001); });
		Property(x => x.ExtractDetailsGuid);

		// Columns take the member names as written, lower-case initials included, because each
		// column name comes from its property expression.
		Property(x => x.extendedAuditEvent, mapping => { mapping.Length(4001); });
		Property(x => x.auditEventCategory, mapping => { mapping.Length(4001); });
		Property(x => x.T_assignedLicenses, mapping => { mapping.Length(4001); });
		Property(x => x.T_revokedLicenses, mapping => { mapping.Length(4001); });
		Property(x => x.T_assignedPlans, mapping => { mapping.Length(4001); });
		Property(x => x.T_revokedPlans, mapping => { mapping.Length(4001); });
		Property(x => x.T_enabledPlans, mapping => { mapping.Length(4001); });
		Property(x => x.T_disabledPlans, mapping => { mapping.Length(4001); });
		Property(x => x.licenseOperation);
		Property(x => x.isLicenseOrSubscriptionModified);
		Property(x => x.isUserGenerated);
		Property(x => x.groupType);
		Property(x => x.groupPrivacy, mapping => { mapping.Length(4001); });
		Property(x => x.strongAuthenticationUserDetails, mapping => { mapping.Length(4001); });
		Property(x => x.updatedProperties, mapping => { mapping.Length(4001); });
		Property(x => x.DeviceTrustType, mapping => { mapping.Length(4001); });
		Property(x => x.CloudCreated);
		Property(x => x.DeviceOSType, mapping => { mapping.Length(4001); });
		Property(x => x.DeviceOSVersion, mapping => { mapping.Length(4001); });
		Property(x => x.targetType, mapping => { mapping.Length(4001); });
		Property(x => x.actorType, mapping => { mapping.Length(4001); });
		Property(x => x.T_associatedAdminUnits, mapping => { mapping.Length(4001); });
	}
    }
}
