/*
 * Maps a read-only database view that lists each group's owners alongside the owner's user or
 * service principal details, and builds that view with raw SQL. The constructor binds
 * GroupOwnersView to the view named by viewName and turns off NHibernate schema actions, so the
 * view exists only once CreateView has run. CreateView clears any table or view already holding
 * that name and fills a SQL template with the view name and the Group, DirectoryLink, User and
 * ServicePrincipal table names. It then executes the statement in one session. Rows come from the
 * union of a user-owner branch and a service-principal-owner branch, told apart by owner_type.
 */
using System;
using System.Linq;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;
using BitArrayCustomUserType = Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;

using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.Office365.Configurations;


namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;

/// <summary>
/// Each Property call needs a matching column in the view SQL built by CreateView, since NHibernate
/// selects every mapped column when it loads GroupOwnersView rows.
/// </summary>
public class GroupOwnersViewMap : ClassMapping<GroupOwnersView>
{
    /// <summary>
    /// The mapping's Table call and CreateView both read this field, so the view the SQL creates is
    /// the one NHibernate queries. It is set from DirectoryObject.GetTableName for GroupOwnersView
    /// before the class is first used.
    /// </summary>
    public static string viewName = DirectoryObject.GetTableName(typeof(GroupOwnersView));


    /// <summary>
    /// Table reads viewName, which the static initializer has already set by the time this
    /// constructor runs.
    /// </summary>
    public GroupOwnersViewMap()
    {
        Table(viewName);

        // With SchemaAction.None, NHibernate schema export and update skip this mapping, so its
        // tooling never creates a table here and the view's definition comes only from CreateView.
        SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);

        // A row is keyed by tenant, group and owner. The view takes object_id from the group and
        // owner_id from the link's target_object_id, so a group with three owners yields three
        // rows that share tenantId and objectId but differ in ownerId.
        ComposedId(map =>
        {
            map.Property(x => x.tenantId);
            map.Property(x => x.objectId);
            map.Property(x => x.ownerId);
        });

        #region columns to import


        // These properties read the group's own columns, which the view copies unchanged from the
        // Group table.
        Property(x => x.objectType);
        Property(x => x.aad_isDeleted);
        Property(x => x.aad_isSoftDeleted);
        Property(x => x.deletionTimestamp);
        Property(x => x.dirSyncEnabled);
        Property(x => x.lastDirSyncTime);
        Property(x => x.objectType);
        // A declared length of 4001 stops NHibernate from applying its default string length of
        // 255 to this text column. The same setting recurs below on each column that can hold long
        // lists or text.
        Property(x => x.provisioningErrors, mapping => { mapping.Length(4001); });


