/*
 * Maps the UserOwnershipView entity onto a database view with NHibernate mapping-by-code, and
 * builds that view with raw SQL. The constructor registers the view name, a three-part composite
 * key and the column properties. CreateView drops any table or view already using that name, then
 * runs one CREATE OR REPLACE VIEW. The view lists every live ownership link between a user and an
 * owned group, device, application or service principal. Queries through this mapping read from
 * that view, so CreateView has to have succeeded on the database before they can return rows.
 */
using System;
using System.Linq.Expressions;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Office365.Configurations;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.View
{
    /// <summary>
    /// Each mapped property must match a column produced by the SQL in CreateView. Renaming an
    /// alias there without the matching property, or the reverse, breaks loading.
    /// </summary>
    public class UserOwnershipViewMap : ClassMapping<UserOwnershipView>
    {
        /// <summary>
        /// Public static field read both by the constructor, as the mapped table, and by
        /// CreateView, as the object to drop and recreate. It is computed once during static
        /// initialization, so both always use the same name unless something reassigns it.
        /// </summary>
        public static string viewName = DirectoryObject.GetTableName(typeof(UserOwnershipView));
        public UserOwnershipViewMap()
        {
            Table(viewName);
            // Schema export and update tools skip this class, so they never create a real table
            // under the view's name. CreateView builds the object instead.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);

            // One row per (tenant, owner user, owned object). Within a session NHibernate treats
            // rows sharing this triple as one entity. The view uses UNION ALL, which keeps
            // duplicates, so the triple has to be unique across all four branches.
            ComposedId(map => {
                map.Property(x => x.tenantId);
                map.Property(x => x.userId);
                map.Property(x => x.ownedObjectId);
            });

            #region User Type
            // Properties without a user prefix (accountEnabled, mail, dirSyncEnabled,
            // lastDirSyncTime, onPremisesSecurityIdentifier, description, ownersCount) describe
            // the owned object. The user-prefixed ones and the long block that follows come from
            // the owner's row in the user table.
            Property(x => x.userDisplayName);
            Property(x => x.ownedObjectDisplayName);
            Property(x => x.ownedObjectType);
            // Groups and applications always yield false here through a CAST. Devices and service
            // principals supply their own account_enabled value.
            Property(x => x.accountEnabled);
            // Only the group branch carries a real mail value. Devices, applications and service
            // principals select null.
            Property(x => x.mail);
            // Filled from on_premises_sync_enabled for devices, and forced to false for
            // applications and service principals.
            Property(x => x.dirSyncEnabled);
            Property(x => x.lastDirSyncTime);
            Property(x => x.onPremisesSecurityIdentifier);
            // In a UNION the result columns take their names from the first branch, which is the
            // group branch. The service principal's app_description therefore arrives under the
            // description column.
            Property(x => x.description);
            Property(x => x.ownersCount);
            // The owner's own enabled flag. It is aliased in SQL with a user_ prefix so it does
            // not collide with the owned object's account_enabled.
            Property(x => x.userAccountEnabled);
            Property(x => x.userMail);
            Property(x => x.userDirSyncEnabled);
            Property(x => x.userLastDirSyncTime);
            Property(x => x.userMailNickname);
            Property(x => x.userOnPremisesSecurityIdentifier);
            Property(x => x.userProxyAddresses);
            Property(x => x.userManager);
            Property(x => x.userDirectReports);
            Property(x => x.userMemberOf);
            Property(x => x.assignedLicenses);
            Property(x => x.assignedPlans);
            Property(x => x.city);
            Property(x => x.companyName);
            Property(x => x.country);
            Property(x => x.department);
            Property(x => x.facsimileTelephoneNumber);
            Property(x => x.givenName);
            Property(x => x.immutableId);
            Property(x => x.jobTitle);
            Property(x => x.mobile);
            Property(x => x.otherMails);
            Property(x => x.passwordPolicies);
            Property(x => x.physicalDeliveryOfficeName);
            Property(x => x.postalCode);
            Property(x => x.preferredLanguage);
            Property(x => x.proxyAddresses);
            Property(x => x.sipProxyAddress);
            Property(x => x.state);
            Property(x => x.streetAddress);
            Property(x => x.surname);
            Property(x => x.telephoneNumber);
            Property(x => x.usageLocation);
            Property(x => x.userPrincipalName);
            Property(x => x.userType);
            // The custom BitArrayUserType receives, as its typeName parameter, the
            // assembly-qualified name of the BitArrayDynamic wrapper to build. Here that wrapper
            // is keyed by LicenseHoldingType.
            Property(x => x.licenseMask, mapping => mapping.Type<BitArrayUserType>(
                    new { typeName = typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName }));

            Property(x => x.licenseCount);
            Property(x => x.noPasswordExpiry);
            Property(x => x.weakPassword);
            Property(x => x.aadOriginalUserPrincipalName);

            // All three role masks use the same wrapper, keyed by DirectoryRoleTemplatesInfo.
            // Changing one without the others would make them materialize as different types.
            Property(x => x.roleFlags, mapping => mapping.Type<BitArrayUserType>(
                new { typeName = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName }));

            Property(x => x.managementRoleFlags, mapping => mapping.Type<BitArrayUserType>(
                new { typeName = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName }));

            Property(x => x.nonManagementRoleFlags, mapping => mapping.Type<BitArrayUserType>(
                new { typeName = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName }));

            Property(x => x.isLicensed);
            Property(x => x.hasPhoto);
            Property(x => x.photo48);
            Property(x => x.photo96);
            Property(x => x.thumbnailPhoto);
            Property(x => x.isExternalUser);
            Property(x => x.externalDomain);
            Property(x => x.isGuestUser);
            #endregion
        }

        /// <summary>
        /// Returns true once the statement has run, and false if any step threw. The exception is
        /// logged rather than rethrown, so callers learn of failure only through the return value.
        /// </summary>
        public static bool CreateView()
        {
            try
            {
                // CREATE OR REPLACE can only replace an existing view. A plain table holding the
                // same name would make the statement fail, so it is removed first.
                if (DBService.CheckTableExists(viewName))
                    DBService.DropTable(viewName);

                // Dropping an existing view makes the statement below a fresh create. A changed
                // column list then does not depend on the database's rules for replacing a view in
                // place.
                if (DBService.CheckViewExists(viewName))
                    DBService.DropView(viewName);

                Log.Info("Creating View '" + viewName + "'...");

                // The session is disposed as soon as the single DDL statement finishes.
                using (var session = DBService.GetSession())
                {
                    // Each source table name is resolved the same way as viewName, and the names
                    // are interpolated directly into the SQL text below.
                    var userTable = DirectoryObject.GetTableName(typeof(User));
                    var linkTable = DirectoryObject.GetTableName(typeof(DirectoryLink));
                    var groupTable = DirectoryObject.GetTableName(typeof(Group));
                    var deviceTable = DirectoryObject.GetTableName(typeof(AADDevices));
                    var applicationTable = DirectoryObject.GetTableName(typeof(AzureApplication));
                    var servicePrincipalTable = DirectoryObject.GetTableName(typeof(ServicePrincipal));

                    // Four SELECT branches, for groups, devices, applications and service
                    // principals, are joined with UNION ALL. All branches must list the same
                    // number of columns in the same order, so missing values are filled with null
                    // or CAST(false AS BOOLEAN). In every branch the link's source_object_id
                    // matches the owned object and its target_object_id matches the user, and both
                    // must share the link's tenant_id. Only rows with association_type = 3
                    // qualify, and the link, user and owned object must all have aad_is_deleted =
                    // false. For example, a link with source group G, target user U and type 3
                    // gives one row with owned_object_id = G and user_id = U.
                    var sql = $@"CREATE OR REPLACE VIEW {viewName} AS
(select 
{userTable}.tenant_id, {userTable}.object_id as user_id, {userTable}.display_name as user_display_name, {userTable}.account_enabled as user_account_enabled, {userTable}.mail as user_mail, {userTable}.dir_sync_enabled as user_dir_sync_enabled, {userTable}.last_dir_sync_time as user_last_dir_Sync_Time, {userTable}.mail_nickname as user_mail_nickname,{userTable}.on_premises_security_identifier as user_on_premises_security_identifier, {userTable}.proxy_addresses as user_proxy_addresses, {userTable}.manager_upn as user_manager, {userTable}.direct_reports as user_direct_reports, {userTable}.member_of as user_member_of, {userTable}.assigned_licenses, {userTable}.assigned_plans, {userTable}.city, {userTable}.company_name, {userTable}.country, {userTable}.department, {userTable}.facsimile_telephone_number, {userTable}.given_name, {userTable}.immutable_id, {userTable}.job_title, {userTable}.mobile, {userTable}.other_mails, {userTable}.password_policies, {userTable}.physical_delivery_office_name, {userTable}.postal_code, {userTable}.preferred_language, {userTable}.proxy_addresses, {userTable}.sip_proxy_address, {userTable}.state, {userTable}.street_address, {userTable}.surname, {userTable}.telephone_number, {userTable}.usage_location, {userTable}.user_principal_name, {userTable}.user_type ,{userTable}.license_mask, {userTable}.license_count, {userTable}.aad_original_user_principal_name, {userTable}.no_password_expiry,{userTable}.weak_password, {userTable}.role_flags, {userTable}.management_role_flags, {userTable}.non_management_role_flags, {userTable}.is_licensed, {userTable}.has_photo, {userTable}.photo48, {userTable}.photo96, {userTable}.thumbnail_photo, {userTable}.is_external_user, {userTable}.external_domain, {userTable}.is_guest_user,
{groupTable}.object_id as owned_object_id, {groupTable}.display_name as owned_object_display_name, {groupTable}.object_type as owned_object_type, CAST(false AS BOOLEAN) AS account_enabled, {groupTable}.mail, {groupTable}.dir_sync_enabled, {groupTable}.last_dir_sync_time as last_dir_sync_time, {groupTable}.on_premises_security_identifier, {groupTable}.description, {groupTable}.owners_count
from {linkTable}
 inner join {groupTable}
	on {groupTable}.object_id = {linkTable}.source_object_id and {groupTable}.tenant_id = {linkTable}.tenant_id
 inner join {userTable}
 	on {userTable}.object_id = {linkTable}.target_object_id and {userTable}.tenant_id = {linkTable}.tenant_id where {userTable}.aad_is_deleted = false and {groupTable}.aad_is_deleted = false and {linkTable}.association_type = 3 and {linkTable}.aad_is_deleted = false)
 union all
(select 
{userTable}.tenant_id, {userTable}.object_id as user_id, {userTable}.display_name as user_display_name, {userTable}.account_enabled as user_account_enabled, {userTable}.mail as user_mail, {userTable}.dir_sync_enabled as user_dir_sync_enabled, {userTable}.last_dir_sync_time as user_last_dir_Sync_Time, {userTable}.mail_nickname as user_mail_nickname,{userTable}.on_premises_security_identifier as user_on_premises_security_identifier, {userTable}.proxy_addresses as user_proxy_addresses, {userTable}.manager_upn as user_manager, {userTable}.direct_reports as user_direct_reports, {userTable}.member_of as user_member_of, {userTable}.assigned_licenses, {userTable}.assigned_plans, {userTable}.city, {userTable}.company_name, {userTable}.country, {userTable}.department, {userTable}.facsimile_telephone_number, {userTable}.given_name, {userTable}.immutable_id, {userTable}.job_title, {userTable}.mobile, {userTable}.other_mails, {userTable}.password_policies, {userTable}.physical_delivery_office_name, {userTable}.postal_code, {userTable}.preferred_language, {userTable}.proxy_addresses, {userTable}.sip_proxy_address, {userTable}.state, {userTable}.street_address, {userTable}.surname, {userTable}.telephone_number, {userTable}.usage_location, {userTable}.user_principal_name, {userTable}.user_type ,{userTable}.license_mask, {userTable}.license_count, {userTable}.aad_original_user_principal_name, {userTable}.no_password_expiry,{userTable}.weak_password, {userTable}.role_flags, {userTable}.management_role_flags, {userTable}.non_management_role_flags, {userTable}.is_licensed, {userTable}.has_photo, {userTable}.photo48, {userTable}.photo96, {userTable}.thumbnail_photo, {userTable}.is_external_user, {userTable}.external_domain, {userTable}.is_guest_user,
{deviceTable}.object_id as owned_object_id, {deviceTable}.display_name as owned_object_display_name, {deviceTable}.object_type as owned_object_type, {deviceTable}.account_enabled, null as mail, {deviceTable}.on_premises_sync_enabled as dir_sync_enabled, {deviceTable}.on_premises_last_sync_date_time as last_dir_sync_time, {deviceTable}.on_premises_security_identifier, null as description, {deviceTable}.owners_count
from {linkTable}
 inner join {deviceTable}
	on {deviceTable}.object_id = {linkTable}.source_object_id and {deviceTable}.tenant_id = {linkTable}.tenant_id
 inner join {userTable}
 	on {userTable}.object_id = {linkTable}.target_object_id and {userTable}.tenant_id = {linkTable}.tenant_id where {userTable}.aad_is_deleted = false and {deviceTable}.aad_is_deleted = false and {linkTable}.association_type = 3 and {linkTable}.aad_is_deleted = false)
 union all
(select 
{userTable}.tenant_id, {userTable}.object_id as user_id, {userTable}.display_name as user_display_name, {userTable}.account_enabled as user_account_enabled, {userTable}.mail as user_mail, {userTable}.dir_sync_enabled as user_dir_sync_enabled, {userTable}.last_dir_sync_time as user_last_dir_Sync_Time, {userTable}.mail_nickname as user_mail_nickname,{userTable}.on_premises_security_identifier as user_on_premises_security_identifier, {userTable}.proxy_addresses as user_proxy_addresses, {userTable}.manager_upn as user_manager, {userTable}.direct_reports as user_direct_reports, {userTable}.member_of as user_member_of, {userTable}.assigned_licenses, {userTable}.assigned_plans, {userTable}.city, {userTable}.company_name, {userTable}.country, {userTable}.department, {userTable}.facsimile_telephone_number, {userTable}.given_name, {userTable}.immutable_id, {userTable}.job_title, {userTable}.mobile, {userTable}.other_mails, {userTable}.password_policies, {userTable}.physical_delivery_office_name, {userTable}.postal_code, {userTable}.preferred_language, {userTable}.proxy_addresses, {userTable}.sip_proxy_address, {userTable}.state, {userTable}.street_address, {userTable}.surname, {userTable}.telephone_number, {userTable}.usage_location, {userTable}.user_principal_name, {userTable}.user_type ,{userTable}.license_mask, {userTable}.license_count, {userTable}.aad_original_user_principal_name, {userTable}.no_password_expiry,{userTable}.weak_password, {userTable}.role_flags, {userTable}.management_role_flags, {userTable}.non_management_role_flags, {userTable}.is_licensed, {userTable}.has_photo, {userTable}.photo48, {userTable}.photo96, {userTable}.thumbnail_photo, {userTable}.is_external_user, {userTable}.external_domain, {userTable}.is_guest_user,
{applicationTable}.object_id as owned_object_id, {applicationTable}.display_name as owned_object_display_name, {applicationTable}.object_type as owned_object_type, CAST(false AS BOOLEAN) AS account_enabled, null as mail, CAST(false AS BOOLEAN) AS dir_sync_enabled, null as last_dir_sync_time, null as on_premises_security_identifier, {applicationTable}.description, {applicationTable}.owners_count
from {linkTable}
 inner join {applicationTable}
	on {applicationTable}.object_id = {linkTable}.source_object_id and {applicationTable}.tenant_id = {linkTable}.tenant_id
 inner join {userTable}
 	on {userTable}.object_id = {linkTable}.target_object_id and {userTable}.tenant_id = {linkTable}.tenant_id where {userTable}.aad_is_deleted = false and {applicationTable}.aad_is_deleted = false and {linkTable}.association_type = 3 and {linkTable}.aad_is_deleted = false)
union all
(select 
{userTable}.tenant_id, {userTable}.object_id as user_id, {userTable}.display_name as user_display_name, {userTable}.account_enabled as user_account_enabled, {userTable}.mail as user_mail, {userTable}.dir_sync_enabled as user_dir_sync_enabled, {userTable}.last_dir_sync_time as user_last_dir_Sync_Time, {userTable}.mail_nickname as user_mail_nickname,{userTable}.on_premises_security_identifier as user_on_premises_security_identifier, {userTable}.proxy_addresses as user_proxy_addresses, {userTable}.manager_upn as user_manager, {userTable}.direct_reports as user_direct_reports, {userTable}.member_of as user_member_of, {userTable}.assigned_licenses, {userTable}.assigned_plans, {userTable}.city, {userTable}.company_name, {userTable}.country, {userTable}.department, {userTable}.facsimile_telephone_number, {userTable}.given_name, {userTable}.immutable_id, {userTable}.job_title, {userTable}.mobile, {userTable}.other_mails, {userTable}.password_policies, {userTable}.physical_delivery_office_name, {userTable}.postal_code, {userTable}.preferred_language, {userTable}.proxy_addresses, {userTable}.sip_proxy_address, {userTable}.state, {userTable}.street_address, {userTable}.surname, {userTable}.telephone_number, {userTable}.usage_location, {userTable}.user_principal_name, {userTable}.user_type ,{userTable}.license_mask, {userTable}.license_count, {userTable}.aad_original_user_principal_name, {userTable}.no_password_expiry,{userTable}.weak_password, {userTable}.role_flags, {userTable}.management_role_flags, {userTable}.non_management_role_flags, {userTable}.is_licensed, {userTable}.has_photo, {userTable}.photo48, {userTable}.photo96, {userTable}.thumbnail_photo, {userTable}.is_external_user, {userTable}.external_domain, {userTable}.is_guest_user,
{servicePrincipalTable}.object_id as owned_object_id, {servicePrincipalTable}.display_name as owned_object_display_name, {servicePrincipalTable}.object_type as owned_object_type, {servicePrincipalTable}.account_enabled, null as mail, CAST(false AS BOOLEAN) AS dir_sync_enabled, null as last_dir_sync_time, null as on_premises_security_identifier, {servicePrincipalTable}.app_description, {servicePrincipalTable}.owners_count
from {linkTable}
 inner join {servicePrincipalTable}
	on {servicePrincipalTable}.object_id = {linkTable}.source_object_id and {servicePrincipalTable}.tenant_id = {linkTable}.tenant_id
 inner join {userTable}
 	on {userTable}.object_id = {linkTable}.target_object_id and {userTable}.tenant_id = {linkTable}.tenant_id where {userTable}.aad_is_deleted = false and {servicePrincipalTable}.aad_is_deleted = false and {linkTable}.association_type = 3 and {linkTable}.aad_is_deleted = false)
";
                    // ExecuteUpdate sends the DDL as native SQL, and its affected-row count is
                    // ignored.
                    session.CreateSQLQuery(sql)
                        .ExecuteUpdate();
                }
            }
            catch (Exception ex)
            {
                // Failures in the existence checks, the drops or the CREATE all end here. An
                // earlier drop may already have taken effect, so the view can be missing after a
                // false return.
                Log.Exception(ex);
                return false;
            }

            // Reached only when every step above finished without throwing.
            return true;
        }
    }
}
