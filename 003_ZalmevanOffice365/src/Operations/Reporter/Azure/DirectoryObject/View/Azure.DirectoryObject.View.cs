/*
 * Maps and builds a database view that lists administrative-unit role assignments along with
 * details of the unit, the role and the assigned principal. AdministrativeUnitRoleAssignmentView
 * is the row type, keyed by tenant, unit, principal and role template. The mapping class binds
 * that type to the view by name and tells NHibernate not to manage its schema. CreateView has to
 * run before rows are queried: it removes any table or view with that name and recreates the view
 * as a union of three selects, one for each kind of principal.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Operations.Reporter;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.View
{
	/// <summary>
	/// One row of the view. Most columns are nullable because each principal kind fills only the
	/// columns that apply to it.
	/// </summary>
	public class AdministrativeUnitRoleAssignmentView
    {
		public virtual int tenantId { set; get; }
		public virtual Guid administrativeUnitId { set; get; }
		public virtual Guid principalId { set; get; }
		public virtual Guid roleTemplateId { set; get; }
		public virtual string administrativeUnitDisplayName { set; get; }
		public virtual string administrativeUnitDescription { set; get; }
		public virtual string administrativeUnitVisibility { set; get; }
		public virtual bool? isMemberManagementRestricted { set; get; }
		public virtual bool administrativeUnitAadIsDeleted { set; get; }
		public virtual int? administrativeUnitMembers { set; get; }
		public virtual int? administrativeUnitMembershipTypeCode { set; get; }
		public virtual Guid? roleId { set; get; }
		public virtual string roleName { set; get; }
		public virtual string roleDescription { set; get; }
		public virtual int? roleMask { set; get; }
		/// <summary>
		/// Holds the constant written by each branch of the view: 1 for users, 3 for groups and 5
		/// for service principals.
		/// </summary>
		public virtual int principalType { set; get; }
		public virtual string principalDisplayName { set; get; }
		public virtual string principalMail { set; get; }
		public virtual string userPrincipalName { set; get; }
		public virtual bool? principalAccountEnabled { set; get; }
		public virtual string servicePrincipalAppId { set; get; }
		public virtual DateTime? principalCreatedDateTime { set; get; }
		public virtual bool? principalDirSyncEnabled { set; get; }
		public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> principalRoleFlags { set; get; }
		public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> managementRoleFlags { set; get; }
		public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> nonManagementRoleFlags { set; get; }
		public virtual string jobTitle { set; get; }
		public virtual string department { set; get; }
		public virtual string companyName { set; get; }
		public virtual string country { set; get; }
		public virtual bool? isGuestUser { set; get; }
		public virtual bool? isExternalUser { set; get; }
		public virtual bool? isLicensed { set; get; }
		public virtual bool? noPasswordExpiry { set; get; }
		public virtual bool? weakPassword { set; get; }
		public virtual DateTime? lastPasswordChangeTimestamp { set; get; }
		public virtual bool? isAdmin { set; get; }
		public virtual string managerUpn { set; get; }
		public virtual string externalDomain { set; get; }
		public virtual int? MFAStatus { set; get; }
		public virtual bool? isAssignableToRole { set; get; }
		public virtual int? groupMemberCount { set; get; }
		public virtual string servicePrincipalType { set; get; }
		public virtual string publisherName { set; get; }
		public virtual int? assignedRoleCount { set; get; }
		/// <summary>
		/// Equality uses the same four columns as the composed id. The as cast gives null for a
		/// null argument or another type, and then every lifted comparison is false.
		/// </summary>
		public override bool Equals(object obj)
		{
			var t = obj as AdministrativeUnitRoleAssignmentView;
			return t?.tenantId == this.tenantId &&
				t?.administrativeUnitId == administrativeUnitId &&
				t?.principalId == principalId &&
				t?.roleTemplateId == roleTemplateId;
		}
		/// <summary>
		/// Joins the four key values with '|' and hashes the resulting string, so hashes stay
		/// consistent with Equals.
		/// </summary>
		public override int GetHashCode()
		{
			return string.Join("|", new List<object>() { this.tenantId, this.administrativeUnitId, this.principalId, this.roleTemplateId }).GetHashCode();
		}
	}

	public class AdministrativeUnitRoleAssignmentViewMap : ClassMapping<AdministrativeUnitRoleAssignmentView>
	{
		/// <summary>
		/// The mapping and CreateView share this one name, so both always refer to the same view.
		/// </summary>
		public static string viewName = DirectoryObject.GetTableName(typeof(AdministrativeUnitRoleAssignmentView));

		public AdministrativeUnitRoleAssignmentViewMap()
		{
			Table(viewName);
			// CreateView builds the view, so NHibernate schema tools must neither create nor drop
			// it.
			SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
			// These four key columns together identify a row. roleTemplateId reads the junction's
			// role_definition_id through an alias set in the SQL.
			ComposedId(map =>
			{
				map.Property(x => x.tenantId);
				map.Property(x => x.administrativeUnitId);
				map.Property(x => x.principalId);
				map.Property(x => x.roleTemplateId);
			});

			Property(x => x.administrativeUnitDisplayName);
			Property(x => x.administrativeUnitDescription);
			Property(x => x.administrativeUnitVisibility);
			Property(x => x.isMemberManagementRestricted);
			Property(x => x.administrativeUnitAadIsDeleted);
			Property(x => x.administrativeUnitMembers);
			Property(x => x.administrativeUnitMembershipTypeCode);
			Property(x => x.roleId);
			Property(x => x.roleName);
			Property(x => x.roleDescription);
			Property(x => x.roleMask);
			Property(x => x.principalType);
			Property(x => x.principalDisplayName);
			Property(x => x.principalMail);
			Property(x => x.userPrincipalName);
			Property(x => x.principalAccountEnabled);
			Property(x => x.servicePrincipalAppId);
			Property(x => x.principalCreatedDateTime);
			Property(x => x.principalDirSyncEnabled);
			// The role flag columns are read through BitArrayUserType, which receives the concrete
			// BitArrayDynamic type by its assembly-qualified name.
			Property(x => x.principalRoleFlags, mapping => mapping.Type<BitArrayUserType>(new { templateType = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName }));
			Property(x => x.managementRoleFlags, mapping => mapping.Type<BitArrayUserType>(new { templateType = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName }));
			Property(x => x.nonManagementRoleFlags, mapping => mapping.Type<BitArrayUserType>(new { templateType = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName }));
			Property(x => x.jobTitle);
			Property(x => x.department);
			Property(x => x.companyName);
			Property(x => x.country);
			Property(x => x.isGuestUser);
			Property(x => x.isExternalUser);
			Property(x => x.isLicensed);
			Property(x => x.noPasswordExpiry);
			Property(x => x.weakPassword);
			Property(x => x.lastPasswordChangeTimestamp);
			Property(x => x.isAdmin);
			Property(x => x.managerUpn);
			Property(x => x.externalDomain);
			Property(x => x.MFAStatus);
			Property(x => x.isAssignableToRole);
			Property(x => x.groupMemberCount);
			Property(x => x.servicePrincipalType);
			Property(x => x.publisherName);
			Property(x => x.assignedRoleCount);
		}

		/// <summary>
		/// Returns true once the view is created. On any exception, including one raised while
		/// dropping, it logs the error and returns false, so callers check the result rather than
		/// catching.
		/// </summary>
		public static bool CreateView()
		{
			try
			{
				// A leftover table with the view's name would block creating the view, so the
				// table is dropped first and then any older view.
				if (DBService.CheckTableExists(viewName))
					DBService.DropTable(viewName);
				if (DBService.CheckViewExists(viewName))
					DBService.DropView(viewName);
				Log.Info("Creating View '" + viewName + "'...");
				using (ISession s = DBService.GetSession())
				{
					// Columns shared by every branch, taken from the junction {1}, the unit {2}
					// and the role {3}. The text ends in a comma so that each branch can append
					// its own principal columns.
					var commonColumns = @"{1}.tenant_id, {1}.administrative_unit_id, {1}.principal_id, {1}.role_definition_id as role_template_id,
{2}.display_name as administrative_unit_display_name, {2}.description as administrative_unit_description, {2}.visibility as administrative_unit_visibility, {2}.is_member_management_restricted, {2}.aad_is_deleted as administrative_unit_aad_is_deleted,
{2}.members as administrative_unit_members, {2}.membership_type_code as administrative_unit_membership_type_code,
{3}.object_id as role_id, {3}.display_name as role_name, {3}.description as role_description, {3}.role_mask,";
					// The unit is inner joined, so assignments that point to a missing unit drop
					// out. The role is left joined by template id, so the role columns are null
					// when no role row matches.
					var joinJunctions = @"
 inner join {2}
	on {2}.tenant_id = {1}.tenant_id and {2}.object_id = {1}.administrative_unit_id
 left join {3}
	on {3}.tenant_id = {1}.tenant_id and {3}.role_template_id = {1}.role_definition_id";

					// The placeholders resolve as {0} view, {1} junction, {2} unit, {3} role, {4}
					// user, {5} group and {6} service principal. The three branches produce
					// principal_type 1, 3 and 5, and union all requires them to list the same
					// columns in the same order. Typed null casts in the first branch fix the
					// types of columns that the user branch leaves empty. Each branch inner joins
					// its own principal table, so an assignment appears only under the kind in
					// which its principal_id is found. Deleted junction rows and deleted
					// principals are filtered out, while unit deletion is exposed as a column.
					var sql = (@"CREATE OR REPLACE VIEW {0} AS
(select " + commonColumns + @"
1 as principal_type, {4}.display_name as principal_display_name, {4}.mail as principal_mail, {4}.user_principal_name, {4}.account_enabled as principal_account_enabled, null as service_principal_app_id,
{4}.when_created as principal_created_date_time, {4}.dir_sync_enabled as principal_dir_sync_enabled, {4}.role_flags as principal_role_flags, {4}.management_role_flags, {4}.non_management_role_flags,
{4}.job_title, {4}.department, {4}.company_name, {4}.country, {4}.is_guest_user, {4}.is_external_user, {4}.is_licensed, {4}.no_password_expiry, {4}.weak_password, {4}.last_password_change_timestamp, {4}.is_admin, {4}.manager_upn, {4}.external_domain, {4}.mfa_status,
cast(null as boolean) as is_assignable_to_role, cast(null as int) as group_member_count, null as service_principal_type, null as publisher_name,
cast(null as int) as assigned_role_count
from {1}
 inner join {4}
	on {4}.tenant_id = {1}.tenant_id and {4}.object_id = {1}.principal_id" + joinJunctions + @"
 where {1}.is_deleted = false and {4}.aad_is_deleted = false)
union all
(select " + commonColumns + @"
3 as principal_type, {5}.display_name as principal_display_name, {5}.mail as principal_mail, null as user_principal_name, null as principal_account_enabled, null as service_principal_app_id,
{5}.created_date_time as principal_created_date_time, {5}.dir_sync_enabled as principal_dir_sync_enabled, {5}.role_flags as principal_role_flags, {5}.management_role_flags, {5}.non_management_role_flags,
null as job_title, null as department, null as company_name, null as country, null as is_guest_user, null as is_external_user, null as is_licensed, null as no_password_expiry, null as weak_password, null as last_password_change_timestamp, null as is_admin, null as manager_upn, null as external_domain, null as mfa_status,
{5}.is_assignable_to_role, {5}.members as group_member_count, null as service_principal_type, null as publisher_name,
null as assigned_role_count
from {1}
 inner join {5}
	on {5}.tenant_id = {1}.tenant_id and {5}.object_id = {1}.principal_id" + joinJunctions + @"
 where {1}.is_deleted = false and {5}.aad_is_deleted = false)
union all
(select " + commonColumns + @"
5 as principal_type, {6}.display_name as principal_display_name, null as principal_mail, null as user_principal_name, {6}.account_enabled as principal_account_enabled, {6}.app_id as service_principal_app_id,
{6}.created_date_time as principal_created_date_time, null as principal_dir_sync_enabled, {6}.role_flags as principal_role_flags, {6}.management_role_flags, {6}.non_management_role_flags,
null as job_title, null as department, null as company_name, null as country, null as is_guest_user, null as is_external_user, null as is_licensed, null as no_password_expiry, null as weak_password, null as last_password_change_timestamp, null as is_admin, null as manager_upn, null as external_domain, null as mfa_status,
null as is_assignable_to_role, null as group_member_count, {6}.service_principal_type, {6}.publisher_name,
null as assigned_role_count
from {1}
 inner join {6}
	on {6}.tenant_id = {1}.tenant_id and {6}.object_id = {1}.principal_id" + joinJunctions + @"
 where {1}.is_deleted = false and {6}.aad_is_deleted = false)
").FormatWith(viewName, AdministrativeUnitRoleAssignmentMap.tableName, DirectoryObject.GetTableName(typeof(AdministrativeUnit)), DirectoryObject.GetTableName(typeof(DirectoryRole)), DirectoryObject.GetTableName(typeof(User)), DirectoryObject.GetTableName(typeof(Group)), DirectoryObject.GetTableName(typeof(ServicePrincipal)));

					// Runs the CREATE OR REPLACE VIEW statement as DDL through the session. It
					// returns no rows.
					s.CreateSQLQuery(sql).ExecuteUpdate();
				}
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
				return false;
			}
			return true;
		}
	}
}