        Property(x => x.aad_isDeleted);
        Property(x => x.aad_isSoftDeleted);
        Property(x => x.manager);
        Property(x => x.directReports);
        Property(x => x.memberOf);
        Property(x => x.members);
        // isEmpty is declared not-nullable, so NHibernate expects a value for it in every loaded
        // row.
        Property(x => x.isEmpty, nullable => nullable.NotNullable(true));
        Property(x => x.externalUserCount);
        Property(x => x.deletedDateTime);
        Property(x => x.isAssignableToRole);
        Property(x => x.classification);
        Property(x => x.createdDateTime);
        Property(x => x.securityIdentifier);
        Property(x => x.description);
        Property(x => x.displayName);
        Property(x => x.groupTypesFlag);
        Property(x => x.mail);
        Property(x => x.mailEnabled);
        // The view exposes the group's mail_nickname as mail_nick_name and leaves the owner's as
        // mail_nickname. This property and mailNickname further down therefore read values from
        // different tables.
        Property(x => x.mailNickName);
        Property(x => x.onPremisesLastSyncDateTime);
        Property(x => x.onPremisesSecurityIdentifier);
        Property(x => x.onPremisesSyncEnabled);
        Property(x => x.preferredDataLocation);
        Property(x => x.proxyAddresses, mapping => { mapping.Length(4001); });
        Property(x => x.renewedDateTime);
        Property(x => x.resourceBehaviorOptionsFlag);
        Property(x => x.resourceProvisioningOptionsFlag);
        Property(x => x.securityEnabled);
        Property(x => x.visibilityCode);
        Property(x => x.onPremisesProvisioningErrors);
        Property(x => x.onPremisesDomainName);
        Property(x => x.onPremisesNetBiosName);
        Property(x => x.onPremisesSamAccountName);
        Property(x => x.creationOptionsFlag);
        Property(x => x.expirationDateTime);
        Property(x => x.membershipRule, mapping => { mapping.Length(4001); });
        Property(x => x.membershipRuleProcessingState);
        // The group's preferred_language is aliased group_preferred_language in the view.
        // preferredLanguage further down carries the owner's value.
        Property(x => x.groupPreferredLanguage);
        Property(x => x.theme);
        // owners_count is a stored group column taken as is, not a count the view computes from
        // the joined link rows.
        Property(x => x.ownersCount);
        Property(x => x.membershipType);
        Property(x => x.groupType);
        // From here the properties describe the owner, not the group. The view gives owner columns
        // that share a name with a group column a user_ prefix, for example user_display_name,
        // user_mail and user_manager. For service principal owners, most of these columns are
        // null.
        Property(x => x.accountEnabled);
        Property(x => x.assignedLicenses, mapping => { mapping.Length(4001); });
        Property(x => x.assignedPlans, mapping => { mapping.Length(4001); });
        Property(x => x.city);
        Property(x => x.companyName);
        Property(x => x.country);
        Property(x => x.userDeletionTimestamp);
        Property(x => x.department);
        Property(x => x.userDirSyncEnabled);
        Property(x => x.userDisplayName);
        Property(x => x.facsimileTelephoneNumber);
        Property(x => x.givenName);
        Property(x => x.immutableId);
        Property(x => x.jobTitle);
        Property(x => x.userLastDirSyncTime);
        Property(x => x.userMail);
        Property(x => x.mailNickname);
        Property(x => x.userManager);
        Property(x => x.userDirectReports);
        Property(x => x.userMemberOf);
        Property(x => x.userMembers);
        Property(x => x.mobile);
        Property(x => x.objectType);
        Property(x => x.userOnPremisesSecurityIdentifier);
        Property(x => x.otherMails, mapping => { mapping.Length(4001); });
        Property(x => x.passwordPolicies);
        Property(x => x.physicalDeliveryOfficeName);
        Property(x => x.postalCode);
        Property(x => x.preferredLanguage);
        Property(x => x.provisionedPlans, mapping => { mapping.Length(4001); });
        Property(x => x.userProvisioningErrors, mapping => { mapping.Length(4001); });
        Property(x => x.userProxyAddresses, mapping => { mapping.Length(4001); });
        Property(x => x.sipProxyAddress);
        Property(x => x.state);
        Property(x => x.streetAddress, mapping => { mapping.Length(4001); });
        Property(x => x.surname);
        Property(x => x.telephoneNumber);
        Property(x => x.usageLocation);
        Property(x => x.userPrincipalName);
        Property(x => x.userType);

