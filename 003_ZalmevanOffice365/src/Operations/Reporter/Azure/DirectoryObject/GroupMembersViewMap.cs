/*
 * Maps the GroupMembersView entity onto a database materialized view that holds one row per
 * group-member pair, and builds and refreshes that view. The constructor registers the columns
 * NHibernate reads. CreateView drops any existing object with the view's name, runs a five-branch
 * UNION ALL query that joins groups to users, contacts, nested groups, devices and service
 * principals through directory links, then adds indexes. RefreshViewData re-runs the stored query,
 * then refreshes the expanded group-members view when it exists. The static viewName field ties
 * the mapping, the DDL and the refresh to one name.
 */
using Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using System.Linq;
using Zalmevan.Office365.Configurations;
using Zalmevan.Common.Utils;
using NHibernate;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class GroupMembersViewMap : ClassMapping<GroupMembersView>
    {
        /// <summary>
        /// Static, so it is computed once, before the first use of the type. CreateView and
        /// RefreshViewData can therefore be called without ever constructing the mapping, and they
        /// target the same name the entity is mapped to.
        /// </summary>
        public static string viewName = DirectoryObject.GetTableName(typeof(GroupMembersView));
        public GroupMembersViewMap()
        {
            // The entity is read from the view named by viewName, which CreateView creates. No
            // base table of that name exists.
            Table(viewName);
            // SchemaAction.None keeps NHibernate's schema export and update from creating,
            // altering or dropping this object. The view's shape is owned only by the SQL in
            // CreateView.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);

            // A view has no single primary key, so four columns together identify a row.
            // member_type is part of the key because each UNION branch tags its rows with a
            // different constant (1 to 5). The same four columns get the first index in
            // CreateView.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.groupId);
                map.Property(x => x.memberId);
                map.Property(x => x.memberType);
            });
            // Group-side columns. In the view's first SELECT they carry group_ aliases, such as
            // group_display_name and group_mail, so they don't clash with the member's own
            // display_name, mail and similar columns.
            Property(x => x.groupDisplayName);
            Property(x => x.groupMail);
            Property(x => x.mailEnabled);
            Property(x => x.securityEnabled);
            Property(x => x.memberDisplayName);
            Property(x => x.memberMail);

            // More group-side columns. Because later UNION branches keep the first branch's column
            // names, these map to the same view columns whatever kind of member a row holds.
            Property(x => x.groupDeletionTimestamp);
            Property(x => x.description);
            Property(x => x.groupDirSyncEnabled);
            Property(x => x.groupLastDirSyncTime);
            Property(x => x.groupMailNickname);
            Property(x => x.groupOnPremisesSecurityIdentifier);
            Property(x => x.groupProxyAddresses);
            Property(x => x.groupMembers);
            Property(x => x.groupMemberOf);
            Property(x => x.isEmpty);
            Property(x => x.groupAadIsSoftDeleted);
            Property(x => x.groupAadIsDeleted);
            Property(x => x.groupType);

            // Member-side columns, filled from the user table in branch 1. For contacts, nested
            // groups, devices and service principals the view puts null in most of them. For
            // example, a device row has null city, and a service principal row has null mail. Code
            // reading these values has to allow for null.
            Property(x => x.accountEnabled);
            Property(x => x.city);
            Property(x => x.companyName);
            Property(x => x.country);
            Property(x => x.deletionTimestamp);
            Property(x => x.department);
            Property(x => x.dirSyncEnabled);
            Property(x => x.facsimileTelephoneNumber);
            Property(x => x.givenName);
            Property(x => x.jobTitle);
            Property(x => x.lastDirSyncTime);
            Property(x => x.mailNickname);
            Property(x => x.mobile);
            Property(x => x.onPremisesSecurityIdentifier);
            Property(x => x.otherMails);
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
            Property(x => x.directReports);
            // The license mask is stored in a column that BitArrayUserType converts. The converter
            // is parameterized with the assembly-qualified name of
            // BitArrayDynamic<LicenseHoldingType>, so it knows which bit-array type to build. Only
            // user rows carry a value here. The other member kinds select null.
            Property(x => x.licenseMask, mapping => mapping.Type<BitArrayUserType>(new TypeNameParameters(typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName)));
            Property(x => x.licenseCount);
            Property(x => x.noPasswordExpiry);
            Property(x => x.weakPassword);
            // The three role-flag columns share one converter set up with
            // BitArrayDynamic<DirectoryRoleTemplatesInfo>. Like the license mask, they are null
            // for every member type except users.
            Property(x => x.roleFlags, mapping => mapping.Type<BitArrayUserType>(new TypeNameParameters(typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName)));
            Property(x => x.managementRoleFlags, mapping => mapping.Type<BitArrayUserType>(new TypeNameParameters(typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName)));
            Property(x => x.nonManagementRoleFlags, mapping => mapping.Type<BitArrayUserType>(new TypeNameParameters(typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName)));
            Property(x => x.isLicensed);
            Property(x => x.hasPhoto);
            Property(x => x.photo48);
            // The member's own deletion flag. Every branch filters deleted members out, so user
            // and contact rows always hold false here. Nested-group rows (type 3) select null for
            // this column.
            Property(x => x.aad_isDeleted);
            Property(x => x.isExternalUser);
            Property(x => x.externalDomain);
            Property(x => x.isGuestUser);

            // Logged each time an instance of the mapping is constructed.
            Log.Enabled("group member create map called");
        }

        /// <summary>
        /// Rebuilds the view from scratch. It returns true on success. On any exception from the
        /// drop, the query or index creation, it logs the exception and returns false. A failure
        /// after the drop leaves no view with this name until CreateView succeeds.
        /// </summary>
        public static bool CreateView()
        {
            Log.Enabled("group member create view called");
            try
            {
                // If an object with this name exists, it is dropped first so that CREATE does not
                // fail on a name conflict.
                if (DBService.CheckTableExists(viewName))
                {
                    DBService.DropTable(viewName);
                }

                Log.Info("Creating View '" + viewName + "'...");
                // The session is used only to run the raw DDL, and it is disposed when the block
                // ends.
                using (var ses = DBService.GetSession())
                {

                    // Placeholders: {0} view, {1} group table, {2} user, {3} directory link, {4}
                    // contact, {5} the alias group_alias for a second copy of the group table, {6}
                    // device, {7} service principal. The filtered_links CTE keeps only non-deleted
                    // links with association_type 1, read as source = group and target = member.
                    // Each branch inner-joins both ends and drops deleted groups and members.
                    // UNION ALL matches columns by position and takes names from the first branch,
                    // so aliases like contact_account_enabled are ignored. Every branch must list
                    // the same number of columns in the same order, with null filling the gaps.
                    String query = @"CREATE materialized VIEW {0} AS
WITH filtered_links AS (
    SELECT source_object_id, target_object_id FROM {3} WHERE aad_is_deleted = false AND association_type = 1
)
(select
{1}.tenant_id, {1}.object_id as group_id, {1}.deletion_timestamp as group_deletion_timestamp,{1}.description,{1}.dir_sync_enabled as group_dir_sync_enabled,{1}.display_name as group_display_name,{1}.last_dir_sync_time as group_last_dir_sync_time,{1}.mail as group_mail,{1}.mail_enabled,{1}.mail_nickname as group_mail_nickname,{1}.on_premises_security_identifier as group_on_premises_security_identifier,{1}.proxy_addresses as group_proxy_addresses,{1}.security_enabled,{1}.members as group_members,{1}.member_of as group_member_of,{1}.is_empty,{1}.aad_is_soft_deleted as group_aad_is_soft_deleted,{1}.aad_is_deleted as group_aad_is_deleted,{1}.group_type,
{2}.object_id as member_id, {2}.account_enabled,{2}.city,{2}.company_name,{2}.country,{2}.deletion_timestamp,{2}.department,{2}.dir_sync_enabled,{2}.facsimile_telephone_number,{2}.display_name as member_display_name,{2}.given_name,{2}.job_title,{2}.last_dir_sync_time,{2}.mail_nickname,{2}.mobile,{2}.on_premises_security_identifier,public.{2}.mail as member_mail,{2}.other_mails,{2}.physical_delivery_office_name,{2}.postal_code,{2}.preferred_language,{2}.proxy_addresses,{2}.sip_proxy_address,{2}.state,{2}.street_address,{2}.surname,{2}.telephone_number,{2}.usage_location,{2}.user_principal_name,{2}.user_type,{2}.direct_reports,{2}.license_mask,{2}.license_count,{2}.no_password_expiry,{2}.weak_password,{2}.role_flags,{2}.management_role_flags,{2}.non_management_role_flags,{2}.is_licensed,{2}.has_photo,{2}.photo48,{2}.aad_is_deleted,1 as member_type,{2}.is_external_user,{2}.external_domain,{2}.is_guest_user
from filtered_links fl
 inner join {2}
	on {2}.object_id = fl.target_object_id
 inner join {1}
 	on {1}.object_id = fl.source_object_id where {1}.aad_is_deleted = false and {2}.aad_is_deleted = false)
 union all
 (select
{1}.tenant_id, {1}.object_id as group_id, {1}.deletion_timestamp as group_deletion_timestamp,{1}.description,{1}.dir_sync_enabled,{1}.display_name as group_display_name,{1}.last_dir_sync_time,{1}.mail as group_mail,{1}.mail_enabled,{1}.mail_nickname as group_mail_nickname,{1}.on_premises_security_identifier,{1}.proxy_addresses,{1}.security_enabled,{1}.members,{1}.member_of,{1}.is_empty,{1}.aad_is_soft_deleted,{1}.aad_is_deleted as group_aad_is_deleted,{1}.group_type,
{4}.object_id as member_id,null as contact_account_enabled,{4}.city,{4}.company_name,{4}.country,{4}.deletion_timestamp,{4}.department,{4}.dir_sync_enabled,{4}.facsimile_telephone_number,{4}.display_name as member_display_name,{4}.given_name,{4}.job_title,{4}.last_dir_sync_time,{4}.mail_nickname,{4}.mobile,null as contacts_on_premises_security_identifier,public.{4}.mail as member_mail,null as contacts_other_mails,{4}.physical_delivery_office_name,{4}.postal_code,null as contacts_preferred_language,{4}.proxy_addresses,{4}.sip_proxy_address,{4}.state,{4}.street_address,{4}.surname,{4}.telephone_number,null as contacts_usage_location,null as contacts_member_principal_name,null as contact_member_type,{4}.direct_reports,null as contact_license_mask,null as contact_license_count,null as contact_no_password_expiry,null as contact_weak_password,null as contact_role_flags,null as contact_management_role_flags,null as contact_non_management_role_flags,null as contact_is_licensed,null as contact_has_photo,null as contact_photo48,{4}.aad_is_deleted as contact_aad_is_deleted,2 as member_type,null as contact_is_external_user,null as contact_external_domain,null as contact_is_guest_user
from filtered_links fl
 inner join {4}
	on {4}.object_id = fl.target_object_id
 inner join {1}
 	on {1}.object_id = fl.source_object_id where {1}.aad_is_deleted = false and {4}.aad_is_deleted = false)
union all
(select
{1}.tenant_id, {1}.object_id as group_id, {1}.deletion_timestamp,{1}.description,{1}.dir_sync_enabled,{1}.display_name as group_display_name,{1}.last_dir_sync_time,{1}.mail as group_mail,{1}.mail_enabled,{1}.mail_nickname as group_mail_nickname,{1}.on_premises_security_identifier,{1}.proxy_addresses,{1}.security_enabled,{1}.members,{1}.member_of,{1}.is_empty,{1}.aad_is_soft_deleted,{1}.aad_is_deleted as group_aad_is_deleted,{1}.group_type,
{5}.object_id as member_id,null as group_alias_account_enabled,null as group_alias_city,null as group_alias_company_name,null as group_alias_country,null as group_alias_deletion_timestamp,null as group_alias_department,null as group_alias_dir_sync_enabled,null as group_alias_facsimile_telephone_number,{5}.display_name as member_display_name,null as group_alias_given_name,null as group_alias_job_title,null as group_alias_last_dir_sync_time,null as group_alias_mail_nickname,null as group_alias_mobile,null as group_alias_on_premises_security_identifier,{5}.mail as member_mail,null as group_aliass_other_mails,null as office365_do_group_alias_physical_delivery_office_name,null as office365_do_group_alias_postal_code,null as group_aliass_preferred_language,null as office365_do_group_alias_proxy_addresses,null as office365_do_group_alias_sip_proxy_address,null as office365_do_group_alias_state,null as office365_do_group_alias_street_address,null as office365_do_group_alias_surname,null as office365_do_group_alias_telephone_number,null as group_aliass_usage_location,null as group_aliass_member_principal_name,null as group_alias_member_type,null as office365_do_group_alias_direct_reports,null as group_alias_license_mask,null as group_alias_license_count,null as group_alias_no_password_expiry,null as group_alias_weak_password,null as group_alias_role_flags,null as group_alias_management_role_flags,null as group_alias_non_management_role_flags,null as group_alias_is_licensed,null as group_alias_has_photo,null as group_alias_photo48,null as office365_do_group_alias_aad_is_deleted,3 as member_type,null as group_alias_is_external_user,null as group_alias_external_domain,null as group_alias_is_guest_user
from filtered_links fl
 inner join {1} as {5}
	on {5}.object_id = fl.target_object_id
 inner join {1}
 	on {1}.object_id = fl.source_object_id where {1}.aad_is_deleted = false and {5}.aad_is_deleted = false)
union all
(select
{1}.tenant_id, {1}.object_id as group_id, {1}.deletion_timestamp as group_deletion_timestamp,{1}.description,{1}.dir_sync_enabled as group_dir_sync_enabled,{1}.display_name as group_display_name,{1}.last_dir_sync_time as group_last_dir_sync_time,{1}.mail as group_mail,{1}.mail_enabled,{1}.mail_nickname as group_mail_nickname,{1}.on_premises_security_identifier as group_on_premises_security_identifier,{1}.proxy_addresses as group_proxy_addresses,{1}.security_enabled,{1}.members as group_members,{1}.member_of as group_member_of,{1}.is_empty,{1}.aad_is_soft_deleted as group_aad_is_soft_deleted,{1}.aad_is_deleted as group_aad_is_deleted,{1}.group_type,
{6}.object_id as member_id,{6}.account_enabled,null as device_city,null as device_company_name,null as device_country,{6}.deleted_date_time,null as device_department,{6}.on_premises_sync_enabled as dir_sync_enabled,null as device_facsimile_telephone_number,{6}.display_name as member_display_name,null as device_given_name,null as device_job_title,{6}.on_premises_last_sync_date_time as last_dir_sync_time,null as device_mail_nickname,null as device_mobile,null as device_on_premises_security_identifier,null as member_mail,null as device_other_mails,null as device_physical_delivery_office_name,null as device_postal_code,null as device_preferred_language,null as device_proxy_addresses,null as device_sip_proxy_address,null as device_state,null as device_street_address,null as device_surname,null as device_telephone_number,null as device_usage_location,null as device_member_principal_name,null as device_member_type,null as device_direct_reports,null as device_license_mask,null as device_license_count,null as device_no_password_expiry,null as device_weak_password,null as device_role_flags,null as device_management_role_flags,null as device_non_management_role_flags,null as device_is_licensed,null as device_has_photo,null as device_photo48,{6}.aad_is_deleted,4 as member_type,null as device_is_external_user,null as device_external_domain,null as device_is_guest_user
from filtered_links fl
 inner join {6}
	on {6}.object_id = fl.target_object_id
 inner join {1}
 	on {1}.object_id = fl.source_object_id where {1}.aad_is_deleted = false and {6}.aad_is_deleted = false)
union all
(select
{1}.tenant_id, {1}.object_id as group_id, {1}.deletion_timestamp as group_deletion_timestamp,{1}.description,{1}.dir_sync_enabled as group_dir_sync_enabled,{1}.display_name as group_display_name,{1}.last_dir_sync_time as group_last_dir_sync_time,{1}.mail as group_mail,{1}.mail_enabled,{1}.mail_nickname as group_mail_nickname,{1}.on_premises_security_identifier as group_on_premises_security_identifier,{1}.proxy_addresses as group_proxy_addresses,{1}.security_enabled,{1}.members as group_members,{1}.member_of as group_member_of,{1}.is_empty,{1}.aad_is_soft_deleted as group_aad_is_soft_deleted,{1}.aad_is_deleted as group_aad_is_deleted,{1}.group_type,
{7}.object_id as member_id,{7}.account_enabled,null as service_principal_city,null as device_company_name,null as service_principal_country,{7}.deletion_timestamp,null as service_principal_department,null as dir_sync_enabled,null as service_principal_facsimile_telephone_number,{7}.app_display_name as member_display_name,null as service_principal_given_name,null as service_principal_job_title,null as last_dir_sync_time,null as service_principal_mail_nickname,null as service_principal_mobile,null as service_principal_on_premises_security_identifier,null as member_mail,null as service_principal_other_mails,null as service_principal_physical_delivery_office_name,null as service_principal_postal_code,null as service_principal_preferred_language,null as service_principal_proxy_addresses,null as service_principal_sip_proxy_address,null as service_principal_state,null as service_principal_street_address,null as service_principal_surname,null as service_principal_telephone_number,null as service_principal_usage_location,null as service_principal_member_principal_name,null as service_principal_member_type,null as service_principal_direct_reports,null as service_principal_license_mask,null as service_principal_license_count,null as service_principal_no_password_expiry,null as service_principal_weak_password,null as service_principal_role_flags,null as service_principal_management_role_flags,null as service_principal_non_management_role_flags,null as service_principal_is_licensed,null as service_principal_has_photo,null as service_principal_photo48,{7}.aad_is_deleted,5 as member_type,null as service_principal_is_external_user,null as service_principal_external_domain,null as service_principal_is_guest_user
from filtered_links fl
 inner join {7}
	on {7}.object_id = fl.target_object_id
 inner join {1}
 	on {1}.object_id = fl.source_object_id where {1}.aad_is_deleted = false and {7}.aad_is_deleted = false)

";

                    // Arguments are passed in placeholder order {0} to {7}. The literal
                    // group_alias fills {5}, so the nested-group branch can join the group table
                    // to itself: once as the member (group_alias) and once as the parent group.
                    query = query.FormatWith(viewName, DirectoryObject.GetTableName(typeof(Group)), DirectoryObject.GetTableName(typeof(User)), DirectoryObject.GetTableName(typeof(DirectoryLink)), DirectoryObject.GetTableName(typeof(Contact)), "group_alias", DirectoryObject.GetTableName(typeof(AADDevices)), DirectoryObject.GetTableName(typeof(ServicePrincipal)));

                    // CREATE MATERIALIZED VIEW ... AS runs the query and stores the result now.
                    // The view then reflects the source tables at this moment until
                    // RefreshViewData re-runs it. Device rows take deleted_date_time,
                    // on_premises_sync_enabled and on_premises_last_sync_date_time in the
                    // deletion, dir-sync and last-sync positions. Service principal rows use
                    // app_display_name as member_display_name.
                    ses.CreateSQLQuery(query).ExecuteUpdate();

                    Log.Info("Creating Indexes");
                    // This index is on the same four columns as the composed id, so lookups by the
                    // entity key are served by it. Its fourth argument is true, while the
                    // display-name index passes false.
                    DBService.CreateIndex(viewName, new List<string> { "tenant_id", "group_id", "member_id", "member_type" }, null, true);
                    // Supports queries that filter or sort group-member rows by group name.
                    DBService.CreateIndex(viewName, new List<string> { "group_display_name" }, null, false);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false if either refresh throws, after logging the exception. If the first
        /// refresh throws, the expanded view is not refreshed at all.
        /// </summary>
        public static bool RefreshViewData()
        {
            try
            {
                // Refresh the view
                DBService.RefreshMaterializedView(viewName);
                // The expanded view is optional. It is refreshed only when it exists, and only
                // after this view has been refreshed. The bool it returns is not checked, so this
                // method still returns true when that refresh reports false.
                if (DBService.CheckMaterializedViewExists(GroupMembersExpandedViewMap.viewName))
                    GroupMembersExpandedViewMap.RefreshViewData();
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
