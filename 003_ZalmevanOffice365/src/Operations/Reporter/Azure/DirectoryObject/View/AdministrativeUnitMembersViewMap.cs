/*
 * Maps the entity AdministrativeUnitMembersView onto a database view and builds that view with raw
 * SQL. The constructor gives NHibernate the view's name, a three-part key of tenant, unit and
 * member, and the columns to read; license and role masks go through a bit-array custom user type.
 * The static CreateView builds the object this mapping reads, so it must have run before the
 * entity is queried. It first removes any table or view with the same name, then creates the view
 * as a union of a unit's user, device and group memberships. Both parts use the static viewName,
 * so the mapping and the SQL always name the same object.
 */
using System;
using System.Linq;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Engine.Transaction;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Configurations;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;
using BitArrayCustomUserType = Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.View
{
    /// <summary>
    /// One instance of the view type is one membership row: an administrative unit's columns next
    /// to its member's columns. User-only columns hold null when the member is a device or a group.
    /// </summary>
    public class AdministrativeUnitMembersViewMap : ClassMapping<AdministrativeUnitMembersView>
    {
        /// <summary>
        /// Computed once from the view type and shared by Table() and CreateView, so the mapped
        /// name and the created view cannot drift apart.
        /// </summary>
        public static string viewName = DirectoryObject.GetTableName(typeof(AdministrativeUnitMembersView));
        public AdministrativeUnitMembersViewMap()
        {
            Table(viewName);
            // Zero sets no SchemaAction flags, so NHibernate's schema tools do not create, update
            // or drop anything for this mapping. The view is built only by CreateView.
            SchemaAction((NHibernate.Mapping.ByCode.SchemaAction)0);
            // The key is tenant, unit and member together. A member in several units, or a unit
            // with several members, then yields several distinct entities. The view supplies these
            // as tenant_id, administrative_unit_id and member_id.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.administrativeUnitId);         
                map.Property(x=>x.memberId);
            });
            //azure administrative unit properties
            Property(x => x.administrativeUnitDisplayName);
            // Both the unit and the member tables have display_name. The view aliases the member's
            // as member_display_name and the unit's as administrative_unit_display_name so the two
            // do not collide. mail is aliased member_mail for the same reason; it is null for
            // devices.
            Property(x => x.memberDisplayName);
            Property(x => x.memberMail);
            // memberType comes from the membership table, not the member table. Within each union
            // branch it holds that branch's filter value (1, 4 or 3), so it tells which branch
            // produced the row.
            Property(x => x.memberType);
            Property(x => x.description);
            // Comes from the unit table's members column, aliased administrative_unit_members. It
            // is separate from the per-row member columns.
            Property(x => x.administrativeUnitMembers);
            Property(x => x.administrativeUnitObjectType);
            // The unit's own deletion flags are only exposed, never filtered. Rows for a deleted
            // or soft-deleted unit still appear if the membership and member rows are live.
            Property(x => x.administrativeUnitAadIsDeleted);
            Property(x => x.administrativeUnitAadIsSoftDeleted);
            Property(x => x.visibility);            
            // Gives the rule string an explicit length of 4001 instead of the default string
            // length, so long membership rules are mapped at that size.
            Property(x => x.membershipRule, mapping => { mapping.Length(4001); });
            Property(x => x.membershipRuleProcessingState);
            Property(x => x.membershipType);
            Property(x => x.membershipTypeCode);
            Property(x => x.isMemberManagementRestricted);
            Property(x => x.administrativeUnitDeletedDateTime);
            //azure user properties
            Property(x => x.accountEnabled);
            // From here on the properties are filled by the user table. In the device and group
            // branches most of these slots hold null literals, so the properties must accept null.
            Property(x => x.assignedLicenses);
            Property(x => x.assignedPlans);
            Property(x => x.city);
            Property(x => x.companyName);
            Property(x => x.country);
            // For a device member this slot holds the device's deleted_date_time; for a group
            // member it is null.
            Property(x => x.deletionTimestamp);
            Property(x => x.department);
            // For devices the slot carries on_premises_sync_enabled, and lastDirSyncTime below
            // carries on_premises_last_sync_date_time. Groups leave both null.
            Property(x => x.dirSyncEnabled);
            Property(x => x.facsimileTelephoneNumber);
            Property(x => x.immutableId);
            Property(x => x.givenName);
            Property(x => x.jobTitle);
            Property(x => x.lastDirSyncTime);
            Property(x => x.mailNickname);
            Property(x => x.mobile);
            Property(x => x.onPremisesSecurityIdentifier);
            Property(x => x.otherMails);
            Property(x => x.passwordPolicies);
            Property(x => x.physicalDeliveryOfficeName);
            Property(x => x.postalCode);
            Property(x => x.preferredLanguage);
            Property(x => x.provisionedPlans);
            Property(x => x.provisioningErrors);
            Property(x => x.proxyAddresses);
            Property(x => x.sipProxyAddress);
            Property(x => x.state);
            Property(x => x.streetAddress);
            Property(x => x.surname);
            Property(x => x.telephoneNumber);
            Property(x => x.usageLocation);
            Property(x => x.userPrincipalName);
            // Only user rows fill userType and manager. The device and group branches put null in
            // these positions, under aliases such as device_member_type.
            Property(x => x.userType);
            Property(x => x.manager);
            Property(x => x.directReports);
            // Passes the assembly-qualified name of BitArrayDynamic<LicenseHoldingType> as the
            // "type" parameter of the custom user type. All three license masks share this type;
            // it is null for device and group members.
            Property(x => x.licenseMask, mapping => { mapping.Type<BitArrayCustomUserType.BitArrayUserType>(new { type = typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName }); });
            Property(x => x.disabledLicenseMask, mapping => { mapping.Type<BitArrayCustomUserType.BitArrayUserType>(new { type = typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName }); });
            Property(x => x.suspendedLicenseMask, mapping => { mapping.Type<BitArrayCustomUserType.BitArrayUserType>(new { type = typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName }); });
            // licenseCount, noPasswordExpiry and weakPassword are user-only and come through as
            // null for devices and groups.
            Property(x => x.licenseCount);
            Property(x => x.noPasswordExpiry);
            Property(x => x.weakPassword);
            Property(x => x.aadOriginalUserPrincipalName);
            // The three role-flag masks use the same custom user type with
            // BitArrayDynamic<DirectoryRoleTemplatesInfo> as the parameter instead of the license
            // type.
            Property(x => x.roleFlags, mapping => { mapping.Type<BitArrayCustomUserType.BitArrayUserType>(new { type = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName }); });
            Property(x => x.managementRoleFlags, mapping => mapping.Type<BitArrayCustomUserType.BitArrayUserType>(new { type = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName }));
            Property(x => x.nonManagementRoleFlags, mapping => mapping.Type<BitArrayCustomUserType.BitArrayUserType>(new { type = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName }));
            Property(x => x.isLicensed);
            Property(x => x.hasPhoto);
            Property(x => x.photo48);
            Property(x => x.photo96);
            Property(x => x.thumbnailPhoto);
            // objectType is read from the user or group table. The device branch puts null in this
            // position.
            Property(x => x.objectType);
            // aadIsSoftDeleted is not filtered and may be true. Every union branch requires the
            // member's aad_is_deleted = false, which also excludes null, so aad_isDeleted below is
            // false in every row the view returns.
            Property(x => x.aadIsSoftDeleted);
            Property(x => x.aad_isDeleted);
            Property(x => x.isExternalUser);
            Property(x => x.externalDomain);
            // isExternalUser, externalDomain and isGuestUser are user-only and null for device and
            // group members.
            Property(x => x.isGuestUser);                        
            // Logs when the mapping is built, separately from the log in CreateView.
            Log.Enabled("administrative unit member create map called");
        }
        /// <summary>
        /// Returns true when the drop checks and the CREATE statement all succeed. Any exception is
        /// logged and turned into false rather than thrown, so callers must check the result.
        /// </summary>
        public static bool CreateView()
        {
            Log.Enabled("administrative unit member create view called");
            // The drops and the create are not in one transaction. If a drop succeeds and the
            // create then fails, neither a table nor a view with this name remains.
            try
            {
                // A leftover table with the view's name would block creating a view of that name,
                // so it is dropped first. That is needed because SchemaAction leaves this name
                // unmanaged.
                if (DBService.CheckTableExists(viewName))
                    DBService.DropTable(viewName);
                // Dropping the existing view first means the new select list does not have to
                // match the old view's columns. Replacing a view in place can reject a changed
                // column list.
                if (DBService.CheckViewExists(viewName))
                    DBService.DropView(viewName);
                Log.Info($"Creating View '{viewName}'...");
                // The session is disposed when the block ends, whether the statement succeeds or
                // throws.
                using (NHibernate.ISession session = DBService.GetSession(false))
                {
                    // The view is three selects joined by UNION ALL. Each select joins the
                    // membership table to one member table (user, device or group) on tenant_id
                    // and member_id = object_id, and to the unit table on tenant_id and
                    // administrative_unit_id = object_id. Each select keeps only membership rows
                    // with is_deleted = false, a live member, and member_type 1, 4 or 3
                    // respectively. The inner joins drop a membership whose member or unit row is
                    // missing. UNION ALL matches columns by position and takes names from the
                    // first select. The device_ and group_ null aliases therefore do not matter,
                    // and a new column must be added at the same position in all three selects.
                    string sqlViewQry = $@"CREATE OR REPLACE VIEW {viewName} AS
(select 
{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.tenant_id, {DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.object_id as administrative_unit_id, {DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.description,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.display_name as administrative_unit_display_name,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.members as administrative_unit_members,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.object_type as administrative_unit_object_type,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.aad_is_soft_deleted as administrative_unit_aad_is_soft_deleted,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.aad_is_deleted as administrative_unit_aad_is_deleted,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.visibility,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.membership_rule,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.membership_rule_processing_state,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.membership_type,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.membership_type_code,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.is_member_management_restricted,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.deleted_date_time as administrative_unit_deleted_date_time,
{DirectoryObject.GetTableName(typeof(User))}.object_id as member_id, {DirectoryObject.GetTableName(typeof(User))}.account_enabled,{DirectoryObject.GetTableName(typeof(User))}.assigned_licenses,{DirectoryObject.GetTableName(typeof(User))}.assigned_plans,{DirectoryObject.GetTableName(typeof(User))}.city,{DirectoryObject.GetTableName(typeof(User))}.company_name,{DirectoryObject.GetTableName(typeof(User))}.country,{DirectoryObject.GetTableName(typeof(User))}.deletion_timestamp,{DirectoryObject.GetTableName(typeof(User))}.department,{DirectoryObject.GetTableName(typeof(User))}.dir_sync_enabled as dir_sync_enabled,{DirectoryObject.GetTableName(typeof(User))}.facsimile_telephone_number,{DirectoryObject.GetTableName(typeof(User))}.display_name as member_display_name,{DirectoryObject.GetTableName(typeof(User))}.immutable_id ,{DirectoryObject.GetTableName(typeof(User))}.given_name,{DirectoryObject.GetTableName(typeof(User))}.job_title,{DirectoryObject.GetTableName(typeof(User))}.last_dir_sync_time as last_dir_sync_time,{DirectoryObject.GetTableName(typeof(User))}.mail_nickname as mail_nickname,{DirectoryObject.GetTableName(typeof(User))}.mobile,{DirectoryObject.GetTableName(typeof(User))}.on_premises_security_identifier ,public.{DirectoryObject.GetTableName(typeof(User))}.mail as member_mail,{DirectoryObject.GetTableName(typeof(User))}.other_mails, {DirectoryObject.GetTableName(typeof(User))}.password_policies,{DirectoryObject.GetTableName(typeof(User))}.physical_delivery_office_name,{DirectoryObject.GetTableName(typeof(User))}.postal_code,{DirectoryObject.GetTableName(typeof(User))}.preferred_language,{DirectoryObject.GetTableName(typeof(User))}.provisioned_plans,{DirectoryObject.GetTableName(typeof(User))}.provisioning_errors ,{DirectoryObject.GetTableName(typeof(User))}.proxy_addresses ,{DirectoryObject.GetTableName(typeof(User))}.sip_proxy_address,{DirectoryObject.GetTableName(typeof(User))}.state,{DirectoryObject.GetTableName(typeof(User))}.street_address,{DirectoryObject.GetTableName(typeof(User))}.surname,{DirectoryObject.GetTableName(typeof(User))}.telephone_number,{DirectoryObject.GetTableName(typeof(User))}.usage_location,{DirectoryObject.GetTableName(typeof(User))}.user_principal_name,{DirectoryObject.GetTableName(typeof(User))}.user_type ,{DirectoryObject.GetTableName(typeof(User))}.manager as manager,{DirectoryObject.GetTableName(typeof(User))}.direct_reports,{DirectoryObject.GetTableName(typeof(User))}.license_mask,{DirectoryObject.GetTableName(typeof(User))}.disabled_license_mask,{DirectoryObject.GetTableName(typeof(User))}.suspended_license_mask,{DirectoryObject.GetTableName(typeof(User))}.license_count,{DirectoryObject.GetTableName(typeof(User))}.no_password_expiry,{DirectoryObject.GetTableName(typeof(User))}.weak_password,{DirectoryObject.GetTableName(typeof(User))}.aad_original_user_principal_name,{DirectoryObject.GetTableName(typeof(User))}.role_flags,{DirectoryObject.GetTableName(typeof(User))}.management_role_flags, {DirectoryObject.GetTableName(typeof(User))}.non_management_role_flags, {DirectoryObject.GetTableName(typeof(User))}.is_licensed,{DirectoryObject.GetTableName(typeof(User))}.has_photo,{DirectoryObject.GetTableName(typeof(User))}.photo48,{DirectoryObject.GetTableName(typeof(User))}.photo96,{DirectoryObject.GetTableName(typeof(User))}.thumbnail_photo,{DirectoryObject.GetTableName(typeof(User))}.object_type ,{DirectoryObject.GetTableName(typeof(User))}.aad_is_soft_deleted, {DirectoryObject.GetTableName(typeof(User))}.aad_is_deleted,{AdministrativeUnitMemberMap.tableName}.member_type, {DirectoryObject.GetTableName(typeof(User))}.is_external_user, {DirectoryObject.GetTableName(typeof(User))}.external_domain, {DirectoryObject.GetTableName(typeof(User))}.is_guest_user
from {AdministrativeUnitMemberMap.tableName}
 inner join {DirectoryObject.GetTableName(typeof(User))}
	on {DirectoryObject.GetTableName(typeof(User))}.tenant_id = {AdministrativeUnitMemberMap.tableName}.tenant_id and {DirectoryObject.GetTableName(typeof(User))}.object_id = {AdministrativeUnitMemberMap.tableName}.member_id
 inner join {DirectoryObject.GetTableName(typeof(AdministrativeUnit))}
 	on {DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.tenant_id = {AdministrativeUnitMemberMap.tableName}.tenant_id and {DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.object_id = {AdministrativeUnitMemberMap.tableName}.administrative_unit_id where {DirectoryObject.GetTableName(typeof(User))}.aad_is_deleted = false and {AdministrativeUnitMemberMap.tableName}.is_deleted = false and {AdministrativeUnitMemberMap.tableName}.member_type = 1)
union all
(select 
{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.tenant_id, {DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.object_id as administrative_unit_id, {DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.description,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.display_name as administrative_unit_display_name,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.members as administrative_unit_members,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.object_type as administrative_unit_object_type,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.aad_is_soft_deleted as administrative_unit_aad_is_soft_deleted,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.aad_is_deleted as administrative_unit_aad_is_deleted,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.visibility,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.membership_rule,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.membership_rule_processing_state,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.membership_type,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.membership_type_code,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.is_member_management_restricted,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.deleted_date_time as administrative_unit_deleted_date_time,
{DirectoryObject.GetTableName(typeof(AADDevices))}.object_id as member_id, {DirectoryObject.GetTableName(typeof(AADDevices))}.account_enabled,null as device_assigned_licenses,null as device_assigned_plans,null as device_city,null as device_company_name,null as device_country,{DirectoryObject.GetTableName(typeof(AADDevices))}.deleted_date_time,null as device_department,{DirectoryObject.GetTableName(typeof(AADDevices))}.on_premises_sync_enabled as dir_sync_enabled,null as device_facsimile_telephone_number,{DirectoryObject.GetTableName(typeof(AADDevices))}.display_name as member_display_name,null as device_immutable_id ,null as device_given_name,null as device_job_title,{DirectoryObject.GetTableName(typeof(AADDevices))}.on_premises_last_sync_date_time as last_dir_sync_time,null as device_mail_nickname,null as device_mobile,null as device_on_premises_security_identifier ,null as member_mail,null as device_other_mails,null as device_password_policies,null as device_physical_delivery_office_name,null as device_postal_code,null as device_preferred_language,null as device_provisioned_plans,null as device_provisioning_errors ,null as device_proxy_addresses ,null as device_sip_proxy_address,null as device_state,null as device_street_address,null as device_surname,null as device_telephone_number,null as device_usage_location,null as device_member_principal_name,null as device_member_type ,null as device_manager,null as device_direct_reports,null as device_license_mask,null as device_disabled_license_mask,null as device_suspended_license_mask,null as device_license_count,null as device_no_password_expiry,null as device_weak_password,null as device_aad_original_member_principal_name,null as device_role_flags,null as device_management_role_flags, null as device_non_management_role_flags, null as device_is_licensed,null as device_has_photo,null as device_photo48,null as device_photo96,null as device_thumbnail_photo,null as device_object_type ,{DirectoryObject.GetTableName(typeof(AADDevices))}.aad_is_soft_deleted, {DirectoryObject.GetTableName(typeof(AADDevices))}.aad_is_deleted,{AdministrativeUnitMemberMap.tableName}.member_type, null as device_is_external_user, null as device_external_domain, null as device_is_guest_user
from {AdministrativeUnitMemberMap.tableName}
 inner join {DirectoryObject.GetTableName(typeof(AADDevices))}
	on {DirectoryObject.GetTableName(typeof(AADDevices))}.tenant_id = {AdministrativeUnitMemberMap.tableName}.tenant_id and {DirectoryObject.GetTableName(typeof(AADDevices))}.object_id = {AdministrativeUnitMemberMap.tableName}.member_id
 inner join {DirectoryObject.GetTableName(typeof(AdministrativeUnit))}
 	on {DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.tenant_id = {AdministrativeUnitMemberMap.tableName}.tenant_id and {DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.object_id = {AdministrativeUnitMemberMap.tableName}.administrative_unit_id where {DirectoryObject.GetTableName(typeof(AADDevices))}.aad_is_deleted = false and {AdministrativeUnitMemberMap.tableName}.is_deleted = false and {AdministrativeUnitMemberMap.tableName}.member_type = 4)
union all
(select 
{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.tenant_id, {DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.object_id as administrative_unit_id, {DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.description,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.display_name as administrative_unit_display_name,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.members as administrative_unit_members,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.object_type as administrative_unit_object_type,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.aad_is_soft_deleted as administrative_unit_aad_is_soft_deleted,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.aad_is_deleted as administrative_unit_aad_is_deleted,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.visibility,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.membership_rule,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.membership_rule_processing_state,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.membership_type,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.membership_type_code,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.is_member_management_restricted,{DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.deleted_date_time as administrative_unit_deleted_date_time,
{DirectoryObject.GetTableName(typeof(Group))}.object_id as member_id,null as group_account_enabled,null as group_assigned_licenses,null as group_assigned_plans,null as group_city,null as group_company_name,null as group_country,null as group_deletion_timestamp,null as group_department,null as group_dir_sync_enabled,null as group_facsimile_telephone_number,{DirectoryObject.GetTableName(typeof(Group))}.display_name as member_display_name,  null as group_immutable_id,null as group_given_name,null as group_job_title,null as group_last_dir_sync_time,null as group_mail_nickname,null as group_mobile,null as group_on_premises_security_identifier,{DirectoryObject.GetTableName(typeof(Group))}.mail as member_mail,null as group_other_mails,null as group_password_policies,null as group_physical_delivery_office_name,null as group_postal_code,null as group_preferred_language,null as group_provisioned_plans,null as group_provisioning_errors,null as group_addresses,null as group_sip_proxy_address,null as group_state,null as group_street_address,null as group_surname,null as group_telephone_number,null as group_usage_location, null as group_member_principal_name,null as group_member_type,null as group_manager,null as group_direct_reports,null as group_license_mask,null as group_disabled_license_mask,null as group_suspended_license_mask,null as group_license_count,null as group_no_password_expiry,null as group_weak_password,null as group_aad_original_member_principal_name,null as group_role_flags, null as group_management_role_flags, null as group_non_management_role_flags,null as group_is_licensed,null as group_has_photo,null as group_photo48,null as group_photo96,null as group_thumbnail_photo,{DirectoryObject.GetTableName(typeof(Group))}.object_type,{DirectoryObject.GetTableName(typeof(Group))}.aad_is_soft_deleted,{DirectoryObject.GetTableName(typeof(Group))}.aad_is_deleted,{AdministrativeUnitMemberMap.tableName}.member_type,null as group_is_external_user, null as group_external_domain, null as group_is_guest_user
from {AdministrativeUnitMemberMap.tableName}
 inner join {DirectoryObject.GetTableName(typeof(Group))}
	on {DirectoryObject.GetTableName(typeof(Group))}.tenant_id = {AdministrativeUnitMemberMap.tableName}.tenant_id and {DirectoryObject.GetTableName(typeof(Group))}.object_id = {AdministrativeUnitMemberMap.tableName}.member_id
 inner join {DirectoryObject.GetTableName(typeof(AdministrativeUnit))}
 	on {DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.tenant_id = {AdministrativeUnitMemberMap.tableName}.tenant_id and {DirectoryObject.GetTableName(typeof(AdministrativeUnit))}.object_id = {AdministrativeUnitMemberMap.tableName}.administrative_unit_id where {DirectoryObject.GetTableName(typeof(Group))}.aad_is_deleted = false and {AdministrativeUnitMemberMap.tableName}.is_deleted = false and {AdministrativeUnitMemberMap.tableName}.member_type = 3)

";
                    // The CREATE statement is sent as a native SQL command through ExecuteUpdate,
                    // so NHibernate does no mapping or parameter binding on it. Table names are
                    // interpolated directly into the text.
                    session.CreateSQLQuery(sqlViewQry).ExecuteUpdate();
                }
            }
            catch (Exception ex)
            {
                // Logs the exception; the method then reports failure through its return value.
                Log.Exception(ex, null, true);
                return false;
            }
            // Reached only when every drop check and the CREATE ran without throwing.
            return true;
        }
    }
}
