/*
 * Maps a read-only entity onto a database view that lists directory role memberships together with
 * the details of each member, and builds that view with raw SQL. The constructor keeps
 * NHibernate's schema tools away from the view, keys each row by tenant, role template and member,
 * and maps every column, reading mask and flag columns through a bit-array user type. CreateView
 * must have run before the entity is queried. It removes any existing object under the view's
 * name, then issues one statement whose three unioned selects cover user, service principal and
 * group members, filling columns a member kind lacks with nulls. The view name lives in a static
 * field that both the mapping and CreateView read.
 */
using System;
using Zalmevan.Configurations;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;

using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Dialect;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Office365.Configurations;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    /// <summary>
    /// The whole mapping is built in the constructor, and each call in it registers one part with
    /// the ClassMapping base.
    /// </summary>
    public class DirectoryRoleMemberViewMap :  ClassMapping<DirectoryRoleMemberView>
    {
        /// <summary>
        /// This is computed once, when the class is first used. Table() and CreateView both read
        /// it, so the mapped name and the created view always match.
        /// </summary>
        public static string viewName = DirectoryObject.GetTableName(typeof(DirectoryRoleMemberView));
        public DirectoryRoleMemberViewMap()
        {
            // SchemaAction.None leaves this mapping out of NHibernate's schema export, update and
            // validation, so those tools never try to create a table for what is a view. The view
            // itself comes only from CreateView.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            Table(viewName);
            // No single column identifies a row. One member can hold several roles, and a role
            // template recurs across tenants, so only the triple of tenant, role template and
            // member is unique.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.roleTemplateId);
                map.Property(x => x.memberId);
            });
            // Each remaining call maps one view column. The view must expose a column under the
            // name the mapper resolves for each property, or any select on this entity fails in
            // SQL.
            Property(x => x.roleId);
            Property(x => x.memberName);
            Property(x => x.roleName);
            Property(x => x.type);
            Property(x => x.directoryRoleDescription);
            Property(x => x.directoryRoleIsSystem);
            Property(x => x.directoryRoleDisabled);
            Property(x => x.roleMask);
            Property(x => x.accountEnabled);
            Property(x => x.assignedLicenses);
            Property(x => x.assignedPlans);
            Property(x => x.city);
            Property(x => x.companyName);
            Property(x => x.country);
            Property(x => x.memberDeletionTimestamp);
            Property(x => x.department);
            Property(x => x.memberDirSyncEnabled);
            Property(x => x.facsimileTelephoneNumber);
            Property(x => x.memberImmutableId);
            Property(x => x.givenName);
            Property(x => x.jobTitle);
            Property(x => x.memberLastDirSyncTime);
            Property(x => x.memberMailNickname);
            Property(x => x.mobile);
            Property(x => x.memberOnPremisesSecurityIdentifier);
            Property(x => x.memberMail);
            Property(x => x.otherMails);
            Property(x => x.passwordPolicies);
            Property(x => x.physicalDeliveryOfficeName);
            Property(x => x.postalCode);
            Property(x => x.preferredLanguage);
            Property(x => x.provisionedPlans);
            Property(x => x.memberProvisioningErrors);
            Property(x => x.memberProxyAddresses);
            Property(x => x.sipProxyAddress);
            Property(x => x.state);
            Property(x => x.state);
            Property(x => x.streetAddress);
            Property(x => x.surname);
            Property(x => x.telephoneNumber);
            Property(x => x.usageLocation);
            Property(x => x.userPrincipalName);
            Property(x => x.userType); 
            Property(x => x.memberManager);
            Property(x => x.memberDirectReports);
            // The anonymous object's properties are handed to BitArrayUserType as type parameters.
            // Here they name BitArrayDynamic<LicenseHoldingType>, the wrapper the user type builds
            // when it reads the three license mask columns.
            Property(x => x.licenseMask, mapping => { mapping.Type<BitArrayUserType>(new { assemblyQualifiedName = typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName }); }); 
            Property(x => x.disabledLicenseMask, mapping => { mapping.Type<BitArrayUserType>(new { assemblyQualifiedName = typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName }); });
            Property(x => x.suspendedLicenseMask, mapping => { mapping.Type<BitArrayUserType>(new { assemblyQualifiedName = typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName }); }); 
            Property(x => x.licenseCount);
            Property(x => x.noPasswordExpiry);
            Property(x => x.weakPassword);
            Property(x => x.aadOriginalUserPrincipalName);
            // These three role flag columns use the same user type but name
            // DirectoryRoleTemplatesInfo as the element type, so the bits read back as a different
            // wrapper than the license masks.
            Property(x => x.roleFlags, mapping => { mapping.Type<BitArrayUserType>(new { assemblyQualifiedName = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName });}); 
            Property(x => x.managementRoleFlags, mapping => mapping.Type<BitArrayUserType>(new { assemblyQualifiedName = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName }));
            Property(x => x.nonManagementRoleFlags, mapping => mapping.Type<BitArrayUserType>(new { assemblyQualifiedName = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName }));
            Property(x => x.isLicensed);
            Property(x => x.hasPhoto);
            Property(x => x.photo48);
            Property(x => x.photo96);
            Property(x => x.thumbnailPhoto);
            Property(x => x.memberObjectType);
            Property(x => x.memberAadIsSoftDeleted);
            Property(x => x.isExternalUser);
            Property(x => x.externalDomain);
            Property(x => x.isGuestUser);
        }

        /// <summary>
        /// The method returns true when both the drop and the create finish without throwing. Any
        /// exception is logged and turned into false, so callers must check the result rather than
        /// catch.
        /// </summary>
        public static bool CreateView()
        {
            try
            {
                Log.Info($"Creating View '{viewName}'...");
                // CREATE OR REPLACE can only replace a view, not a table, so an existing object
                // reported under this name is dropped first to let the create succeed.
                if (DBService.CheckTableExists(viewName))
                    DBService.DropTable(viewName);
                // The using block disposes the session even when the query throws; the exception
                // still reaches the catch below.
                using (var session = DBService.GetSession())
                {
                    // The placeholders stand for the following names: {0} is the view, {1} the
                    // directory role table, {1}_member its membership table, {2} users, {3}
                    // service principals and {4} groups. Each branch joins the live membership
                    // rows (is_deleted = false) to one member table by member_id and to the role
                    // by role_id. UNION needs the same column count and order in every branch, and
                    // takes the column names from the first select. That is why the null-padded
                    // aliases in the second and third branches never reach the view. UNION also
                    // drops any duplicate rows. For example, a service principal holding a role
                    // yields one row whose user-only columns, such as given_name and city, are
                    // null.
                    var script =
                        @"CREATE OR REPLACE VIEW {0} AS
(select {1}.tenant_id, {1}.role_template_id,  {1}.object_id as role_id, {1}.role_mask, 
{2}.object_id as member_id,{2}.display_name as member_name, {1}.display_name as role_name, {2}.object_type as type, {2}.immutable_id as member_immutable_id,{2}.given_name,{2}.job_title,{2}.last_dir_sync_time as member_last_dir_sync_time,{2}.mail_nickname as member_mail_nickname,{2}.mobile,{2}.on_premises_security_identifier as member_on_premises_security_identifier,public.{2}.mail as member_mail,{2}.other_mails, {2}.password_policies,{2}.physical_delivery_office_name,{2}.postal_code,{2}.preferred_language,{2}.provisioned_plans,{2}.provisioning_errors as member_provisioning_errors,{2}.proxy_addresses as member_proxy_addresses,{2}.sip_proxy_address,{2}.state,{2}.street_address,{2}.surname,{2}.telephone_number,{2}.usage_location,{2}.user_principal_name,{2}.user_type ,{2}.manager as member_manager,{2}.direct_reports as member_direct_reports,{2}.license_mask,{2}.disabled_license_mask,{2}.suspended_license_mask,{2}.license_count,{2}.no_password_expiry,{2}.weak_password,{2}.aad_original_user_principal_name,{2}.role_flags, {2}.management_role_flags, {2}.non_management_role_flags ,{2}.is_licensed,{2}.has_photo,{2}.photo48,{2}.photo96,{2}.thumbnail_photo,{2}.object_type as member_object_type,{2}.aad_is_soft_deleted as member_aad_is_soft_deleted, {1}.description as directory_role_description, {1}.is_system as directory_role_is_system, {1}.role_disabled as directory_role_disabled, {2}.account_enabled,{2}.assigned_licenses,{2}.assigned_plans,{2}.city,{2}.company_name,{2}.country,{2}.deletion_timestamp as member_deletion_timestamp,{2}.department,{2}.dir_sync_enabled as member_dir_sync_enabled,{2}.facsimile_telephone_number ,{2}.external_domain, {2}.is_external_user, {2}.is_guest_user
from {1}_member
 inner join {2}
	on {2}.object_id = {1}_member.member_id
 inner join {1}
 	on {1}.object_id = {1}_member.role_id where {1}_member.is_deleted = false)
union 
(select {1}.tenant_id, {1}.role_template_id, {1}.object_id as role_id, {1}.role_mask,
{3}.object_id as member_id, public.{3}.display_name as member_name, {1}.display_name as role_name, {3}.object_type as type, null as service_principal_immutable_id, null as service_principal_given_name, null as service_principal_job_title, null as service_principal_last_dir_sync_time, null as service_principal_mail_nickname, null as service_principal_mobile, null as service_principal_on_premises_security_identifier, null as service_principal_mail,null as service_principal_other_mails, null as service_principal_password_policies, null as service_principal_physical_delivery_office_name, null as service_principal_postal_code,null as service_principal_preferred_language, null as service_principal_provisioned_plans, null as service_principal_provisioning_errors, null as service_principal_proxy_addresses, null as service_principal_sip_proxy_address, null as service_principal_state, null as service_principal_street_Address, null as service_principal_surname,null as service_principal_telephone_number,null as service_principal_usage_locaton,null as service_principal_user_principal_name, null as service_principal_user_type,null as service_principal_user_manager,null as service_principal_direct_reports,null as service_principal_license_mask, null as service_principal_disabled_license_mask,null as service_principal_suspended_license_mask,null as service_principal_license_count,null as service_principal_no_password_expiry,null as service_principal_weak_password,null as service_principal_aad_original_user_principal_name,  null as service_principal_role_flags,null as service_prinicipal_management_role_flags, null as service_principal_non_management_role_flags,null as service_principal_is_licensed,null as service_principal_has_photo,null as service_principal_photo48,null as service_principal_photo96,null as service_principal_thumbnail_photo, {3}.object_type as service_principal_object_type,null as service_principal_aad_is_soft_deleted, {1}.description as directory_role_description, {1}.is_system as directory_role_is_system, {1}.role_disabled as directory_role_disabled,{3}.account_enabled as service_principal_account_enabled ,null as service_principal_assigned_licenses, null as service_principal_assigned_plans, null as service_principal_city, null as service_principal_company_name, null as service_principal_country, {3}.deletion_timestamp as service_principal_deletion_timestamp, null as service_principal_department,null as service_principal_dir_sync_enabled, null as service_principal_facsimile_telephone_number , null as service_principal_is_external, null as service_principal_external_domain, null as service_principal_is_guest_user 
from {1}_member
 inner join {3}
	on {3}.object_id = {1}_member.member_id and {3}.tenant_id = {1}_member.tenant_id 
 inner join {1}
 	on {1}.object_id = {1}_member.role_id where {1}_member.is_deleted = false)
union
(select {1}.tenant_id, {1}.role_template_id, {1}.object_id as role_id,{1}.role_mask,
{4}.object_id as member_id,{4}.display_name as member_name, {1}.display_name as role_name, {4}.object_type as type, null as group_immutable_id, null as group_given_name, null as group_job_title,{4}.last_dir_sync_time as member_last_dir_sync_time,{4}.mail_nickname as member_mail_nickname, null as group_mobile,{4}.on_premises_security_identifier as member_on_premises_security_identifier,public.{4}.mail as member_mail,null as group_other_mails, null as group_password_policies,null as group_physical_delivery_office_name,null as group_postal_code,{4}.preferred_language,null as group_provisioned_plans,{4}.provisioning_errors as member_provisioning_errors,{4}.proxy_addresses as member_proxy_addresses,null as group_sip_proxy_address,null as group_state,null as group_street_address,null as group_surname,null as group_telephone_number,null as usage_location,null as user_principal_name,null as user_type ,{4}.manager as member_manager,{4}.direct_reports as member_direct_reports,null as group_license_mask,null as group_disabled_license_mask,null as group_suspended_license_mask,null as group_license_count,null as group_no_password_expiry,null as group_weak_password,null as group_aad_original_user_principal_name,null as group_role_flags, null as group_management_role_flags, null as group_non_management_role_flags ,null as group_is_licensed,null as group_has_photo,null as group_photo48,null as group_photo96,null as group_thumbnail_photo,{4}.object_type as member_object_type,{4}.aad_is_soft_deleted as member_aad_is_soft_deleted, {1}.description as directory_role_description, {1}.is_system as directory_role_is_system, {1}.role_disabled as directory_role_disabled, null as group_account_enabled,{4}.group_assigned_licenses as assigned_licenses, null as group_assigned_plans,null as group_city,null as group_company_name,null as group_country,{4}.deletion_timestamp as member_deletion_timestamp,null as group_department,{4}.dir_sync_enabled as member_dir_sync_enabled,null as group_facsimile_telephone_number ,null as group_external_domain, null as group_is_external_user, null as group_is_guest_user
from {1}_member
 inner join {4}
	on {4}.object_id = {1}_member.member_id and {4}.tenant_id = {1}_member.tenant_id 
 inner join {1}
 	on {1}.object_id = {1}_member.role_id where {1}_member.is_deleted = false)";
                    // The five table names are passed in placeholder order, {0} through {4}. The
                    // membership table is not passed on its own: its name is the role table name
                    // with "_member" appended.
                    script = @script.FormatWith(viewName, DirectoryObject.GetTableName(typeof(DirectoryRole)), DirectoryObject.GetTableName(typeof(User)), DirectoryObject.GetTableName(typeof(ServicePrincipal)), DirectoryObject.GetTableName(typeof(Group)));
                    // The statement runs as native SQL. The affected-row count it returns is
                    // ignored, since the statement is DDL.
                    session.CreateSQLQuery(@script).ExecuteUpdate();
                }
                return true;
            }
            catch (Exception e)
            {
                // Failures at any step are caught here: the existence check, the drop, opening the
                // session, or the SQL itself.
                Log.Exception(e);
                return false;
            }
        }
    }
}