        Property(x => x.aad_isDeleted);
        Property(x => x.aad_isSoftDeleted);
        // The three license masks load through the bit-array custom user type. Its type parameter,
        // the assembly-qualified name of BitArrayDynamic<LicenseHoldingType>, is passed as an
        // anonymous object and tells the user type which bit-array class to build from the column.
        Property(x => x.licenseMask, mapping => { mapping.Type<BitArrayCustomUserType.BitArrayUserType>(new { type = typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName }); });
        Property(x => x.disabledLicenseMask, mapping => { mapping.Type<BitArrayCustomUserType.BitArrayUserType>(new { type = typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName }); });
        Property(x => x.suspendedLicenseMask, mapping => { mapping.Type<BitArrayCustomUserType.BitArrayUserType>(new { type = typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName }); });
        Property(x => x.licenseCount);
        Property(x => x.noPasswordExpiry);
        Property(x => x.weakPassword);
        Property(x => x.aad_originalUserPrincipalName);
        // The role flag columns use the same bit-array user type, parameterised with
        // BitArrayDynamic<DirectoryRoleTemplatesInfo>. roleFlags is also marked not-nullable.
        Property(x => x.roleFlags, mapping => { mapping.Type<BitArrayCustomUserType.BitArrayUserType>(new { type = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName }); mapping.NotNullable(true); });
        Property(x => x.managementRoleFlags, mapping => mapping.Type<BitArrayCustomUserType.BitArrayUserType>(new { type = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName }));
        Property(x => x.nonManagementRoleFlags, mapping => mapping.Type<BitArrayCustomUserType.BitArrayUserType>(new { type = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName }));
        Property(x => x.isLicensed, nullable => nullable.NotNullable(true));
        Property(x => x.hasPhoto);
        Property(x => x.photo48, mapping => { mapping.Length(4001); });
        Property(x => x.photo96, mapping => { mapping.Length(4001); });
        Property(x => x.thumbnailPhoto, mapping => { mapping.Length(4001); });
        Property(x => x.isExternalUser);
        Property(x => x.externalDomain);
        Property(x => x.isGuestUser);
        // ownerType holds the constant the view adds per branch: 1 for rows whose owner joined the
        // User table, 5 for rows whose owner joined the ServicePrincipal table.
        Property(x => x.ownerType);

        #endregion
    }
    /// <summary>
    /// Builds the view that this mapping reads and reports success as a bool. It is meant to run
    /// before any GroupOwnersView query, because the schema tooling does not create the object.
    /// </summary>
    public static bool CreateView()
    {
        try
        {
            // A table with the view's name is dropped first, because CREATE OR REPLACE VIEW can
            // replace an existing view but not a table of the same name.
            if (DBService.CheckTableExists(viewName))
                DBService.DropTable(viewName);
            // Dropping an existing view first means the definition is created fresh, so the
            // template's column list need not match the earlier view.
            if (DBService.CheckViewExists(viewName))
                DBService.DropView(viewName);

            Log.Info("Creating View '" + viewName + "'...");
            // The session is disposed when the using block ends, after the statement has run.
            using (ISession session = DBService.GetSession(false))
            {
                // The template has two SELECT branches with the same join shape. Each reads a
                // DirectoryLink row whose source_object_id is the group and whose target_object_id
                // is the owner, matched on tenant_id as well, and keeps it only when
                // association_type is 3 and aad_is_deleted is false. The first branch joins the
                // owner to User and tags it owner_type 1. The second joins it to ServicePrincipal,
                // sets user-only columns to null and tags it 5. Because both joins are inner
                // joins, a link whose target is in neither table produces no row.
                string viewQuery = "CREATE OR REPLACE VIEW {0} AS \r\n" +
                        "                        (select {1}.tenant_id,{1}.object_id,{1}.object_type,{1}.aad_is_deleted,{1}.aad_is_soft_deleted,{1}.deletion_timestamp,{1}.dir_sync_enabled,\r\n" +
                        "                        {1}.last_dir_sync_time,{1}.provisioning_errors,{1}.manager,{1}.direct_reports,{1}.member_of,{1}.members,{1}.is_empty,{1}.external_user_count,{1}.owners_count,\r\n" +
                        "                        {1}.deleted_date_time,{1}.is_assignable_to_role,{1}.classification,{1}.created_date_time,{1}.security_identifier,{1}.description,{1}.display_name,\r\n" +
                        "                        {1}.group_types_flag,{1}.mail,{1}.mail_enabled,{1}.mail_nickname as mail_nick_name,{1}.on_premises_last_sync_date_time,{1}.on_premises_security_identifier,\r\n" +
                        "                        {1}.on_premises_sync_enabled,{1}.preferred_data_location,{1}.proxy_addresses,{1}.renewed_date_time,{1}.resource_behavior_options_flag,\r\n" +
                        "                        {1}.resource_provisioning_options_flag,{1}.security_enabled,{1}.visibility_code,{1}.on_premises_provisioning_errors,{1}.on_premises_domain_name,\r\n" +
                        "                        {1}.on_premises_net_bios_name,{1}.on_premises_sam_account_name,{1}.creation_options_flag,{1}.expiration_date_time,{1}.membership_rule,\r\n" +
                        "                        {1}.membership_rule_processing_state,{1}.preferred_language as group_preferred_language,{1}.theme,{1}.membership_type, {1}.group_type,\r\n" +
                        "                        {2}.target_object_id as owner_id,\r\n" +
                        "                        {3}.object_id as user_object_id, {3}.account_enabled, {3}.assigned_licenses,{3}.assigned_plans,{3}.city, {3}.company_name, {3}.country, \r\n" +
                        "                        {3}.deletion_timestamp as user_deletion_timestamp, {3}.department, {3}.dir_sync_enabled as user_dir_sync_enabled, {3}.display_name as user_display_name,\r\n" +
                        "                        {3}.facsimile_telephone_number, {3}.given_name, {3}.immutable_id, {3}.job_title, {3}.last_dir_sync_time as user_last_dir_sync_time, {3}.mail as user_mail, {3}.mail_nickname,\r\n" +
                        "                        {3}.mobile, {3}.on_premises_security_identifier as user_on_premises_security_identifier, {3}.other_mails, {3}.password_policies, {3}.physical_delivery_office_name, {3}.postal_code,\r\n" +
                        "                        {3}.preferred_language,{3}.provisioned_plans, {3}.provisioning_errors as user_provisioning_errors, {3}.proxy_addresses as user_proxy_addresses, {3}.sip_proxy_address, {3}.state,\r\n" +
                        "                        {3}.street_address, {3}.surname, {3}.telephone_number, {3}.usage_location, {3}.user_principal_name, {3}.user_type, {3}.manager as user_manager, {3}.direct_reports as user_direct_reports,\r\n" +
                        "                        {3}.members as user_members, {3}.member_of as user_member_of, {3}.license_mask, {3}.disabled_license_mask, {3}.suspended_license_mask, {3}.license_count, {3}.no_password_expiry,\r\n" +
                        "                        {3}.weak_password, {3}.aad_original_user_principal_name, {3}.role_flags,{3}.management_role_flags, {3}.non_management_role_flags, {3}.is_licensed, {3}.has_photo, {3}.photo48, {3}.photo96, {3}.thumbnail_photo,\r\n" +
                        "                        {3}.is_external_user, {3}.external_domain, {3}.is_guest_user, 1 as owner_type \r\n" +
                        "                        from {2} \r\n" +
                        "                        inner join {1} on {1}.object_id = {2}.source_object_id and {1}.tenant_id = {2}.tenant_id \r\n" +
                        "                        inner join {3} on {2}.target_object_id = {3}.object_id and {2}.tenant_id = {3}.tenant_id where {2}.association_type = 3 and {2}.aad_is_deleted = false)\r\n" +
                        "                        union \r\n" +
                        "                        (select\r\n" +
                        "                        {1}.tenant_id,{1}.object_id,{1}.object_type,{1}.aad_is_deleted,{1}.aad_is_soft_deleted,{1}.deletion_timestamp,{1}.dir_sync_enabled,\r\n" +
                        "                        {1}.last_dir_sync_time,{1}.provisioning_errors,{1}.manager,{1}.direct_reports,{1}.member_of,{1}.members,{1}.is_empty,{1}.external_user_count,{1}.owners_count,\r\n" +
                        "                        {1}.deleted_date_time,{1}.is_assignable_to_role,{1}.classification,{1}.created_date_time,{1}.security_identifier,{1}.description,{1}.display_name,\r\n" +
                        "                        {1}.group_types_flag,{1}.mail,{1}.mail_enabled,{1}.mail_nickname as mail_nick_name,{1}.on_premises_last_sync_date_time,{1}.on_premises_security_identifier,\r\n" +
                        "                        {1}.on_premises_sync_enabled,{1}.preferred_data_location,{1}.proxy_addresses,{1}.renewed_date_time,{1}.resource_behavior_options_flag,\r\n" +
                        "                        {1}.resource_provisioning_options_flag,{1}.security_enabled,{1}.visibility_code,{1}.on_premises_provisioning_errors,{1}.on_premises_domain_name,\r\n" +
                        "                        {1}.on_premises_net_bios_name,{1}.on_premises_sam_account_name,{1}.creation_options_flag,{1}.expiration_date_time,{1}.membership_rule,\r\n" +
                        "                        {1}.membership_rule_processing_state,{1}.preferred_language as group_preferred_language,{1}.theme,{1}.membership_type,{1}.group_type,\r\n" +
                        "                        {2}.target_object_id as owner_id,\r\n" +
                        "                        {4}.object_id as user_object_id, {4}.account_enabled, null as service_principal_assigned_licenses,null as service_principal_assigned_plans,null as service_principal_city, null as device_company_name, null as service_principal_country, \r\n" +
                        "                        {4}.deletion_timestamp as user_deletion_timestamp,null as service_principal_department,null as dir_sync_enabled, {4}.display_name as user_display_name,\r\n" +
                        "                        null as service_principal_facsimile_telephone_number, null as given_name, null as service_principal_immutable_id, null as service_principal_job_title,null as last_dir_sync_time, null as user_mail, null as service_principal_mail_nickname,\r\n" +
                        "                        null as mobile, null as user_on_premises_security_identifier, null as other_mails, null as password_policies, null as physical_delivery_office_name, null as postal_code,\r\n" +
                        "                        null as preferred_language,null as provisioned_plans, null as user_provisioning_errors, null as  user_proxy_addresses, null as sip_proxy_address, null as state,\r\n" +
                        "                        null as street_address, null as surname, null as telephone_number, null as usage_location, null as user_principal_name, null as user_type, null user_manager, null as user_direct_reports,\r\n" +
                        "                        null as user_members, {4}.member_of as user_member_of, null as license_mask, null as disabled_license_mask, null as suspended_license_mask, null as license_count, null as no_password_expiry,\r\n" +
                        "                        null as weak_password, null as aad_original_user_principal_name, null as role_flags,null as management_role_flags, null as non_management_role_flags, null as is_licensed, null as has_photo, null as photo48, null as photo96, null as thumbnail_photo,\r\n" +
                        "                        null as is_external_user, null as external_domain, null as is_guest_user, 5 as owner_type  \r\n" +
                        "                        from {2} \r\n" +
                        "                        inner join {1} on {1}.object_id = {2}.source_object_id and {1}.tenant_id = {2}.tenant_id \r\n" +
                        "                        inner join {4} on {2}.target_object_id = {4}.object_id and {2}.tenant_id = {4}.tenant_id where {2}.association_type = 3 and {2}.aad_is_deleted = false)";
                // FormatWith fills the placeholders in order: {0} the view name, {1} the Group
                // table, {2} the DirectoryLink table, {3} the User table, {4} the ServicePrincipal
                // table. In a UNION, result column names come from the first branch, so aliases in
                // the second branch such as service_principal_assigned_licenses never surface.
                // Those values land by position under the first branch's names. UNION also removes
                // rows that are identical across both branches.
                viewQuery = viewQuery.FormatWith(viewName, DirectoryObject.GetTableName(typeof(Group)), DirectoryObject.GetTableName(typeof(DirectoryLink)), DirectoryObject.GetTableName(typeof(User)), DirectoryObject.GetTableName(typeof(ServicePrincipal)));
                // ExecuteUpdate sends the DDL as a native SQL statement and its returned count is
                // not used. A database error thrown here, or by the existence checks and drops
                // above, is handled by the catch below.
                session.CreateSQLQuery(viewQuery).ExecuteUpdate();
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and turned into a false result rather than rethrown, so a caller
            // learns of a missing or stale view only by checking the return value.
            Log.Exception(ex);
            return false;
        }

        // Reached only when the drops and the CREATE statement all ran without an exception.
        return true;
    }
}
